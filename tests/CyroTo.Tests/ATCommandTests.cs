/*
 * Exercises AT command building and reply parsing with no device. LanIpSetCommand defines an entry
 * that ATCmdIndex finds by name and target. The tests feed literal reply strings to the parsers to
 * check each result type (Query, OK, ERR, Raw) and the exceptions thrown for a reply of the wrong
 * type or from another command.
 */
using CyroTo.Models.APIResult;
using CyroTo.Models.ATCommands;
using CyroTo.Utils.Extensions;
using Xunit;

namespace CyroTo.Tests
{
    /// <summary>
    /// ATCmdIndex returns this entry only for target testproduct; the lookup with otherproduct
    /// gives null.
    /// </summary>
    public class LanIpSetCommand : ATCommandInfo
    {
        public override string Name => "set_lanip";
        public override string CmdText => "AT+LANIP";
        public override string Target => "testproduct";
    }

    public class ATCommandTests
    {
        [Fact]
        public void Batch_reply_is_matched_by_command_and_its_query_values_read()
        {
            var cmd = ATCmdIndex.Get("set_lanip", "testproduct").ToCmd(System.Net.IPAddress.Parse("192.168.1.10"));
            Assert.Equal("AT+LANIP=192.168.1.10", cmd);
            Assert.Null(ATCmdIndex.Get("set_lanip", "otherproduct"));

            var replies = new[]
            {
                new MqttA_ATResult { C = "AT+LANIP", R = "\r\n+LANIP:192.168.1.10\r\n\r\nOK\r\n" },
                new MqttA_ATResult { C = "AT+DHCPDDNS", R = "\r\n+DHCPDDNS:8.8.8.8, 8.8.4.4\r\n\r\nOK\r\n" },
            };
            // The lower-case name still finds the AT+DHCPDDNS reply, and its values split at the
            // comma into two entries with the space trimmed.
            var dns = replies.MatchResult("at+dhcpddns", "not found", "get dhcpddns");
            Assert.Equal(ATCommandResultType.Query, dns.Type);
            Assert.Equal(new[] { "8.8.8.8", "8.8.4.4" }, dns.QueryResults);
        }

        [Fact]
        public void Ok_and_error_replies_give_their_types()
        {
            Assert.Equal(ATCommandResultType.OK, ATCommandResult.ParseATResult("AT+LANIP=1.2.3.4", "\r\nOK\r\n", ATCommandResultType.OK).Type);

            // With ATCommandResultType.All any type is accepted, and the text after ERROR: becomes
            // ErrorMessage.
            var err = ATCommandResult.ParseATResult("AT+LANIP=1.2.3.4", "\r\nERROR:3\r\n", ATCommandResultType.All);
            Assert.Equal(ATCommandResultType.ERR, err.Type);
            Assert.Equal("3", err.ErrorMessage);
        }

        [Fact]
        public void Reply_of_the_wrong_type_or_form_throws()
        {
            // Asking for Query on a bare OK throws, and the exception carries the parsed OK
            // result.
            var typeEx = Assert.Throws<AtResultTypeMatchException>(() => ATCommandResult.ParseATResult("AT+LANIP", "OK", ATCommandResultType.Query));
            Assert.Equal(ATCommandResultType.OK, typeEx.ATCommandResult.Type);

            // A +LANMASK line does not answer AT+LANIP, so parsing throws and names AT+LANIP as
            // the command.
            var notMatched = Assert.Throws<AtResultNotMatchedException>(() => ATCommandResult.ParseATResult("AT+LANIP", "+LANMASK:255.255.255.0\r\nOK", ATCommandResultType.All));
            Assert.Equal("AT+LANIP", notMatched.Cmd);

            // TryMatchResult returns false on an ERROR reply and puts the given description at the
            // start of the message.
            Assert.False(new[] { new MqttA_ATResult { C = "AT+LANIP", R = "ERROR" } }.TryMatchResult("AT+LANIP", "nf", "get lanip", out _, out var message));
            Assert.StartsWith("get lanip", message);
        }

        [Fact]
        public void Raw_parse_keeps_the_reply_lines()
        {
            var r = ATCommandResult.ParseATResultToRaw("AT+PINGSVR=host", "\r\n+PINGSVR:host,41\r\n");
            Assert.Equal(ATCommandResultType.Raw, r.Type);
            Assert.Equal("+PINGSVR:host,41", r.QueryResults[0]);
        }
    }
}
