/*
 * Maps a JSON url string and its deviceNos array onto two properties.
 */
using Newtonsoft.Json;

namespace EltaTia.Models.APIResult
{
	public class GetDevServerAddrResult
	{
		[JsonProperty("url")]
		public string Url { get; set; }

		[JsonProperty("deviceNos")]
		public string[] DeviceNos { get; set; }
	}
}
