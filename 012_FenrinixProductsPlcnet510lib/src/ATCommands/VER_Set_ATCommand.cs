namespace Fenrinix.Products.Plcnet510lib.ATCommands
{
    /// <summary>
    /// PLCNET-510 固件版本号
    /// </summary>
    public class VER_Set_ATCommand : CyroTo.Models.ATCommands.ATCommandInfo
    {
        /// <inheritdoc/>
        public override string Name => "set_ver";
        /// <inheritdoc/>
        public override string CmdText => "AT+VER";
        /// <inheritdoc/>
        public override string Target => CmdIndex.Name;
    }
}
