/*
 * Wraps a UsbDevice for WPF binding, building a display label from its strings and raising change
 * notices when the attach flag is set.
 */
using CyroTo.UI.Wpf.Mvvm;

namespace Fenrinix.Products.Plcnet510lib.Models;

public class UsbDeviceViewModel : BaseViewModel
{
    public UsbDeviceViewModel(UsbDevice device)
    {
        Device = device;
    }

    /// <summary>
    /// Empty or null strings count as missing, e.g. Manufacturer "Acme" with Product "Hub" gives
    /// "Acme Hub", Product alone gives "Hub", and both missing gives "unknow". The value is not
    /// raised as changed, so it only refreshes when bindings re-read it.
    /// </summary>
    public string DisplayName
    {
        get
        {
            if(string.IsNullOrEmpty(Device.Product))
            {
                if(string.IsNullOrEmpty(Device.Manufacturer))
                {
                    return "unknow";
                }
                return Device.Manufacturer;

            }
            else
            {
                if (string.IsNullOrEmpty(Device.Manufacturer))
                {
                    return Device.Product;
                }
                return Device.Manufacturer + " " + Device.Product;
            }
        }
    }
    /// <summary>
    /// Writes straight through to the wrapped UsbDevice, so the model and the view model never
    /// disagree, and notifies listeners even when the value is unchanged.
    /// </summary>
    public bool IsAttached {
        get=>Device.IsAttached;
        set {
            Device.IsAttached = value;
            RaisePropertyChanged(nameof(IsAttached));
        }
    }

    public UsbDevice Device { get; }
}
