/*
 * Plain data holder for a single USB device's bus id, product and manufacturer strings, and
 * whether it is attached; UsbDeviceViewModel wraps it.
 */
namespace Fenrinix.Products.Plcnet510lib.Models
{
    public class UsbDevice
    {
        public string BusId { get; set; }
        public string Product { get; set; }
        public string Manufacturer { get; set; }
        public bool IsAttached { get; set; }
    }
}
