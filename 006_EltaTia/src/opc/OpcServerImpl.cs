/*
 * Runs an OPC server that exposes configured data points as tags and forwards client writes to
 * devices over MQTT. StartOpcServer activates, registers and initializes the OPClib server and
 * hooks its write, unknown-item and disconnect callbacks. createTag then mirrors the data point
 * list into OPC tags kept in fenrinixCommon.lisTagInfo, and updateOpcTag loops forever pushing
 * queued value changes into those tags. A client write reaches MyWriteCallback, which maps the tag
 * handle to a data point, converts the value and appends a scadaReturnData to
 * fenrinixCommon.lisscadaReturnDatas under locker. A one-shot timer runs DataReport about once a
 * second, drains up to 50 queued writes and publishes one JSON message per device to each matching
 * MQTT client.
 */
namespace EltaTia.opc
{
    using Models.Devices;
    using static EltaTia.Mqtt.MqttManager;
    using Newtonsoft.Json;
    using System;
    using System.Collections.Generic;
    using System.Data;
    using System.Text;
    using System.Threading;
    using EltaTia;
    using EltaTia.Utils;

    /// <summary>
    /// Instance members own the OPC callbacks and tag creation; the static members (report timer,
    /// update loop, locker and flags) are shared across all instances.
    /// </summary>
    public class OpcServerImpl
    {
        /// <summary>
        /// The three delegate fields hold the callbacks handed to OPClib for as long as this
        /// instance lives; locals would become unreachable once StartOpcServer returns, and
        /// GC.KeepAlive there only extends reachability up to the call itself.
        /// </summary>
        private OPClib.WriteNotificationDelegate WriteCallback;
        private OPClib.UnknownItemDelegate UnknownItem;
        private OPClib.DisconnectDelegate Disconnect;
        /// <summary>
        /// Passed unchanged to OPClib.Deactivate30MinTimer; StartOpcServer refuses to continue when
        /// that call returns false.
        /// </summary>
        private static string serialNumber = "YOUR_SERIAL_NUMBER";
        /// <summary>
        /// Static, so it is created with the class's other static state. Due time 0x3e8 is 1000 ms
        /// and period -1 means it fires once; DataReport re-arms it from its finally block, so the
        /// next run starts 1000 ms after the previous one ends and runs never overlap.
        /// </summary>
        private static Timer timerDataReport = new Timer(new TimerCallback(DataReport), null, 0x3e8, -1);
        public static Thread OpcDataUpdateThread;
        /// <summary>
        /// Set true by updateOpcTag before it takes a queued tag update and set false once
        /// updateListTag has returned.
        /// </summary>
        public static bool updatingData = false;
        /// <summary>
        /// Guards fenrinixCommon.lisscadaReturnDatas: MyWriteCallback adds under it and DataReport
        /// removes under it, and the timer callback runs on a thread-pool thread apart from the OPC
        /// write callback.
        /// </summary>
        public static readonly object locker = new object();

        /// <summary>
        /// Returns OPClib's result for the fixed serialNumber; true is what lets StartOpcServer go
        /// on.
        /// </summary>
        public bool Deactivate30MinTimer()
        {
            return OPClib.Deactivate30MinTimer(serialNumber);
        }

        /// <summary>
        /// Gives the same bool as Deactivate30MinTimer; StartOpcServer calls it first, before any
        /// registry or init work.
        /// </summary>
        public bool ActiveOPCSvr()
        {
            if (this.Deactivate30MinTimer())
            {
                return true;
            }
            else
            {
                return false;
            }
        }

        /// <summary>
        /// Steps run in a fixed order and each returns false at the first failure: activation,
        /// registry entry, vendor info, server init, then write notification. The results of the
        /// unknown-item and disconnect notification calls are not checked. Any exception is logged
        /// and reported as false.
        /// </summary>
        public bool StartOpcServer()
        {
            try
            {
                // A failed activation is the only failure that is logged here; the later false
                // returns log nothing.
                if (!this.ActiveOPCSvr())
                {
                    fenrinixCommon.logInfosQueue.Add(new LogInfo(Serilog.Events.LogEventLevel.Warning, string.Format("StartOpcServer--{0}", "Wrong Serial Number, activate server failed!")));
                    return false;
                }

                // The registry entry points at EltaTia.exe in the application's startup folder, so
                // the server is registered under whatever folder the program runs from.
                string file = System.Windows.Forms.Application.StartupPath + @"\EltaTia.exe";
                this.WriteCallback = new OPClib.WriteNotificationDelegate(this.MyWriteCallback);
                this.UnknownItem = new OPClib.UnknownItemDelegate(this.MyUnknownItem);
                this.Disconnect = new OPClib.DisconnectDelegate(this.MyDisconnect);
                GC.KeepAlive(this.WriteCallback);
                GC.KeepAlive(this.UnknownItem);
                GC.KeepAlive(this.Disconnect);
                // The same class id string is passed to InitWTOPCsvr below and to UnregisterServer
                // in StopOpcServer; the three must match.
                if (!OPClib.UpdateRegistry("{4FEFF1A0-5B75-4EF3-BC6D-37145069E552}", "EltaTia", "EltaTia", file))
                {
                    return false;
                }
                OPClib.SetVendorInfo("EltaTia.Com");
                // Init takes the same class id and 200 as its second argument; notifications are
                // enabled only after init succeeds.
                if (!OPClib.InitWTOPCsvr("{4FEFF1A0-5B75-4EF3-BC6D-37145069E552}", 200))
                {
                    return false;
                }
                else
                {
                    // Only this notification's result is checked; a false here fails the start
                    // even though the server is already initialized.
                    if (!OPClib.EnableWriteNotification(this.WriteCallback, true))
                    {
                        return false;
                    }

                    OPClib.EnableUnknownItemNotification(this.UnknownItem);
                    OPClib.EnableDisconnectNotification(this.Disconnect);
                    return true;
                }
            }
            catch (Exception exception)
            {
                fenrinixCommon.logInfosQueue.Add(new LogInfo(Serilog.Events.LogEventLevel.Error, "StartOpcServer()----", exception));
                return false;
            }
        }

