/*
 * Models the device listing reply, with real devices under dev and virtual ones under
 * virtuaDevices, plus derived views on each Dev for grouping, display and MAC text.
 */
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Linq;

namespace CyroTo.Models.APIResult
{
    public class GetDevsResult
    {
        /// <summary>
        /// 设备列表
        /// </summary>
        [JsonProperty("dev")]
        public List<Dev> Dev { get; set; } = new List<Dev>();

        /// <summary>
        /// 虚拟设备列表
        /// </summary>
        [JsonProperty("virtuaDevices")]
        public List<Dev> VirtuaDevices { get; set; } = new List<Dev>();

        /// <summary>
        /// 总数
        /// </summary>
        [JsonProperty("total")]
        public long Total { get; set; }

        /// <summary>
        /// Lazily joins both lists, physical devices first; both start empty, so a reply missing
        /// either field still enumerates.
        /// </summary>
        [JsonIgnore]
        public IEnumerable<Dev> AllDevs => Dev.Concat(VirtuaDevices);
    }
    public class Dev
    {
        /// <summary>
        /// 设备ID
        /// </summary>
        [JsonProperty("devid")]
        public string Devid { get; set; }

        /// <summary>
        /// 设备分组ID
        /// </summary>
        [JsonProperty("groupId")]
        public long GroupId { get; set; }

        /// <summary>
        /// 设备SN
        /// </summary>
        [JsonProperty("sn")]
        public string Sn { get; set; }

        /// <summary>
        /// First 20 characters of Devid, or all of it when shorter: a 24-character devid yields its
        /// first 20, while a 12-character one is returned unchanged.
        /// </summary>
        [JsonIgnore]
        public string SnGroup => Devid.Length < 20 ? Devid : Devid.Substring(0, 20);

        /// <summary>
        /// 设备分组名称
        /// </summary>
        [JsonProperty("groupName")]
        public string GroupName { get; set; }

        /// <summary>
        /// 设备物理地址
        /// </summary>
        [JsonProperty("mac", NullValueHandling = NullValueHandling.Ignore)]
        public string MacRaw { get; set; }

        /// <summary>
        /// Upper-cased copy of MacRaw, e.g. "aa:bb" becomes "AA:BB"; stays null when the reply had
        /// no mac, since NullValueHandling.Ignore leaves MacRaw unset.
        /// </summary>
        [JsonIgnore]
        public string Mac => MacRaw?.ToUpper();

        /// <summary>
        /// 设备名称
        /// </summary>
        [JsonProperty("name")]
        public string Name { get; set; }

        /// <summary>
        /// 显示名字
        /// </summary>
        [JsonIgnore]
        public string DisplayName
        {
            // Suffixes are tested in this order and win over Name: a devid ending in "-U1" shows
            // "USB1", one ending in "-2" shows "SP2", anything else shows Name.
            get
            {
                if (Devid.EndsWith("-2")) return "SP2";
                if (Devid.EndsWith("-U1")) return "USB1";
                if (Devid.EndsWith("-U2")) return "USB2";

                return Name;
            }
        }

        /// <summary>
        /// Not read from JSON; starts as an empty array so it can be enumerated before anything
        /// assigns it.
        /// </summary>
        [JsonIgnore]
        public Dev[] VirtuaDevices { get; set; } = Array.Empty<Dev>();

        /// <summary>
        /// 是否在线
        /// </summary>
        [JsonProperty("onlineStatus")]
        public long OnlineStatus { get; set; }

        /// <summary>
        /// 设备固件版本信息
        /// </summary>
        [JsonProperty("deviceStatus")]
        public DeviceStatus DeviceStatus { get; set; }
    }
    public class ConfigurationDto
    {

    }
    public class Tag
    {

    }

    public class DeviceStatus
    {
        /// <summary>
        /// 版本信息
        /// </summary>
        [JsonProperty("version")]
        public string Version { get; set; }
    }
}
