/*
 * Keeps one M2Mqtt client per broker URL in a shared static map, subscribes it to per-device data
 * topics and a per-user gateway status topic, and turns incoming messages into tag updates.
 * InitMqtt refreshes an expired token when token login is set, then reuses a connected client for
 * the URL or builds a new MqttClientWrapper, whose constructor connects and records the client id
 * and URL in lisconnectedMqtt. Status messages change device rows and tag quality, and data
 * messages change tag values; every change is pushed onto fenrinixCommon.UpdateTagInfoQueue.
 * Errors are written to fenrinixCommon.logInfosQueue instead of being thrown to callers.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Serilog.Events;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Data;
using System.Threading;
using System.Linq;
using System.Text;
using uPLibrary.Networking.M2Mqtt;
using uPLibrary.Networking.M2Mqtt.Messages;
using EltaTia.Models.Devices;
using EltaTia.opc;
using EltaTia.Utils;
using EltaTia.CloudAPIs;

namespace EltaTia.Mqtt
{
    /// <summary>
    /// Pairs a connected client's id with its broker URL so a later disconnect can be logged with
    /// the URL.
    /// </summary>
    public class ConnectedMqtt
    {
        public string clientId { get; set; }
        public string mqttUrl { get; set; }
    }
    internal class MqttManager : IDisposable
    {
        /// <summary>
        /// Shared by all MqttManager instances and keyed by the broker URL string, so there is at
        /// most one wrapper per URL.
        /// </summary>
        public static ConcurrentDictionary<string, MqttClientWrapper> mqttClients = new ConcurrentDictionary<string, MqttClientWrapper>();

        /// <summary>
        /// Filled by the wrapper constructor on each successful connect, and read by
        /// Mqtt_client_ConnectionClosed to map a client id back to its URL.
        /// </summary>
        public static List<ConnectedMqtt> lisconnectedMqtt = new List<ConnectedMqtt>();
        #region
        /// <summary>
        /// Connects, or reuses a connection, for devIdAndUrl.Url and subscribes at QoS 0 to each
        /// device's data topic and to the status topic for usrname. Any failure, including a broker
        /// that refused the login, ends up logged in the outer catch rather than thrown, so the
        /// caller cannot tell whether it worked.
        /// </summary>
        public static void InitMqtt(DevIdAndUrl devIdAndUrl, string usrname, string pwd, string appTag, CloudAPI cloudAPI)
        {
            try
            {
                // Token login applies only when the LOGINTYPE key exists and its stored value is
                // true, so both flags are needed; the wrapper constructor repeats the same test to
                // choose the password prefix.
                bool logintype = GlobalStore.Intrance.TryGetValue("LOGINTYPE", out bool temptype);
                try
                {
                    if (logintype == true && temptype == true && GlobalHelper.TokenOverdue(pwd) == true)
                    {
                        // On a successful refresh the new token replaces pwd before the connection
                        // is built; a null result keeps the old pwd.
                        string tempToken = cloudAPI.RefreshToken(pwd, false);
                        if (tempToken != null)
                        {
                            GlobalHelper.Token = tempToken;
                            pwd = GlobalHelper.Token;
                        }
                    }
                }
                catch (Exception ex)
                {
                    // A failed refresh is only logged, and the connect still goes ahead with the
                    // old pwd.
                    fenrinixCommon.logInfosQueue.Add(new LogInfo(LogEventLevel.Error, "RefreshToken_Exception:", ex));
                }
                Func<string, MqttClientWrapper> connect = k => new MqttClientWrapper(new Uri(k), usrname, pwd, appTag);
                // An existing wrapper for the URL is kept only while its client reports connected;
                // otherwise a fresh wrapper is built and stored in its place. The factory captures
                // pwd after any refresh.
                MqttClientWrapper client = mqttClients.AddOrUpdate(devIdAndUrl.Url, connect, (k, v) => (v.mqttClient != null && v.mqttClient.IsConnected) ? v : connect(k));
                if (client.mqttClient == null) { return; }
                // The wrapper constructor swallows connect errors, so a refused login shows up
                // here as an unconnected client; throwing sends it to the outer catch to be
                // logged.
                if (!client.mqttClient.IsConnected)
                {
                    throw new Exception("Exception connecting to the broker");
                }
                foreach (string deviceid in devIdAndUrl.DevId)
                {
                    // The id is out of SubDeviceids while its subscription is sent and goes back
                    // in afterwards; the receive handler only accepts data topics for ids in that
                    // collection.
                    fenrinixCommon.SubDeviceids.Remove(deviceid);
                    client.mqttClient.Subscribe(new[] { "/app/data/" + deviceid + "/u" }, new[] { (byte)0 });
                    Thread.Sleep(20);
                    fenrinixCommon.SubDeviceids.Add(deviceid);
                }
                //订阅网关在线状态
                client.mqttClient.Subscribe(new[] { "/app/status/" + usrname + "/u" }, new[] { (byte)0 });
                Thread.Sleep(20);
            }
            catch (Exception ex)
            {
                fenrinixCommon.logInfosQueue.Add(new LogInfo(LogEventLevel.Error, "MQTT Init Failed:", ex));
            }
        }

        /// <summary>
        /// Kept per instance, but the clients that Dispose stops are the static ones.
        /// </summary>
        private bool disposedValue;
        /// <summary>
        /// Stops every wrapper in the static mqttClients map, so disposing any MqttManager instance
        /// disconnects all brokers; the map keeps its entries. A second call on the same instance
        /// does nothing.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (!disposedValue)
            {
                if (disposing)
                {
                    foreach (var item in mqttClients)
                    {
                        item.Value.Stop();
                    }
                }
                disposedValue = true;
            }
        }
        public void Dispose()
        {
            // 不要更改此代码。请将清理代码放入“Dispose(bool disposing)”方法中
            Dispose(true);
        }
        #endregion
        /// <summary>
        /// Owns one MqttClient: the constructor builds it, attaches the event handlers and then
        /// connects, and Stop disconnects and detaches the handlers.
        /// </summary>
        public class MqttClientWrapper
        {
            internal MqttClient mqttClient;
            internal MqttClientWrapper(Uri mqttUrl, string usrname, string pwd, string appTag)
            {
                bool loginType = GlobalStore.Intrance.TryGetValue("LOGINTYPE", out bool tempType);
                mqttClient = new MqttClient(mqttUrl.Host, mqttUrl.Port == -1 ? 1883 : mqttUrl.Port,false,null,null,MqttSslProtocols.None);
                #region 事件
                // Handlers are attached before Connect, so they are in place as soon as the
                // session exists.
                mqttClient.MqttMsgPublishReceived += Mqtt_client_MqttMsgPublishReceived;
                mqttClient.ConnectionClosed += Mqtt_client_ConnectionClosed;
                mqttClient.MqttMsgUnsubscribed += Mqtt_client_MqttMsgUnsubscribed;
                mqttClient.MqttMsgSubscribed += Mqtt_client_MqttMsgSubscribed;
                mqttClient.MqttMsgPublished += Mqtt_client_MqttMsgPublished;
                #endregion
                try
                {
                    // The client id is "APP:" + appTag + usrname. In token mode the password is
                    // "t:" plus pwd as given; otherwise it is "p:" plus pwd in upper case.
                    // Connect's return code is only logged, and success is judged by IsConnected.
                    byte conFlag = mqttClient.Connect("APP:" + appTag + usrname, usrname,( loginType && tempType) ? "t:" + pwd : "p:" + pwd.ToUpper());
                    fenrinixCommon.logInfosQueue.Add(new LogInfo(Serilog.Events.LogEventLevel.Information, "MQTT conneting~" + conFlag.ToString()));
                    fenrinixCommon.logInfosQueue.Add(new LogInfo(Serilog.Events.LogEventLevel.Verbose, "MQTT conneting:" + mqttUrl?.ToString() + "\nconFlag:" + conFlag.ToString()));
                    // Only successful connections are recorded for the disconnect handler.
                    if (mqttClient.IsConnected)
                    {
                        fenrinixCommon.logInfosQueue.Add(new LogInfo(Serilog.Events.LogEventLevel.Information, "MQTT conneted success"));
                        fenrinixCommon.logInfosQueue.Add(new LogInfo(Serilog.Events.LogEventLevel.Verbose, "MQTT conneted success:" + mqttUrl?.ToString()));
                        ConnectedMqtt connectedMqtt = new ConnectedMqtt();
                        connectedMqtt.clientId = mqttClient.ClientId;
                        connectedMqtt.mqttUrl = mqttUrl?.ToString();
                        MqttManager.lisconnectedMqtt.Add(connectedMqtt);
                    }
                }
                catch (Exception ex)
                {
                    // Connect errors are logged here, and the wrapper is still created with an
                    // unconnected client, which InitMqtt then reports.
                    fenrinixCommon.logInfosQueue.Add(new LogInfo(Serilog.Events.LogEventLevel.Error, "MqttClientWrapper--", ex));
                }
            }

            /// <summary>
            /// Disconnects first and then detaches the handlers. If Disconnect throws, the handlers
            /// stay attached and the error is only logged.
            /// </summary>
            internal void Stop()
            {
                try
                {
                    mqttClient.Disconnect();
                    #region 事件
                    mqttClient.MqttMsgPublishReceived -= Mqtt_client_MqttMsgPublishReceived;
                    mqttClient.ConnectionClosed -= Mqtt_client_ConnectionClosed;
                    mqttClient.MqttMsgUnsubscribed -= Mqtt_client_MqttMsgUnsubscribed;
                    mqttClient.MqttMsgSubscribed -= Mqtt_client_MqttMsgSubscribed;
                    mqttClient.MqttMsgPublished -= Mqtt_client_MqttMsgPublished;
                    #endregion
                }
                catch (Exception ex)
                {
                    fenrinixCommon.logInfosQueue.Add(new LogInfo(Serilog.Events.LogEventLevel.Error, "MQTT disconneted Failed:", ex));
                }
            }

            #region 接收来自服务器过来的信息
            //收到 Publish 
            private void Mqtt_client_MqttMsgPublishReceived(object sender, MqttMsgPublishEventArgs e)
            {
                // The whole payload is logged as UTF-8 text before any parsing.
                fenrinixCommon.logInfosQueue.Add(new LogInfo(Serilog.Events.LogEventLevel.Verbose, string.Format("Mqtt_client_MqttMsgPublishReceived--RecevieData From{0}--RecevieData:{1}", e.Topic, Encoding.UTF8.GetString(e.Message))));
                #region MyRegion
                try
                {
                    // Built from GlobalHelper.userName, while InitMqtt subscribes with its usrname
                    // argument, so status messages are handled only when the two match.
                    string localstatus = @"/app/status/" + GlobalHelper.userName + @"/u";
                    // Every payload must be a JSON object; anything else fails the cast and is
                    // logged by the catch below.
                    JObject jsonobj1 = (JObject)JsonConvert.DeserializeObject(Encoding.UTF8.GetString(e.Message));
                    if (e.Topic == localstatus)
                    {
                        // Only status messages whose "f" field is "online" are handled. A c.status
                        // of "1" maps to the online label, and every other value maps to the
                        // offline label.
                        if (jsonobj1["f"].ToString() == "online")
                        {
                            string deviceid = jsonobj1["c"]["deviceId"].ToString();
                            string status = jsonobj1["c"]["status"].ToString() == "1" ? "在线" : "离线";
                            //当前设备在线状态修改
                            DataRow[] rowarry = fenrinixCommon.dtDeviceInfo.Select("deviceId='" + deviceid.Replace("'", "''") + "'");
                            // The device id has its single quotes doubled before going into the
                            // DataTable filter so the quoted literal stays valid; every matching
                            // row gets the new status.
                            if (rowarry.Length > 0)
                            {
                                foreach (var rowitem in rowarry)
                                {
                                    rowitem["onlineStatus"] = status;
                                }
                            }
                            //当前设备下 数据点的opc网关内存服务里读写状态
                            List<DataPointInfo> devidLisdpi = fenrinixCommon.lisDpInfo.FindAll(tx => tx.DevId == deviceid);
                            if (devidLisdpi != null)
                            {
                                fenrinixCommon.logInfosQueue.Add(new LogInfo(Serilog.Events.LogEventLevel.Information, string.Format(
                               "Mqtt_client_MqttMsgPublishReceived--deviceid{0},RecevieData:{1} ", deviceid, status)));
                                #region MyRegion
                                // Offline marks each of the device's tags BadNotConnected and
                                // online marks them Good; in both cases the tag object itself is
                                // queued on UpdateTagInfoQueue.
                                if (status == "离线")
                                {
                                    for (int i = 0; i < devidLisdpi.Count; i++)
                                    {
                                        // A tag is changed only when both a tag and a data point
                                        // info with that data point id exist.
                                        TagInfo ti = fenrinixCommon.lisTagInfo.Find(tx => tx.Datapointid == devidLisdpi[i].DpId.ToString());
                                        if (fenrinixCommon.lisDpInfo.Find(tx => tx.DpId == devidLisdpi[i].DpId.ToString()) != null && ti != null)
                                        {
                                            ti.TagQuality = TagQuality.BadNotConnected;
                                            fenrinixCommon.UpdateTagInfoQueue.Add(ti);
                                            ti = new TagInfo();
                                        }
                                    }
                                }
                                else if (status == "在线")
                                {
                                    for (int i = 0; i < devidLisdpi.Count; i++)
                                    {
                                        TagInfo ti1 = fenrinixCommon.lisTagInfo.Find(tx => tx.Datapointid == devidLisdpi[i].DpId.ToString());
                                        if (fenrinixCommon.lisDpInfo.Find(tx => tx.DpId == devidLisdpi[i].DpId.ToString()) != null && ti1 != null)
                                        {
                                            ti1.TagQuality = TagQuality.Good;
                                            fenrinixCommon.UpdateTagInfoQueue.Add(ti1);
                                            ti1 = new TagInfo();
                                        }
                                    }
                                }
                                #endregion
                            }
                        }
                    }
                    else
                    {
                        // A data topic is handled only if it equals "/app/data/" + id + "/u" for
                        // one of the ids currently in SubDeviceids.
                        for (int Listindex = 0; Listindex < fenrinixCommon.SubDeviceids.Count; Listindex++)
                        {
                            string result = "/app/data/" + fenrinixCommon.SubDeviceids[Listindex] + "/u";
                            if (e.Topic == result)
                            {
                                // A payload without a dataPoints field throws here and is logged
                                // by the catch.
                                JArray StrKey1 = (JArray)JsonConvert.DeserializeObject(jsonobj1["dataPoints"].ToString());
                                // Points are sorted by timeMs ascending, so when one message
                                // carries several readings for the same point the latest is
                                // applied last and wins.
                                StrKey1 = new JArray(StrKey1.OrderBy(x => x["timeMs"]));
                                for (int key310 = 0; key310 < StrKey1.Count; key310++) //遍历json
                                {
                                    JObject dataPoint = (JObject)JsonConvert.DeserializeObject(StrKey1[key310].ToString());//获取数据点信息
                                    // Points without a value field are skipped.
                                    if (dataPoint["value"] != null)
                                    {
                                        string dataPointstatus = dataPoint["value"].ToString();
                                        fenrinixCommon.logInfosQueue.Add(new LogInfo(Serilog.Events.LogEventLevel.Information,
                                            string.Format(
                                            "Mqtt_client_MqttMsgPublishReceived--datapointid:{0},RecevieData:{1},timeMs:{2} ",
                                            dataPoint["dataPointId"].ToString(), dataPointstatus, dataPoint["timeMs"].ToString())));
                                        if (fenrinixCommon.lisTagInfo.Find(tx => tx.Datapointid == dataPoint["dataPointId"].ToString()) != null)
                                        {
                                            TagInfo ti = fenrinixCommon.lisTagInfo.Find(tx => tx.Datapointid == dataPoint["dataPointId"].ToString());
                                            DataPointInfo dtti = fenrinixCommon.lisDpInfo.Find(tx => tx.DpId == dataPoint["dataPointId"].ToString());
                                            if (dtti != null && ti != null)
                                            {
                                                // The comparison is on text. With a stored value of
                                                // 12 and Good quality, an incoming "12" changes
                                                // nothing, while "13", or any reading for a tag not
                                                // marked Good, is applied.
                                                if (ti.TagValue.ToString() != dataPointstatus || ti.TagQuality != TagQuality.Good)
                                                {
                                                    ti.TagQuality = TagQuality.Good;
                                                    dtti.Data = dataPointstatus;
                                                    // A new TagInfo filled from ti by
                                                    // fenrinixCommon.Assignment gets the new value and
                                                    // is queued. ti and dtti are also updated so the
                                                    // next reading compares against the new value.
                                                    TagInfo UpdateTI = new TagInfo();
                                                    fenrinixCommon.Assignment(UpdateTI, ti, null);
                                                    UpdateTI.TagValue = dataPointstatus;
                                                    ti.TagValue = dataPointstatus;
                                                    fenrinixCommon.UpdateTagInfoQueue.Add(UpdateTI);
                                                    ti = new TagInfo();
                                                }
                                            }
                                        }
                                    }
                                }
                            }
                        }
                    }
                }
                catch (Exception ex)
                {
                    fenrinixCommon.logInfosQueue.Add(new LogInfo(Serilog.Events.LogEventLevel.Error, "Mqtt_client_MqttMsgPublishReceived", ex));
                }
                #endregion
            }

            //收到 Unsubscribed
            private void Mqtt_client_MqttMsgUnsubscribed(object sender, MqttMsgUnsubscribedEventArgs e)
            {
            }
            //收到关闭连接
            private void Mqtt_client_ConnectionClosed(object sender, EventArgs e)
            {
                // The sender is the MqttClient that closed. Its client id is looked up in
                // lisconnectedMqtt so the log can name the broker URL, falling back to the client
                // id when no entry matches.
                MqttClient tempmqttclient = ((MqttClient)sender);
                if (MqttManager.lisconnectedMqtt.Count > 0)
                {
                    ConnectedMqtt connectedMqtt = MqttManager.lisconnectedMqtt.Find(tx => tx.clientId == tempmqttclient.ClientId);
                    if (connectedMqtt != null)
                    {
                        fenrinixCommon.logInfosQueue.Add(new LogInfo(LogEventLevel.Warning, "MQTT DisConnect"));
                        fenrinixCommon.logInfosQueue.Add(new LogInfo(Serilog.Events.LogEventLevel.Verbose, "MQTT DisConnect:" + connectedMqtt.mqttUrl));
                    }
                    else
                    {
                        fenrinixCommon.logInfosQueue.Add(new LogInfo(LogEventLevel.Warning, "MQTT DisConnect"));
                        fenrinixCommon.logInfosQueue.Add(new LogInfo(Serilog.Events.LogEventLevel.Verbose, "MQTT DisConnect:" + tempmqttclient.ClientId));
                    }
                }
                else
                {
                    fenrinixCommon.logInfosQueue.Add(new LogInfo(LogEventLevel.Warning, "MQTT DisConnect"));
                    fenrinixCommon.logInfosQueue.Add(new LogInfo(Serilog.Events.LogEventLevel.Verbose, "MQTT DisConnect:" + tempmqttclient.ClientId));
                }
                #endregion
            }

            private void Mqtt_client_MqttMsgSubscribed(object sender, MqttMsgSubscribedEventArgs e)
            {
                // Logs the message id of each acknowledged subscribe request.
                fenrinixCommon.logInfosQueue.Add(new LogInfo(Serilog.Events.LogEventLevel.Information, "Mqtt Subscribe Success" + e.MessageId.ToString()));
            }

            //发送
            private void Mqtt_client_MqttMsgPublished(object sender, MqttMsgPublishedEventArgs e)
            {

            }
        }
    }
}