        /// <summary>
        /// Receives the number of clients still connected; only when it reaches zero is
        /// lisUnknownItem cleared, so unknown names asked for by later clients are logged again by
        /// MyUnknownItem.
        /// </summary>
        private void MyDisconnect(uint NumbrClients)
        {
            
            if (NumbrClients == 0)
            {
                frmMain.lisUnknownItem.Clear();
                fenrinixCommon.logInfosQueue.Add(new LogInfo(Serilog.Events.LogEventLevel.Information, "----------------------------------------"));
                fenrinixCommon.logInfosQueue.Add(new LogInfo(Serilog.Events.LogEventLevel.Information, "所有客户端断开连接"));
            }
        }
        /// <summary>
        /// Logs each unknown item name once while frmMain.createTagFlag is set. The name is
        /// recorded in lisUnknownItem, so repeated lookups of the same name by any client stay
        /// silent until MyDisconnect sees zero clients. PathName is only logged, not used for
        /// matching.
        /// </summary>
        private void MyUnknownItem(string PathName, string ItemName)
        {
            if (!frmMain.createTagFlag)
            {
                return;
            }
            if (frmMain.lisUnknownItem.Exists(tx=> tx == ItemName))
            {
                return;
            }
            else
            {
                frmMain.lisUnknownItem.Add(ItemName);
                fenrinixCommon.logInfosQueue.Add(new LogInfo(Serilog.Events.LogEventLevel.Information, string.Format("客户端查询未知的的变量--{0}:{1}",PathName.ToString(),ItemName.ToString())));
            }

        }

       

