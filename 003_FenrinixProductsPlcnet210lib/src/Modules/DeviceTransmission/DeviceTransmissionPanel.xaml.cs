/*
 * Code-behind for the transmission panel view. It loads a language resource dictionary when the
 * language changes. It refills two port-name lists on the view model each time their drop-downs
 * open, and marks combo box selection changes as handled. The definition class below pairs this
 * view with its view model as a module flagged for online mode.
 */
using Prism.Events;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System;
using System.IO.Ports;
using System.Windows;
using System.Windows.Controls;
using CyroTo.Configurations;
using CyroTo.MEF.Abstractions.Modules;
using CyroTo.UI.Wpf.Controls;

namespace Fenrinix.Products.Plcnet210lib.Modules.DeviceTransmission
{
    /// <summary>
    /// Interaction logic for DeviceTransmissionPanel.xaml
    /// </summary>
    public partial class DeviceTransmissionPanel : BaseUserControl
    {
        public DeviceTransmissionPanel(IEventAggregator eventAggregator, ConfigHelper configHelper) : base(eventAggregator, configHelper)
        {
            InitializeComponent();
        }

        /// <summary>
        /// Builds a relative pack URI from the lowercased language code, so "EN-US" loads
        /// Resources/Language/en-us.xaml from this assembly, and returns it as a one-element array.
        /// </summary>
        protected override ResourceDictionary[] LangSettingChanged(string lang)
        {
            ResourceDictionary resources = new ResourceDictionary()
            {
                Source = new Uri($"/Fenrinix.Products.Plcnet210lib;component/Resources/Language/{lang.ToLower()}.xaml", UriKind.Relative),
            };
            return new[] { resources };
        }

        private void ComboBox_DropDownOpened1(object sender, EventArgs e)
        {
            // Returns early when the DataContext is not this view model, for example before
            // binding has happened.
            if (!(DataContext is DeviceTransmissionPanelViewModel vm)) return;
            // Assigns a new collection rather than editing the old one, so the list is rebuilt
            // every time the drop-down opens.
            vm.ComNames1 = new ObservableCollection<string>(GetComs());
        }
        private void ComboBox_DropDownOpened2(object sender, EventArgs e)
        {
            if (!(DataContext is DeviceTransmissionPanelViewModel vm)) return;
            vm.ComNames2 = new ObservableCollection<string>(GetComs());
        }

        private static List<string> GetComs()
        {
            List<string> coms = new List<string>();
            var comNames = SerialPort.GetPortNames();
            // Generates COM1 through COM255 and keeps only names missing from the system's current
            // port list; if COM3 exists, COM3 is skipped and 254 names remain.
            for (int i = 1; i < 256; i++)
            {
                string com = string.Format("COM{0}", i);
                if (!comNames.Contains(com))
                {
                    coms.Add(com);
                }
            }
            return coms;
        }

        private void ComboBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (sender is ComboBox)
            {
                // Setting Handled stops this routed SelectionChanged event from bubbling further
                // up to ancestor controls.
                e.Handled = true;
            }
        }
    }

    /// <summary>
    /// Pairs the panel with its view model under the given id and sort order, and names its header
    /// and icon by resource keys.
    /// </summary>
    [Module(Id = 5,
    Sort = 4,
    Name = "Main_Tab_Header_Transmission",
    ViewModelType = typeof(DeviceTransmissionPanelViewModel),
    ViewType = typeof(DeviceTransmissionPanel),
    Mode = ModuleMode.Online)]
    [ModuleMetadata("Icon_Res", "Main_Tab_Header_Transmission_Icon")]

    public class DeviceTransmissionPanelDefinition : ModuleDefinition
    {

    }
}
