/*
 * Models a nested JSON response. Devices sit in Data, each device has Slaves, and each slave has
 * IotDataDescription entries carrying a name, formula strings and one IotModbusDataCmd. The array
 * properties start as empty arrays, so a response that omits those keys leaves them empty rather
 * than null, and callers can loop over them without null checks.
 */
using Newtonsoft.Json;
using System;

namespace EltaTia.Models.APIResult
{
    public class GetDataPointInfoByDeviceResult
    {
        [JsonProperty("data")]
        public Data[] Data { get; set; } = Array.Empty<Data>();
    }

    public class Data
    {
        [JsonProperty("deviceId")]
        public string DeviceId { get; set; }

        [JsonProperty("slaves")]
        public Slaves[] Slaves { get; set; }=Array.Empty<Slaves>();
    }

    public class Slaves
    {
        [JsonProperty("slaveIndex")]
        public string SlaveIndex { get; set; }

        [JsonProperty("slaveName")]
        public string SlaveName { get; set; }
      

        [JsonProperty("iotDataDescription")]
        public IotDataDescription[] IotDataDescription { get; set; } = Array.Empty<IotDataDescription>();
    }

    public class IotDataDescription
	{
		[JsonProperty("name")]
		public string Name { get; set; }

		[JsonProperty("formula")]
		public string Formula { get; set; }

		[JsonProperty("edgeJson")]
		public string EdgeJson { get; set; }

		/// <summary>
		/// Not initialized, so it stays null when the JSON has no iotModbusDataCmd key.
		/// </summary>
		[JsonProperty("iotModbusDataCmd")]
		public IotModbusDataCmd IotModbusDataCmd { get; set; }
	}

	public class IotModbusDataCmd
	{
		[JsonProperty("dataid")]
		public long Dataid { get; set; }

		[JsonProperty("itemId")]
		public string ItemId { get; set; }

		[JsonProperty("writeRead")]
		public int WriteRead { get; set; }

		[JsonProperty("relId")]
		public long RelId { get; set; }

		[JsonProperty("dataType")]
		public string DataType { get; set; }

		[JsonProperty("reverseFormula")]
		public string ReverseFormula { get; set; }
	}
}
