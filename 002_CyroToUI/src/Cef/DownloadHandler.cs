/*
 * Sends browser downloads to a Downloads folder under the user profile and logs their progress.
 * OnBeforeDownload builds the target path from the suggested file name and continues with the save
 * dialog shown, so the user can still change it. OnDownloadUpdated writes a verbose progress line
 * on each update.
 */
using System;
using System.IO;

using CefSharp;

using CyroTo.Abstractions;

namespace CyroTo.UI.Cef
{
    public class DownloadHandler : IDownloadHandler
    {
        private readonly ISimpleLogger logger;

        public DownloadHandler(ISimpleLogger logger)
        {
            this.logger = logger;
        }

        public void OnBeforeDownload(IWebBrowser chromiumWebBrowser,
                                        IBrowser browser,
                                        DownloadItem downloadItem,
                                        IBeforeDownloadCallback callback)
        {
            // The folder is composed from the profile path plus a fixed "Downloads" segment.
            var path = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Downloads", downloadItem.SuggestedFileName);
            logger.Verbose($@"download file dir path {path}", nameof(DownloadHandler));
            callback.Continue(path, showDialog: true);
        }

        public void OnDownloadUpdated(IWebBrowser chromiumWebBrowser,
                                        IBrowser browser,
                                        DownloadItem downloadItem,
                                        IDownloadItemCallback callback)
        {
            // Doubles keep a zero or unknown TotalBytes from throwing. For example, 512 of 2048
            // bytes gives 0.25, which the P format shows as a percentage.
            double n = (double)downloadItem.ReceivedBytes / (double)(downloadItem.TotalBytes);

            // CurrentSpeed is divided by 1024 to show kilobytes per second.
            logger.Verbose($"ChromiumWebBrowser download file {downloadItem.ReceivedBytes}/{downloadItem.TotalBytes} {n:P} {downloadItem.CurrentSpeed / 1024.0}kb/s", nameof(DownloadHandler));
        }
    }
}
