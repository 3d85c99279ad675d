/*
 * Holds the program's shared state in static fields (device and data point tables, point and tag
 * lists, server address lists, and the tag update and log queues) and the helpers that fill and
 * use it. getAPI drives the refresh. It logs in or refreshes the token, then pages through the
 * devices to rebuild the device rows and flip tag quality between Good and BadNotConnected. It
 * then loads point metadata through ParseDataPoint, resolves history and MQTT server addresses
 * from configuration or through ParseServerAddr, and pulls last values per device into
 * ParseDpLastValue. createOpcTag and updateListTag turn string values into the typed OPClib calls
 * chosen by the codes that data_type_mqtt_opc produces. Errors are queued on logInfosQueue rather
 * than thrown to callers.
 */
using Serilog.Events;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using System.Threading;
using EltaTia.CloudAPIs;
using EltaTia.Configrations;
using EltaTia.Exceptions;
using EltaTia.Models;
using EltaTia.Models.APIResult;
using EltaTia.Models.Devices;
using EltaTia.opc;
using EltaTia.Configurations;

namespace EltaTia.Utils
{
    public class fenrinixCommon
    {
        public static Thread loadHisThread;

        //窗口标题
        public static string formTitle = "OPC FENRINIX Server";

        /// <summary>
        ///存放设备信息 
        /// </summary>
        public static DataTable dtDeviceInfo = new DataTable();
        /// <summary>
        ///存放数据点信息 
        /// </summary>
        public static DataTable dtDataPointInfo = new DataTable();
        /// <summary>
        /// 所有设备和数据点信息
        /// </summary>
        public static List<DataTable> lisDtAllDPi = new List<DataTable>();

        /// <summary>
        /// 数据点信息列表
        /// </summary>
        public static List<DataPointInfo> lisDpInfo = new List<DataPointInfo>();
        /// <summary>
        /// 逻辑点信息列表
        /// </summary>
        public static List<DataPointInfo> lisAddDpInfo = new List<DataPointInfo>();

        /// <summary>
        /// 数据点信息列表
        /// </summary>
        public static List<TagInfo> lisTagInfo = new List<TagInfo>();
        /// <summary>
        /// 更新数据点信息列表
        /// </summary>
        public static List<TagInfo> lisUpdateTagInfo = new List<TagInfo>();

        public static TagInfo UpdateTagInfo = new TagInfo();
        /// <summary>
        /// getAPI adds a TagInfo here each time it flips that tag's quality between Good and
        /// BadNotConnected, so each change is queued once rather than on every poll; the
        /// BlockingCollection lets another thread take items as they arrive.
        /// </summary>
        public static BlockingCollection<TagInfo> UpdateTagInfoQueue = new BlockingCollection<TagInfo>();

        /// <summary>
        /// 日志对列
        /// </summary>
        public static BlockingCollection<LogInfo> logInfosQueue = new BlockingCollection<LogInfo>();

        //下位机数据
        public static List<scadaReturnData> lisscadaReturnDatas = new List<scadaReturnData>();

        //保存读取下位机回来下位机数据
        public static scadaReturnData scadaReturnData = new scadaReturnData();

        /// 订阅的设备列表
        /// </summary>
        public static List<string> SubDeviceids = new List<string>();

        /// 所有设备列表
        /// </summary>
        public static List<string> deviceids = new List<string>();

        /// <summary>
        /// 保存MQTT对应的devid和url
        /// </summary>
        public static List<DevIdAndUrl> lisMqttDevid = new List<DevIdAndUrl>();
        /// <summary>
        /// 保存历史值对应的devid和url
        /// </summary>
        public static List<DevIdAndUrl> lisHisDevid = new List<DevIdAndUrl>();

        /// <summary>
        /// Read by getAPI for the configured MqttUrl and HisUrl, which decide whether server
        /// addresses come from configuration or from the hub.
        /// </summary>
        static ConfigHelper configHelper = new ConfigHelper();

        //防止连续调用获取数据
        public static bool getapiFlag = false;

        /// <summary>
        /// 反射赋值
        /// </summary>
        /// <typeparam name="T">泛型</typeparam>
        /// <param name="left">赋值类</param>
        /// <param name="right">被赋值类</param>
        /// <param name="id">需要跳过的属性名字</param>
        public static void Assignment<T>(T left, T right, string id = null)
        {
            // Properties come from the runtime type of left, and each value is read from right
            // through the same PropertyInfo, so right must be of that type or one that derives
            // from it; a property with no setter makes SetValue throw.
            var temp = left.GetType();
            //使用反射获取 list 集合对象的属性信息 需要导入  using System.Reflection;
            List<PropertyInfo> list = temp.GetProperties().ToList();

            //循环执行赋值 
            for (int i = 0; i < list.Count; i++)
            {
                // Looked up by name on the same type, so pro names the same property as list[i].
                var pro = temp.GetProperty(list[i].Name);
                // With id set, exactly the property of that name is skipped, for example id "DpId"
                // copies everything except DpId; with id null every property is copied. Values are
                // assigned as they are, so reference-type properties end up shared by both
                // objects.
                if (id != null)
                {
                    if (list[i].Name != id)
                    {
                        pro.SetValue(left, list[i].GetValue(right, null), null);
                    }
                }
                else
                {
                    pro.SetValue(left, list[i].GetValue(right, null), null);
                }
            }
        }

        /// <summary>
        /// 随机生成6位字母数字组合
        /// </summary>
        /// <returns></returns>
        public static string random6Num()
        {
            // Sixty-one characters: the digits 1 to 9 (no 0) plus upper and lower case letters.
            string str = "123456789ABCDEFGHIJKLMNOPQRSTUVWXYZabcdefghijklmnopqrstuvwxyz";
            // The seed is the clock ticks cast to int, so two calls within the same tick get the
            // same seed and return the same six characters.
            Random rd = new Random((int)DateTime.Now.Ticks);
            string _six = "";  //必须要用这个变量存起来，输出赋值，否则每调用一次就会重新生成一个字符
            for (int i = 0; i < 6; i++)
            {
                // rd.Next(61) yields an index from 0 to 60, so any character of str can be chosen.
                _six += str[rd.Next(str.Length)];
            }
            return _six;
        }

