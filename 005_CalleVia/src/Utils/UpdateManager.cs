/*
 * Checks for newer application versions every two hours, publishes the outcome as a Prism event,
 * and downloads the update package. The constructor registers the "update" JSON config and starts
 * the timer. Each tick runs CheckUpdate and turns its result into Minor or Major advice.
 * CheckUpdate stores the download path in a shared field that DownloadFile reads, so a download
 * needs an earlier check that found a newer version. Disposing stops the timer.
 */
using System;
using System.Threading;
using System.Threading.Tasks;

using Prism.Events;

using CyroTo.AutoUpdate;
using CyroTo.AutoUpdate.Configurations;
using CyroTo.Configurations;

using CalleVia.Events;

namespace CalleVia.Utils
{
    public class UpdateManager : IDisposable
    {
        #region Fields

        const string LOG_GROUP = nameof(UpdateManager);
        readonly UpdateServiceAPI updateServiceAPI;
        readonly CyroTo.Abstractions.ISimpleLogger logger;
        readonly ConfigHelper configHelper;
        readonly UpdateCheckedEvent updateCheckedEvent;
        /// <summary>
        /// Not readonly, unlike the other fields; it is released in Dispose(bool).
        /// </summary>
        Timer timer;

        #endregion Fields

        #region Constructors

        public UpdateManager(UpdateServiceAPI updateServiceAPI, CyroTo.Abstractions.ISimpleLogger logger, IEventAggregator eventAggregator, ConfigHelper configHelper)
        {
            this.updateServiceAPI = updateServiceAPI;
            this.logger = logger ?? throw new ArgumentNullException(nameof(logger));
            this.configHelper = configHelper ?? throw new ArgumentNullException(nameof(configHelper));
            this.updateCheckedEvent = eventAggregator.GetEvent<UpdateCheckedEvent>();
            // CheckUpdate and DownloadFile read this config back under the "update" key, so that
            // key must stay the same in all three places.
            configHelper.AddJsonFileConfig<UpdateConfig>("update","update.json");

            // The first tick comes two hours after construction, then every two hours; the state
            // argument is not read by CheckTimer.
            timer = new Timer(CheckTimer, this, TimeSpan.FromHours(2), TimeSpan.FromHours(2));
        }

        #endregion Constructors

        #region Methods

        private void CheckTimer(object state)
        {
            try
            {
                // Blocks the thread-pool thread until the async check ends; a
                // System.Threading.Timer does not wait for a running callback, so a check longer
                // than two hours would overlap the next tick.
                var result = CheckUpdate().GetAwaiter().GetResult();

                switch(result.result)
                {
                    case UpdateResult.NoWithNew:
                        updateCheckedEvent.Publish(new UpdateCheckedEventArgs(result.version, UpdateAdvice.Minor));
                        break;
                    case UpdateResult.Yes:
                        updateCheckedEvent.Publish(new UpdateCheckedEventArgs(result.version, UpdateAdvice.Major));
                        break;
                    case UpdateResult.No:
                    default:
                        break;
                }
            }
            catch(Exception ex)
            {
                // Config, service or publish errors are logged here and swallowed, so the timer
                // keeps firing.
                logger.Error($"Check updates error!", ex, LOG_GROUP);
            }
        }
        public async Task<bool>
            StartUpdate()
        {
            return await Task.Run(()=> { return true; });
        }

        #endregion Methods

        #region IDisposable Support

        private bool disposedValue = false;

        protected virtual void Dispose(bool disposing)
        {
            // The flag makes repeated Dispose calls a no-op after the first.
            if(!disposedValue)
            {
                if(disposing)
                {
                    timer?.Dispose();
                }

                disposedValue = true;
            }
        }
        public void Dispose()
        {
            Dispose(true);
        }

        #endregion IDisposable Support

        /// <summary>
        /// Holds the package path from the last CheckUpdate that found a newer version, and null
        /// after any check that did not.
        /// </summary>
        private string? ftpPath;

        public async Task<(UpdateResult result,string? version)> CheckUpdate()
        {

            var updateConfig = await configHelper.GetJsonFileConfigAsync<UpdateConfig>("update");
            // A missing config or a missing Enable value counts as enabled; only an explicit false
            // skips the check.
            if(!(updateConfig?.Enable ?? true))
            {
                this.ftpPath = null;
                return (UpdateResult.No, null);
            }

            string? url = updateConfig?.ApiPath;
            string? version = App.GetCurrentVersion();
            // The current version goes to the service with a "v" prefix, e.g. 1.2.3 is sent as
            // "v1.2.3", while the local comparison below uses the bare string.
            var result = await updateServiceAPI.CheckUpdate(url,"v"+ version);
            if(UpdateServiceAPI.CheckVersionNewer(result.VersionNum, version) == false)
            {
                this.ftpPath = null;
                return (UpdateResult.No,null);
            }

            this.ftpPath = result.Path;
            // The service's advice decides the result: Yes is published as Major advice, and
            // NoWithNew as Minor.
            if(UpdateServiceAPI.CheckIfDownload(result.Advice, result.VersionNum, version))
            {
                return (UpdateResult.Yes,result.Version);
            }
            else
            {
                return (UpdateResult.NoWithNew, result.Version);
            }


        }

        internal async Task<string?> DownloadFile(Action<long> progressAction)
        {
            var updateConfig = await configHelper.GetJsonFileConfigAsync<UpdateConfig>("update");
            bool? credential = updateConfig?.Credential;
            updateConfig = await configHelper.GetJsonFileConfigAsync<UpdateConfig>("update");
            string? user = updateConfig?.FtpUser;
            var ftpPwd = (await configHelper.GetJsonFileConfigAsync<UpdateConfig>("update"))?.FtpPwd;
            // ftpPath must already be set by a successful CheckUpdate; if it is null, new Uri
            // throws before any download starts.
            return await UpdateServiceAPI.DownloadFileFtp(new Uri(this.ftpPath!), credential: credential, login: user, passwd: ftpPwd!, progressAction: progressAction);
        }
    }
}
