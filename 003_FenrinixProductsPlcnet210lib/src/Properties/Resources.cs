/*
 * Each value equals its member name, so renaming a constant also changes the key it looks up, and
 * the matching dictionary entry must be renamed with it.
 */
namespace Fenrinix.Products.Plcnet210lib.Properties
{
    /// <summary>
    /// Names of the language-dictionary keys (Resources/Language/*.xaml) that the code takes
    /// through nameof(Resources.X); each value is its own key.
    /// </summary>
    internal static class Resources
    {
        /// <summary>
        /// Same text as CalleVia's Resources.Msg_Device_Must_Online, so both name one key.
        /// </summary>
        internal const string Msg_Device_Must_Online = nameof(Msg_Device_Must_Online);
        internal const string Msg_AT_Command_Not_Found_Result = nameof(Msg_AT_Command_Not_Found_Result);
        internal const string Dict_String_Template_Length = nameof(Dict_String_Template_Length);
        internal const string Dict_String_Template_Character_Invalid = nameof(Dict_String_Template_Character_Invalid);
        internal const string Dict_String_Template_Character_Letters_Num_Underline_Asterisk = nameof(Dict_String_Template_Character_Letters_Num_Underline_Asterisk);
        internal const string Setting_Access_Point = nameof(Setting_Access_Point);
        internal const string Setting_User_Name = nameof(Setting_User_Name);
        internal const string Status_Panel_LTE_WIFI_Password = nameof(Status_Panel_LTE_WIFI_Password);
    }
}
