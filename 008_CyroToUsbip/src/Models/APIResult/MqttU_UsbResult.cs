/*
 * JSON reply to the usb list command, carrying the command code, app tag and the buses the device
 * exports.
 */
using Newtonsoft.Json;

namespace CyroTo.Usbip.Models.APIResult
{
    public class MqttU_UsbResult
    {
        [JsonProperty("cmd")] public int Cmd { get; set; }
        [JsonProperty("appTag")] public string AppTag { get; set; }
        [JsonProperty("bus")] public UsbBus[] Buses { get; set; }

        /// <summary>
        /// One exported USB bus, identified by its busid string, with product and manufacturer
        /// names.
        /// </summary>
        public class UsbBus
        {
            [JsonProperty("busid")] public string BusId { get; set; }
            [JsonProperty("product")] public string Product { get; set; }
            [JsonProperty("manufacturer")] public string Manufacturer { get; set; }

        }
    }
}
