using System;
using System.IO;

namespace CyroTo.Utils
{
    /// <summary>
    /// Paths of the outside tools installed with the product under %ProgramData%\FENRINIX\components.
    /// </summary>
    public static class ToolExternalsHelper
    {
        /// <summary>
        /// devcon.exe (Windows device console) for the OS bitness.
        /// </summary>
        public static string GetDevconExe()
        {
            return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "FENRINIX", "components", "devcon",
                Environment.Is64BitOperatingSystem ? "x64" : "x86", "devcon.exe");
        }
    }
}
