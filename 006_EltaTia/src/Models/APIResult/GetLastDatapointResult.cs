/*
 * Maps a list of entries that pair a data point id, device number and slave index with a value.
 */
using Newtonsoft.Json;
using System;
using System.Collections.Generic;

namespace EltaTia.Models.APIResult
{
	public class GetlastDatapointResult
	{
		[JsonProperty("list")]
		public List[] List { get; set; }=Array.Empty<List>();
	}

	public class List
	{
		[JsonProperty("dataPointId")]
		public long DataPointId { get; set; }

		[JsonProperty("deviceNo")]
		public string DeviceNo { get; set; }

		/// <summary>
		/// Typed as object, so its runtime type follows the JSON token.
		/// </summary>
		[JsonProperty("value")]
		public object Value { get; set; }

		[JsonProperty("slaveIndex")]
		public string SlaveIndex { get; set; }
	}
}
