using System.Collections.ObjectModel;
using CyroTo.UI.Wpf.Mvvm;

namespace Fenrinix.Products.Plcnet310lib.Modules.DeviceTransmission
{
    /// <summary>
    /// View model of the transmission tab: the two COM-port lists that DeviceTransmissionPanel
    /// fills with the free port names each time a drop-down opens.
    /// </summary>
    public class DeviceTransmissionPanelViewModel : BaseViewModel
    {
        private ObservableCollection<string> comNames1 = new ObservableCollection<string>();
        private ObservableCollection<string> comNames2 = new ObservableCollection<string>();

        public ObservableCollection<string> ComNames1 { get => comNames1; set => SetProperty(ref comNames1, value); }
        public ObservableCollection<string> ComNames2 { get => comNames2; set => SetProperty(ref comNames2, value); }
    }
}
