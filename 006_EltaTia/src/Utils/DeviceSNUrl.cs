/*
 * Holds a device id and a device URL as two settable strings, both null until set.
 */
namespace EltaTia.Utils
{
    public class DeviceSNUrl
    {
        private string deviceId;
        private string deviceUrl;
        public string DeviceId { get => deviceId; set => deviceId = value; }
        public string DeviceUrl { get => deviceUrl; set => deviceUrl = value; }
    }
}
