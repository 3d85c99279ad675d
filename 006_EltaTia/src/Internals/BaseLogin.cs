/*
 * Runs the login flow for two kinds of login form. A public entry method reads the name, password
 * and config, checks them, saves the user, locks the form and starts a background thread. That
 * thread runs either the subclass's LoadProgram or LoadProgramCoreAuto, and the latter calls
 * LoadDecivesInfo. LoadDecivesInfo starts the OPC server, pages the device list into shared
 * fenrinixCommon tables, resolves the MQTT and history server addresses, loads data points, starts
 * LoadHis and closes the form with OK. Only one of loginForm and frmLoginCloud is set, chosen by
 * the constructor, and the later methods branch on which one is non-null.
 */
using Serilog.Events;
using System;
using System.Data;
using System.Threading;
using System.Windows.Forms;
using EltaTia.AutoUpdate;
using EltaTia.CloudAPIs;
using EltaTia.Configrations;
using EltaTia.Configurations;
using EltaTia.Exceptions;
using EltaTia.Models;
using EltaTia.Models.APIResult;
using EltaTia.Models.Devices;
using EltaTia.opc;
using EltaTia.Utils;

namespace EltaTia.Internals
{
    /// <summary>
    /// 基础登录操作
    /// </summary>
    internal abstract class BaseLogin
    {
        /// <summary>
        /// Hold the credentials read from the subclass controls on each login call; pwd is later
        /// replaced by its hashed form before it is handed to the worker thread.
        /// </summary>
        private string username = null;
        private string pwd = null;
        protected readonly frm_Login loginForm;
        protected readonly frmLoginCloud frmLoginCloud;
        /// <summary>
        /// Worker thread for the current attempt; each login call replaces this reference without
        /// joining the earlier thread.
        /// </summary>
        private Thread backgroundThread = null;
        protected CertAPI certAPI;
        protected CloudAPI cloudAPI;
        protected HubAPI HubAPI;
        protected UpdateAPI updateAPI;
        /// <summary>
        /// Counts consecutive FenrinixApiException failures on the current device in LoadHis to
        /// pick a longer back-off; it is reset to 0 whenever a device is finished or skipped.
        /// </summary>
        private int ReNum;
        /// <summary>
        /// Constructor for the certificate form; it leaves frmLoginCloud null, so only Login, not
        /// LoginCloud, can run on such an instance.
        /// </summary>
        protected BaseLogin(frm_Login loginForm)
        {
            this.loginForm = loginForm ?? throw new ArgumentNullException("loginForm");
            this.certAPI = new CertAPI();
            this.cloudAPI = new CloudAPI();
            this.HubAPI = new HubAPI();
            this.updateAPI = new UpdateAPI();
        }
        /// <summary>
        /// Constructor for the cloud form; it leaves loginForm null and certAPI unset, so
        /// LoadDecivesInfo and SetError take their frmLoginCloud branches.
        /// </summary>
        protected BaseLogin(frmLoginCloud frmLoginCloud)
        {
            this.frmLoginCloud = frmLoginCloud ?? throw new ArgumentNullException("frmLoginCloud");
            this.cloudAPI = new CloudAPI();
            this.HubAPI = new HubAPI();
            this.updateAPI = new UpdateAPI();
        }
        /// <summary>
        /// Source of Token, IsAuto, MqttUrl and HisUrl; GetConfigCoreAsync is used synchronously
        /// here and its result is read directly.
        /// </summary>
        private ConfigHelper configHelper= new ConfigHelper();
        /// <summary>
        /// Entry point for the cloud form, run on the UI thread because it touches controls
        /// directly. It validates before saving the user, can take the password from state's pwd
        /// member, hashes it with MD5 in lowercase and starts LoadProgramCore with the name, the
        /// hashed password and the configured token.
        /// </summary>
        public void LoginCloud(object state)
        {
            var config = configHelper.GetConfigCoreAsync();
            username = GetUserName();
            pwd = GetPwd();
            // Only the name is logged; the password is written as a fixed mask.
            fenrinixCommon.logInfosQueue.Add(new LogInfo(Serilog.Events.LogEventLevel.Information, string.Format("name:{0},pwd:{1}", username, "******")));
            var token = config.Token;
            var isAuto = config.IsAuto;
            if (!Verify())
            {
                return;
            }
            // The user is saved with the password as typed, before any state override or hashing.
            UserBinHelper.Intrance.AddSaveUser(username, pwd, GetCheRemPwd(), LoginType);

            if (state != null)
            {
                // state must expose a pwd member at runtime; if it is missing, the dynamic call
                // throws RuntimeBinderException.
                pwd = ((dynamic)state).pwd;
                fenrinixCommon.logInfosQueue.Add(new LogInfo(Serilog.Events.LogEventLevel.Information, string.Format("name:{0},pwd:{1}", username, "******")));
            }
            // Hashes whatever value pwd ends with, state override included, and lowercases the hex
            // that LoadProgram receives.
            pwd = fenrinixCommon.MD5Encrypt(pwd).ToLower();
           
            // Locks the inputs and shows progress before the worker starts; SetError undoes these
            // changes.
            frmLoginCloud.SetProcessHeight(false);
            frmLoginCloud.groupBox1.Enabled = false;
            frmLoginCloud.paProcess.Visible = true;
            frmLoginCloud.btnLogin.Enabled = false;

            // Marks the active login as the cloud path (false); Login stores true.
            GlobalStore.Intrance.Set("LOGINTYPE", false);

            // IsBackground lets the process exit without waiting for this thread.
            backgroundThread = new Thread(LoadProgramCore)
            {
                IsBackground = true
            };
            backgroundThread.Start(new StartLoginArg(username, pwd, token));
        }
        /// <summary>
        /// Entry point for the certificate form. With a non-null state it skips validation and
        /// hashing and passes state to LoadProgramCoreAuto. With a null state it validates unless
        /// the config's IsAuto is set, prepares the password and starts LoadProgramCore.
        /// </summary>
        public void Login(object state)
        {
            var config = configHelper.GetConfigCoreAsync();
            username = GetUserName();
            pwd = GetPwd();
            var token = config.Token;
            var isAuto = config.IsAuto;
            // The user is saved before any validation, unlike LoginCloud, where Verify runs first.
            UserBinHelper.Intrance.AddSaveUser(username, pwd, GetCheRemPwd(), LoginType);
            if (state != null)
            {
                loginForm.SetProcessHeight(false);
                loginForm.tabControl_certSelect.Enabled = false;
                loginForm.btnCertLogin.Enabled = false;
                loginForm.paProcess.Visible = true;

                GlobalStore.Intrance.Set("LOGINTYPE", true);

                backgroundThread = new Thread(LoadProgramCoreAuto)
                {
                    IsBackground = true
                };
                // state reaches the thread unchanged; its token and name members are read there.
                backgroundThread.Start(state);
            }
            else
            {
                if (!isAuto)
                {
                    if (!Verify())
                    {
                        return;
                    }
                }
                loginForm.SetProcessHeight(false);
                loginForm.tabControl_certSelect.Enabled = false;
               
                loginForm.paProcess.Visible = true;
                loginForm.btnCertLogin.Enabled = false;

                GlobalStore.Intrance.Set("LOGINTYPE",true);

                // Only the first tab's password is MD5-hashed and lowercased; on the other tabs it
                // passes unchanged apart from the fixed-value check below.
                if (loginForm.tabControl_certSelect.SelectedIndex == 0)
                {
                    pwd = fenrinixCommon.MD5Encrypt(pwd);
                }
                // This comparison runs before lowercasing, so the uppercase constant is matched
                // against the hash as MD5Encrypt returned it; a match sends an empty password
                // instead.
                if (pwd == "D41D8CD98F00B204E9800998ECF8427E")
                {
                    pwd = "";
                }
                if (loginForm.tabControl_certSelect.SelectedIndex == 0)
                {
                    pwd = pwd.ToLower();
                }

                backgroundThread = new Thread(LoadProgramCore)
                {
                    IsBackground = true
                };
                backgroundThread.Start( new StartLoginArg(username, pwd, token));
            }
        }
        /// <summary>
        /// Returns false and focuses the offending control only when the name or password is
        /// exactly the empty string; null or whitespace values pass. It shows a modal message, so
        /// it runs on the UI thread.
        /// </summary>
        private bool Verify()
        {
            if (("" == username))
            {
                MessageBox.Show("请输入用户名！");
                GetUserNameControl().Focus();
                return false;
            }
            if ((pwd == ""))
            {
                MessageBox.Show("请输入密码！");
                GetPwdControl().Focus();
                return false;
            }
            return true;
        }
        /// <summary>
        /// Subclass hooks: the getters supply the current control values, the control getters give
        /// focus after a failed check, and GetCheRemPwd and LoginType go to AddSaveUser.
        /// </summary>
        protected abstract string GetUserName();
        protected abstract string GetPwd();
        protected abstract Control GetUserNameControl();
        protected abstract Control GetPwdControl();
        protected abstract bool GetCheRemPwd();
        protected abstract LoginType LoginType { get; }
        /// <summary>
        /// Worker-thread wrapper around LoadProgram. An API exception shows its message and is
        /// logged, so the thread ends quietly; any other exception is logged and rethrown on this
        /// thread, where nothing above catches it. SetError is not called here.
        /// </summary>
        private void LoadProgramCore(object state)
        {
            try
            {
                var arg = (StartLoginArg)state;

                LoadProgram(arg); 
            }
            catch (FenrinixApiException ex)
            {
                MessageBox.Show(ex.Message);
                fenrinixCommon.logInfosQueue.Add(new LogInfo(Serilog.Events.LogEventLevel.Error, "LoadProgramCore--", ex));
            }
            catch (Exception ex)
            {
                fenrinixCommon.logInfosQueue.Add(new LogInfo(Serilog.Events.LogEventLevel.Error, "LoadProgramCore--", ex));
                throw ex;
            }
        }
        /// <summary>
        /// Implemented by subclasses; runs on the worker thread with the name, the prepared
        /// password and the configured token.
        /// </summary>
        protected abstract void LoadProgram(StartLoginArg arg);

        
        /// <summary>
        /// Auto-login path run on the worker thread. The dynamic state must carry token and name
        /// members. An overdue token or an empty name shows a message and asks the application to
        /// exit.
        /// </summary>
        private void LoadProgramCoreAuto(object state)
        {
            dynamic argState = state;
            try
            {
                loginForm.SetProgressData(1);
                GlobalHelper.Token = argState.token;
                if (GlobalHelper.TokenOverdue(argState.token) == true)
                {
                    MessageBox.Show("PLCNET510上位机传入密码已过期！OPC软件无法启用！");
                    Application.Exit();
                }
                if (argState.name == "")
                {
                    MessageBox.Show("PLCNET510上位机用户名为空！OPC软件无法启用！");
                    Application.Exit();
                }
                GlobalHelper.userName = argState.name;
                LoadDecivesInfo(argState.token);
            }
            catch (ThreadAbortException ex)
            {
                fenrinixCommon.logInfosQueue.Add(new LogInfo(Serilog.Events.LogEventLevel.Error, "LoadProgramCoreAuto--", ex));
                SetError();
            }
            catch (FenrinixApiException ex)
            {
                fenrinixCommon.logInfosQueue.Add(new LogInfo(Serilog.Events.LogEventLevel.Error, "LoadProgramCoreAuto--", ex));
                MessageBox.Show(ex.Message);
            }
            catch (Exception ex)
            {
                fenrinixCommon.logInfosQueue.Add(new LogInfo(Serilog.Events.LogEventLevel.Error, "LoadProgramCoreAuto--", ex));
            }
            finally
            {
                // Runs on every exit path, success included; SetError does nothing for a form
                // whose handle is not created.
                SetError();
            }
        }
        /// <summary>
        /// Builds the shared device state after login and reports progress 30, 50, 80 and 100 to
        /// whichever form is set. Any null API result shows a message, calls SetError and returns
        /// early, skipping the later steps and the closing of the form.
        /// </summary>
        protected void LoadDecivesInfo(string token)
        {
            var config = configHelper.GetConfigCoreAsync();
            frmMain.osi = new OpcServerImpl();
            frmMain.osi.StartOpcServer();
            if (GlobalHelper.TokenOverdue(token) == true)
            {
                try
                {
                    // If the refresh throws or returns null, the old token is kept and used below;
                    // the failure is only logged.
                    token = cloudAPI.RefreshToken(token, false);
                    if (token != null)
                    {
                        GlobalHelper.Token = token;
                        configHelper.SaveTokenConfigAsync(GlobalHelper.Token);
                    }
                }
                catch (Exception e)
                {
                    fenrinixCommon.logInfosQueue.Add(new LogInfo(Serilog.Events.LogEventLevel.Error, "RefreshToken_Exception:", e));
                }
            }
            GlobalHelper.Token = token;
            // The first request uses offset 0 and limit 0; later pages ask for 200 devices
            // starting at the number of ids already collected.
            int offset = 0;
            int limit = 0;
            while (true)
            {
                GetDevsResult getDevsResult = cloudAPI.GetDevs(token, offset, limit);
                if (getDevsResult == null)
                {
                    MessageBox.Show("获取设备列表失败！");
                    SetError();
                    return;
                }

                // An empty page ends the login with an error, even when it is a later page.
                if (getDevsResult.Dev.Length == 0)
                {
                    MessageBox.Show("该账号下没有设备，请添加设备再使用！");
                    SetError();
                    return;
                }
                for (int i = 0; i < getDevsResult.Dev.Length; i++)
                {
                    Dev dev = getDevsResult.Dev[i];
                    // When the table already has rows, a device is added only if no row matches
                    // both its id and its name; single quotes are doubled for the DataTable.Select
                    // filter. Each row holds the id, the name and a status text chosen by
                    // OnlineStatus == 1.
                    if (fenrinixCommon.dtDeviceInfo.Rows.Count > 0)
                    {

                        if (fenrinixCommon.dtDeviceInfo.Select("deviceId='" + (dev.Devid + "").Replace("'", "''") + "' and name='" + (dev.Name + "").Replace("'", "''") + "'").Length == 0)
                        {
                            fenrinixCommon.dtDeviceInfo.Rows.Add(new object[] { dev.Devid, dev.Name.ToString(), dev.OnlineStatus == 1 ? "在线" : "离线" });
                            fenrinixCommon.deviceids.Add(dev.Devid);
                        }

                    }
                    else
                    {
                        fenrinixCommon.dtDeviceInfo.Rows.Add(new object[] { dev.Devid, dev.Name, dev.OnlineStatus == 1 ? "在线" : "离线" });
                        fenrinixCommon.deviceids.Add(dev.Devid);
                    }
                }
                // Paging stops once the collected ids reach Total. Example: with Total 450 and 100
                // ids from the first page, the next call uses offset 100 and limit 200, 500 ms
                // later.
                if (getDevsResult.Total > fenrinixCommon.deviceids.Count)
                {
                    limit = 200;
                    offset = fenrinixCommon.deviceids.Count;
                }
                else
                {
                    break;
                }
                Thread.Sleep(500);
            }
            if (loginForm != null)
            {
                loginForm.SetProgressData(30);

            }
            else
            {
                frmLoginCloud.SetProgressData(30);
            }

            // The hub lookup is used unless both MqttUrl and HisUrl are configured; with both set,
            // every device id is mapped to those two URLs.
            if (string.IsNullOrEmpty(config.MqttUrl) || string.IsNullOrEmpty(config.HisUrl))
            {
                GetDevServerAddrResult[] mqttResult = HubAPI.GetDevServerAddr(fenrinixCommon.deviceids.ToArray(), HubGetDevServerAddrQueryFlag.Mqtt);
                if (mqttResult == null)
                {
                    MessageBox.Show("获取设备连接MQTT服务器地址失败！");
                    SetError();
                    return;
                }
                fenrinixCommon.ParseServerAddr(mqttResult, HubGetDevServerAddrQueryFlag.Mqtt);
                GetDevServerAddrResult[] hisResult = HubAPI.GetDevServerAddr(fenrinixCommon.deviceids.ToArray(), HubGetDevServerAddrQueryFlag.History);
                if (hisResult == null)
                {
                    MessageBox.Show("获取历史记录查询服务器地址失败！");
                    SetError();
                    return;
                }
                fenrinixCommon.ParseServerAddr(hisResult, HubGetDevServerAddrQueryFlag.History);
            }
            else
            {
                var url1 = config.MqttUrl;
                var url2 = config.HisUrl;

                // Uri parsing throws UriFormatException for a malformed MqttUrl; HisUrl is used as
                // given, without this parsing.
                var webAddr = new Uri(url1).ToString();

                fenrinixCommon.lisMqttDevid.Add(new DevIdAndUrl(webAddr, fenrinixCommon.deviceids));
                fenrinixCommon.lisHisDevid.Add(new DevIdAndUrl(url2, fenrinixCommon.deviceids));
            }

            if (loginForm != null)
            {
                loginForm.SetProgressData(50);
            }
            else
            {
                frmLoginCloud.SetProgressData(50);
            }
            
            // Uses GlobalHelper.Token, which holds the refreshed token when the refresh succeeded.
            GetDataPointInfoByDeviceResult dataPintResult = cloudAPI.GetDataPointInfoByDevice(fenrinixCommon.deviceids.ToArray(), GlobalHelper.Token);
            if (dataPintResult == null)
            {
                MessageBox.Show("获取数据点列表失败！");
                SetError();
                return;
            }
            fenrinixCommon.ParseDataPoint(dataPintResult);
            if (loginForm != null)
            {
                loginForm.SetProgressData(80);
            }
            else
            {
                frmLoginCloud.SetProgressData(80);
            }

            // LoadHis runs on its own thread, stored in fenrinixCommon.loadHisThread and left a
            // foreground thread because IsBackground is not set.
            fenrinixCommon.loadHisThread = new Thread(LoadHis);
            fenrinixCommon.loadHisThread.Start();
            if (loginForm != null)
            {
                loginForm.SetProgressData(100);
            }
            else
            {
                frmLoginCloud.SetProgressData(100);
            }

            Thread.Sleep(2000);
            if (loginForm != null)
            {
                // DialogResult is set on this worker thread, after ErrorFlag: under Mono setting it
                // closes the modal form at once. Close goes through BeginInvoke because the form
                // belongs to the UI thread, and it is skipped if the handle was never created.
                if (loginForm.IsHandleCreated)
                {
                    loginForm.ErrorFlag = false;
                    loginForm.DialogResult = DialogResult.OK;
                    loginForm.BeginInvoke(new Action(delegate ()
                    {
                        loginForm.Close();
                    }));
                }
            }
            else
            {
                if (frmLoginCloud.IsHandleCreated)
                {
                    frmLoginCloud.ErrorFlag = false;
                    frmLoginCloud.DialogResult = DialogResult.OK;
                    frmLoginCloud.BeginInvoke(new Action(delegate ()
                    {
                        frmLoginCloud.Close();
                    }));
                }
            }

        }
        /// <summary>
        /// Hides the progress panel, re-enables the inputs and login button and restores the panel
        /// height. The change is posted to the UI thread with BeginInvoke, and nothing happens when
        /// the form has no handle.
        /// </summary>
        protected void SetError()
        {
            if (loginForm != null)
            {
                if (loginForm.IsHandleCreated)
                {
                    loginForm.BeginInvoke(new Action(delegate ()
                    {
                        loginForm.paProcess.Visible = false;
                        loginForm.tabControl_certSelect.Enabled = true;

                        loginForm.btnCertLogin.Enabled = true;
                        loginForm.SetProcessHeight(true);
                    }));
                }
            }
            else
            {
                if (frmLoginCloud.IsHandleCreated)
                {
                    frmLoginCloud.BeginInvoke(new Action(delegate ()
                    {
                        frmLoginCloud.paProcess.Visible = false;
                        frmLoginCloud.groupBox1.Enabled = true;

                        frmLoginCloud.btnLogin.Enabled = true;
                        frmLoginCloud.SetProcessHeight(true);
                    }));
                }              
            }
        }
        #region 其他
        /// <summary>
        /// Fetches the last value of each device's data points from the history servers and writes
        /// them into the OPC tags. It polls every 10 ms until lisDpInfo and lisTagInfo hold the
        /// same count, then walks lisHisDevid by URL and by device. urlindex and deviceindex
        /// persist across retries, so after an API error the loops resume at the device that
        /// failed.
        /// </summary>
        private void LoadHis()
        {
            while (fenrinixCommon.lisDpInfo.Count != fenrinixCommon.lisTagInfo.Count)
            {
                Thread.Sleep(10);
            }
            int urlindex = 0;
            int deviceindex = 0;
            while (true)
            {
                try
                {
                    for (int urlPos = urlindex; urlPos < fenrinixCommon.lisHisDevid.Count; urlPos++)
                    {
                        DevIdAndUrl urls = fenrinixCommon.lisHisDevid[urlPos];
                        for (int devicePos = deviceindex; devicePos < urls.DevId.Count; devicePos++)
                        {
                            string dev = urls.DevId[devicePos];
                            var lisData = fenrinixCommon.lisDpInfo.FindAll(tx => tx.DevId == dev);
                            // A device with no data points, or one whose request returns null, is
                            // skipped without a retry.
                            if (lisData.Count == 0)
                            {
                                deviceindex++;
                                ReNum = 0;
                                continue;
                            }
                            GetlastDatapointResult uploadResult = HubAPI.GetlastDatapoint(lisData, urls.Url, GlobalHelper.Token);
                            if (uploadResult == null)
                            {
                                deviceindex++;
                                ReNum = 0;
                                continue;
                            }
                            fenrinixCommon.logInfosQueue.Add(new LogInfo(LogEventLevel.Information, dev + " --获取数据点值请求成功！"));
                            fenrinixCommon.ParseDpLastValue(uploadResult);
                            deviceindex++;
                            ReNum = 0;
                            foreach (DataPointInfo dataPointInfo in lisData)
                            {
                                if (dataPointInfo != null)
                                {
                                    TagInfo tag = fenrinixCommon.lisTagInfo.Find(tx => tx.Datapointid == dataPointInfo.DpId);
                                    if (tag != null)
                                    {
                                        // A tag is updated only while its value is still the
                                        // string "0", or for any point whose DpType is "0".
                                        if ((tag.TagValue.ToString() == "0") || dataPointInfo.DpType == "0")
                                        {
                                            switch (dataPointInfo.DpType)
                                            {
                                                // For type "0", data of false in any case leaves the
                                                // tag unchanged; otherwise the value is set, and the
                                                // tag is queued only if its quality is Good.
                                                case "0":
                                                    if (dataPointInfo.Data.ToString().ToLower() == "false")
                                                    {
                                                        continue;
                                                    }
                                                    tag.TagValue = dataPointInfo.Data;
                                                    if (tag.TagQuality == TagQuality.Good)
                                                    {
                                                        fenrinixCommon.UpdateTagInfoQueue.Add(tag);
                                                    }
                                                    continue;
                                                // Other types skip empty data; a non-empty value is
                                                // set and queued under the same Good-quality rule.
                                                default:
                                                    if (dataPointInfo.Data.ToString() == "")
                                                    {
                                                        continue;
                                                    }
                                                    tag.TagValue = dataPointInfo.Data;
                                                    if (tag.TagQuality == TagQuality.Good)
                                                    {
                                                        fenrinixCommon.UpdateTagInfoQueue.Add(tag);
                                                    }
                                                    break;
                                            }
                                        }
                                    }
                                }
                            }
                        }
                        // Once a URL's devices are done, the device index restarts at 0 for the
                        // next URL.
                        urlindex++;
                        deviceindex = 0;
                    }
                }
                catch (FenrinixApiException uex)
                {
                    fenrinixCommon.logInfosQueue.Add(new LogInfo(LogEventLevel.Error, "LoadHis()-----", uex));
                    // Back-off for the same device waits 15, 20, 25 and then 30 seconds; the fifth
                    // consecutive failure resets ReNum and moves on to the next device. Example:
                    // ReNum 2 sleeps 25 s and becomes 3, while ReNum 4 skips the device.
                    if (ReNum == 0)
                    {
                        Thread.Sleep(15000);
                        ReNum++;
                    }
                    else if (ReNum == 1)
                    {
                        Thread.Sleep(20000);
                        ReNum++;
                    }
                    else if (ReNum == 2)
                    {
                        Thread.Sleep(25000);
                        ReNum++;
                    }
                    else if (ReNum == 3)
                    {
                        Thread.Sleep(30000);
                        ReNum++;
                    }
                    else
                    {
                        ReNum = 0;
                        deviceindex++;
                    }
                    continue;
                }
                catch (Exception ex)
                {
                    // Any other exception is logged and ends the loop through the break below,
                    // just as finishing every URL does.
                    fenrinixCommon.logInfosQueue.Add(new LogInfo(LogEventLevel.Error, "LoadHis()-----", ex));
                }
                break;
            }
        }
        #endregion
    }
}
