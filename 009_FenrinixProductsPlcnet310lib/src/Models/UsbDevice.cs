namespace Fenrinix.Products.Plcnet310lib.Models
{
    /// <summary>
    /// Describes one USB device as shown in the list; IsAttached starts false.
    /// </summary>
    public class UsbDevice
    {
        /// <summary>
        /// 设备的BusID 1-2  即为 USBipClient.exe -l 输出的BusID 
        /// </summary>
        public string BusId { get; set; } 

        /// <summary>
        /// 设备的产品标识 
        /// </summary>
        public string Product { get; set; } 

        /// <summary>
        /// 设备的供应商 
        /// </summary>
        public string Manufacturer { get; set; } 

        /// <summary>
        /// 默认为False 代表未附加
        /// </summary>
        public bool IsAttached { get; set; } 
    }
}
