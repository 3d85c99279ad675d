namespace Fenrinix.Products.Plcnet510lib.ATCommands
{
    /// <summary>
    /// PLCNET-510 定位/ICCID定位开关
    /// </summary>
    public class POSITIONING_Set_ATCommand : CyroTo.Models.ATCommands.ATCommandInfo
    {
        /// <inheritdoc/>
        public override string Name => "set_positioning";
        /// <inheritdoc/>
        public override string CmdText => "AT+POSITIONING";
        /// <inheritdoc/>
        public override string Target => CmdIndex.Name;
    }
}