        /// <summary>
        /// 获取10位或13位TimeStamp(毫秒级)
        /// </summary>
        /// <returns></returns>
        public static string GetTimeStamp(bool bflag)
        {
            // Time elapsed since the Unix epoch, taken in UTC so the local time zone has no
            // effect.
            TimeSpan ts = DateTime.UtcNow - new DateTime(1970, 1, 1, 0, 0, 0, 0);
            string ret = string.Empty;
            // true gives whole seconds, false gives milliseconds; Convert.ToInt64 on a double
            // rounds to the nearest integer, with halves going to the even one (2.5 gives 2, 3.5
            // gives 4), rather than truncating.
            if (bflag)
                ret = Convert.ToInt64(ts.TotalSeconds).ToString();
            else
                ret = Convert.ToInt64(ts.TotalMilliseconds).ToString();
            return ret;
        }

        /// <summary>
        /// Base64加密,采用utf8编码方式加密
        /// </summary>
        /// <param name="str">加密前字符串</param>
        /// <param name="encode">编码类型</param>
        /// <returns>加密后字符串</returns>
        public static string Base64Encode(string s, string encode)
        {
            // The encoding is looked up by name, so an unknown name makes Encoding.GetEncoding
            // throw, and the caller sees that exception.
            return Convert.ToBase64String(System.Text.Encoding.GetEncoding(encode).GetBytes(s));
        }

        /// <summary>
        /// Base64解密
        /// </summary>
        /// <param name="strEncrypt">加密后的字符串</param>
        /// <param name="codeName">加密采用的编码方式</param>
        /// <returns>解密后的字符串</returns>
        public static string Base64Decoede(System.Text.Encoding encodeType, string result)
        {
            string decodestr = string.Empty;
            try
            {

                // Normalises text that may have passed through a URL: percent signs and commas are
                // dropped, spaces turn back into '+', and '_' turns into '/'.
                string str = result.Trim().Replace("%", "").Replace(",", "").Replace(" ", "+").Replace("_", "/");
                // Base64 needs a length that is a multiple of 4; a 10-character string has
                // remainder 2 and is padded with two '=' to 12.
                if (str.Length % 4 > 0)
                {
                    str = str.PadRight(str.Length + 4 - str.Length % 4, '=');
                }
                // Any failure, including a null result (Trim throws) or text that still is not
                // valid Base64, lands in the catch, and the input comes back unchanged.
                byte[] decbuff = Convert.FromBase64String(str);
                decodestr = encodeType.GetString(decbuff);
            }
            catch
            {
                decodestr = result;
            }
            return decodestr;

        }

        /// <summary> 
        /// 计算数学表达式类
        /// </summary> 
        public static string CalcByDataTable(string expression)
        {
            // DataTable.Compute evaluates the expression with the DataTable expression syntax, so
            // "2*(3+4)" returns "14"; a syntax error throws to the caller because nothing here
            // catches it.
            DataTable dt = new DataTable();
            object objResult = dt.Compute(expression, "");

            return objResult.ToString();
        }

        /// <summary>   
        /// 把常规字符串加密成32位大写 MD5 格式   
        /// </summary>   
        /// <param name="strText">信息</param>   
        /// <returns>加密后的字符串</returns>   
        public static string MD5Encrypt(string strText)
        {
            byte[] p;
            // Encoding.Default differs between runtimes (the ANSI code page on .NET Framework,
            // UTF-8 on .NET Core), so the hash of non-ASCII text depends on where this runs.
            p = System.Text.Encoding.Default.GetBytes(strText);
            p = (new System.Security.Cryptography.MD5CryptoServiceProvider()).ComputeHash(p);
            string myEncryptedClsid;
            myEncryptedClsid = "";
            for (int i = 0; i < p.Length; i++)
            {
                // Each of the 16 hash bytes becomes two lowercase hex digits, with PadLeft keeping
                // 0x0A as "0a", which gives 32 characters before the final upper-casing.
                myEncryptedClsid += p[i].ToString("x").PadLeft(2, '0');
            }

            return myEncryptedClsid.ToUpper();
        }

        /// <summary> 
        /// 分割一个DataTable 
        /// </summary> 
        /// <param name="dt">需要被分割的DataTable</param> 
        /// <param name="modcounts">每个DataTable里面有几个数</param> 
        /// <returns></returns> 
        public static List<DataTable> DataTableSplite2(DataTable dt, int modcounts)
        {
            // mod is the number of full chunks, and the loop allows one more pass for a partial
            // chunk. With 10 rows and modcounts 4, the chunks are rows 0-3, 4-7 and 8-9. With 8
            // rows, the third pass finds 2*4 == 8 and stops, so no empty chunk is created. An
            // empty table returns an empty list, and modcounts 0 throws DivideByZeroException.
            int mod = dt.Rows.Count / modcounts;
            //新建一个datatable的列表 
            List<DataTable> list = new List<DataTable>();
            int site = 0;
            for (int i = 0; i < mod + 1; i++)
            {
                if (site * modcounts == dt.Rows.Count)
                {
                    break;
                }

                // The break above matters, because CopyToDataTable throws when given no rows.
                list.Add(dt.AsEnumerable().Skip(site * Convert.ToInt32(modcounts)).Take(Convert.ToInt32(modcounts)).CopyToDataTable());
                site++;
            }
            return list;
        }

