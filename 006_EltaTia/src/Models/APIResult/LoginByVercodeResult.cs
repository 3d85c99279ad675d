/*
 * Same six-field shape as LoginByPasswordResult: uid is a long, and tel, email, wechat_unionid,
 * account and utoken are strings, with the last read into UTtoken.
 */
using Newtonsoft.Json;

namespace EltaTia.Models.APIResult
{
	public class LoginByVercodeResult
	{
		[JsonProperty("uid")]
		public long Uid { get; set; }

		[JsonProperty("tel")]
		public string Tel { get; set; }

		[JsonProperty("email")]
		public string Email { get; set; }

		[JsonProperty("wechat_unionid")]
		public string Wechat_Unionid { get; set; }

		[JsonProperty("account")]
		public string Account { get; set; }

		[JsonProperty("utoken")]
		public string UTtoken { get; set; }
	}
}
