using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Linq;

namespace CyroTo.Models.APIResult
{
    /// <summary>
    /// Data of /fenrinixCloud/dev/getAllDeviceList; VirtuaDevices and ProjectsTree are filled by
    /// the later calls of DeviceManager.LoadDevNew.
    /// </summary>
    public class GetAllDeviceList
    {
        [JsonProperty("list", NullValueHandling = NullValueHandling.Ignore)]
        public ListClass[] List { get; set; } = Array.Empty<ListClass>();

        [JsonProperty("virtuaDevices", NullValueHandling = NullValueHandling.Ignore)]
        public GetVirtualDeviceListData[] VirtuaDevices { get; set; } = Array.Empty<GetVirtualDeviceListData>();

        [JsonIgnore]
        public GetAllProjectsTree ProjectsTree { get; set; }

        /// <summary>
        /// Devices first, then the virtual devices (without group and status of their own).
        /// </summary>
        [JsonIgnore]
        public IEnumerable<ListClass> AllDevs => List.Concat(VirtuaDevices.Select(i => new ListClass
        {
            Devid = i.Devid,
            Name = i.Name,
            Sn = i.Sn,
            MacRaw = i.Mac
        }));

        public class ListClass
        {
            [JsonProperty("devid")]
            public string Devid { get; set; }

            [JsonProperty("sn")]
            public string Sn { get; set; }

            /// <summary>
            /// The first 20 characters of Devid, as Dev.SnGroup.
            /// </summary>
            [JsonIgnore]
            public string SnGroup => Devid.Length < 20 ? Devid : Devid.Substring(0, 20);

            [JsonProperty("groupId")]
            public long GroupId { get; set; }

            [JsonProperty("groupName")]
            public string GroupName { get; set; }

            [JsonProperty("mac")]
            public string MacRaw { get; set; }

            [JsonProperty("name")]
            public string Name { get; set; }

            [JsonProperty("onlineStatus")]
            public long OnlineStatus { get; set; }

            [JsonProperty("softver")]
            public string Softver { get; set; }
        }
    }
}
