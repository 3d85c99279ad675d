using System;
using System.IO;
using CyroTo.Configurations;
using CyroTo.DependencyInjection;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace CyroTo.Transmission.Tests
{
    /// <summary>
    /// Builds the container as app.cs does, in a fresh working directory with its config folder.
    /// </summary>
    internal static class TestHost
    {
        public static AutofacContainerHost Build(Action<AutofacContainerHost> register, string configJson = "{\"Lang\":\"en\"}")
        {
            var dir = Path.Combine(Path.GetTempPath(), "transmission-tests-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(Path.Combine(dir, ConfigHelper.CONFIG_DIR));
            File.WriteAllText(Path.Combine(dir, ConfigHelper.CONFIG_DIR, "config.json"), configJson);
            Environment.CurrentDirectory = dir;
            var host = new AutofacContainerHost().RegisterDefault();
            register(host);
            host.Build();
            return host;
        }
    }
}
