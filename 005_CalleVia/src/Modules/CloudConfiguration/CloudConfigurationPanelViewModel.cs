/*
 * View model whose command opens a fixed account web page in the browser.
 */
using System.Windows.Input;
using CyroTo.UI.Wpf.Domain;
using CyroTo.UI.Wpf.Mvvm;
using CyroTo.Utils;
using CalleVia.Modules.CloudConfiguration;

namespace CalleVia.Modules.CloudConfiguration
{
    public class CloudConfigurationPanelViewModel : BaseViewModel
    {
        /// <summary>
        /// Each read builds a new command wrapping Open, and Open ignores the command parameter.
        /// </summary>
        public ICommand OpenCommand
        {
            get
            {
                return new AnotherCommandImplementation(Open);
            }
        }

        private void Open(object obj)
        {
            BrowserExtension.OpenBrowser(@"https://account.example/mp_scada");
        }
    }
}
