using System;
using System.Linq;

namespace CyroTo.Models.ATCommands
{
    /// <summary>
    /// A device's reply to one AT command. The reply text is one of:
    /// "OK" (Type OK); "ERROR" or "ERROR:&lt;message&gt;" (Type ERR, ErrorMessage = message);
    /// "+&lt;NAME&gt;:v1,v2,..." followed by "OK" (Type Query, CmdName = NAME, QueryResults = the values).
    /// Lines are separated by CR/LF; empty lines are ignored.
    /// </summary>
    public class ATCommandResult
    {
        /// <summary>
        /// The reply text as received.
        /// </summary>
        public string Raw { get; private set; }

        /// <summary>
        /// The name of the command (text between "AT+" and '=' or '?').
        /// </summary>
        public string CmdName { get; private set; }

        public ATCommandResultType Type { get; private set; }

        /// <summary>
        /// Query values in reply order; for a raw parse, the non-empty reply lines.
        /// </summary>
        public string[] QueryResults { get; private set; } = Array.Empty<string>();

        public string ErrorMessage { get; private set; }

        /// <summary>
        /// Parses a standard reply; throws AtResultNotMatchedException when the reply has no
        /// standard form and AtResultTypeMatchException when its type is not in expect.
        /// </summary>
        public static ATCommandResult ParseATResult(string cmd, string result, ATCommandResultType expect)
        {
            if (cmd is null) throw new ArgumentNullException(nameof(cmd));
            if (result is null) throw new ArgumentNullException(nameof(result));

            var r = new ATCommandResult { Raw = result, CmdName = GetCmdName(cmd) };
            var lines = SplitLines(result);
            var last = lines.LastOrDefault();
            if (last != null && last.StartsWith("ERROR", StringComparison.OrdinalIgnoreCase))
            {
                r.Type = ATCommandResultType.ERR;
                r.ErrorMessage = last.Length > 5 ? last.Substring(5).TrimStart(':', '=', ' ') : last;
            }
            else if (last != null && last.Equals("OK", StringComparison.OrdinalIgnoreCase) && lines.Length == 1)
            {
                r.Type = ATCommandResultType.OK;
            }
            else if (last != null && last.Equals("OK", StringComparison.OrdinalIgnoreCase) && lines.Length == 2
                && lines[0].StartsWith("+" + r.CmdName + ":", StringComparison.OrdinalIgnoreCase))
            {
                r.Type = ATCommandResultType.Query;
                r.QueryResults = lines[0].Substring(r.CmdName.Length + 2).Split(',').Select(i => i.Trim()).ToArray();
            }
            else
            {
                throw new AtResultNotMatchedException(cmd, result);
            }

            if (!expect.HasFlag(r.Type))
            {
                throw new AtResultTypeMatchException(cmd, result, r);
            }
            return r;
        }

        public static bool TryParseATResult(string cmd, string result, ATCommandResultType expect, out ATCommandResult r, out Exception e)
            => Try(() => ParseATResult(cmd, result, expect), out r, out e);

        /// <summary>
        /// Keeps the reply as it is (Type Raw): QueryResults holds its non-empty lines.
        /// </summary>
        public static ATCommandResult ParseATResultToRaw(string cmd, string result)
        {
            if (cmd is null) throw new ArgumentNullException(nameof(cmd));
            if (result is null) throw new ArgumentNullException(nameof(result));

            return new ATCommandResult
            {
                Raw = result,
                CmdName = GetCmdName(cmd),
                Type = ATCommandResultType.Raw,
                QueryResults = SplitLines(result)
            };
        }

        public static bool TryParseATResultToRaw(string cmd, string result, out ATCommandResult r, out Exception e)
            => Try(() => ParseATResultToRaw(cmd, result), out r, out e);

        private static bool Try(Func<ATCommandResult> parse, out ATCommandResult r, out Exception e)
        {
            try
            {
                r = parse();
                e = null;
                return true;
            }
            catch (Exception ex)
            {
                r = null;
                e = ex;
                return false;
            }
        }

        private static string[] SplitLines(string text)
            => text.Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries).Select(i => i.Trim()).Where(i => i.Length > 0).ToArray();

        private static string GetCmdName(string cmd)
        {
            var name = cmd.Trim();
            if (name.StartsWith("AT+", StringComparison.OrdinalIgnoreCase)) name = name.Substring(3);
            else if (name.StartsWith("AT", StringComparison.OrdinalIgnoreCase)) name = name.Substring(2);
            var end = name.IndexOfAny(new[] { '=', '?' });
            return end < 0 ? name : name.Substring(0, end);
        }
    }
}
