/*
 * Turns exceptions into messages for the user, mostly localized application resources.
 * GetFriendlyError picks a private mapper by exception type. Web errors are mapped by status, API
 * errors by known English or Chinese phrases in the message, and server errors by a phrase in the
 * response content. Exceptions of any other type fall back to their own Message text.
 */
using System;
using System.Net;
using System.Windows;
using CyroTo.Exceptions;
using CyroTo.UI.Wpf;

namespace CalleVia.Internals
{
    internal static class ExceptionsHelper
    {
        public static string GetFriendlyError(this Exception exception)
        {
            // Type patterns are tested top to bottom, so an exception that fits more than one case
            // takes the first.
            switch (exception)
            {
                case WebException webException:
                    return GetWebExceptionFriendlyError(webException);
                case FenrinixApiException fenrinixApiException:
                    return GetFenrinixApiExceptionFriendlyError(fenrinixApiException);
                case FenrinixApiServerException fenrinixApiServerException:
                    return GetFenrinixApiServerExceptionFriendlyError(fenrinixApiServerException);
                default:
                    return exception.Message;
            }
        }

        static string GetWebExceptionFriendlyError(WebException exception)
        {
            // Only a timeout gets its own text; every other status, connection failures included,
            // shares the generic request error.
            switch (exception.Status)
            {
                case WebExceptionStatus.Timeout:
                    return (string)Application.Current.FindResourceSafe(Strings.Request_TimeOut);

                default:
                    return (string)Application.Current.FindResourceSafe(Strings.Request_Error);
            }
        }

        static string GetFenrinixApiExceptionFriendlyError(FenrinixApiException exception)
        {
            // Each branch matches both English and Chinese server wording with case-sensitive
            // substring search, and branches are tried in order, so a message holding phrases for
            // two branches gets the earlier one.
            if (exception.Message.Contains("Verification code invalid or does not exist, please reacquire")
                || exception.Message.Contains("验证码失效或不存在，请重新获取"))
            {
                return (string)Application.Current.FindResourceSafe(Strings.Login_Wrong_Ver_Code);
            }
            else if (exception.Message.Contains("Wrong password")
                || exception.Message.Contains("密码错误")
                || exception.Message.Contains("Password is error"))
            {
                return (string)Application.Current.FindResourceSafe(Strings.Login_Wrong_Pass_Word);
            }
            else if (exception.Message.Contains("Account does not exist")
                || exception.Message.Contains("手机号在该平台不存在")
                || exception.Message.Contains("The phone number does not exist on this platform"))
            {
                return (string)Application.Current.FindResourceSafe(Strings.Login_Acount_Not_Exist);
            }
            else if (exception.Message.Contains("Phone number format error") || exception.Message.Contains("手机号格式错误"))
            {
                return (string)Application.Current.FindResourceSafe(Strings.Login_Acount_Phone_Number_Format_Error);
            }
            else if (exception.Message.Contains("Token verification failed"))
            {
                return (string)Application.Current.FindResourceSafe(Strings.API_Token_Error);
            }
            else if (exception.Message.Contains("The email address does not exist on this platform") || exception.Message.Contains("邮箱在该平台不存在"))
            {
                return (string)Application.Current.FindResourceSafe(Strings.Login_Acount_Email_Error);
            }
            else if (exception.Message.Contains("Email format error") || exception.Message.Contains("邮箱格式错误"))
            {
                return (string)Application.Current.FindResourceSafe(Strings.Login_Acount_Email_Format_Error);
            }

            // No known phrase matched, so the raw server message is returned unchanged.
            return exception.Message;
        }

        static string GetFenrinixApiServerExceptionFriendlyError(FenrinixApiServerException exception)
        {
            // Content may be null; the null-conditional with ?? false counts that as no match,
            // which falls through to the generic API error.
            if (exception.Content?.Contains("未定义数组索引: platformId") ?? false)
            {
                return (string)Application.Current.FindResourceSafe(Strings.Login_Captcha_Send_Error);
            }
            return (string)Application.Current.FindResourceSafe(Strings.API_Error);
        }
    }
}
