/*
 * Maps a device listing made of a total and a dev array, where each Dev carries identity, group,
 * name, online status and MAC fields.
 */
using Newtonsoft.Json;
using System;

namespace EltaTia.Models.APIResult
{
	public class GetDevsResult
	{
		[JsonProperty("total")]
		public long Total { get; set; }

		[JsonProperty("dev")]
		public Dev[] Dev { get; set; }=Array.Empty<Dev>();
	}

	public class Dev
	{
		[JsonProperty("devid")]
		public string Devid { get; set; }

		[JsonProperty("groupId")]
		public long GroupId { get; set; }

		[JsonProperty("sn")]
		public string Sn { get; set; }

		[JsonProperty("groupName")]
		public string GroupName { get; set; }

		[JsonProperty("mac", NullValueHandling = NullValueHandling.Ignore)]
		public string MacRaw { get; set; }

		/// <summary>
		/// Read-only upper-cased view of MacRaw, so "a1:b2" gives "A1:B2"; it is null when mac was
		/// missing.
		/// </summary>
		public string Mac => MacRaw?.ToUpper();

		[JsonProperty("name")]
		public string Name { get; set; }

		[JsonProperty("onlineStatus")]
		public long OnlineStatus { get; set; }
	}
}
