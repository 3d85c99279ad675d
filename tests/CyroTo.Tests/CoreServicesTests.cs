/*
 * Tests ConfigHelper, the container's default registrations, the logger's masking and
 * ThrowHelper's input checks. ConfigHelper and the logs use paths relative to the current
 * directory, so the constructor creates a fresh temp directory with a config folder and switches
 * into it, and Dispose switches back. The assembly-wide setting stops tests from running in
 * parallel, because the current directory is shared by the whole process.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using CyroTo.Abstractions;
using CyroTo.Configurations;
using CyroTo.DependencyInjection;
using CyroTo.Exceptions;
using Newtonsoft.Json.Linq;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace CyroTo.Tests
{
    /// <summary>
    /// ConfigHelper and the logs work relative to the current directory: each test runs in a
    /// fresh one.
    /// </summary>
    public class CoreServicesTests : IDisposable
    {
        private readonly string oldDir = Environment.CurrentDirectory;

        public CoreServicesTests()
        {
            // A GUID in the name gives each test instance its own directory.
            var dir = Path.Combine(Path.GetTempPath(), "cyroto-tests-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(Path.Combine(dir, ConfigHelper.CONFIG_DIR));
            Environment.CurrentDirectory = dir;
        }

        public void Dispose() => Environment.CurrentDirectory = oldDir;

        [Fact]
        public async Task Config_file_is_read_and_saved()
        {
            File.WriteAllText(Path.Combine("config", "config.json"), "{\"Lang\":\"en\"}");
            var helper = new ConfigHelper();

            Assert.Equal("en", (await helper.GetJsonFileConfigAsync<InternalConfig>("config")).Lang);
            // The edit is applied to the loaded config. The next read through the same helper and
            // a read through a new helper both see zh-CN, which shows the change reached the file.
            await helper.SaveJsonFileConfigAsync<InternalConfig>("config", c => c.Lang = "zh-CN", null, () => new JObject());
            Assert.Equal("zh-CN", (await helper.GetJsonFileConfigAsync<InternalConfig>("config")).Lang);
            Assert.Equal("zh-CN", (await new ConfigHelper().GetJsonFileConfigAsync<InternalConfig>("config")).Lang);

            // A key not registered yet is saved to config/<key>.json from the creator.
            await helper.SaveJsonFileConfigAsync<MqttConfig>("mqtt2", c => { }, null, () => new JObject { ["DynamicSubscribe"] = true });
            Assert.True((await helper.GetJsonFileConfigAsync<MqttConfig>("mqtt2")).DynamicSubscribe);
            Assert.True(File.Exists(Path.Combine("config", "mqtt2.json")));
        }

        [Fact]
        public void Missing_config_json_fails_the_container_build()
        {
            var host = new AutofacContainerHost().RegisterDefault();
            // Build fails because config/config.json is absent. Autofac wraps the cause, so Unwrap
            // rethrows the innermost exception for the type check.
            Assert.Throws<FileNotFoundException>(() => Unwrap(() => host.Build()));
        }

        [Fact]
        public void Logger_masks_a_sensitive_host()
        {
            File.WriteAllText(Path.Combine("config", "config.json"), "{\"Lang\":\"en\"}");
            var host = new AutofacContainerHost().RegisterDefault();
            host.Build();
            var logger = host.Resolve<ISimpleLogger>();

            logger.AddSensitive("https://cloud.test:8443");
            logger.Information("connecting to cloud.test:8443 and https://cloud.test:8443/api");
            // Closing and flushing the log writes the file before it is read. The sensitive value
            // was registered with its scheme, yet the assertions below also expect the bare host
            // and port to be masked.
            Serilog.Log.CloseAndFlush();

            var text = string.Concat(Directory.GetFiles("logs", "logfile*.log").Select(File.ReadAllText));
            Assert.Contains("connecting to ******", text);
            Assert.DoesNotContain("cloud.test", text);
        }

        [Fact]
        public void ThrowHelper_rejects_bad_input()
        {
            ThrowHelper.CheckIpAddress("192.168.1.1", "ip");
            ThrowHelper.CheckIpAddress("", "ip", allowEmpty: true);
            // The rejected forms are empty without allowEmpty, too few parts, a plain integer, a
            // leading space and an octet over 255. Each throws an Exception whose message is just
            // the parameter name.
            foreach (var bad in new[] { "", "10.1", "3232235777", " 192.168.1.1", "192.168.1.300" })
            {
                Assert.Equal("ip", Assert.Throws<Exception>(() => ThrowHelper.CheckIpAddress(bad, "ip")).Message);
            }

            // Bounds are closed by default, so 10 passes with a maximum of 10 and fails once the
            // maximum is Open; a leading space fails the integer parse.
            ThrowHelper.CheckInt32("10", "int", 1, 10);
            Assert.Throws<Exception>(() => ThrowHelper.CheckInt32("10", "int", 1, 10, maxIntervals: ThrowHelper.Intervals.Open));
            Assert.Throws<Exception>(() => ThrowHelper.CheckInt32(" 5", "int"));

            ThrowHelper.CheckCharacter("ab_9", "chars", ThrowHelper.Characters.Letters | ThrowHelper.Characters.Numbers | ThrowHelper.Characters.Underline);
            Assert.Throws<Exception>(() => ThrowHelper.CheckCharacter("ab-9", "chars", ThrowHelper.Characters.Letters | ThrowHelper.Characters.Numbers));
            Assert.Throws<Exception>(() => ThrowHelper.CheckLength("abcd", "len", 1, 3));
        }

        /// <summary>
        /// Walks InnerException through nested DependencyResolutionException layers until it
        /// reaches one that is a different type or has no inner exception, then throws that one.
        /// Exceptions without an inner cause pass through unchanged.
        /// </summary>
        private static void Unwrap(Action action)
        {
            try
            {
                action();
            }
            catch (Autofac.Core.DependencyResolutionException e) when (e.InnerException != null)
            {
                var inner = e.InnerException;
                while (inner is Autofac.Core.DependencyResolutionException && inner.InnerException != null) inner = inner.InnerException;
                throw inner;
            }
        }
    }
}
