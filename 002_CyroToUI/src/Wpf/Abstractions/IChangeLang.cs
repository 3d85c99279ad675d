/*
 * Declares a ChangeLang method that receives a settings-change payload.
 */
using CyroTo.UI.Events;

namespace CyroTo.UI.Wpf.Abstractions
{
    public interface IChangeLang
    {
        void ChangeLang(SettingChangedEventArgs e);
    }
}
