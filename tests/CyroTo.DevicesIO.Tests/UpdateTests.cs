/*
 * Runs the update check and download against the shared Host: a 300000-byte file is placed in the
 * FTP root, update.json is loaded through ConfigHelper, CheckUpdate reads version 9.9.9 from the
 * cloud's API, and DownloadFileFtp fetches the returned Path with the configured FTP login while
 * reporting progress. Two theories pin down the version comparison, including pre-release
 * suffixes, and the rule for when to download.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using CyroTo.AutoUpdate;
using CyroTo.AutoUpdate.Configurations;
using CyroTo.Configurations;
using Xunit;

namespace CyroTo.DevicesIO.Tests
{
    /// <summary>Update check against the stand-in's update server, then the FTP download, as 005's UpdateManager runs them.</summary>
    [Collection("host")]
    public class UpdateTests
    {
        readonly Host host;

        public UpdateTests(Host host) => this.host = host;

        [Fact]
        public async Task CheckThenDownloadWithProgress()
        {
            // The bytes cycle through 0 to 255, so a shifted or truncated download fails the
            // equality check.
            var content = Enumerable.Range(0, 300000).Select(i => (byte)i).ToArray();
            File.WriteAllBytes(Path.Combine(host.WorkDir, "ftp", "CalleVia_9.9.9.zip"), content);
            var configHelper = host.Container.Resolve<ConfigHelper>();
            // The key must be registered before it is read; it maps to the update.json that Host
            // wrote.
            configHelper.AddJsonFileConfig<UpdateConfig>("update", "update.json");
            var config = await configHelper.GetJsonFileConfigAsync<UpdateConfig>("update");

            var result = await host.Container.Resolve<UpdateServiceAPI>().CheckUpdate(config.ApiPath, "v1.0.0");
            Assert.Equal("9.9.9", result.VersionNum);
            Assert.True(UpdateServiceAPI.CheckVersionNewer(result.VersionNum, "1.0.0"));
            // The seed's advice is "normal", not forced: the start-up check asks the user before downloading.
            Assert.False(UpdateServiceAPI.CheckIfDownload(result.Advice, result.VersionNum, "1.0.0"));

            var progress = new List<long>();
            var file = await UpdateServiceAPI.DownloadFileFtp(new Uri(result.Path), credential: config.Credential, login: config.FtpUser, passwd: config.FtpPwd, progressAction: p => progress.Add(p));
            Assert.Equal(content, File.ReadAllBytes(file));
            // The last report must be 100, and more than one report shows progress was reported
            // during the transfer and not only at its end.
            Assert.Equal(100, progress.Last());
            Assert.True(progress.Count > 1);
        }

        /// <summary>
        /// A pre-release of the same version is not newer, but a pre-release of a higher patch is:
        /// 1.2.3-beta against 1.2.3 gives false, while 1.2.4-beta against 1.2.3 gives true.
        /// </summary>
        [Theory]
        [InlineData("1.2.4", "1.2.3", true)]
        [InlineData("2.0.0", "1.9.9", true)]
        [InlineData("1.3.0", "1.2.9", true)]
        [InlineData("1.2.3", "1.2.3", false)]
        [InlineData("1.2.3-beta", "1.2.3", false)]
        [InlineData("1.2.4-beta", "1.2.3", true)]
        [InlineData("1.1.9", "1.2.0", false)]
        [InlineData("0.9.9", "1.0.0", false)]
        public void VersionNewer(string version, string current, bool newer)
        {
            Assert.Equal(newer, UpdateServiceAPI.CheckVersionNewer(version, current));
        }

        /// <summary>
        /// A download needs a newer version and then either force advice or isStart: normal with
        /// 1.2.4 downloads only at start, and force with 1.2.3 against current 1.2.3 never does.
        /// </summary>
        [Theory]
        [InlineData("force", "1.2.4", false, true)]
        [InlineData("normal", "1.2.4", false, false)]
        [InlineData("normal", "1.2.4", true, true)]
        [InlineData("force", "1.2.3", true, false)]
        public void DownloadOnlyNewerWhenForcedOrAtStart(string advice, string version, bool isStart, bool download)
        {
            Assert.Equal(download, UpdateServiceAPI.CheckIfDownload(advice, version, "1.2.3", isStart));
        }
    }
}
