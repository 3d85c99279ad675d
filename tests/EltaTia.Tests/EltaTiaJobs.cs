using System.Data;
using System.Diagnostics;
using System.IO;
using System.IO.Pipes;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using EltaTia.AutoUpdate;
using EltaTia.CloudAPIs;
using EltaTia.Exceptions;
using EltaTia.Models;
using EltaTia.Mqtt;
using EltaTia.opc;
using EltaTia.Utils;
using Newtonsoft.Json.Linq;
using Xunit;

namespace EltaTia.Tests
{
    /// <summary>
    /// EltaTia's jobs against the cloud stand-in (accounts, gateways and data points of its seed.json).
    /// </summary>
    public class EltaTiaJobs : IClassFixture<EltaTiaCloud>
    {
        private readonly EltaTiaCloud cloud;

        public EltaTiaJobs(EltaTiaCloud cloud) => this.cloud = cloud;

        /// <summary>A typed password as BaseLogin sends it.</summary>
        private static string Md5(string pwd) => fenrinixCommon.MD5Encrypt(pwd).ToLower();

        /// <summary>
        /// A cert sign-in, then what frmMain does with it: gateways, data points, their servers and
        /// last values (fenrinixCommon.getAPI), then the OPC tags.
        /// </summary>
        private static void SignInAndLoad()
        {
            // Sets the same static sign-in state that frmMain would have after a cert login, so
            // getAPI and the MQTT calls can run without a form.
            var login = new CertAPI().LoginByPasswordToMp("alice", Md5("alice-pass"));
            GlobalStore.Intrance.Set("LOGINTYPE", true);
            GlobalHelper.Token = login.UTtoken;
            GlobalHelper.userName = login.Account;
            // dtDeviceInfo is static and outlives each test; adding the columns a second time
            // would throw DuplicateNameException.
            if (fenrinixCommon.dtDeviceInfo.Columns.Count < 1) // as the login forms make it
            {
                fenrinixCommon.dtDeviceInfo.Columns.Add("deviceId", typeof(string));
                fenrinixCommon.dtDeviceInfo.Columns.Add("name", typeof(string));
                fenrinixCommon.dtDeviceInfo.Columns.Add("onlineStatus", typeof(string));
            }
            fenrinixCommon.deviceids.Clear();
            fenrinixCommon.dtDeviceInfo.Rows.Clear();
            fenrinixCommon.getAPI(new CloudAPI(), new HubAPI());
            // A fresh server object each time; createTag turns every loaded data point into an
            // OPClib tag, whose handle lisTagInfo then holds.
            frmMain.osi = new OpcServerImpl();
            frmMain.osi.createTag(fenrinixCommon.lisDpInfo);
        }

        [Fact]
        public void CertSignIn_WithPassword_AndAWrongOneIsRefusedWithTheServersMessage()
        {
            var certAPI = new CertAPI();
            var login = certAPI.LoginByPasswordToMp("alice", Md5("alice-pass"));
            Assert.Equal("alice", login.Account);
            Assert.False(GlobalHelper.TokenOverdue(login.UTtoken));
            var refused = Assert.Throws<FenrinixApiException>(() => certAPI.LoginByPasswordToMp("alice", Md5("wrong")));
            Assert.Equal("[1]wrong account or password", refused.Message);
        }

        [Fact]
        public void CertSignIn_WithTheSmsCodeSent()
        {
            var certAPI = new CertAPI();
            Assert.Equal("verification code sent", certAPI.SendVerCode("13800000001"));
            // lastcode gives the code only when the username matches the last number a code was
            // sent to; otherwise the code is null.
            string code = JObject.Parse(cloud.Get("/standin/lastcode?username=13800000001"))["code"].ToString();
            Assert.Equal("alice", certAPI.LoginByVercodeToMp("13800000001", code).Account);
        }

        [Fact]
        public void CloudUserSignIn()
        {
            Assert.Equal("ccuser", new CloudAPI().LoginByPassword("ccuser", Md5("cc-pass")).Account);
        }

