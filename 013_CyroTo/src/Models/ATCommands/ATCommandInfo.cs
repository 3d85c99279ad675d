using System;
using System.Globalization;
using System.Linq;

namespace CyroTo.Models.ATCommands
{
    /// <summary>
    /// One AT command of a product (the ATCommands classes of the product parts), found by
    /// ATCmdIndex through Name and Target.
    /// </summary>
    public abstract class ATCommandInfo
    {
        /// <summary>
        /// Index name, e.g. "get_lanip" / "set_lanip".
        /// </summary>
        public abstract string Name { get; }

        /// <summary>
        /// Command text, e.g. "AT+LANIP"; the get and the set of one setting share it.
        /// </summary>
        public abstract string CmdText { get; }

        /// <summary>
        /// Product the command belongs to, e.g. "plcnet510".
        /// </summary>
        public abstract string Target { get; }

        /// <summary>
        /// Without arguments the command text itself; with arguments "CmdText=a1,a2,...".
        /// </summary>
        public string ToCmd(params object[] args)
        {
            if (args == null || args.Length == 0) return CmdText;
            return CmdText + "=" + string.Join(",", args.Select(i => Convert.ToString(i, CultureInfo.InvariantCulture)));
        }
    }
}