        /// <summary>
        /// 解析返回的设备数据
        /// </summary>
        /// <param name="json"></param>
        public static void ParseDataPoint(GetDataPointInfoByDeviceResult getDataPointInfoByDeviceResult)
        {
            try
            {
                // A fresh instance is created after each item so that an object already added to
                // lisDpInfo and lisAddDpInfo is not overwritten by the next item.
                DataPointInfo datapointinfo = new DataPointInfo();
                // An empty reply means the account has no points, so all known points are dropped;
                // lisAddDpInfo is left as it is.
                if (getDataPointInfoByDeviceResult.Data.Length == 0)
                {
                    lisDpInfo.Clear();
                    return;
                }
                List<string> lisDpId = new List<string>();
                foreach (Data getDataPointInfoResult in getDataPointInfoByDeviceResult.Data)
                {
                    // Devices with no slaves add no ids to lisDpId; if every device is like that,
                    // the deletion check below clears lisDpInfo.
                    if (getDataPointInfoResult.Slaves == null || getDataPointInfoResult.Slaves.Length == 0)
                    {
                        continue;
                    }
                    foreach (Slaves slaves in getDataPointInfoResult.Slaves)
                    {
                        if (slaves.IotDataDescription.Length == 0)
                        {
                            continue;
                        }
                        foreach (IotDataDescription idd in slaves.IotDataDescription)
                        {

                            datapointinfo.DevId = getDataPointInfoResult.DeviceId;

                            datapointinfo.SlaveIndex = slaves.SlaveIndex;

                            datapointinfo.SlaveName = slaves.SlaveName;

                            datapointinfo.DpId = idd.IotModbusDataCmd.Dataid.ToString();

                            datapointinfo.IsWriteOrRead = idd.IotModbusDataCmd.WriteRead;

                            //数据项位置
                            datapointinfo.ItemId = idd.IotModbusDataCmd.ItemId;

                            datapointinfo.DpName = idd.Name;

                            datapointinfo.Formula = idd.Formula;
                            datapointinfo.ReverseFormula = idd.IotModbusDataCmd.ReverseFormula;
                            // Stored as the string code "0"-"9"; unknown vendor types come back as
                            // 9 (float).
                            datapointinfo.DpType = data_type_mqtt_opc(idd.IotModbusDataCmd.DataType).ToString();
                            //转换字符串类型
                            if (datapointinfo.DpType == "0")
                            {
                                datapointinfo.Data = false;
                            }
                            else
                            {
                                datapointinfo.Data = 0;
                            }
                            //取得设备名字
                            for (int i = 0; i < dtDeviceInfo.Rows.Count; i++)
                            {
                                if (datapointinfo.DevId == dtDeviceInfo.Rows[i]["deviceId"].ToString())
                                {
                                    datapointinfo.DevName = dtDeviceInfo.Rows[i]["name"].ToString();
                                    break;
                                }
                            }

                            // Ids seen in this reply, used after the loop to drop points the
                            // server no longer returns.
                            lisDpId.Add(datapointinfo.DpId);
                            // The merge is keyed by DpId. For a known point, only names and
                            // formulas are refreshed, so DevId, SlaveIndex, DpType and the current
                            // Data are kept. An unknown point is appended to both lisDpInfo and
                            // lisAddDpInfo, and the empty-list branch below does the same, so
                            // lisAddDpInfo ends up holding only points first seen in this call.
                            if (lisDpInfo.Count > 0)
                            {
                                if (lisDpInfo.Exists(tx => tx.DpId == idd.IotModbusDataCmd.Dataid.ToString()))
                                {
                                    //存在
                                    DataPointInfo dpi2 = lisDpInfo.Find(tx => tx.DpId == idd.IotModbusDataCmd.Dataid.ToString());
                                    dpi2.DpName = datapointinfo.DpName;
                                    dpi2.DevName = datapointinfo.DevName;
                                    dpi2.SlaveName = datapointinfo.SlaveName;
                                    dpi2.Formula = datapointinfo.Formula;
                                    dpi2.ReverseFormula = datapointinfo.ReverseFormula;
                                    datapointinfo = new DataPointInfo();
                                }
                                else
                                {
                                    lisDpInfo.Add(datapointinfo);
                                    lisAddDpInfo.Add(datapointinfo);
                                    datapointinfo = new DataPointInfo();
                                }
                            }
                            else
                            {
                                //用来更新MQTT订阅
                                lisDpInfo.Add(datapointinfo);
                                lisAddDpInfo.Add(datapointinfo);
                                datapointinfo = new DataPointInfo();
                            }
                        }
                    }
                }

                //检查是否有删除的点
                //lisDpId接口的数据lisDpInfo以前的数据
                if (lisDpId.Count > 0)
                {
                    // Walks backwards so RemoveAt does not shift entries that have not been
                    // visited yet; lisAddDpInfo is not pruned here.
                    for (int i = lisDpInfo.Count - 1; i >= 0; i--)
                    {
                        if (!lisDpId.Exists(tx => tx == lisDpInfo[i].DpId))
                        {
                            lisDpInfo.RemoveAt(i);

                            continue;
                        }

                    }
                }
                else
                    lisDpInfo.Clear();
            }
            catch (Exception ex)
            {
                // Exceptions are logged and swallowed, so lisDpInfo may be left partly merged.
                logInfosQueue.Add(new LogInfo(LogEventLevel.Error, "ParseJsonDataPoint--", ex));
            }
        }

        /// <summary>
        /// 解析历史值
        /// </summary>
        /// <param name="json"></param>
        public static void ParseDpLastValue(GetlastDatapointResult getlastDatapointResult)
        {
            try
            {
                // An empty list leaves every point's Data as it was.
                if (getlastDatapointResult.List.Length == 0)
                {
                    return;
                }
                DataPointInfo dataPointInfo = new DataPointInfo();
                string lastValue = "";
                foreach (List getlastDatapointResultList in getlastDatapointResult.List)
                {

                    string apiDpId = getlastDatapointResultList.DataPointId.ToString();
                    // The result is matched to a stored point by its data point id in text form.
                    dataPointInfo = lisDpInfo.Find(tx => tx.DpId == apiDpId);
                    // A missing value is treated as 0.
                    if (getlastDatapointResultList.Value == null)
                        getlastDatapointResultList.Value = 0;
                    lastValue = getlastDatapointResultList.Value.ToString();
                    // For non-bit points, a Data value that no longer prints as "0" counts as
                    // already filled (by a live update or an earlier call), so the stored value is
                    // not overwritten. Bit points are always refreshed, because the DpType test
                    // fails for "0".
                    if (dataPointInfo.Data.ToString() != "0" && dataPointInfo.DpType != "0")
                        continue;

                    // An empty value is treated as 0.
                    if (lastValue == "")
                        lastValue = "0";

                    switch (dataPointInfo.DpType)
                    {
                        case "0":
                            // Only the text "1" gives true; "0", "true" or anything else gives
                            // false.
                            dataPointInfo.Data = lastValue == "1" ? true : false;
                            break;
                        case "1":
                        case "2":

                        case "3":

                        case "4":

                        case "5":

                        case "6":

                        case "7":
                        case "8":
                        case "9":
                        case "20":
                            // Numeric and string points keep the raw text; createOpcTag parses it
                            // into the tag's type later.
                            dataPointInfo.Data = lastValue;
                            break;
                        default:
                            break;
                    }
                }
            }
            catch (Exception ex)
            {
                logInfosQueue.Add(new LogInfo(LogEventLevel.Error, "ParseJsonDpLastValue--", ex));
            }
        }

