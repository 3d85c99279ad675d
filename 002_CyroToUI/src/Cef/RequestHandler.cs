/*
 * Request handler that takes all of its behaviour from the CefSharp base class.
 */
namespace CyroTo.UI.Cef
{
    public class RequestHandler : CefSharp.Handler.RequestHandler
    {
    }
}
