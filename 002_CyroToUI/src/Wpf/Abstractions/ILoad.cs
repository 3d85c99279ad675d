/*
 * Declares one parameterless LoadPanel method that returns nothing.
 */
namespace CyroTo.UI.Wpf.Abstractions
{
    public interface ILoad
    {
        void LoadPanel();
    }
}
