/*
 * Popup base that calls base(1), which picks the constructor that hooks Loaded.
 */
namespace CyroTo.UI.Wpf.Controls
{
    public class BasePopupControl : BaseThemeControl
    {
        public BasePopupControl() : base(1)
        {

        }
    }
}
