/*
 * Render-process callbacks with empty bodies. JavaScript context creation and release, focus
 * changes and uncaught script exceptions all arrive here and are ignored.
 */
using CefSharp;

namespace CyroTo.UI.Cef
{
    public class RenderProcessMessageHandler : IRenderProcessMessageHandler
    {
        public void OnContextCreated(IWebBrowser chromiumWebBrowser, IBrowser browser, IFrame frame)
        {
        }

        public void OnContextReleased(IWebBrowser chromiumWebBrowser, IBrowser browser, IFrame frame)
        {
        }

        public void OnFocusedNodeChanged(IWebBrowser chromiumWebBrowser,
                                            IBrowser browser,
                                            IFrame frame,
                                            IDomNode node)
        {
        }

        /// <summary>
        /// Uncaught JavaScript exceptions end here without being logged or shown.
        /// </summary>
        public void OnUncaughtException(IWebBrowser chromiumWebBrowser,
                                        IBrowser browser,
                                        IFrame frame,
                                        JavascriptException exception)
        {
        }
    }
}