        /// <summary>
        /// Runs on the OPC library's callback. ResultCode is set to 0 up front, so early returns
        /// report that value to the client; a caught exception reports E_FAIL. The command is not
        /// sent from here. It is appended to lisscadaReturnDatas and published later by DataReport.
        /// </summary>
        public void MyWriteCallback(uint hItem, ref object Value, ref uint ResultCode)
        {

            ResultCode = 0;
            try
            {

                // If Value is null, ToString throws here and the catch reports E_FAIL.
                fenrinixCommon.logInfosQueue.Add(new LogInfo(Serilog.Events.LogEventLevel.Information, string.Format("MyWriteCallback--{0}:{1}", hItem.ToString(), Value.ToString())));
                //根据write的hitem查找到相应的datapointid;

                TagInfo ti = fenrinixCommon.lisTagInfo.Find(tx=> tx.TagHandle== hItem);
                if (ti ==null)
                {
                    return;
                }
                else { }

                // Tags are linked to data points only through Datapointid; the data point record,
                // not the tag, supplies device, slave, item and type.
                string dpid = ti.Datapointid;
                fenrinixCommon.logInfosQueue.Add(new LogInfo(Serilog.Events.LogEventLevel.Information, string.Format("MyWriteCallback--{0}:{1}:{2}", hItem.ToString(), dpid, Value.ToString())));

                // If no data point matches, dpi is null. The next line then throws, and the catch
                // below logs it and fails the write.
                DataPointInfo dpi = fenrinixCommon.lisDpInfo.Find(tx=>tx.DpId==dpid);

                //查找datapointid所属的deviceid;
                string devid = dpi.DevId;
                string slaveIndex = dpi.SlaveIndex;
                string itemid = dpi.ItemId;
                // dpt is the type code as a string; both switches below branch on it, and codes
                // outside their cases leave the value unchanged.
                string dpt = dpi.DpType;
                // Removes every NUL character, so a string written with padding parses and
                // publishes as its visible text; for example 12 followed by two NULs becomes 12.
                string vlaueall = Value.ToString().Replace("\0","");
                #region
                /*
                //<value name="0">Bool布尔量读写</value>
                //<value name="1">sbyte类型8位, 带符号读写) DT_INT8</value>
                //<value name="2">Byte类型8位, 无符号读写) DT_UINT8</value>
                //<value name="3">Short类型16位, 带符号读写) DT_INT16</value>
                //<value name="4">Ushort类型16位, 无符号读写) DT_UINT16</value>
                //<value name="5">Int类型32位, 带符号读写) DT_INT32</value>
                //<value name="6">Uint类型32位, 无符号读写) DT_INT32</value>
                //<value name="7">浮点类型(4字节, 如float) DT_FLOAT32</value>
                //<value name="8">浮点类型(8字节, 如double) DT_FLOAT64</value>
                //<value name="9">bool</value>
                //<value name="20">string</value>
                //根据datapointid对应的formula和类型对上位机写入值进行计算
                */
                #endregion
                bool calcByForumula = false;
                // Conversion runs only when the data point has a Formula. With a ReverseFormula as
                // well, the client value is first run through it; without one, calcByForumula
                // stays false and the raw value is only range-checked.
                if (dpi.Formula!="")
                {
                    string tempVaule = vlaueall;
                    String tempRFormula;
                    if (dpi.ReverseFormula !="")
                    {

                        // Every %s in the reverse formula is replaced by the text value and the
                        // expression is evaluated by CalcByDataTable; for example ReverseFormula
                        // %s/10 and value 253 give the expression 253/10.
                        tempRFormula = dpi.ReverseFormula.Replace("%s", tempVaule);
                        tempVaule = fenrinixCommon.CalcByDataTable(tempRFormula);
                        calcByForumula = true;
                        fenrinixCommon.logInfosQueue.Add(new LogInfo(Serilog.Events.LogEventLevel.Information, string.Format("MyWriteCallback:DataPointId({0}) is calculated by the ReverseFormula({1}) as {2}", dpi.DpId, tempRFormula, tempVaule)));
                    }
                    // Each numeric case follows one pattern: if the value doesn't parse as the
                    // target type it is rounded, and if it still doesn't parse it is clamped to
                    // the type's limits. Double.Parse throws on non-numeric text, which the catch
                    // turns into E_FAIL.
                    switch (dpt)
                    {
                        case "1"://sbyte类型8位, 带符号读写) DT_INT8
                            sbyte tempsb;
                            // Trace: 300.6 fails sbyte, rounds to 301, fails again, is above 127
                            // and becomes 127. -3.4 fails, rounds to -3, then parses and is kept.
                            if (!sbyte.TryParse(tempVaule, out tempsb))
                            {
                                // Math.Round's default sends halves to the even neighbour, so 2.5
                                // becomes 2 and 3.5 becomes 4.
                                double temp2 = Math.Round(Double.Parse(tempVaule));
                                fenrinixCommon.logInfosQueue.Add(new LogInfo(Serilog.Events.LogEventLevel.Information, string.Format("MyWriteCallback:DataPointId({0})--dataType({3}) are rounded to {1} from {2}", dpi.DpId, temp2.ToString(), tempVaule, fenrinixCommon.DataType(dpt))));
                                tempVaule = temp2.ToString();
                                if (!sbyte.TryParse(tempVaule, out tempsb))
                                {
                                    if (Double.Parse(tempVaule) > 127)
                                    {
                                        tempVaule = "127";
                                    }
                                    else if (Double.Parse(tempVaule) < -128) { tempVaule = "-128"; }
                                    fenrinixCommon.logInfosQueue.Add(new LogInfo(Serilog.Events.LogEventLevel.Information, string.Format("MyWriteCallback:DataPointId({0})--dataType({1}) overflow takes the value{2}", dpi.DpId, fenrinixCommon.DataType(dpt), tempVaule)));

                                }
                                else { }

                                // After rounding or clamping, the forward Formula is applied when
                                // a reverse formula was used; for example if CalcByDataTable turns
                                // 253/10 into 25.3, it rounds to 25 and Formula %s*10 gives the
                                // expression 25*10. Without a reverse formula the adjusted value
                                // replaces the client value directly.
                                if (calcByForumula)
                                {
                                    string tempForumula = dpi.Formula.Replace("%s", tempVaule);
                                    vlaueall = fenrinixCommon.CalcByDataTable(tempForumula);
                                    fenrinixCommon.logInfosQueue.Add(new LogInfo(Serilog.Events.LogEventLevel.Information,string.Format("MyWriteCallback:DataPointId({0})--dataType({3}) is calculated by the Formula({1}) as {2}",dpi.DpId,tempForumula, vlaueall, fenrinixCommon.DataType(dpt))));
                                }
                                else { vlaueall = tempVaule; }
                            }
                            break;
                        case "2"://Byte类型8位, 无符号读写) DT_UINT8
                            byte tempbyte;
                            // Same pattern with limits 0 and 255; for example 255.7 rounds to 256
                            // and is clamped to 255, and -2 fails, stays -2 after rounding and is
                            // clamped to 0.
                            if (!byte.TryParse(tempVaule, out tempbyte))
                            {
                                double temp2 = Math.Round(Double.Parse(tempVaule));
                                fenrinixCommon.logInfosQueue.Add(new LogInfo(Serilog.Events.LogEventLevel.Information, string.Format("MyWriteCallback:DataPointId({0})--dataType({3}) are rounded to {1} from {2}", dpi.DpId, temp2.ToString(), tempVaule, fenrinixCommon.DataType(dpt))));
                                tempVaule = temp2.ToString();
                                if (!byte.TryParse(tempVaule, out tempbyte))
                                {
                                    if (Double.Parse(tempVaule) > 255)
                                    {
                                        tempVaule = "255";
                                    }
                                    else if (Double.Parse(tempVaule) < 0) { tempVaule = "0"; }
                                    fenrinixCommon.logInfosQueue.Add(new LogInfo(Serilog.Events.LogEventLevel.Information,string.Format("MyWriteCallback:DataPointId({0})--dataType({1}) overflow takes the value{2}", dpi.DpId, fenrinixCommon.DataType(dpt), tempVaule)));

                                }
                                else { }

                                if (calcByForumula)
                                {
                                    string tempForumula = dpi.Formula.Replace("%s", tempVaule);
                                    vlaueall = fenrinixCommon.CalcByDataTable(tempForumula);
                                    fenrinixCommon.logInfosQueue.Add(new LogInfo(Serilog.Events.LogEventLevel.Information,string.Format("MyWriteCallback:DataPointId({0})--dataType({3}) is calculated by the Formula({1}) as {2}", dpi.DpId, tempForumula, vlaueall, fenrinixCommon.DataType(dpt))));
                                }
                                else { vlaueall = tempVaule; }
                            }
                            break;
                        case "3"://Short类型16位, 带符号读写) DT_INT16
                            short tempshort;
                            // Limits -32768 and 32767; for example 40000 parses nowhere, rounds to
                            // 40000 and becomes 32767.
                            if (!short.TryParse(tempVaule, out tempshort))
                            {
                                double temp2 = Math.Round(Double.Parse(tempVaule));
                                fenrinixCommon.logInfosQueue.Add(new LogInfo(Serilog.Events.LogEventLevel.Information,string.Format("MyWriteCallback:DataPointId({0})--dataType({3}) are rounded to {1} from {2}", dpi.DpId, temp2.ToString(), tempVaule, fenrinixCommon.DataType(dpt))));
                                tempVaule = temp2.ToString();
                                if (!short.TryParse(tempVaule, out tempshort))
                                {
                                    if (Double.Parse(tempVaule) > 32767)
                                    {
                                        tempVaule = "32767";
                                    }
                                    else if (Double.Parse(tempVaule) < -32768) { tempVaule = "-32768"; }
                                    fenrinixCommon.logInfosQueue.Add(new LogInfo(Serilog.Events.LogEventLevel.Information,string.Format("MyWriteCallback:DataPointId({0})--dataType({1}) overflow takes the value{2}", dpi.DpId, fenrinixCommon.DataType(dpt), tempVaule)));

                                }
                                else { }

                                if (calcByForumula)
                                {
                                    string tempForumula = dpi.Formula.Replace("%s", tempVaule);
                                    vlaueall = fenrinixCommon.CalcByDataTable(tempForumula);
                                    fenrinixCommon.logInfosQueue.Add(new LogInfo(Serilog.Events.LogEventLevel.Information,string.Format("MyWriteCallback:DataPointId({0})--dataType({3}) is calculated by the Formula({1}) as {2}", dpi.DpId, tempForumula, vlaueall, fenrinixCommon.DataType(dpt))));
                                }
                                else { vlaueall = tempVaule; }
                            }
                            break;
                        case "4"://Ushort类型16位, 无符号读写) DT_UINT16
                            ushort tempushort;
                            // Limits 0 and 65535; for example 70000.2 rounds to 70000 and becomes
                            // 65535.
                            if (!ushort.TryParse(tempVaule, out tempushort))
                            {
                                double temp2 = Math.Round(Double.Parse(tempVaule));
                                fenrinixCommon.logInfosQueue.Add(new LogInfo(Serilog.Events.LogEventLevel.Information,string.Format("MyWriteCallback:DataPointId({0})--dataType({3}) are rounded to {1} from {2}", dpi.DpId, temp2.ToString(), tempVaule, fenrinixCommon.DataType(dpt))));
                                tempVaule = temp2.ToString();
                                if (!ushort.TryParse(tempVaule, out tempushort))
                                {
                                    if (Double.Parse(tempVaule) > 65535)
                                    {
                                        tempVaule = "65535";
                                    }
                                    else if (Double.Parse(tempVaule) < 0) { tempVaule = "0"; }
                                    fenrinixCommon.logInfosQueue.Add(new LogInfo(Serilog.Events.LogEventLevel.Information,string.Format("MyWriteCallback:DataPointId({0})--dataType({1}) overflow takes the value{2}", dpi.DpId, fenrinixCommon.DataType(dpt), tempVaule)));

                                }
                                else { }

                                if (calcByForumula)
                                {
                                    string tempForumula = dpi.Formula.Replace("%s", tempVaule);
                                    vlaueall = fenrinixCommon.CalcByDataTable(tempForumula);
                                    fenrinixCommon.logInfosQueue.Add(new LogInfo(Serilog.Events.LogEventLevel.Information,string.Format("MyWriteCallback:DataPointId({0})--dataType({3}) is calculated by the Formula({1}) as {2}", dpi.DpId, tempForumula, vlaueall, fenrinixCommon.DataType(dpt))));
                                }
                                else { vlaueall = tempVaule; }
                            }
                            break;
                        case "5"://Int类型32位, 带符号读写) DT_INT32
                            int tempint;
                            // Limits of a 32-bit signed int; for example 1e10 rounds to
                            // 10000000000, still fails int and becomes 2147483647.
                            if (!int.TryParse(tempVaule, out tempint))
                            {
                                double temp2 = Math.Round(Double.Parse(tempVaule));
                                fenrinixCommon.logInfosQueue.Add(new LogInfo(Serilog.Events.LogEventLevel.Information,string.Format("MyWriteCallback:DataPointId({0})--dataType({3}) are rounded to {1} from {2}", dpi.DpId, temp2.ToString(), tempVaule, fenrinixCommon.DataType(dpt))));
                                tempVaule = temp2.ToString();

                                if (!int.TryParse(tempVaule, out tempint))
                                {
                                    if (Double.Parse(tempVaule) > 2147483647)
                                    {
                                        tempVaule = "2147483647";
                                    }
                                    else if (Double.Parse(tempVaule) < -2147483648) { tempVaule = "-2147483648"; }
                                    fenrinixCommon.logInfosQueue.Add(new LogInfo(Serilog.Events.LogEventLevel.Information,string.Format("MyWriteCallback:DataPointId({0})--dataType({1}) overflow takes the value{2}", dpi.DpId, fenrinixCommon.DataType(dpt), tempVaule)));

                                }
                                else { }

                                if (calcByForumula)
                                {
                                    string tempForumula = dpi.Formula.Replace("%s", tempVaule);
                                    vlaueall = fenrinixCommon.CalcByDataTable(tempForumula);
                                    fenrinixCommon.logInfosQueue.Add(new LogInfo(Serilog.Events.LogEventLevel.Information,string.Format("MyWriteCallback:DataPointId({0})--dataType({3}) is calculated by the Formula({1}) as {2}", dpi.DpId, tempForumula, vlaueall, fenrinixCommon.DataType(dpt))));
                                }
                                else { vlaueall = tempVaule; }
                            }
                            break;
                        case "6"://Uint类型32位, 无符号读写) DT_INT32
                            uint tempuint;
                            // Limits 0 and 4294967295; for example -7.6 rounds to -8 and is
                            // clamped to 0.
                            if (!uint.TryParse(tempVaule, out tempuint))
                            {
                                double temp2 = Math.Round(Double.Parse(tempVaule));
                                fenrinixCommon.logInfosQueue.Add(new LogInfo(Serilog.Events.LogEventLevel.Information,string.Format("MyWriteCallback:DataPointId({0})--dataType({3}) are rounded to {1} from {2}", dpi.DpId, temp2.ToString(), tempVaule, fenrinixCommon.DataType(dpt))));
                                tempVaule = temp2.ToString();
                                if (!uint.TryParse(tempVaule, out tempuint))
                                {
                                    if (Double.Parse(tempVaule) > 4294967295)
                                    {
                                        tempVaule = "4294967295";
                                    }
                                    else if (Double.Parse(tempVaule) < 0) { tempVaule = "0"; }
                                    fenrinixCommon.logInfosQueue.Add(new LogInfo(Serilog.Events.LogEventLevel.Information,string.Format("MyWriteCallback:DataPointId({0})--dataType({1}) overflow takes the value{2}", dpi.DpId, fenrinixCommon.DataType(dpt), tempVaule)));

                                }
                                else { }

                                if (calcByForumula)
                                {
                                    string tempForumula = dpi.Formula.Replace("%s", tempVaule);
                                    vlaueall = fenrinixCommon.CalcByDataTable(tempForumula);
                                    fenrinixCommon.logInfosQueue.Add(new LogInfo(Serilog.Events.LogEventLevel.Information,string.Format("MyWriteCallback:DataPointId({0})--dataType({3}) is calculated by the Formula({1}) as {2}", dpi.DpId, tempForumula, vlaueall, fenrinixCommon.DataType(dpt))));
                                }
                                else { vlaueall = tempVaule; }
                            }
                            break;
                        case "7"://浮点类型(4字节, 如float) DT_FLOAT32
                            int tempId;
                            if (!int.TryParse(tempVaule, out tempId))
                            {
                                double temp2 = Math.Round(Double.Parse(tempVaule));
                                fenrinixCommon.logInfosQueue.Add(new LogInfo(Serilog.Events.LogEventLevel.Information,string.Format("MyWriteCallback:DataPointId({0})--dataType({3}) are rounded to {1} from {2}", dpi.DpId, temp2.ToString(), tempVaule, fenrinixCommon.DataType(dpt))));
                                tempVaule = temp2.ToString();

                                if (!int.TryParse(tempVaule, out tempId))
                                {
                                    if (Double.Parse(tempVaule) > 2147483647)
                                    {
                                        tempVaule = "2147483647";
                                    }
                                    else if (Double.Parse(tempVaule) < -2147483648) { tempVaule = "-2147483648"; }
                                    fenrinixCommon.logInfosQueue.Add(new LogInfo(Serilog.Events.LogEventLevel.Information,string.Format("MyWriteCallback:DataPointId({0})--dataType({1}) overflow takes the value{2}", dpi.DpId, fenrinixCommon.DataType(dpt), tempVaule)));

                                }
                                else { }

                                if (calcByForumula)
                                {
                                    string tempForumula = dpi.Formula.Replace("%s", tempVaule);
                                    vlaueall = fenrinixCommon.CalcByDataTable(tempForumula);
                                    fenrinixCommon.logInfosQueue.Add(new LogInfo(Serilog.Events.LogEventLevel.Information,string.Format("MyWriteCallback:DataPointId({0})--dataType({3}) is calculated by the Formula({1}) as {2}", dpi.DpId, tempForumula, vlaueall, fenrinixCommon.DataType(dpt))));
                                }
                                else { vlaueall = tempVaule; }
                            }
                            break;
                        // Other type codes, including 0, 8, 9 and 20, leave the value as received
                        // even when a formula is set.
                        default:break;
                    }
                }

                // Second pass on the same type code; only type 0 changes the text.
                switch (dpt)
                {
                    case "0"://<value name="0">Bool布尔量读写</value>
                        // Case-insensitive false and true become 0 and 1; otherwise any text
                        // containing -1 becomes 0 (for example -1 or -10), and anything else is
                        // sent as is.
                        if (vlaueall.ToLower() == "false") { vlaueall = "0"; }
                        else if(vlaueall.ToLower()=="true"){ vlaueall = "1"; }
                        else if (vlaueall.Contains("-1"))
                            vlaueall = "0";
                        break;
                    case "1"://sbyte类型8位, 带符号读写) DT_INT8
                        break;
                    case "2"://Byte类型8位, 无符号读写) DT_UINT8
                        break;
                    case "3"://Short类型16位, 带符号读写) DT_INT16
                        break;
                    case "4"://Ushort类型16位, 无符号读写) DT_UINT16
                        break;
                    case "5"://Int类型32位, 带符号读写) DT_INT32
                        break;
                    case "6"://Uint类型32位, 无符号读写) DT_INT32
                        break;
                    case "7"://浮点类型(4字节, 如float) DT_FLOAT32
                        break;
                    case "8"://浮点类型(8字节, 如double) DT_FLOAT64
                        break;
                    case "9"://bool
                        break;
                    case "20"://string
                        break;
                    default:break;
                }
                // The shared fenrinixCommon.scadaReturnData is filled in place; int.Parse throws
                // for a non-numeric data point id, which fails the write before anything is
                // queued.
                fenrinixCommon.scadaReturnData.deviceId = devid;
                fenrinixCommon.scadaReturnData.dataPointId = int.Parse(dpid);
                fenrinixCommon.scadaReturnData.itemId = itemid;
                fenrinixCommon.scadaReturnData.slaveIndex = slaveIndex;
                fenrinixCommon.scadaReturnData.value = vlaueall;
                // The add is the only step under locker; DataReport removes entries under the same
                // lock.
                lock (locker)
                {
                    fenrinixCommon.lisscadaReturnDatas.Add(fenrinixCommon.scadaReturnData);
                }
                // A fresh instance replaces the shared one right after queuing, so the next write
                // fills a new object instead of changing the entry already in the list.
                fenrinixCommon.scadaReturnData = new scadaReturnData();

            }
            catch (Exception exception1)
            {
                ResultCode = 0x80004005; // E_FAIL
                fenrinixCommon.logInfosQueue.Add(new LogInfo(Serilog.Events.LogEventLevel.Error, "MyWriteCallback", exception1));
            }
        }
        /// <summary>
        /// Takes at most 50 queued writes from the front of lisscadaReturnDatas, oldest first, and
        /// publishes them grouped by device. Entries beyond 50 wait for the next run, one timer
        /// period later.
        /// </summary>
        private static void DataReport(object state)
        {
            try
            {
                // The count is capped before the lock is taken; the check inside the loop stops
                // early if fewer entries remain.
                int counts = fenrinixCommon.lisscadaReturnDatas.Count;
                if (counts>50)
                {
                    counts = 50;
                }
                else { }
                // lssrd holds the batch taken off the shared list, so serialization and publishing
                // happen outside the lock.
                List< scadaReturnData> lssrd = new List<scadaReturnData>();
                lock (locker)
                {
                    for (int i = 0; i < counts; i++)
                    {
                        if (fenrinixCommon.lisscadaReturnDatas.Count == 0)
                        {
                            break;
                        }
                        // Taking index 0 each time keeps arrival order: the first write queued is
                        // the first sent.
                        lssrd.Add(fenrinixCommon.lisscadaReturnDatas[0]);
                        fenrinixCommon.lisscadaReturnDatas.RemoveAt(0);
                    }
                }
                // Nothing queued: return, and finally still re-arms the timer.
                if (lssrd.Count ==0)
                {
                    return;
                }
                // listsd records devices already published in this batch, so each device gets one
                // message per run no matter how many of its entries appear.
                List<string> listsd = new List<string>();
                for (int i = 0; i < lssrd.Count; i++)
                {
                    scadaReturnData srd = lssrd[i];
                    // Null entries are skipped, and a device already in listsd was published
                    // together with its first entry.
                    if ( srd != null && !listsd.Exists(tx=> tx == srd.deviceId))
                    {

                        // Collects every entry of this device from the batch in queue order; for
                        // example entries for devices A, B, A give one message for A with two set
                        // points and one for B.
                        List<scadaReturnData> lisSRD = lssrd.FindAll(tx=> tx.deviceId==srd.deviceId);


                        // The payload is a Root with version 0 and one setDataPoint item per
                        // entry, serialized with Json.NET.
                        Root root = new Root();
                        root.version = 0;
                        root.setDataPoint = new List<SetDataPointItem>();
                        foreach (var item in lisSRD)
                        {
                            SetDataPointItem srdp = new SetDataPointItem();
                            srdp.dataPointId = item.dataPointId;
                            srdp.itemId = item.itemId;
                            srdp.slaveIndex = item.slaveIndex;
                            srdp.value = item.value;
                            root.setDataPoint.Add(srdp);
                        }
                        string json = JsonConvert.SerializeObject(root);
                        listsd.Add(srd.deviceId);
                        // Topic is /app/data/ followed by the device id and /d.
                        String publishChannel = "/app/data/" + srd.deviceId + "/d";
                        // A device can appear in several lisMqttDevid entries; the message is
                        // published once to the client of each entry whose DevId list contains it,
                        // looked up in mqttClients by Url. Entries whose Url has no client are
                        // skipped without a log.
                        foreach (var item in fenrinixCommon.lisMqttDevid)
                        {
                            if (item.DevId.Exists(tx=> tx==srd.deviceId))
                            {
                                MqttClientWrapper mqttClientWrapper;
                                if (mqttClients.TryGetValue(item.Url, out mqttClientWrapper))
                                {
                                    
                                    mqttClientWrapper.mqttClient.Publish(publishChannel, Encoding.UTF8.GetBytes(json.ToString()));
                                    
                                    // Pauses 20 ms after each publish, which lengthens the run and
                                    // so delays the next one, since the timer is re-armed only at
                                    // the end.
                                    Thread.Sleep(20);

                                    fenrinixCommon.logInfosQueue.Add(new LogInfo(Serilog.Events.LogEventLevel.Information, string.Format("PublisherData ")));
                                    fenrinixCommon.logInfosQueue.Add(new LogInfo(Serilog.Events.LogEventLevel.Verbose, "PublisherData To:" + publishChannel + "-----" + json.ToString()));
                                }
                            }
                        }
                    }
                }
                
            }
            catch (Exception exception)
            {
                fenrinixCommon.logInfosQueue.Add(new LogInfo(Serilog.Events.LogEventLevel.Error, "DataReport(object state)", exception));
            }
            finally
            {
                // Re-arms the one-shot timer for 1000 ms after this run, even after an exception;
                // without this line reporting would stop after one run.
                timerDataReport.Change(0x3e8, -1);
            }
        }

