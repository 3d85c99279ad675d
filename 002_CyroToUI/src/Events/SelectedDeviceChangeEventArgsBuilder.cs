/*
 * Collects details of the selected device tree node and turns them into an event payload.
 * WithRemote or WithLocal sets the mode and core fields, and the last of them called decides the
 * mode. WithSubDev and WithPluginName add extras in any order. Until a mode call is made, the
 * builder counts as null: IsOnline is false, Devids is empty and Build returns null.
 */
using System.Linq;
using System.Net;

using CyroTo.Models.APIResult;
using CyroTo.UI.Wpf.Mvvm.Models;

namespace CyroTo.UI.Events
{
    public class SelectedDeviceChangeEventArgsBuilder
    {
        /// <summary>
        /// Null until WithRemote or WithLocal runs; IsNull tests exactly this.
        /// </summary>
        private ArgsTypes? argsType;
        private DevTreeNodeType deviceType;
        private string nodeId;
        private long onlineStatus;
        private SubDevTreeNodeType subDevTreeNodeType;
        private string devid;
        private string sn;
        private IPAddress iP;
        public string mac;
        public string ver;
        private string pluginName;

        public string Sn => sn;

        /// <summary>
        /// True only in remote mode; a local device never counts as online here, whatever else is
        /// set.
        /// </summary>
        public bool IsOnline => !IsNull() && argsType == ArgsTypes.Remote;

        /// <summary>
        /// Lists the main devid first, then each sub-device devid, without duplicates. For example,
        /// devid A with sub-devices A and B gives [A, B].
        /// </summary>
        public string[] Devids
        {
            get
            {
                // In remote mode WithSubDev must have supplied a non-null array first, since
                // Select runs over it.
                if (IsOnline)
                {
                    var array = new[] { devid };
                    var devs = virtuaDevices.Select(i => i.Devid);
                    var result = array.Concat(devs);
                    var result2 = result.Distinct().ToArray();
                    return result2;
                }
                else
                {
                    return System.Array.Empty<string>();
                }

            }
        }

        /// <summary>
        /// Switches to remote mode. Fields that only WithLocal sets, such as the IP address, keep
        /// any earlier value.
        /// </summary>
        public SelectedDeviceChangeEventArgsBuilder WithRemote(DevTreeNodeType deviceType,
            string nodeId,
            string devid,
            string sn,
            string mac,
            string ver,
            long onlineStatus,
            SubDevTreeNodeType subDevTreeNodeType)
        {
            argsType = ArgsTypes.Remote;
            this.deviceType = deviceType;
            this.nodeId = nodeId;
            this.devid = devid;
            this.sn = sn;
            this.mac = mac;
            this.ver = ver;
            this.onlineStatus = onlineStatus;
            this.subDevTreeNodeType = subDevTreeNodeType;
            return this;
        }
        private Dev[] virtuaDevices;
        public SelectedDeviceChangeEventArgsBuilder WithSubDev(Dev[] virtuaDevices)
        {
            this.virtuaDevices = virtuaDevices;
            return this;
        }
        /// <summary>
        /// Local mode reuses the devid as serial number. It takes no online status or sub-device
        /// type, so those keep any earlier values.
        /// </summary>
        public SelectedDeviceChangeEventArgsBuilder WithLocal(DevTreeNodeType deviceType,
            string nodeId,
            string devid,
            string mac,
            IPAddress iP
, string ver
            )
        {
            argsType = ArgsTypes.Local;
            this.deviceType = deviceType;
            this.nodeId = nodeId;
            this.devid = devid;
            this.sn = devid;
            this.mac = mac;
            this.iP = iP;
            this.ver = ver;

            return this;
        }

        public SelectedDeviceChangeEventArgsBuilder WithPluginName(string name)
        {
            pluginName = name;
            return this;
        }

        public bool IsNull()
        {
            return !argsType.HasValue;
        }

        /// <summary>
        /// Remote payloads get online status and sub-device type but not ver. Local payloads get IP
        /// and ver. With no mode set, the result is null.
        /// </summary>
        public SelectedDeviceChangeEventArgs Build()
        {
            switch (argsType)
            {
                case ArgsTypes.Remote:
                    return new SelectedDeviceChangeEventArgs(deviceType, nodeId, devid, sn, mac, onlineStatus, subDevTreeNodeType, pluginName);
                case ArgsTypes.Local:
                    // In local mode sn holds the devid, so passing it as the devid argument gives
                    // the same value.
                    return new SelectedDeviceChangeEventArgs(deviceType, nodeId, sn, mac, iP, ver, pluginName);
                default:
                    break;
            }
            return null;
        }

        private enum ArgsTypes
        {
            Remote,
            Local
        }
    }

    /// <summary>
    /// Read-only view of the selected node. The constructor used decides which remote-only or
    /// local-only members are filled; the rest keep default values.
    /// </summary>
    public class SelectedDeviceChangeEventArgs
    {
        private readonly DevTreeNodeType deviceType;
        private string nodeId;
        private readonly long onlineStatus;
        private readonly SubDevTreeNodeType subDevTreeNodeType;
        private string devid;
        private readonly string sn;
        private IPAddress iP;
        private string pluginName;

        public SelectedDeviceChangeEventArgs(DevTreeNodeType deviceType,
            string nodeId,
            string devid,
            string sn,
            string mac,
            long onlineStatus,
            SubDevTreeNodeType subDevTreeNodeType,
            string pluginName)
        {
            this.deviceType = deviceType;
            this.nodeId = nodeId;
            this.devid = devid;
            this.sn = sn;
            Mac = mac;
            this.onlineStatus = onlineStatus;
            this.subDevTreeNodeType = subDevTreeNodeType;
            this.pluginName = pluginName;
        }

        /// <summary>
        /// Local form: the serial number copies devid, and online status stays 0, so OnlineStatus
        /// reads false.
        /// </summary>
        public SelectedDeviceChangeEventArgs(DevTreeNodeType deviceType,
            string nodeId,
            string devid,
            string mac,
            IPAddress iP,
            string ver,
            string pluginName)
        {
            this.deviceType = deviceType;
            this.nodeId = nodeId;
            this.devid = devid;
            this.sn = devid;
            Mac = mac;
            this.iP = iP;
            Ver = ver;
            this.pluginName = pluginName;
        }

        public DevTreeNodeType DeviceType => deviceType;
        public string NodeId => nodeId;
        public string Mac { get; }
        public string DevId => devid;
        public string Sn => sn;
        public string PluginName => pluginName;
        /// <summary>
        /// Only the exact value 1 counts as online; for example, 0 or 2 give false.
        /// </summary>
        public bool OnlineStatus => onlineStatus == 1L;
        /// <summary>
        /// Returns the IP address, which only the local constructor sets; it is null for remote
        /// payloads.
        /// </summary>
        public IPAddress OP => iP;

        /// <summary>
        /// Set only by the local constructor, so remote payloads leave it null.
        /// </summary>
        public string Ver { get; }
    }
}
