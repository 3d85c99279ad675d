/*
 * Plain data holders for data-point writes: Root wraps a version and a list of SetDataPointItem
 * entries, and scadaReturnData carries the same fields plus the deviceId they belong to.
 */
using System.Collections.Generic;

namespace EltaTia.opc
{
    public class SetDataPointItem
    {
        public int dataPointId { get; set; }
        public string slaveIndex { get; set; }
        public string itemId { get; set; }
        public string value { get; set; }
    }

    public class Root
    {
        public int version { get; set; }
        public List<SetDataPointItem> setDataPoint { get; set; }
    }

    public class scadaReturnData
    {
        public string deviceId { get; set; }
        public int dataPointId { get; set; }

        public string slaveIndex { get; set; }
        public string itemId { get; set; }
        public string value { get; set; }
    }
}