        /// <summary>
        /// Shuts down in order: refresh all clients, ask them to disconnect, uninitialize, then
        /// unregister with the same class id and name used at start. An exception stops the
        /// remaining steps and is only logged.
        /// </summary>
        public void StopOpcServer()
        {
            try
            {
                OPClib.RefreshAllClients();
                OPClib.RequestDisconnect();
                OPClib.UninitWTOPCsvr();
                OPClib.UnregisterServer("{4FEFF1A0-5B75-4EF3-BC6D-37145069E552}", "EltaTia");
            }
            catch (Exception exception)
            {
                fenrinixCommon.logInfosQueue.Add(new LogInfo(Serilog.Events.LogEventLevel.Error, "StartOpcServer()----", exception));
            }
        }

        /// <summary>
        /// Brings the OPC tag set in line with vlisDpInfpo. An empty list clears SubDeviceids and
        /// removes every tag. Otherwise it drops SubDeviceids entries not in deviceids, removes
        /// tags whose data point is gone, and creates or renames a tag for each data point.
        /// </summary>
        public void createTag(List<DataPointInfo> vlisDpInfpo)
        {
            if (vlisDpInfpo.Count > 0)
            {
                //先检查SubDeviceids中的devid是否在deviceids中存在，如不存在则删除
                for (int i = fenrinixCommon.SubDeviceids.Count - 1; i >= 0; i--)
                {
                    // Keeps only sub-device ids that still appear in deviceids.
                    if (!fenrinixCommon.deviceids.Exists(tx => tx == fenrinixCommon.SubDeviceids[i]))
                    {
                        fenrinixCommon.SubDeviceids.RemoveAt(i);
                    }
                }

                //先检查tagInfo中是否有已经不存在的tag,如有则删除
                if (fenrinixCommon.lisTagInfo.Count > 0)
                {
                    // Walking backwards lets RemoveAt run inside the loop without skipping the
                    // element that slides into the removed slot.
                    for (int i = fenrinixCommon.lisTagInfo.Count - 1; i >= 0; i--)
                    {
                        if (!vlisDpInfpo.Exists(tx => tx.DpId == fenrinixCommon.lisTagInfo[i].Datapointid))
                        {
                            // The tag is removed from the OPC server before it leaves the list,
                            // while its handle is still at hand.
                            OPClib.RemoveTag(fenrinixCommon.lisTagInfo[i].TagHandle);
                            fenrinixCommon.lisTagInfo.RemoveAt(i);
                        }
                    }
                }


                TagInfo ti = new TagInfo();
                // onlineStaus is declared outside the loop and starts at 0; a data point whose
                // device has no row in dtDeviceInfo reuses the status found for the previous one.
                string onlineStaus = "0";
                foreach (DataPointInfo dpi in vlisDpInfpo)
                {
                    // Single quotes in the device id are doubled so the id stays one literal in
                    // the DataTable.Select filter; a null DevId is searched as an empty id.
                    DataRow[] drs = fenrinixCommon.dtDeviceInfo.Select("deviceId='" + (dpi.DevId ?? "").Replace("'", "''") + "'");
                    if (drs.Length != 0)
                    {
                        // With several matching rows, the last row's onlineStatus wins.
                        foreach (DataRow item in drs)
                        {
                            onlineStaus = item["onlineStatus"].ToString();
                        }
                    }

                    // Both branches build a tag the same way; this one first handles a data point
                    // that already has a tag.
                    if (fenrinixCommon.lisTagInfo.Count > 0)
                    {
                        ti = new TagInfo();
                        ti.Datapointid = dpi.DpId;
                        // Tag names join device, slave and data point names with dots, for example
                        // Pump1.Main.Speed.
                        ti.TagName = dpi.DevName + "." + dpi.SlaveName + "." + dpi.DpName;
                        TagInfo tempTi = fenrinixCommon.lisTagInfo.Find(tx => tx.Datapointid == dpi.DpId);
                        // An existing tag for the data point takes the new formulas. If a tag
                        // already carries the new name, nothing more is done; otherwise the old
                        // tag is removed from the server and the list and recreated below under
                        // the new name.
                        if (tempTi != null)
                        {
                            tempTi.Formula = dpi.Formula;
                            tempTi.ReverseFormula = dpi.ReverseFormula;
                            if (fenrinixCommon.lisTagInfo.Exists(tx=> tx.TagName==ti.TagName))
                            {
                                continue;
                            }
                            else
                            {
                                TagInfo tempTi2 = fenrinixCommon.lisTagInfo.Find(tx => tx.Datapointid == dpi.DpId);
                                OPClib.RemoveTag(tempTi2.TagHandle);
                                fenrinixCommon.lisTagInfo.Remove(tempTi2);
                            }
                        }
                        // IsWriteOrRead 0 gives a read-only tag; any other value makes it
                        // writable.
                        ti.TagIsWritable = dpi.IsWriteOrRead == 0 ? false : true;
                        ti.TagType = dpi.DpType;
                        ti.Formula = dpi.Formula;
                        ti.ReverseFormula = dpi.ReverseFormula;
                        // A device whose status text is 离线 gets its tag created with 8 and
                        // TagQuality.BadNotConnected; any other status uses 192 and
                        // TagQuality.Good.
                        if (onlineStaus == "离线")
                        {
                            fenrinixCommon.createOpcTag(ti, dpi.Data.ToString(), 8);
                            ti.TagQuality = TagQuality.BadNotConnected;
                        }
                        else
                        {
                            fenrinixCommon.createOpcTag(ti, dpi.Data.ToString(), 192);
                            ti.TagQuality = TagQuality.Good;
                        }
                        // TagValue keeps the data point's value as the object, while createOpcTag
                        // receives its string form.
                        ti.TagValue = dpi.Data;


                        // The new tag joins lisTagInfo, which MyWriteCallback searches by
                        // TagHandle.
                        fenrinixCommon.lisTagInfo.Add(ti);
                    }
                    else
                    {
                        // No tags exist yet, so every data point gets a new tag without the rename
                        // check.
                        ti = new TagInfo();
                        ti.Datapointid = dpi.DpId;
                        ti.TagName = dpi.DevName + "." + dpi.SlaveName + "." + dpi.DpName;
                        ti.TagIsWritable = dpi.IsWriteOrRead == 0 ? false : true;
                        ti.TagType = dpi.DpType;
                        ti.Formula = dpi.Formula;
                        ti.ReverseFormula = dpi.ReverseFormula;
                        if (onlineStaus == "离线")
                        {
                            fenrinixCommon.createOpcTag(ti, dpi.Data.ToString(), 8);
                            ti.TagQuality = TagQuality.BadNotConnected;
                        }
                        else
                        {
                            fenrinixCommon.createOpcTag(ti, dpi.Data.ToString(), 192);
                            ti.TagQuality = TagQuality.Good;
                        }
                        ti.TagValue = dpi.Data;
                        fenrinixCommon.lisTagInfo.Add(ti);
                    }

                }
            }
            else
            {
                // An empty data point list removes all tags from the OPC server and the list,
                // walking backwards so indexes stay valid.
                fenrinixCommon.SubDeviceids.Clear();
                if (fenrinixCommon.lisTagInfo.Count > 0)
                {
                    for (int i = fenrinixCommon.lisTagInfo.Count - 1; i >= 0; i--)
                    {
                        OPClib.RemoveTag(fenrinixCommon.lisTagInfo[i].TagHandle);
                        fenrinixCommon.lisTagInfo.RemoveAt(i);
                    }
                }
            }
        }

