/*
 * WPF panel for a serial transmission tab that refills a view-model list of COM names each time
 * one of its two drop-downs opens. It also swaps in a language resource dictionary chosen by
 * culture name, and the module definition below registers the panel with its view model.
 */
namespace Fenrinix.Products.Plcnet510lib.Modules.DeviceTransmission;

using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO.Ports;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using Prism.Events;
using CyroTo.Configurations;
using CyroTo.MEF.Abstractions.Modules;
using CyroTo.UI.Wpf.Controls;

public partial class DeviceTransmissionPanel : BaseUserControl
{
    public DeviceTransmissionPanel(IEventAggregator eventAggregator, ConfigHelper configHelper) : base(eventAggregator,
        configHelper)
    {
        InitializeComponent();
    }

    protected override ResourceDictionary[] LangSettingChanged(string lang)
    {
        // The name is lowercased into the file path, so "EN-US" loads en-us.xaml.
        return new[]
        {
            new ResourceDictionary
            {
                //资源字典
                Source = new Uri($"/Fenrinix.Products.Plcnet510lib;component/Resources/Language/{lang.ToLower()}.xaml",
                    UriKind.Relative)
            }
        };
    }

    private void ComboBox_DropDownOpened1(object sender, EventArgs e)
    {
        // Does nothing until the view model is bound as DataContext.
        if (DataContext is not DeviceTransmissionPanelViewModel vm) return;
        vm.ComNames1 = new ObservableCollection<string>(GetComs());
    }

    private void ComboBox_DropDownOpened2(object sender, EventArgs e)
    {
        if (DataContext is not DeviceTransmissionPanelViewModel vm) return;
        vm.ComNames2 = new ObservableCollection<string>(GetComs());
    }

    private static List<string> GetComs()
    {
        var md = new List<string>();
        var ports = SerialPort.GetPortNames();
        // Yields COM1 to COM255 minus every name the system currently reports, e.g. with COM3
        // present the list skips COM3.
        for (var i = 1; i < 256; i++)
        {
            var name = $"COM{i}";
            if (ports.Contains(name)) continue;
            md.Add(name);
        }

        return md;
    }

    private void ComboBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // SelectionChanged bubbles, so marking it handled keeps parent selectors from reacting to
        // combo box picks.
        if (sender is ComboBox) e.Handled = true;
    }
}

/// <summary>
/// Registers the panel as an online-mode module with this id and sort order.
/// </summary>
[Module(Id = 5, Sort = 4, Name = "Main_Tab_Header_Transmission", ViewModelType = typeof(DeviceTransmissionPanelViewModel),
     ViewType = typeof(DeviceTransmissionPanel), Mode = ModuleMode.Online)]
[ModuleMetadata("Icon_Res", "Main_Tab_Header_Transmission_Icon")]
public class DeviceTransmissionPanelDefinition : ModuleDefinition
{
}
