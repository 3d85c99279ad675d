namespace Fenrinix.Products.Plcnet510lib.Internals;

/// <summary>
/// Keys of the language dictionary entries that the WAN page formats its messages with.
/// </summary>
internal static class DictKeysExtensions
{
    public const string Msg_AT_Command_Not_Found_Result = nameof(Msg_AT_Command_Not_Found_Result);
    public const string Dict_String_IPAddress_Invalid = nameof(Dict_String_IPAddress_Invalid);
    public const string Status_Panel_Net_Mask = nameof(Status_Panel_Net_Mask);
    public const string Status_Panel_Net_GW = nameof(Status_Panel_Net_GW);
}
