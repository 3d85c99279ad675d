namespace Fenrinix.Products.Plcnet510lib.Modules.DeviceTransmission;

/// <summary>
/// Main-window tab ids of this part: the host tags each tab with its module Id.
/// </summary>
internal enum PageId
{
    /// <summary>
    /// DeviceTransmissionPanelDefinition (module Id 5).
    /// </summary>
    VIRTUAL_TRANS = 5,
}
