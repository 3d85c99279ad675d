/*
 * Turns exceptions raised around AT command exchanges into message text for the user, taking
 * format strings and fixed messages from the WPF application's resources. GetFriendlyError picks a
 * helper by the exception's runtime type and falls back to the exception's own Message for any
 * other type. The state argument is read only for FenrinixATErrorException, where it chooses
 * between a read message and a write message.
 */
using System;
using System.Windows;
using CyroTo.Exceptions;
using CyroTo.Models.ATCommands;
using CyroTo.UI.Wpf;

namespace Fenrinix.Products.Plcnet310lib.Internals
{
    static class ExceptionsHelper
    {
        /// <summary>
        /// state is used only for FenrinixATErrorException: 0 gives the read error text, 1 gives
        /// the write error text, and any other value passes the exception's Message through
        /// unchanged.
        /// </summary>
        public static string GetFriendlyError(Exception exception, int state)
        {
            switch (exception)
            {
                case AtResultNotMatchedException notMatchedException:
                    return GetAtResultNotMatchedExceptionFriendlyError(notMatchedException);
                case AtResultTypeMatchException atResultTypeMatchException:
                    return GetAtResultTypeMatchExceptionFriendlyError(atResultTypeMatchException);
                case FenrinixATErrorException fenrinixATErrorException:
                    return GetFenrinixATErrorExceptionFriendlyError(fenrinixATErrorException, state);
                default:
                    return exception.Message;
            }
        }

        private static string GetAtResultTypeMatchExceptionFriendlyError(AtResultTypeMatchException rtmEx)
        {
            // The raw reply is trimmed of CR and LF at both ends so the message does not end in a
            // line break, e.g. "ERROR\r\n" becomes "ERROR" before it fills the second placeholder.
            return string.Format(Application.Current.FindResourceSafe<string>("Msg_AT_Command_Result_Type_Invalid"), rtmEx.Cmd, rtmEx.ATCommandResult.Raw.Trim(new char[] { '\r', '\n' }));
        }

        private static string GetAtResultNotMatchedExceptionFriendlyError(AtResultNotMatchedException rnmEx)
        {
            return string.Format(Application.Current.FindResourceSafe<string>("Msg_AT_Command_Result_Match_Error"), rnmEx.Cmd);
        }

        /// <summary>
        /// Only the values 0 and 1 map to resource messages; callers that pass anything else get
        /// the exception's own Message text.
        /// </summary>
        private static string GetFenrinixATErrorExceptionFriendlyError(FenrinixATErrorException fenrinixATErrorException, int state)
        {
            if (state == 0)
            {
                return Application.Current.FindResourceSafe<string>("MSG_AT_Read_ERROR");
            }
            else if (state == 1)
            {
                return Application.Current.FindResourceSafe<string>("MSG_AT_Write_ERROR");
            }
            else
            {
                return fenrinixATErrorException.Message;
            }
        }
    }
}
