/*
 * Suppresses the browser's right-click menu: every entry is removed before the menu is built, and
 * no menu command or custom menu run is handled here. CefSharp is therefore left to its default
 * handling with an empty menu model.
 */
using CefSharp;

namespace CyroTo.UI.Cef
{
    public class ContextMenuHandler : IContextMenuHandler
    {
        public void OnBeforeContextMenu(IWebBrowser chromiumWebBrowser, IBrowser browser, IFrame frame, IContextMenuParams parameters, IMenuModel model)
        {
            // Emptying the model leaves nothing for the menu to show.
            model.Clear();
        }

        public bool OnContextMenuCommand(IWebBrowser chromiumWebBrowser, IBrowser browser, IFrame frame, IContextMenuParams parameters, CefMenuCommand commandId, CefEventFlags eventFlags)
        {
            return false;
        }

        public void OnContextMenuDismissed(IWebBrowser chromiumWebBrowser, IBrowser browser, IFrame frame)
        {
        }

        public bool RunContextMenu(IWebBrowser chromiumWebBrowser, IBrowser browser, IFrame frame, IContextMenuParams parameters, IMenuModel model, IRunContextMenuCallback callback)
        {
            // Returning false keeps CEF's default menu handling, which now works on the model
            // emptied above.
            return false;
        }
    }
}