        /// <summary>
        /// 解析设配，数据点的URL
        /// </summary>
        /// <param name="json"></param>
        public static void ParseServerAddr(GetDevServerAddrResult[] getDevServerAddrs, HubGetDevServerAddrQueryFlag queryFlag)
        {
            List<string> deviceidtemp = new List<string>();

            // Entries are appended, so the caller clears the target list first, as getAPI does.
            // Flags other than History and Mqtt are ignored.
            foreach (GetDevServerAddrResult getDevServerAddr in getDevServerAddrs)
            {

                switch (queryFlag)
                {
                    case HubGetDevServerAddrQueryFlag.History:
                        // History URLs are stored as received.
                        lisHisDevid.Add(new DevIdAndUrl(getDevServerAddr.Url, getDevServerAddr.DeviceNos.ToList()));

                        break;
                    case HubGetDevServerAddrQueryFlag.Mqtt:
                        // MQTT URLs go through Uri, which normalises them and throws
                        // UriFormatException on a relative or malformed address; that exception
                        // leaves this method uncaught.
                        lisMqttDevid.Add(new DevIdAndUrl(new Uri(getDevServerAddr.Url).ToString(), getDevServerAddr.DeviceNos.ToList()));
                        break;

                }
            }

        }

        /// <summary>
        /// 是否为运算公式
        /// </summary>
        public static bool IsFormula(string value)
        {
            // True when any of + - * / appears anywhere, so "x*0.1" and also "-1" count as
            // formulas while "x" does not; a null value makes Regex.IsMatch throw
            // ArgumentNullException.
            return Regex.IsMatch(value, @"[\+\-\*/]");
        }
        /// <summary>
        /// 转化OPCServer要求格式
        /// </summary>
        public static string DataType(string dt)
        {
            // Gives the type name for a code, used in the warning log text below; an unknown code
            // gives an empty string.
            string defineDataType = string.Empty;
            switch (dt)
            {
                case "0":
                    defineDataType = "bool";
                    break;
                case "1":
                    defineDataType = "byte";
                    break;
                case "2":
                    defineDataType = "ubyte";
                    break;
                case "3":
                    defineDataType = "short";
                    break;
                case "4":
                    defineDataType = "ushort";
                    break;
                case "5":
                    defineDataType = "long";
                    break;
                case "6":
                    defineDataType = "ulong";
                    break;
                case "7":
                    defineDataType = "int";
                    break;
                case "8":
                    defineDataType = "double";
                    break;
                case "9":
                    defineDataType = "float";
                    break;
                case "20":
                    defineDataType = "string";
                    break;
            }
            return defineDataType;

        }
        /// <summary>
        /// 创建Tag
        /// </summary>
        /// <param name="index">序号</param>
        /// <param name="tag_name">tag名字</param>
        /// <param name="dataType">数据类型</param>
        /// <param name="dataValue">数据值</param>
        /// <param name="ishandle">是否可写</param>
        public static void createOpcTag(TagInfo tagInfo, string dataValue, ushort tagQuality)
        {
            uint tagHandle = 1;
            try
            {
                //纠正属性,公式转浮点数
                if (IsFormula(tagInfo.Formula) && tagInfo.TagType != "8" && tagInfo.TagType != "0" && tagInfo.TagType != "20" && tagInfo.TagType != "9")
                {
                    tagInfo.CurrentDt = "9";
                    logInfosQueue.Add(new LogInfo(Serilog.Events.LogEventLevel.Warning, string.Format("createOpcTag:DataPointId({0}) update DataType From {1} to {2}", tagInfo.Datapointid, DataType(tagInfo.TagType), DataType(tagInfo.CurrentDt)), null));
                }
                else
                {
                    tagInfo.CurrentDt = tagInfo.TagType;
                }
                switch (tagInfo.CurrentDt)
                {
                    case "0":
                        // The text "0" and "1" become false and true; any text bool.TryParse
                        // rejects creates the tag as false.
                        if (dataValue == "0")
                            dataValue = "false";
                        else if (dataValue == "1")
                            dataValue = "true";
                        bool boolValue;
                        if (bool.TryParse(dataValue, out boolValue))
                        { tagHandle = OPClib.CreateTag(tagInfo.TagName, boolValue, (ushort)tagQuality, tagInfo.TagIsWritable); }
                        else
                        { tagHandle = OPClib.CreateTag(tagInfo.TagName, bool.Parse("false"), (ushort)tagQuality, tagInfo.TagIsWritable); }
                        break;
                    case "1":
                        sbyte sbyteValue;
                        // The first attempt parses the text as is. The second rounds decimal text
                        // and tries again, so "12.6" becomes 13. Text that is numeric but out of
                        // range for the type, such as "300" for sbyte, falls back to 0. Text that
                        // is not numeric at all makes double.Parse throw, so the catch creates a
                        // string tag instead.
                        if (sbyte.TryParse(dataValue, out sbyteValue))
                        { tagHandle = OPClib.CreateTag(tagInfo.TagName, sbyteValue, (ushort)tagQuality, tagInfo.TagIsWritable); }
                        else if (sbyte.TryParse((Math.Round(double.Parse(dataValue))).ToString(), out sbyteValue))
                        { tagHandle = OPClib.CreateTag(tagInfo.TagName, sbyteValue, (ushort)tagQuality, tagInfo.TagIsWritable); }
                        else
                        { tagHandle = OPClib.CreateTag(tagInfo.TagName, sbyte.Parse("0"), (ushort)tagQuality, tagInfo.TagIsWritable); }
                        break;
                    case "2":
                        byte byteValue;
                        // Code 2 is unsigned (byte) and code 1 is signed (sbyte); the same
                        // three-step fallback applies.
                        if (byte.TryParse(dataValue, out byteValue))
                        { tagHandle = OPClib.CreateTag(tagInfo.TagName, byteValue, (ushort)tagQuality, tagInfo.TagIsWritable); }
                        else if (byte.TryParse((Math.Round(double.Parse(dataValue))).ToString(), out byteValue))
                        { tagHandle = OPClib.CreateTag(tagInfo.TagName, byteValue, (ushort)tagQuality, tagInfo.TagIsWritable); }
                        else
                        { tagHandle = OPClib.CreateTag(tagInfo.TagName, byte.Parse("0"), (ushort)tagQuality, tagInfo.TagIsWritable); }
                        break;
                    case "3":
                        short shortValue;
                        if (short.TryParse(dataValue, out shortValue))
                        { tagHandle = OPClib.CreateTag(tagInfo.TagName, shortValue, (ushort)tagQuality, tagInfo.TagIsWritable); }
                        else if (short.TryParse((Math.Round(double.Parse(dataValue))).ToString(), out shortValue))
                        { tagHandle = OPClib.CreateTag(tagInfo.TagName, shortValue, (ushort)tagQuality, tagInfo.TagIsWritable); }
                        else
                        { tagHandle = OPClib.CreateTag(tagInfo.TagName, short.Parse("0"), (ushort)tagQuality, tagInfo.TagIsWritable); }
                        break;
                    case "4":
                        ushort ushortValue;
                        if (ushort.TryParse(dataValue, out ushortValue))
                        { tagHandle = OPClib.CreateTag(tagInfo.TagName, ushortValue, (ushort)tagQuality, tagInfo.TagIsWritable); }
                        else if (ushort.TryParse((Math.Round(double.Parse(dataValue))).ToString(), out ushortValue))
                        { tagHandle = OPClib.CreateTag(tagInfo.TagName, ushortValue, (ushort)tagQuality, tagInfo.TagIsWritable); }
                        else
                        { tagHandle = OPClib.CreateTag(tagInfo.TagName, ushort.Parse("0"), (ushort)tagQuality, tagInfo.TagIsWritable); }
                        break;
                    case "5":
                        int intValue;
                        // Code 5 is created as a 32-bit int.
                        if (int.TryParse(dataValue, out intValue))
                        { tagHandle = OPClib.CreateTag(tagInfo.TagName, intValue, (ushort)tagQuality, tagInfo.TagIsWritable); }
                        else if (int.TryParse((Math.Round(double.Parse(dataValue))).ToString(), out intValue))
                        { tagHandle = OPClib.CreateTag(tagInfo.TagName, intValue, (ushort)tagQuality, tagInfo.TagIsWritable); }
                        else
                        { tagHandle = OPClib.CreateTag(tagInfo.TagName, int.Parse("0"), (ushort)tagQuality, tagInfo.TagIsWritable); }
                        break;
                    case "6":
                        uint uintValue;
                        // Code 6 is created as a 32-bit uint.
                        if (uint.TryParse(dataValue, out uintValue))
                        { tagHandle = OPClib.CreateTag(tagInfo.TagName, uintValue, (ushort)tagQuality, tagInfo.TagIsWritable); }
                        else if (uint.TryParse((Math.Round(double.Parse(dataValue))).ToString(), out uintValue))
                        { tagHandle = OPClib.CreateTag(tagInfo.TagName, uintValue, (ushort)tagQuality, tagInfo.TagIsWritable); }
                        else
                        { tagHandle = OPClib.CreateTag(tagInfo.TagName, uint.Parse("0"), (ushort)tagQuality, tagInfo.TagIsWritable); }
                        break;
                    case "7":
                        int doubleValue;
                        // Code 7 is also created as a 32-bit int, with the same rounding fallback.
                        if (int.TryParse(dataValue, out doubleValue))
                        { tagHandle = OPClib.CreateTag(tagInfo.TagName, doubleValue, (ushort)tagQuality, tagInfo.TagIsWritable); }
                        else if (int.TryParse((Math.Round(double.Parse(dataValue))).ToString(), out intValue))
                        { tagHandle = OPClib.CreateTag(tagInfo.TagName, intValue, (ushort)tagQuality, tagInfo.TagIsWritable); }
                        else
                        { tagHandle = OPClib.CreateTag(tagInfo.TagName, int.Parse("0"), (ushort)tagQuality, tagInfo.TagIsWritable); }
                        break;
                    case "8":
                        double doubleValue8;
                        // No rounding step is needed for double; unparseable text gives 0.0.
                        if (double.TryParse(dataValue, out doubleValue8))
                        { tagHandle = OPClib.CreateTag(tagInfo.TagName, doubleValue8, (ushort)tagQuality, tagInfo.TagIsWritable); }
                        else
                        { tagHandle = OPClib.CreateTag(tagInfo.TagName, double.Parse("0.00"), (ushort)tagQuality, tagInfo.TagIsWritable); }
                        break;
                    case "9":
                        float floatValue;
                        if (float.TryParse(dataValue, out floatValue))
                        { tagHandle = OPClib.CreateTag(tagInfo.TagName, floatValue, (ushort)tagQuality, tagInfo.TagIsWritable); }
                        else
                        { tagHandle = OPClib.CreateTag(tagInfo.TagName, float.Parse("0.0"), (ushort)tagQuality, tagInfo.TagIsWritable); }
                        break;
                    default:
                        // Code "20" and any code not listed above create a string tag with the raw
                        // text.
                        tagHandle = OPClib.CreateTag(tagInfo.TagName, dataValue, (ushort)tagQuality, tagInfo.TagIsWritable);
                        break;
                }
            }
            catch (Exception ex)
            {
                logInfosQueue.Add(new LogInfo(Serilog.Events.LogEventLevel.Error, "createOpcTag--", ex));
                // The tag is still created, from the raw string, so that the handle below refers
                // to a real tag even after a conversion error.
                tagHandle = OPClib.CreateTag(tagInfo.TagName, dataValue, (ushort)tagQuality, tagInfo.TagIsWritable);
            }
            // The handle is stored on the TagInfo because updateListTag addresses the tag only by
            // this handle.
            tagInfo.TagHandle = tagHandle;
        }

