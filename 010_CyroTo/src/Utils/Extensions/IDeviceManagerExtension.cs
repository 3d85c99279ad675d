/*
 * Adapts IDeviceManager send calls into parsed ATCommandResult values over three paths: the cloud
 * send, an obsolete plain socket send, and a JSON socket send that goes through
 * SnedSocketJsonCore, which sends the single command as a batch and picks its reply by command
 * text. Most paths come in a throwing form and a Try form returning (success, result, exception).
 * The throwing cloud and JSON socket forms pass the parsed result through ThrowIfErr, so an ERR
 * reply becomes FenrinixATErrorException. Raw forms parse with ParseATResultToRaw and take no
 * expected type.
 */
using CyroTo.Abstractions;
using CyroTo.Exceptions;
using CyroTo.Models.APIResult;
using CyroTo.Models.ATCommands;
using System;
using System.Text;
using System.Threading.Tasks;

namespace CyroTo.Utils.Extensions
{
    public static class IDeviceManagerExtension
    {
        /// <summary>
        /// Sends through the cloud and throws FenrinixATErrorException when the parsed reply has
        /// type ERR, so callers only ever get a non-error result back.
        /// </summary>
        public static async Task<ATCommandResult> SendCloudATCmdParse(
            this IDeviceManager deviceManager,
            string devId,
            string cmd,
            TimeSpan timeout,
            Encoding encoding = null,
            ATCommandResultType expectType = ATCommandResultType.ERR | ATCommandResultType.Success | ATCommandResultType.Query)
        {
            // The default expectType includes the ERR flag, and ThrowIfErr below turns a result of
            // type ERR into an exception.
            var old = cmd;
            var result = await deviceManager.SendCloudA_ATCmd(devId, cmd, timeout, encoding)
                                             .ConfigureAwait(false);
            // Parsing happens before the error check; a parse failure surfaces as the parser's own
            // exception, not as FenrinixATErrorException.
            return await ThrowIfErr(ATCommandResult.ParseATResult(old, result, expectType)).ConfigureAwait(false);
        }

        public static async Task<(bool, ATCommandResult, Exception)> TrySendCloudATCmdParse(
            this IDeviceManager deviceManager,
            string devId,
            string cmd,
            TimeSpan timeout,
            Encoding encoding = null,
            ATCommandResultType expectType = ATCommandResultType.ERR | ATCommandResultType.Success | ATCommandResultType.Query)
        {
            var old = cmd;
            // No ThrowIfErr here, so how an ERR reply is reported depends only on TryParseATResult
            // and expectType. An exception from the send call itself is not caught, so it
            // propagates instead of coming back in the tuple.
            var result = await deviceManager.SendCloudA_ATCmd(devId, cmd, timeout, encoding)
                                            .ConfigureAwait(false);
            var r = ATCommandResult.TryParseATResult(old, result, expectType, out var atResult, out var err);
            return (r, atResult, err);
        }

        public static async Task<(bool, ATCommandResult, Exception)> TrySendCloudATCmdParseRaw(
            this IDeviceManager deviceManager,
            string devId,
            string cmd,
            TimeSpan timeout,
            Encoding encoding = null)
        {
            var result = await deviceManager.SendCloudA_ATCmd(devId, cmd, timeout, encoding)
                                            .ConfigureAwait(false);
            // Same shape as the cloud Try form, but the reply is parsed raw, and the bool, result
            // and error come straight from TryParseATResultToRaw.
            var r = ATCommandResult.TryParseATResultToRaw(cmd, result, out var atResult, out var err);
            return (r, atResult, err);
        }

        [Obsolete("弃用")]
        public static async Task<ATCommandResult> SendSocketATCmdParse(
            this IDeviceManager deviceManager,
            string devId,
            string cmd,
            TimeSpan timeout,
            Encoding encoding = null,
            ATCommandResultType expectType = ATCommandResultType.ERR | ATCommandResultType.Success | ATCommandResultType.Query)
        {
            var old = cmd;
            var result = await deviceManager.SendSocketATCmd(devId, cmd, timeout, encoding)
                                            .ConfigureAwait(false);
            // Unlike the non-obsolete throwing forms, no ThrowIfErr is applied, so a parsed ERR
            // result is returned to the caller.
            return ATCommandResult.ParseATResult(old, result, expectType);
        }

        [Obsolete("弃用")]
        public static async Task<(bool, ATCommandResult, Exception)> TrySendSocketATCmdParse(
            this IDeviceManager deviceManager,
            string devId,
            string cmd,
            TimeSpan timeout,
            Encoding encoding = null,
            ATCommandResultType expectType = ATCommandResultType.ERR | ATCommandResultType.Success | ATCommandResultType.Query)
        {
            var old = cmd;
            var result = await deviceManager.SendSocketATCmd(devId, cmd, timeout, encoding)
                                            .ConfigureAwait(false);
            var r = ATCommandResult.TryParseATResult(old, result, expectType, out var atResult, out var err);
            return (r, atResult, err);
        }

