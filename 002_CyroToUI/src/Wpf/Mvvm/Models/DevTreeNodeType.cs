/*
 * Kinds of device tree node: a group, a device or a local device.
 */
namespace CyroTo.UI.Wpf.Mvvm.Models
{
    public enum DevTreeNodeType
    {
        Group,
        Device,
        LocalDevice
    }
}