        /// <summary>
        /// 更新Tag
        /// </summary>
        /// <param name="index"></param>
        /// <param name="dataValue"></param>
        /// <param name="dataType"></param>
        /// <param name="handle"></param>
        /// <returns></returns>
        public static bool updateListTag(TagInfo tagInfo, ushort tagQuality)
        {
            //创建失败不需要更新
            bool isSuccess = false;
            try
            {
                //纠正属性,公式转浮点数
                if (IsFormula(tagInfo.Formula) && tagInfo.TagType != "8" && tagInfo.TagType != "0" && tagInfo.TagType != "20" && tagInfo.TagType != "9")
                {
                    tagInfo.CurrentDt = "9";
                    logInfosQueue.Add(new LogInfo(Serilog.Events.LogEventLevel.Warning, string.Format("updateListTag:DataPointId({0}) update DataType From {1} to {2}", tagInfo.Datapointid, DataType(tagInfo.TagType), DataType(tagInfo.CurrentDt)), null));
                }
                else
                {
                    tagInfo.CurrentDt = tagInfo.TagType;
                }
                switch (tagInfo.CurrentDt)
                {
                    case "0":
                        // TagValue is rewritten in place to "false" or "true", so the TagInfo
                        // keeps the normalised text.
                        if (tagInfo.TagValue.ToString() == "0")
                            tagInfo.TagValue = "false";
                        else if (tagInfo.TagValue.ToString() == "1")
                            tagInfo.TagValue = "true";
                        bool boolValue;
                        if (!bool.TryParse(tagInfo.TagValue.ToString(), out boolValue))
                        {
                            break;
                        }
                        isSuccess = OPClib.UpdateTag(tagInfo.TagHandle, boolValue, (ushort)Convert.ToInt16(tagQuality));
                        break;
                    case "1":
                        sbyte sbyteValue;
                        // Unlike createOpcTag, integer cases have no rounding fallback: "12.6" or
                        // out-of-range text skips the update and returns false.
                        if (!sbyte.TryParse(tagInfo.TagValue.ToString(), out sbyteValue))
                        {
                            break;
                        }

                        isSuccess = OPClib.UpdateTag(tagInfo.TagHandle, sbyteValue, (ushort)Convert.ToInt16(tagQuality));
                        break;
                    case "2":
                        byte byteValue;
                        if (!byte.TryParse(tagInfo.TagValue.ToString(), out byteValue))
                        {
                            break;
                        }
                        isSuccess = OPClib.UpdateTag(tagInfo.TagHandle, byteValue, (ushort)Convert.ToInt16(tagQuality));
                        break;
                    case "3":
                        short shortValue;
                        if (!short.TryParse(tagInfo.TagValue.ToString(), out shortValue))
                        {
                            break;
                        }
                        isSuccess = OPClib.UpdateTag(tagInfo.TagHandle, shortValue, (ushort)Convert.ToInt16(tagQuality));
                        break;
                    case "4":
                        ushort ushortValue;
                        if (!ushort.TryParse(tagInfo.TagValue.ToString(), out ushortValue))
                        {
                            break;
                        }
                        isSuccess = OPClib.UpdateTag(tagInfo.TagHandle, ushortValue, (ushort)Convert.ToInt16(tagQuality));
                        break;
                    case "5":
                        int intValue;
                        if (!int.TryParse(tagInfo.TagValue.ToString(), out intValue))
                        {
                            break;
                        }
                        isSuccess = OPClib.UpdateTag(tagInfo.TagHandle, intValue, (ushort)Convert.ToInt16(tagQuality));
                        break;
                    case "6":
                        uint uintValue;
                        if (!uint.TryParse(tagInfo.TagValue.ToString(), out uintValue))
                        {
                            break;
                        }
                        isSuccess = OPClib.UpdateTag(tagInfo.TagHandle, uintValue, (ushort)Convert.ToInt16(tagQuality));
                        break;
                    case "7":
                        int doubleValue;
                        if (!int.TryParse(tagInfo.TagValue.ToString(), out doubleValue))
                        {
                            break;
                        }
                        isSuccess = OPClib.UpdateTag(tagInfo.TagHandle, doubleValue, (ushort)Convert.ToInt16(tagQuality));
                        break;
                    case "8":
                        // double.Parse and float.Parse throw on bad text, and that sends the value
                        // through the catch as the raw object.
                        isSuccess = OPClib.UpdateTag(tagInfo.TagHandle, double.Parse(tagInfo.TagValue.ToString()), (ushort)Convert.ToInt16(tagQuality));
                        break;
                    case "9":
                        isSuccess = OPClib.UpdateTag(tagInfo.TagHandle, float.Parse(tagInfo.TagValue.ToString()), (ushort)Convert.ToInt16(tagQuality));
                        break;
                    default:
                        // Code "20" and any other code send the value as text.
                        isSuccess = OPClib.UpdateTag(tagInfo.TagHandle, tagInfo.TagValue.ToString(), (ushort)Convert.ToInt16(tagQuality));
                        break;
                }
            }
            catch (Exception ex)
            {
                logInfosQueue.Add(new LogInfo(Serilog.Events.LogEventLevel.Error, "updateListTag--", ex));
                // The fallback passes TagValue as the object it is, leaving its conversion to
                // OPClib.
                isSuccess = OPClib.UpdateTag(tagInfo.TagHandle, tagInfo.TagValue, (ushort)Convert.ToInt16(tagQuality));
            }
            // False when the value could not be parsed or when OPClib reported failure.
            return isSuccess;
        }

