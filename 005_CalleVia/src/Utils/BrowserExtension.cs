using System.Diagnostics;

namespace CalleVia
{
    public static class BrowserExtension
    {
        /// <summary>
        /// Opens the url in the user's default browser.
        /// </summary>
        public static void OpenBrowser(string url)
        {
            Process.Start(new ProcessStartInfo(url) { UseShellExecute = true });
        }
    }
}
