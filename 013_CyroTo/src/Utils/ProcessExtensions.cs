using System;
using System.Diagnostics;
using System.Threading.Tasks;

namespace CyroTo.Utils
{
    /// <summary>
    /// Runs outside tools (devcon, usbip, installers) without a window.
    /// </summary>
    public static class ProcessExtensions
    {
        /// <summary>
        /// Runs the tool to its end and returns its standard output.
        /// </summary>
        public static string Output(string exe, string args, out int exitCode, out string error, string workingDir = null)
        {
            using (var process = Process.Start(CreateStartInfo(exe, args, workingDir)))
            {
                var err = process.StandardError.ReadToEndAsync();
                var output = process.StandardOutput.ReadToEnd();
                process.WaitForExit();
                error = err.Result;
                exitCode = process.ExitCode;
                return output;
            }
        }

        /// <summary>
        /// Starts a long-running tool whose output lines go to the handlers; state tells whether it started.
        /// Exited is raised whether or not a handler is given here.
        /// </summary>
        public static Process RunChild(string exe, string args, ref bool state, string workingDir,
            DataReceivedEventHandler output, DataReceivedEventHandler error, EventHandler exited)
        {
            var process = new Process { StartInfo = CreateStartInfo(exe, args, workingDir), EnableRaisingEvents = true };
            if (output != null) process.OutputDataReceived += output;
            if (error != null) process.ErrorDataReceived += error;
            if (exited != null) process.Exited += exited;
            state = process.Start();
            process.BeginOutputReadLine();
            process.BeginErrorReadLine();
            return process;
        }

        private static ProcessStartInfo CreateStartInfo(string exe, string args, string workingDir)
        {
            return new ProcessStartInfo(exe, args)
            {
                UseShellExecute = false,
                CreateNoWindow = true,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                WorkingDirectory = workingDir ?? string.Empty
            };
        }
    }
}