        /// <summary>
        /// 数据厂商类型转换为OPCserver规定类型
        /// </summary>
        /// <param name="dt">厂商数据类型</param>
        /// <returns></returns>
        public static int data_type_mqtt_opc(string data_type)
        {
            // Unknown vendor types, such as "string", fall through to 9 (float). Every code
            // returned lies from 0 to 9, so this method never gives 20.
            int ret = 9;
            switch (data_type)
            {
                case "short":
                    {
                        ret = 3;
                        break;
                    }
                case "ushort":
                // BCD types map by width, so 16bcd gives 4 (ushort) and 32bcd below gives 7.
                case "16bcd":
                    {
                        ret = 4;
                        break;
                    }
                case "long":
                // Byte-order suffixes are dropped, because the OPC type only depends on the
                // value's width and sign: long-ABCD, long-CDAB and long-DCBA all give 5.
                case "long-ABCD":
                case "long-CDAB":
                case "long-DCBA":
                    {
                        ret = 5;
                        break;
                    }
                case "ulong":
                case "ulong-ABCD":
                case "ulong-CDAB":
                case "ulong-DCBA":
                // A unix-time register is exposed as a plain unsigned 32-bit value.
                case "ulong-unixtime":
                    {
                        ret = 6;
                        break;
                    }
                case "float":
                case "float-ABCD":
                case "float-CDAB":
                case "float-DCBA":
                    {
                        ret = 9;
                        break;
                    }
                case "double":
                    {
                        ret = 8;
                        break;
                    }
                case "32bcd":
                    {
                        ret = 7;
                        break;
                    }
                case "bit":
                    {
                        ret = 0;
                        break;
                    }
                case "ubyte":
                    {
                        ret = 2;
                        break;
                    }
                case "byte":
                    {
                        ret = 1;
                        break;
                    }
                default:
                    break;
            }
            return ret;

        }