        /// <summary>
        /// Loops forever and never returns, so it needs a thread of its own. While restartOPCFlag
        /// or RefreshFlag is set it does no work and loops again at once; otherwise it takes one
        /// TagInfo from UpdateTagInfoQueue and applies it through updateListTag.
        /// </summary>
        public static void updateOpcTag(object o)
        {
            while (true)
            {
                if (frmMain.restartOPCFlag)
                {
                }
                else
                {
                    if (frmMain.RefreshFlag)
                    {
                        continue;
                    }
                    else
                    {

                        try
                        {
                            updatingData = true;
                            try
                            {

                                // updatingData is set before Take, so it reads true while this
                                // call is pending.
                                TagInfo tempUpti = fenrinixCommon.UpdateTagInfoQueue.Take();
                                // A null entry is logged and skipped.
                                if (tempUpti == null)
                                {
                                    fenrinixCommon.logInfosQueue.Add(new LogInfo(Serilog.Events.LogEventLevel.Information, "tempUpti为空值！"));
                                    continue;
                                }
                                fenrinixCommon.logInfosQueue.Add(new LogInfo(Serilog.Events.LogEventLevel.Information, string.Format("StartUpdateTag--datapoint:{0}--TagHandle:{1}--TagValue:{2}", tempUpti.Datapointid, tempUpti.TagHandle, tempUpti.TagValue)));
                                TagQuality tq = tempUpti.TagQuality;
                                // The tag's quality enum is passed to updateListTag as its numeric
                                // value, converted through Int16 to ushort.
                                bool updateflag = fenrinixCommon.updateListTag(tempUpti, (ushort)Convert.ToInt16(tq));
                                fenrinixCommon.logInfosQueue.Add(new LogInfo(Serilog.Events.LogEventLevel.Information, string.Format("EndUpdateTag--datapoint:{0}--TagHandle:{1}--TagValue:{2}--UpdataFlag:{3}--TagQuality:{4}", tempUpti.Datapointid, tempUpti.TagHandle, tempUpti.TagValue, updateflag.ToString(), tq.ToString())));
                                updatingData = false;
                            }
                            catch (Exception ex)
                            {
                                // Errors from taking or applying one update are logged and the
                                // loop goes on with the next.
                                fenrinixCommon.logInfosQueue.Add(new LogInfo(Serilog.Events.LogEventLevel.Error, "更新Tag失败：", ex));
                            }

                        }
                        catch (Exception ex)
                        {
                            fenrinixCommon.logInfosQueue.Add(new LogInfo(Serilog.Events.LogEventLevel.Error, "更新Tag失败：", ex));
                            updatingData = false;
                        }
                    }
                }

            }

        }




    }
}
