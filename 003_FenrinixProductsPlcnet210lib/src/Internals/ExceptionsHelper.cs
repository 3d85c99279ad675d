/*
 * Turns exceptions raised around AT command exchanges into user-facing text, taken from the WPF
 * application's resource dictionary where a resource key exists. Two result-check exception types
 * are formatted with the command and, in one case, the raw reply. Device error exceptions get read
 * or write wording chosen by the caller's state, and any other exception passes through its own
 * Message.
 */
using System.Windows;
using CyroTo.Exceptions;
using CyroTo.Models.ATCommands;
using CyroTo.UI.Wpf;

namespace Fenrinix.Products.Plcnet210lib.Internals
{
    internal static class ExceptionsHelper
    {
        /// <summary>
        /// state selects the wording only for FenrinixATErrorException: 0 gives the read message
        /// and 1 the write message. The other branches ignore it.
        /// </summary>
        public static string GetFriendlyError(System.Exception exception,int state)
        {
            switch (exception)
            {
                case AtResultNotMatchedException rnmEx:
                    return GetAtResultNotMatchedExceptionFriendlyError(rnmEx);
                case AtResultTypeMatchException rtmEx:
                    return GetAtResultTypeMatchExceptionFriendlyError(rtmEx);
                case FenrinixATErrorException err:
                    return GetFenrinixATErrorExceptionFriendlyError(err,state);
                default:
                    return exception.Message;
            }
        }

        static string GetAtResultTypeMatchExceptionFriendlyError(AtResultTypeMatchException rtmEx)
        {
            // The resource is used as a format string, with {0} as the command and {1} as the raw
            // reply. Trim removes only leading and trailing CR/LF, so "\r\nERROR\r\n" becomes
            // "ERROR" while inner line breaks stay.
            return string.Format((string)Application.Current.FindResourceSafe("Msg_AT_Command_Result_Type_Invalid"),
                rtmEx.Cmd, rtmEx.ATCommandResult.Raw.Trim('\r', '\n'));
        }

        static string GetAtResultNotMatchedExceptionFriendlyError(AtResultNotMatchedException rnmEx)
        {
            return string.Format((string)Application.Current.FindResourceSafe("Msg_AT_Command_Result_Match_Error"), rnmEx.Cmd);
            
        }

        static string GetFenrinixATErrorExceptionFriendlyError(FenrinixATErrorException fenrinixATErrorException, int state)
        {
            if (state == 0)
            {
                return (string)Application.Current.FindResourceSafe("MSG_AT_Read_ERROR");
            }
            else if (state == 1)
            {
                return (string)Application.Current.FindResourceSafe("MSG_AT_Write_ERROR");
            }
            // Any state other than 0 or 1, for example 2, falls back to the exception's own
            // message.
            return fenrinixATErrorException.Message;
        }
    }
}