        [Fact]
        public void RememberedPassword_IsFilledInForTheSavedUser_AndDroppedWhenNotRemembered()
        {
            var users = UserBinHelper.Intrance;
            // The saved-users file is process-wide, so it is emptied before the test and again
            // after it.
            users.Clear();
            users.ReadUsers();
            users.AddSaveUser("alice", "alice-pass", true, LoginType.PhoneEmail);
            // Same name under another login type: a second entry, not an overwrite, which is why
            // two users remain at 692.
            users.AddSaveUser("alice", "other", true, LoginType.UserPwd);
            Assert.Equal("alice-pass", users.ReadUser("alice", LoginType.PhoneEmail).Password);
            // The remembered password must not appear as typed in the saved file.
            Assert.DoesNotContain("alice-pass", File.ReadAllText(users.FilePath));
            // Saving with remember off keeps the user but blanks the password.
            users.AddSaveUser("alice", "alice-pass", false, LoginType.PhoneEmail);
            Assert.Equal("", users.ReadUser("alice", LoginType.PhoneEmail).Password);
            Assert.Equal(2, users.ReadUsers().Count);
            users.Clear();
        }

        [Fact]
        public void AfterSignIn_GatewaysAndDataPointsBecomeTags_AndTheOpcServerStartIsRefusedByTheLicenceCheck()
        {
            SignInAndLoad();
            Assert.Equal(new[] { "PLC-510-A", "PLC-210-B", "PLC-510-Lab" }, fenrinixCommon.dtDeviceInfo.Rows.Cast<DataRow>().Select(r => r["name"]));
            Assert.Equal($"tcp://127.0.0.1:{cloud.MqttPort}/", fenrinixCommon.lisMqttDevid.Single().Url);
            var temperature = fenrinixCommon.lisTagInfo.Single(t => t.TagName == "PLC-510-A.PLC1.Temperature");
            Assert.Equal((short)21, OPClib.Tags[temperature.TagHandle].Value);
            Assert.Equal(3, fenrinixCommon.lisTagInfo.Count);

            Assert.False(frmMain.osi.StartOpcServer());
            Assert.Contains(fenrinixCommon.logInfosQueue.ToArray(), l => l.LogMessage.Contains("Wrong Serial Number"));
        }

        [Fact]
        public void Mqtt_AGatewaysUploadUpdatesItsTag_AndGoingOfflineMarksItsTagsNotConnected()
        {
            SignInAndLoad();
            // The field is static, so the update thread is started only by the first test that
            // needs it and never twice.
            if (OpcServerImpl.OpcDataUpdateThread == null)
            {
                OpcServerImpl.OpcDataUpdateThread = new Thread(OpcServerImpl.updateOpcTag) { IsBackground = true };
                OpcServerImpl.OpcDataUpdateThread.Start();
            }
            // The client id is "APP:" plus the given id plus the user name: "abc123" and "alice"
            // give "APP:abc123alice".
            MqttManager.InitMqtt(fenrinixCommon.lisMqttDevid[0], GlobalHelper.userName, GlobalHelper.PwdOrToken, "abc123", new CloudAPI());
            Assert.Contains(MqttManager.lisconnectedMqtt, c => c.clientId == "APP:abc123alice");

            var power = fenrinixCommon.lisTagInfo.Single(t => t.TagName == "PLC-210-B.Meter.Power");
            cloud.Post("/standin/gateway/01401400000000000002/data?id=5101&value=7.25");
            // The tag holds a boxed float, so 7.25f.Equals is used; a boxed double 7.25 would not
            // compare equal.
            Assert.True(EltaTiaCloud.Until(() => 7.25f.Equals(OPClib.Tags[power.TagHandle].Value), 10));

            cloud.Post("/standin/gateway/01401400000000000002/online?value=0");
            // Offline status sets quality 8, OPC DA's Bad Not Connected.
            Assert.True(EltaTiaCloud.Until(() => OPClib.Tags[power.TagHandle].Quality == 8, 10));
            Assert.Equal(TagQuality.BadNotConnected, power.TagQuality);
            // Put back online so that the gateway is in its seeded state again for the steps and
            // tests that follow.
            cloud.Post("/standin/gateway/01401400000000000002/online?value=1");

            // A dropped broker connection is made again by the next InitMqtt, which frmMain's GetApi runs.
            cloud.Post("/standin/mqtt/kick?clientId=" + System.Uri.EscapeDataString("APP:abc123alice"));
            Assert.True(EltaTiaCloud.Until(() => !MqttManager.mqttClients.Values.Single().mqttClient.IsConnected, 10));
            MqttManager.InitMqtt(fenrinixCommon.lisMqttDevid[0], GlobalHelper.userName, GlobalHelper.PwdOrToken, "abc123", new CloudAPI());
            cloud.Post("/standin/gateway/01401400000000000002/data?id=5101&value=8.5");
            Assert.True(EltaTiaCloud.Until(() => 8.5f.Equals(OPClib.Tags[power.TagHandle].Value), 10));
        }