        public static async Task<ATCommandResult> SendSocketJsonATCmdParse(
            this IDeviceManager deviceManager,
            string devId,
            string cmd,
            TimeSpan timeout,
            Encoding encoding = null,
            ATCommandResultType expectType = ATCommandResultType.ERR | ATCommandResultType.Success | ATCommandResultType.Query)
        {
            // Gets the reply string for cmd out of the batch; a missing reply throws
            // FenrinixATCommandResultNotFoundException before any parsing.
            var result = await SnedSocketJsonCore(deviceManager,
                                                  devId,
                                                  cmd,
                                                  timeout,
                                                  encoding)
                        .ConfigureAwait(false);
            return await ThrowIfErr(ATCommandResult.ParseATResult(cmd, result, expectType)).ConfigureAwait(false);
        }

        public static async Task<(bool, ATCommandResult, Exception)> TrySendSocketJsonATCmdParse(
                this IDeviceManager deviceManager,
                string devId,
                string cmd,
                TimeSpan timeout,
                Encoding encoding = null,
                ATCommandResultType expectType = ATCommandResultType.ERR | ATCommandResultType.Success | ATCommandResultType.Query)
        {
            // Wraps the throwing form, so send failures, a missing reply, parse errors and ERR
            // replies all come back as (false, null, exception) rather than throwing; the cloud
            // Try form does not catch like this.
            try
            {
                var result = await SendSocketJsonATCmdParse(deviceManager,
                                                            devId,
                                                            cmd,
                                                            timeout,
                                                            encoding,
                                                            expectType)
                                   .ConfigureAwait(false);
                return (true, result, null);
            }
            catch (Exception e)
            {
                // Any partial result is discarded; callers get null and must inspect the
                // exception.
                return (false, null, e);
            }
        }

        public static async Task<ATCommandResult> SendSocketJsonATCmdParseRaw(
                this IDeviceManager deviceManager,
                string devId,
                string cmd,
                TimeSpan timeout,
                Encoding encoding = null)
        {
            var result = await SnedSocketJsonCore(deviceManager,
                                                  devId,
                                                  cmd,
                                                  timeout,
                                                  encoding)
                        .ConfigureAwait(false);
            // No ThrowIfErr on the raw path, so an ERR reply is returned as a result rather than
            // thrown.
            return ATCommandResult.ParseATResultToRaw(cmd, result);
        }

        public static async Task<(bool, ATCommandResult, Exception)> TrySendSocketJsonATCmdParseRaw(
            this IDeviceManager deviceManager,
            string devId,
            string cmd,
            TimeSpan timeout,
            Encoding encoding = null)
        {
            // Any exception from the raw JSON send or parse, including a missing reply, is
            // returned as (false, null, e).
            try
            {
                var result = await SendSocketJsonATCmdParseRaw(deviceManager,
                                                               devId,
                                                               cmd,
                                                               timeout,
                                                               encoding)
                                   .ConfigureAwait(false);
                return (true, result, null);
            }
            catch (Exception e)
            {
                return (false, null, e);
            }
        }


        /// <summary>
        /// Sends a single-command batch and returns the reply string whose command matches cmd;
        /// throws FenrinixATCommandResultNotFoundException when none does.
        /// </summary>
        private static async Task<string> SnedSocketJsonCore(
            IDeviceManager deviceManager,
            string devId,
            string cmd,
            TimeSpan timeout,
            Encoding encoding)
        {
            const string errStr = "Can not find result of ";
            // cmd is sent as the only element of the params batch, so the reply array is expected
            // to hold its answer.
            var results = await deviceManager.SendSocketJsonATCmds(devId, timeout, encoding, cmd)
                                             .ConfigureAwait(false);
            // Matching uses the untrimmed cmd; only the error text trims CR and LF from both ends,
            // so a cmd of AT+CSQ followed by CRLF gives the message Can not find result of AT+CSQ.
            return results.MatchResultString(cmd, errStr + cmd.Trim(new[] {'\r', '\n'}));
        }

        private static Task<ATCommandResult> ThrowIfErr(ATCommandResult aTCommandResult)
        {
            // Only the ERR type is rejected; Success, Query or any other type passes through
            // unchanged.
            if (aTCommandResult.Type == ATCommandResultType.ERR)
            {
                throw new FenrinixATErrorException("AT command return error", aTCommandResult);
            }

            // Not async, so the throw happens during the call and reaches the awaiting caller as
            // its own exception; otherwise the result is wrapped in a completed task.
            return Task.FromResult(aTCommandResult);
        }
    }
}
