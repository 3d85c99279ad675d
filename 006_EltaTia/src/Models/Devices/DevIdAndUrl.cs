/*
 * Pairs a URL with a list of device ids; the constructor replaces the preallocated list with the
 * caller's own list instance.
 */
using System.Collections.Generic;

namespace EltaTia.Models.Devices
{
    public class DevIdAndUrl
    {
        public string Url { get;set; }
        public List<string> DevId = new List<string>();
    public DevIdAndUrl(string Url,List<string> DevId)
        {
            this.DevId = DevId;
            this.Url = Url;
        }
    }
}
