using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using EltaTia.AutoUpdate;
using EltaTia.CloudAPIs;
using EltaTia.Configurations;
using EltaTia.CusControl;
using EltaTia.Mqtt;
using EltaTia.opc;
using EltaTia.Utils;

namespace EltaTia
{
    /// <summary>
    /// Main window after sign-in: makes the OPC tags of the loaded data points, starts the tag
    /// update thread, the MQTT clients, the update check and the periodic reload of gateways and
    /// data points, and shows the gateways.
    /// </summary>
    public class frmMain : Form
    {
        public static OpcServerImpl osi;
        /// <summary>
        /// Unknown items asked for by OPC clients, each logged once per client session.
        /// </summary>
        public static List<string> lisUnknownItem = new List<string>();
        /// <summary>
        /// Set once the tags are made; unknown items are only logged from then on.
        /// </summary>
        public static bool createTagFlag;
        /// <summary>
        /// While one of these is set the tag update thread holds off.
        /// </summary>
        public static bool restartOPCFlag;
        public static bool RefreshFlag;

        /// <summary>
        /// The 6-character app tag of this program's MQTT client ids.
        /// </summary>
        private static readonly string appTag = fenrinixCommon.random6Num();
        private readonly CloudAPI cloudAPI = new CloudAPI();
        private readonly HubAPI hubAPI = new HubAPI();
        private readonly UpdateAPI updateAPI = new UpdateAPI();
        /// <summary>
        /// Config updateCheckTime in seconds; 0 means no periodic reload.
        /// </summary>
        private readonly int getApiIntervalMs = new ConfigHelper().GetConfigCoreAsync().updateCheckTime * 1000;
        private System.Threading.Timer timerGetApi;

        public frmMain()
        {
            Text = fenrinixCommon.formTitle + " V" + Application.ProductVersion;
            Width = 800;
            Height = 500;
            var split = new SplitContainer { Dock = DockStyle.Fill, Orientation = Orientation.Horizontal };
            split.Panel1.Controls.Add(NewGrid(fenrinixCommon.dtDeviceInfo));
            // The tags (data points) with their values and quality, read again every second.
            var tags = new BindingSource { DataSource = fenrinixCommon.lisTagInfo };
            split.Panel2.Controls.Add(NewGrid(tags));
            new System.Windows.Forms.Timer { Interval = 1000, Enabled = true }.Tick += (s, e) => tags.ResetBindings(false);
            Controls.Add(split);
            Load += (s, e) => new Thread(Start) { IsBackground = true }.Start();
            FormClosed += (s, e) => CloseData();
        }

        private static DataGridViewForWs NewGrid(object dataSource) => new DataGridViewForWs
        {
            Dock = DockStyle.Fill,
            ReadOnly = true,
            AllowUserToAddRows = false,
            AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill,
            DataSource = dataSource
        };

        private void Start()
        {
            osi.createTag(fenrinixCommon.lisDpInfo);
            createTagFlag = true;
            OpcServerImpl.OpcDataUpdateThread = new Thread(OpcServerImpl.updateOpcTag) { IsBackground = true };
            OpcServerImpl.OpcDataUpdateThread.Start();
            InitMqtt();
            updateAPI.CheckUpdate(1);
            if (getApiIntervalMs > 0)
            {
                timerGetApi = new System.Threading.Timer(GetApi, null, getApiIntervalMs, -1);
            }
        }

        /// <summary>
        /// Connects to each broker that serves gateways and subscribes to their data and status.
        /// </summary>
        private void InitMqtt()
        {
            foreach (var devIdAndUrl in fenrinixCommon.lisMqttDevid.ToList())
            {
                MqttManager.InitMqtt(devIdAndUrl, GlobalHelper.userName, GlobalHelper.PwdOrToken, appTag, cloudAPI);
            }
        }

        /// <summary>
        /// Reloads gateways and data points, syncs the tags with them and subscribes to new
        /// gateways; re-armed when done.
        /// </summary>
        private void GetApi(object state)
        {
            try
            {
                RefreshFlag = true;
                // getAPI appends every gateway it gets and pages by the number of ids held.
                fenrinixCommon.deviceids.Clear();
                fenrinixCommon.dtDeviceInfo.Rows.Clear();
                fenrinixCommon.getAPI(cloudAPI, hubAPI);
                osi.createTag(fenrinixCommon.lisDpInfo);
            }
            catch (Exception ex)
            {
                fenrinixCommon.logInfosQueue.Add(new LogInfo(Serilog.Events.LogEventLevel.Error, "GetApi--", ex));
            }
            finally
            {
                RefreshFlag = false;
            }
            InitMqtt();
            timerGetApi.Change(getApiIntervalMs, -1);
        }

        /// <summary>
        /// Stops the OPC server and the MQTT clients.
        /// </summary>
        public static void CloseData()
        {
            osi?.StopOpcServer();
            new MqttManager().Dispose();
        }
    }
}
