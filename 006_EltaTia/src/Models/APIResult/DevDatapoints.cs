/*
 * Plain holder naming one data point by device number, slave index and id.
 */
namespace EltaTia.Models.APIResult
{
    public class DevDatapoints
    {
        public string deviceNo { get; set; }
        public string slaveIndex { get; set; }
        public long dataPointId { get; set; }
    }
}
