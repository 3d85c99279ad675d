/*
 * Maps the JSON fields token, uid and account onto a string, a long and a string.
 */
using Newtonsoft.Json;

namespace EltaTia.Models.APIResult
{
	public class LoginByCcUserResult
	{
		[JsonProperty("token")]
		public string Token { get; set; }

		[JsonProperty("uid")]
		public long Uid { get; set; }

		[JsonProperty("account")]
		public string Account { get; set; }
	}
}