        /// <summary>
        /// dpinfo列表各属性和设备名称&数据点名称是否重复
        /// </summary>
        /// <param name="dataPointInfos"></param>
        public static bool IsSameWithHashSet(List<DataPointInfo> dataPointInfos, int snFlag)
        {
            // Returns true when duplicates exist. For example, three points of which two are named
            // "Pump.S1.Temp" leave two entries in the set against a count of three, so the result
            // is true.
            ISet<string> set = new HashSet<string>();
            for (int i = 0; i < dataPointInfos.Count; i++)
            {
                // The key is the same DevName.SlaveName.DpName form used as a tag name, so two
                // points with equal keys would collide as tags.
                string tempTagName = dataPointInfos[i].DevName + "." + dataPointInfos[i].SlaveName + "." + dataPointInfos[i].DpName;

                // Each repeat is logged to both loggers, including every extra copy after the
                // first.
                if (!set.Add(tempTagName))
                {
                    SerilogWrapper.instance.Information("重复变量名为：" + tempTagName, "DefaultInformation");
                    SeriErrlogWrapper.instance.Information("重复变量名为：" + tempTagName, "DefaultInformation");
                }
            }
            bool same = set.Count == dataPointInfos.Count;
            return !(same);
        }

        /// <summary>
        /// 保存数据点信息，用于更新数据点从机，变量名
        /// </summary>
        /// <param name="entities"></param>
        /// <returns></returns>
        public static DataTable ToDataTable(List<DataPointInfo> entities)
        {
            // 检查实体集合不能为空
            if (entities == null || entities.Count == 0)
                return null;
            // The columns are created only on first use. Rows are appended to the shared
            // dtDataPointInfo and never cleared here, so repeated calls accumulate rows, and the
            // caller receives the shared table itself.
            if (dtDataPointInfo.Columns.Count < 1)
            {
                dtDataPointInfo.Columns.Add("devId", typeof(string));
                dtDataPointInfo.Columns.Add("slaveIndex", typeof(string));
                dtDataPointInfo.Columns.Add("dpId", typeof(string));
                dtDataPointInfo.Columns.Add("dpName", typeof(string));
            }
            //将所有entity添加到DataTable中
            foreach (DataPointInfo entity in entities)
            {
                dtDataPointInfo.Rows.Add(entity.DevId, entity.SlaveIndex, entity.DpId, entity.DpName);
            }
            return dtDataPointInfo;
        }