        [Fact]
        public void UpdateCheck_FindsTheNewerVersion()
        {
            var update = new UpdateAPI().CheckUpdateResult("v1.0.0.0");
            Assert.Equal("normal", update.Advice);
            Assert.True(UpdateAPI.CheckVersionNewer(update.VersionNum, "1.0.0.0"));
            Assert.False(UpdateAPI.CheckVersionNewer(update.VersionNum, "9.9.9.0"));
        }

        [Fact]
        public void StartedByCalleVia_SignsInAtOnce_ASecondStartEnds_AndTheCloseCommandEndsIt()
        {
            string exe = Path.Combine(System.AppDomain.CurrentDomain.BaseDirectory, "EltaTia.exe");
            // Under Mono the start-up .vbs is written to the working folder.
            string work = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "eltatia-tests")).FullName;
            string token = new CertAPI().LoginByPasswordToMp("alice", Md5("alice-pass")).UTtoken;
            // 1: cloud user with its password (frmLoginCloud); 0: cert account with its token (frm_Login).
            // As CalleVia starts it, the password or token comes on standard input.
            foreach (var (args, secret, signedIn) in new[] { ("1 ccuser", "cc-pass", "user ccuser: accepted"), ("0 alice", token, "user alice: accepted") })
            {
                int seen = cloud.Output.Count;
                // xvfb-run -a gives the WinForms program a virtual display; the secret is written
                // as one line and input is then closed.
                var first = Process.Start(new ProcessStartInfo("xvfb-run", $"-a mono \"{exe}\" {args}") { UseShellExecute = false, RedirectStandardInput = true, WorkingDirectory = work });
                first.StandardInput.WriteLine(secret);
                first.StandardInput.Close();
                try
                {
                    Assert.True(EltaTiaCloud.Until(() => cloud.Output.Skip(seen).Any(l => l.Contains(signedIn)), 90));

                    var second = Process.Start(new ProcessStartInfo("mono", $"\"{exe}\"") { UseShellExecute = false, WorkingDirectory = work });
                    // A second start without arguments must end by itself with exit code 0 while
                    // the first still runs.
                    Assert.True(second.WaitForExit(20000));
                    Assert.Equal(0, second.ExitCode);

                    using (var pipe = new NamedPipeClientStream(".", "OpcOperationPipe", PipeDirection.InOut))
                    {
                        pipe.Connect(5000);
                        // The close command on the first instance's pipe; it must answer with two
                        // zero bytes and then exit.
                        pipe.Write(new byte[] { 0, 1 }, 0, 2);
                        var reply = new byte[2];
                        Assert.Equal(2, pipe.Read(reply, 0, 2));
                        Assert.Equal(new byte[] { 0, 0 }, reply);
                    }
                    Assert.True(first.WaitForExit(20000));
                }
                finally
                {
                    // A first instance left running is killed so that it does not hold the pipe
                    // during the loop's next pass.
                    if (!first.HasExited)
                    {
                        first.Kill();
                    }
                }
            }
        }
    }
}
