/*
 * Wraps a UsbDevice for binding, builds a display label from its manufacturer and product, and
 * writes IsAttached changes through to the model while raising a change notification.
 */
using CyroTo.UI.Wpf.Mvvm;

namespace Fenrinix.Products.Plcnet310lib.Models {
    public class UsbDeviceViewModel : BaseViewModel {
        public UsbDeviceViewModel(UsbDevice device) {
            Device = device;
        }

        /// <summary>
        /// With Manufacturer "M" and Product "P" this gives "M P"; with only one of them set, that
        /// one alone; with both null or empty, "unknow".
        /// </summary>
        public string DisplayName {
            get {
                if(string.IsNullOrEmpty(Device.Product)) {
                    if(string.IsNullOrEmpty(Device.Manufacturer)) {
                        return "unknow";
                    }
                    return Device.Manufacturer;
                }

                if(string.IsNullOrEmpty(Device.Manufacturer)) {
                    return Device.Product;
                }

                return Device.Manufacturer + " " + Device.Product;
            }
        }

        public bool IsAttached {
            get => Device.IsAttached;
            // The value is stored on the wrapped UsbDevice itself, so the model and the view model
            // never hold separate attach states.
            set {
                Device.IsAttached = value;
                RaisePropertyChanged();
            }
        }

        /// <summary>
        /// Set only by the constructor, which does not check for null; a null device makes
        /// DisplayName and IsAttached throw NullReferenceException.
        /// </summary>
        public UsbDevice Device { get; }
    }
}
