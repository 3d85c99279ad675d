/*
 * Shared text constants, including a dash string used as a value placeholder.
 */
namespace CyroTo.UI.Wpf.Assets
{
    public static class Texts
    {
        public const string VALUE_PLACEHOLDER = "------";
    }
}
