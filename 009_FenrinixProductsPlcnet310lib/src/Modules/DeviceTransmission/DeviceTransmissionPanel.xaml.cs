/*
 * Provides the WPF view for the device transmission module. It loads a per-language resource
 * dictionary, rebuilds the view model's two port-name lists from GetComs whenever either combo
 * box's drop-down opens, and stops combo box selection changes from bubbling further. A separate
 * definition class declares the module and pairs this view with its view model type.
 */
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO.Ports;
using System.Linq;
using System.Windows.Controls;
using Prism.Events;
using CyroTo.Configurations;
using CyroTo.MEF.Abstractions.Modules;
using CyroTo.UI.Wpf.Controls;
namespace Fenrinix.Products.Plcnet310lib.Modules.DeviceTransmission
{
    /// <summary>
    /// DeviceTransmissionPanel.xaml 的交互逻辑
    /// </summary>
    public partial class DeviceTransmissionPanel : BaseUserControl
    {
        public DeviceTransmissionPanel(IEventAggregator eventAggregator, ConfigHelper configHelper)
            : base(eventAggregator, configHelper)
        {
            this.InitializeComponent();
        }

        protected override System.Windows.ResourceDictionary[] LangSettingChanged(string lang)
        {
            return new System.Windows.ResourceDictionary[]{ new System.Windows.ResourceDictionary()
            {
                 // The language code is lowercased into the file name, so "EN-US" loads
                 // /Resources/Language/en-us.xaml from this assembly.
                 Source=new System.Uri($"/Fenrinix.Products.Plcnet310lib;component/Resources/Language/{lang.ToLower()}.xaml",System.UriKind.Relative)
            } };
        }

        private void ComboBox_DropDownOpened1(object sender, System.EventArgs e)
        {
            // The list is rebuilt on every opening, so port changes made since the last opening
            // show up. Nothing happens if DataContext is not this view model.
            if(this.DataContext is DeviceTransmissionPanelViewModel vm)
            {
                vm.ComNames1 = new ObservableCollection<string>(GetComs());
            }
        }
        private void ComboBox_DropDownOpened2(object sender, System.EventArgs e)
        {
            if (this.DataContext is DeviceTransmissionPanelViewModel vm)
            {
                vm.ComNames2 = new ObservableCollection<string>( GetComs());
            }
        }
        private static List<string> GetComs()
        {
            List<string> result = new List<string>();
            string[] portNames = SerialPort.GetPortNames();
            for (int i = 1; i < 256; i++)
            {
                string port = string.Format("COM{0}", i);
                if (!portNames.Contains(port))
                {
                    result.Add(port);
                }
            }

            return result;
        }

        private void ComboBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (sender is ComboBox)
            {
                // SelectionChanged is a bubbling routed event. Marking it handled keeps a combo
                // box change from reaching ancestor handlers, such as an enclosing tab control's.
                e.Handled = true;
            }
        }
    }

    /// <summary>
    /// The attribute registers the module with Id 5 and Sort 4, and names the view and view model
    /// types to create.
    /// </summary>
    [Module(Id = 5, Sort = 4, Name = "Main_Tab_Header_Transmission", ViewType = typeof(DeviceTransmissionPanel), ViewModelType = typeof(DeviceTransmissionPanelViewModel), Mode = ModuleMode.Online)]
    [ModuleMetadata("Icon_Res", "Main_Tab_Header_Transmission_Icon")]
    public class DeviceTransmissionPanelDefinition : ModuleDefinition
    {
        public DeviceTransmissionPanelDefinition()
        {
        }
    }
}
