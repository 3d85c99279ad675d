/*
 * Finds the reply for one command in an MqttA_ATResult array by comparing each element's C with
 * cmd, ignoring case. It then either returns that reply's R text or parses it expecting Success,
 * in throwing and Try forms.
 */
using System.Linq;
using CyroTo.Exceptions;
using CyroTo.Models.APIResult;
using CyroTo.Models.ATCommands;

namespace CyroTo.Utils.Extensions
{
    public static class JsonATCommandsResultExtension
    {
        /// <summary>
        /// Finds the one reply for cmd, case-insensitively, and parses it as Success (OK or Query). Throws when no
        /// reply matches and when parsing fails.
        /// </summary>
        public static ATCommandResult MatchResult(
            this MqttA_ATResult[] result,
            string cmd,
            string notMatchError,
            string parseError)
        {
            // SingleOrDefault returns null when nothing matches but throws
            // InvalidOperationException when two or more replies match cmd.
            var r = result.SingleOrDefault(i => i.C.Equals(cmd, System.StringComparison.OrdinalIgnoreCase));
            if (r is null)
            {
                throw new FenrinixATCommandResultNotFoundException(notMatchError);
            }

            if (ATCommandResult.TryParseATResult(cmd, r.R, ATCommandResultType.Success, out var res, out var ex))
            {
                return res;
            }

            // The message is parseError, a space, then the parser's exception message, with that
            // exception kept as the inner exception.
            throw new FenrinixATCommandResultParseException(parseError + " " + ex.Message, ex);
        }

        public static bool TryMatchResult(
            this MqttA_ATResult[] result,
            string cmd,
            string notMatchError,
            string parseError,
            out ATCommandResult commandResult,
            out string errorMessage)
        {
            // Both outs start null so the not-found path hands back null; on a parse failure
            // commandResult holds whatever TryParseATResult set.
            errorMessage = null;
            commandResult = null;
            var r = result.SingleOrDefault(i => i.C.Equals(cmd, System.StringComparison.OrdinalIgnoreCase));
            if (r is null)
            {
                errorMessage = notMatchError;
                return false;
            }

            if (ATCommandResult.TryParseATResult(cmd, r.R, ATCommandResultType.Success, out commandResult, out var ex))
            {
                return true;
            }

            errorMessage = parseError + " " + ex.Message;
            return false;
        }

        public static string MatchResultString(
            this MqttA_ATResult[] result,
            string cmd,
            string notMatchError)
        {
            // Returns R unparsed, so ERR replies and parse problems are left to the caller.
            var r = result.SingleOrDefault(i => i.C.Equals(cmd, System.StringComparison.OrdinalIgnoreCase));
            if (r is null)
            {
                throw new FenrinixATCommandResultNotFoundException(notMatchError);
            }

            return r.R;
        }
    }
}