        /// <summary>
        /// 获取设备，数据点信息
        /// </summary>
        public static void getAPI(CloudAPI cloudAPI, HubAPI hubAPI)
        {
            try
            {
                // The configuration is read first because its MqttUrl and HisUrl decide, further
                // down, whether the hub is asked for server addresses.
                InternalConfig LocalIpPortConfig = configHelper.GetConfigCoreAsync();
                // Set while devices, points and values are being fetched, and cleared once the
                // value fetch loop finishes.
                getapiFlag = true;
                //判断账密登录还是账号登陆
                bool isUserByID;
                // A true LOGINTYPE entry means token login, where the token is reused and
                // refreshed only when it has expired. Any other case logs in with the user name
                // and password on every call.
                bool hasKey = GlobalStore.Intrance.TryGetValue("LOGINTYPE", out isUserByID);
                string token = GlobalHelper.Token;
                if (hasKey && isUserByID)
                {
                    if (GlobalHelper.TokenOverdue(token))
                    {

                        try
                        {
                            token = cloudAPI.RefreshToken(token, false);
                            // A null refresh result leaves GlobalHelper.Token unchanged.
                            if (token != null)
                                GlobalHelper.Token = token;
                        }
                        catch (Exception ex)
                        {
                            logInfosQueue.Add(new LogInfo(LogEventLevel.Error, "RefreshToken_Exception:", ex));
                            // Rethrowing sends the error to the outer catch, which logs it again
                            // and abandons the whole fetch.
                            throw ex;
                        }
                    }
                }
                else
                {
                    ///账号 账户登录
                    LoginByCcUserResult loginByCcUserResult = cloudAPI.LoginByPassword(GlobalHelper.userName, GlobalHelper.Pwd);
                    token = loginByCcUserResult.Token;
                    GlobalHelper.Token = loginByCcUserResult.Token;
                }

                //暂时最大多查200个设备
                int skip = 0;
                // The first request uses skip 0 and take 0. Later ones ask for 200 devices
                // starting after those already collected. If the first page brought 200 of 450
                // devices, the next would use skip 200, then skip 400, and the loop ends once
                // deviceids holds 450.
                int take = 0;
                while (true)
                {
                    GetDevsResult getDevsResult = cloudAPI.GetDevs(token, skip, take);
                    // An empty page clears the MQTT device list and all points and returns before
                    // points or values are fetched; this applies on any page, not only the first.
                    if (getDevsResult.Dev.Length == 0)
                    {
                        lisMqttDevid.Clear();
                        lisDpInfo.Clear();
                        return;
                    }
                    foreach (Dev dev in getDevsResult.Dev)
                    {
                        //状态更新
                        var devidLisdpi = lisDpInfo.FindAll(tx => tx.DevId == dev.Devid);
                        if (devidLisdpi != null)
                        {
                            for (int i = 0; i < devidLisdpi.Count; i++)
                            {
                                //找到Tag信息，返回第一个符合条件的
                                TagInfo tagInfo = lisTagInfo.Find(tx => tx.Datapointid == devidLisdpi[i].DpId.ToString());
                                //之前设备信息存在，tag存在
                                if ((lisDpInfo.Find(tx => tx.DpId == devidLisdpi[i].DpId.ToString()))
                                != null && tagInfo != null)
                                {
                                    // Only the transitions Good to BadNotConnected and back are
                                    // queued; tags in any other quality are left alone, and an
                                    // unchanged quality queues nothing.
                                    if (dev.OnlineStatus == 1)
                                    {
                                        //设备由不在线--在线
                                        //更新数据
                                        if (tagInfo.TagQuality == TagQuality.BadNotConnected)
                                        {
                                            tagInfo.TagQuality = TagQuality.Good;
                                            UpdateTagInfoQueue.Add(tagInfo);
                                        }
                                    }
                                    else
                                    {
                                        //设备由在线--不在线
                                        //更新数据
                                        if (tagInfo.TagQuality == TagQuality.Good)
                                        {
                                            tagInfo.TagQuality = TagQuality.BadNotConnected;
                                            UpdateTagInfoQueue.Add(tagInfo);
                                        }
                                    }
                                    tagInfo = new TagInfo();
                                }

                            }
                        }
                        // Rows.Add needs dtDeviceInfo to already have at least three columns;
                        // ParseDataPoint looks up names in the deviceId and name columns.
                        dtDeviceInfo.Rows.Add(dev.Devid, dev.Name, dev.OnlineStatus == 1 ? "在线" : "离线");
                        // deviceids grows across pages and is never cleared here, and its count is
                        // used as the next page offset and as the stop test.
                        deviceids.Add(dev.Devid);
                    }
                    if (getDevsResult.Total <= deviceids.Count)
                    { break; }
                    //循环调用后面200开始
                    take = 200; skip = deviceids.Count;
                    // Waits half a second between pages.
                    Thread.Sleep(500);
                }

                // All collected device ids are sent in one request.
                GetDataPointInfoByDeviceResult getDataPointInfoByDeviceResult = cloudAPI.GetDataPointInfoByDevice(deviceids.ToArray(), GlobalHelper.Token);
                //更新前清除
                if (lisAddDpInfo.Count > 0)
                {
                    // Cleared so that after ParseDataPoint this list holds only points first seen
                    // in this run.
                    lisAddDpInfo.Clear();
                }
                ParseDataPoint(getDataPointInfoByDeviceResult);

                var DeviceSN_MqttAddress = LocalIpPortConfig.MqttUrl;
                var DeviceSN_HisAddress = LocalIpPortConfig.HisUrl;

                // If either configured address is missing, both address lists come from the hub.
                // Otherwise each list gets a single entry covering every device.
                if (string.IsNullOrEmpty(DeviceSN_MqttAddress) || string.IsNullOrEmpty(DeviceSN_HisAddress))
                {
                    GetDevServerAddrResult[] getMqttDevServerAddrs = hubAPI.GetDevServerAddr(deviceids.ToArray(), HubGetDevServerAddrQueryFlag.Mqtt);
                    if (lisMqttDevid.Count > 0)
                    {
                        lisMqttDevid.Clear();
                    }
                    ParseServerAddr(getMqttDevServerAddrs, HubGetDevServerAddrQueryFlag.Mqtt);

                    GetDevServerAddrResult[] getHisDevServerAddrs = hubAPI.GetDevServerAddr(deviceids.ToArray(), HubGetDevServerAddrQueryFlag.History);
                    if (lisHisDevid.Count > 0)
                    {
                        lisHisDevid.Clear();
                    }

                    ParseServerAddr(getHisDevServerAddrs, HubGetDevServerAddrQueryFlag.History);
                }
                else
                {
                    if (lisMqttDevid.Count > 0)
                    {
                        lisMqttDevid.Clear();
                    }
                    if (lisHisDevid.Count > 0)
                    {
                        lisHisDevid.Clear();
                    }
                    lisMqttDevid.Add(new DevIdAndUrl(new Uri(DeviceSN_MqttAddress).ToString(), deviceids));
                    lisHisDevid.Add(new DevIdAndUrl(DeviceSN_HisAddress, deviceids));
                }
                // mqttDevSNId indexes lisHisDevid, hisIdLisDevIndex indexes a device within that
                // entry, and err counts consecutive failures. They live outside the try so that a
                // retry resumes at the failing device instead of starting over.
                int mqttDevSNId = 0;
                int hisIdLisDevIndex = 0;
                int err = 0;
                while (true)
                {
                    try
                    {
                        for (int k = mqttDevSNId; k < lisHisDevid.Count; k++)
                        {
                            DevIdAndUrl devIdAndUrl = lisHisDevid[k];
                            for (int i = hisIdLisDevIndex; i < devIdAndUrl.DevId.Count; i++)
                            {
                                string devid = devIdAndUrl.DevId[i];
                                List<DataPointInfo> dataPointInfos = lisDpInfo.FindAll(tx => tx.DevId == devid);
                                // Devices without data points, and replies that come back null,
                                // are skipped without a request or a retry.
                                if (dataPointInfos.Count == 0)
                                { hisIdLisDevIndex++; err = 0; continue; }
                                var getlastDatapointResult = hubAPI.GetlastDatapoint(dataPointInfos, devIdAndUrl.Url, GlobalHelper.Token);
                                if (getlastDatapointResult == null)
                                { hisIdLisDevIndex++; err = 0; continue; }
                                // Each successful reply is logged before its values are applied.
                                logInfosQueue.Add(new LogInfo(Serilog.Events.LogEventLevel.Warning, devid + " --获取数据点值请求成功！", null));
                                ParseDpLastValue(getlastDatapointResult);
                                hisIdLisDevIndex++;
                                err = 0;
                            }
                            mqttDevSNId++;
                            // The device index is reset only when moving on to the next server
                            // entry.
                            hisIdLisDevIndex = 0;
                        }
                        break;
                    }
                    catch (FenrinixApiException ex)
                    {
                        logInfosQueue.Add(new LogInfo(Serilog.Events.LogEventLevel.Error, "getAPI()-----", ex));
                        // Successive failures of the same device wait 15, 20, 25 and 30 seconds. A
                        // fifth failure skips that device, so one device that keeps failing costs
                        // 90 seconds of waiting before the loop moves on.
                        if (err == 0)
                        {
                            Thread.Sleep(15000);
                            err++; continue;
                        }
                        if (err == 1)
                        {
                            Thread.Sleep(20000);
                            err++; continue;
                        }
                        if (err == 2)
                        {
                            Thread.Sleep(25000);
                            err++; continue;
                        }
                        if (err == 3)
                        {
                            Thread.Sleep(30000);
                            err++; continue;
                        }
                        else
                        {
                            // Moving past the last device of an entry makes the inner loop do
                            // nothing, so the entry index advances on the next pass.
                            err = 0;
                            hisIdLisDevIndex++;
                        }
                        continue;
                    }

                }
                getapiFlag = false;
            }
            catch (Exception ex)
            {
                // Nothing is rethrown, so the caller only learns of a failure through the log
                // queue.
                logInfosQueue.Add(new LogInfo(Serilog.Events.LogEventLevel.Error, "getAPI()----", ex));
            }

        }
    }
}
