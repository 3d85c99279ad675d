/*
 * Marks a sub-device tree node as either physical or virtual.
 */
namespace CyroTo.UI.Wpf.Mvvm.Models
{
    public enum SubDevTreeNodeType
    {
        Physical,
        Virtual
    }
}
