/*
 * Turns exceptions raised around AT commands into user-facing text taken from the running WPF
 * application's resources. GetFriendlyError switches on the exception's runtime type and hands
 * each known type to its own formatter. Any other exception yields its own Message unchanged. The
 * read or write state only matters for FenrinixATErrorException.
 */
using System;
using System.Windows;
using CyroTo.Exceptions;
using CyroTo.Models.ATCommands;
using CyroTo.UI.Wpf;

namespace Fenrinix.Products.Plcnet510lib.Internals;

internal static class ExceptionsHelper
{
    /// <summary>
    /// state selects the generic message for FenrinixATErrorException: 0 means read, 1 means write.
    /// Any other value falls back to the exception's own message.
    /// </summary>
    public static string GetFriendlyError(this Exception exception, int state)
    {
        // Each case pattern is tested in order and the first match wins, so a type that derives
        // from one of these is handled by the earliest matching case.
        switch (exception)
        {
            case AtResultNotMatchedException e:
                return GetAtResultNotMatchedExceptionFriendlyError(e);
            case AtResultTypeMatchException e:
                return GetAtResultTypeMatchExceptionFriendlyError(e);
            case FenrinixATErrorException e:
                return GetFenrinixATErrorExceptionFriendlyError(e, state);
            default:
                return exception.Message;
        }
    }
    static string GetAtResultTypeMatchExceptionFriendlyError(AtResultTypeMatchException rtmEx)
    {
        // The resource string gets the command as {0} and the device's raw reply as {1}; leading
        // and trailing CR and LF are trimmed so the reply appears on one line, e.g. "\r\nOK\r\n"
        // becomes "OK".
        return string.Format((string)Application.Current.FindResourceSafe("Msg_AT_Command_Result_Type_Invalid"), rtmEx.Cmd, rtmEx.ATCommandResult.Raw.Trim(new char[] { '\r', '\n' }));
    }
    static string GetAtResultNotMatchedExceptionFriendlyError(AtResultNotMatchedException rnmEx)
    {
        // Only the command is passed into this message; the device's reply is not shown.
        return string.Format((string)Application.Current.FindResourceSafe("Msg_AT_Command_Result_Match_Error"), rnmEx.Cmd);
    }
    static string GetFenrinixATErrorExceptionFriendlyError(FenrinixATErrorException fenrinixATErrorException, int state)
    {
        //发生错误
        if (state == 0)
        {
            // With state 0 or 1 the exception's own text is dropped in favour of a fixed read or
            // write message.
            return (string)Application.Current.FindResourceSafe("MSG_AT_Read_ERROR");
        }
        else if (state == 1)
        {
            return (string)Application.Current.FindResourceSafe("MSG_AT_Write_ERROR");
        }
        // Reached for any state other than 0 or 1, for example 2 or -1.
        return fenrinixATErrorException.Message;
    }
}
