/*
 * Checks three CalleVia jobs end to end: the command line runner's exit codes, the sign-in profile
 * that keeps the last login encrypted, and the update step that asks a running OPC server to
 * close. The two file-based tests each build a fresh folder under the temporary path and point the
 * process at it, through XDG_CONFIG_HOME or the current directory. Because both settings are
 * process-wide, each test restores its setting and deletes the folder in finally. The OPC test
 * plays the server itself: it holds the named mutex and answers on the helper's pipe.
 */
using System;
using System.IO;
using System.IO.Pipes;
using System.Threading;
using System.Threading.Tasks;
using CalleVia.CLIApp;
using CalleVia.Utils;
using CyroTo.Authorization;
using Newtonsoft.Json.Linq;
using Xunit;

namespace CalleVia.Tests
{
    public class CalleViaJobsTests
    {
        // Program.Main hands any argument to the runner: the library's help option is known, anything else is an error.
        [Fact]
        public void CommandLineMode_ParsesArgumentsAndReturnsExitCode()
        {
            Assert.Equal(0, CLIAppRunner.Run(new[] { "--help" }));
            Assert.NotEqual(0, CLIAppRunner.Run(new[] { "--no-such-option" }));
        }

        // The sign-in window remembers the last password login (and the auto sign-in flag) in the encrypted profile.
        [Fact]
        public async Task RememberedUser_IsSavedEncryptedAndLoadedBack()
        {
            // On Unix, .NET takes ApplicationData from XDG_CONFIG_HOME, so the profile written by
            // SaveUser and the path read back below both fall inside this throwaway folder.
            var home = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "callevia-profile-" + Guid.NewGuid().ToString("N"))).FullName;
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", home);
            try
            {
                await new AutoLoginManager(null).SaveUser(LoginType.UserName, "cc-user", "secret-pwd", true);

                var profile = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "FENRINIX", "PlcnetTool", "profile");
                // The saved file must not hold the password as plain text, yet loading it back
                // must return the same flag, login type, account and password.
                Assert.DoesNotContain("secret-pwd", File.ReadAllText(profile));
                Assert.Equal((true, LoginType.UserName, "cc-user", "secret-pwd"), await new AutoLoginManager(null).LoadUsers());
            }
            finally
            {
                Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", null);
                Directory.Delete(home, true);
            }
        }

        // Before an update is installed, a running OPC server (found by its mutex) is told to close through its pipe
        // and its auto-start flag is cleared.
        [Fact]
        public async Task UpdateClosesRunningOpcServerThroughItsPipe()
        {
            var dir = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "callevia-opc-" + Guid.NewGuid().ToString("N"))).FullName;
            var oldDir = Environment.CurrentDirectory;
            Directory.CreateDirectory(Path.Combine(dir, "opcserver86", "config"));
            File.WriteAllText(Path.Combine(dir, "opcserver86", "config", "config.json"), "{ \"IsAuto\": true }");
            // The config is read back below by a relative path, so the current directory has to be
            // the temporary folder while the helper runs.
            Environment.CurrentDirectory = dir;
            try
            {
                using var running = new Mutex(true, "EltaTia", out _);
                using var server = new NamedPipeServerStream(OpcHelper.OPC_PIPE_NAME, PipeDirection.InOut);
                var received = new byte[2];
                // The server side reads exactly the two command bytes and replies with two zero
                // bytes.
                var serverSide = Task.Run(() =>
                {
                    server.WaitForConnection();
                    server.Read(received, 0, 2);
                    server.Write(new byte[] { 0, 0 }, 0, 2);
                });

                OpcHelper.CloseOpcWithOutConnected();

                // WhenAny returns the server task only if it finished within five seconds, so a
                // helper that never connects fails here instead of hanging the run.
                Assert.Same(serverSide, await Task.WhenAny(serverSide, Task.Delay(5000)));
                Assert.Equal(OpcHelper.CloseCmd, received);
                Assert.False((bool)JObject.Parse(File.ReadAllText(Path.Combine("opcserver86", "config", "config.json")))["IsAuto"]);
            }
            finally
            {
                Environment.CurrentDirectory = oldDir;
                Directory.Delete(dir, true);
            }
        }
    }
}
