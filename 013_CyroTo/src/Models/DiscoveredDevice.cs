using System.Net;

namespace CyroTo.Models
{
    /// <summary>
    /// A gateway found by the LAN search. Its reply to the search keyword is the text
    /// "ip,mac,name,version,sn" (the serial number starts with the product code).
    /// </summary>
    public class DiscoveredDevice
    {
        public DiscoveredDevice(IPAddress ip, string mac, string sn, string name, string ver)
        {
            IP = ip;
            MAC = mac;
            Sn = sn;
            Name = name;
            Ver = ver;
        }

        /// <summary>
        /// Address the reply came from.
        /// </summary>
        public IPAddress IP { get; }

        public string MAC { get; }

        public string Sn { get; }

        /// <summary>
        /// The device is known on the LAN by its serial number.
        /// </summary>
        public string Id => Sn;

        public string Name { get; }

        public string Ver { get; }
    }
}
