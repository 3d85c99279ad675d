namespace Fenrinix.Products.Plcnet210lib.Resources.Language.Abstractions
{
    /// <summary>
    /// Names of the language-dictionary keys (Resources/Language/*.xaml) that the code takes
    /// through nameof(L.X); each value is its own key.
    /// </summary>
    internal static class L
    {
        internal const string Dict_String_Template_CanNot_Empty = nameof(Dict_String_Template_CanNot_Empty);
        internal const string Setting_Panel_GPS_Mode_Name = nameof(Setting_Panel_GPS_Mode_Name);
    }
}
