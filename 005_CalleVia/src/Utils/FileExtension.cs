using System.Diagnostics;

namespace CalleVia
{
    public static class FileExtension
    {
        /// <summary>
        /// Opens the file with the program the shell associates with it (runs it for an installer);
        /// with wait the call returns only after that program has exited.
        /// </summary>
        public static void OpenFile(this string path, bool wait = false)
        {
            using var process = Process.Start(new ProcessStartInfo(path) { UseShellExecute = true });
            if (wait)
                process?.WaitForExit();
        }
    }
}
