/*
 * Holds the shared login credentials in static fields and derives from them the secret to send,
 * plus a check of whether a token has expired. PwdOrToken picks Token or Pwd based on the
 * "LOGINTYPE" flag in GlobalStore. TokenOverdue reads the expiry from the token's middle segment.
 */
using System;
using System.Text;
using EltaTia.Devices.Models;

namespace EltaTia.Utils
{
    public class GlobalHelper
    {
        internal static string Token = string.Empty;
        internal static string Pwd = string.Empty;
        internal static string userName = string.Empty;

        /// <summary>
        /// Returns Token only when "LOGINTYPE" is present and true; a missing key or false both
        /// fall back to Pwd.
        /// </summary>
        public static string PwdOrToken
        {
            get
            {
                bool isFenrinixCloud;
                // The non-short-circuit & still reads isFenrinixCloud, which is false when the key
                // is missing.
                if (GlobalStore.Intrance.TryGetValue<bool>("LOGINTYPE", out isFenrinixCloud) & isFenrinixCloud)
                {
                    return Token;
                }
                else
                {
                    return Pwd;
                }
            }

        }
        /// <summary>
        /// Treats the token as dot-separated parts and decodes the second part as Base64 UTF-8 JSON
        /// into TokenResult. A token with fewer than three parts, or an Exp of 0, counts as not
        /// overdue.
        /// </summary>
        public static bool TokenOverdue(string token)
        {
            try
            {
                string[] strs= token.Split('.');
                if (strs.Length > 2)
                {
                    string base64token = fenrinixCommon.Base64Decoede(Encoding.UTF8, strs[1]);
                    TokenResult tokenResult = ((Newtonsoft.Json.Linq.JObject)(Newtonsoft.Json.JsonConvert.DeserializeObject(base64token))).ToObject<TokenResult>();
                    // Overdue when the current timestamp is past Exp, for example Exp 100 and now
                    // 150 gives 50 > 0, so true; now equal to Exp is still valid.
                    if (tokenResult.Exp != 0 && long.Parse( fenrinixCommon.GetTimeStamp(true)) - tokenResult.Exp > 0)
                    {
                        return true;
                    }
                }
                return false;
            }
            catch (Exception e)
            {
                fenrinixCommon.logInfosQueue.Add(new LogInfo(Serilog.Events.LogEventLevel.Error, "TokenOverdue:", e));
                // Any failure, such as bad Base64, invalid JSON or an unparsable timestamp, is
                // logged and reported as overdue.
                return true;
            }


        }
    }
}
