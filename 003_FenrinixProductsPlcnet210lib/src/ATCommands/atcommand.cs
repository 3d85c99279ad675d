/*
 * Declares AT command descriptors. Each class derives from ATCommandInfo and overrides only three
 * read-only properties: a lowercase Name, the command string CmdText, and Target, which every
 * class takes from the CmdIndex.Name constant at the end of the file. Most commands come as a
 * Get/Set pair built on the same CmdText, while reboot, reset and ping stand alone. The classes
 * add no fields or methods of their own, only these property values, so the one piece of state
 * they share is that constant.
 */
using CyroTo.Models.ATCommands;

namespace Fenrinix.Products.Plcnet210lib.ATCommands
{
    /// <summary>
    /// The Get and Set variants return identical CmdText and Target and differ only in Name, so
    /// Name is the only property here that separates the read form of a command from the write
    /// form. Every Name in this file is distinct, and a new pair should keep that true.
    /// </summary>
    public class SEARCHKEY_Get_ATCommand : ATCommandInfo
    {
        public override string Name => "get_searchkey";

        public override string CmdText => "AT+SEARCHKEY";

        /// <summary>
        /// Target points at CmdIndex.Name rather than at a literal, so all classes here resolve to
        /// the same value, "plcnet210", and changing that one constant retargets them together.
        /// </summary>
        public override string Target => CmdIndex.Name;
    }
    public class SEARCHKEY_Set_ATCommand : ATCommandInfo
    {
        public override string Name => "set_searchkey";

        public override string CmdText => "AT+SEARCHKEY";

        public override string Target => CmdIndex.Name;
    }

    /// <summary>
    /// This class and the next, plus PING_ATCommand, have no Get/Set split, and their Names carry
    /// no get_ or set_ prefix, unlike the paired commands.
    /// </summary>
    public class REBOOT_ATCommand : ATCommandInfo
    {
        public override string Name => "reboot";

        public override string CmdText => "AT+Z";

        public override string Target => CmdIndex.Name;
    }
    public class RELD_ATCommand : ATCommandInfo
    {
        /// <summary>
        /// Name is "reset" while the class name and CmdText use the RELD stem, so for this command
        /// the Name string and the command text do not share a word.
        /// </summary>
        public override string Name => "reset";

        public override string CmdText => "AT+RELD";

        public override string Target => CmdIndex.Name;
    }

    /// <summary>
    /// AT+WANND, AT+WANNS and AT+WANN (below) share the leading text AT+WANN.
    /// </summary>
    public class WANND_Get_ATCommand : ATCommandInfo
    {
        public override string Name => "get_wannd";

        public override string CmdText => "AT+WANND";

        public override string Target => CmdIndex.Name;
    }
    public class WANND_Set_ATCommand : ATCommandInfo
    {
        public override string Name => "set_wannd";

        public override string CmdText => "AT+WANND";

        public override string Target => CmdIndex.Name;
    }

    public class WANNS_Get_ATCommand : ATCommandInfo
    {
        public override string Name => "get_wanns";

        public override string CmdText => "AT+WANNS";

        public override string Target => CmdIndex.Name;
    }
    public class WANNS_Set_ATCommand : ATCommandInfo
    {
        public override string Name => "set_wanns";

        public override string CmdText => "AT+WANNS";

        public override string Target => CmdIndex.Name;
    }

    /// <summary>
    /// AT+WANN is a leading substring of AT+WANND and AT+WANNS, so telling these three apart by
    /// CmdText needs a whole-string comparison; a StartsWith test on "AT+WANN" would also match the
    /// other two.
    /// </summary>
    public class WANN_Get_ATCommand : ATCommandInfo
    {
        public override string Name => "get_wann";

        public override string CmdText => "AT+WANN";

        public override string Target => CmdIndex.Name;
    }
    public class WANN_Set_ATCommand : ATCommandInfo
    {
        public override string Name => "set_wann";

        public override string CmdText => "AT+WANN";

        public override string Target => CmdIndex.Name;
    }
    
    public class WAP_Get_ATCommand : ATCommandInfo
    {
        public override string Name => "get_wap";

        public override string CmdText => "AT+WAP";

        public override string Target => CmdIndex.Name;
    }
    public class WAP_Set_ATCommand : ATCommandInfo
    {
        public override string Name => "set_wap";

        public override string CmdText => "AT+WAP";

        public override string Target => CmdIndex.Name;
    }

    /// <summary>
    /// AT+PING is likewise a leading substring of AT+PINGSVR, so a prefix match on this CmdText
    /// would also catch the PINGSVR pair that follows.
    /// </summary>
    public class PING_ATCommand : ATCommandInfo
    {
        public override string Name => "ping";

        public override string CmdText => "AT+PING";

        public override string Target => CmdIndex.Name;
    }
    public class PINGSVR_Get_ATCommand : ATCommandInfo
    {
        public override string Name => "get_pingsvr";

        public override string CmdText => "AT+PINGSVR";

        public override string Target => CmdIndex.Name;
    }
    public class PINGSVR_Set_ATCommand : ATCommandInfo
    {
        public override string Name => "set_pingsvr";

        public override string CmdText => "AT+PINGSVR";

        public override string Target => CmdIndex.Name;
    }

    public class GPLEDSTA_Get_ATCommand : ATCommandInfo
    {
        public override string Name => "get_gpledsta";

        public override string CmdText => "AT+GPLEDSTA";

        public override string Target => CmdIndex.Name;
    }
    public class GPLEDSTA_Set_ATCommand : ATCommandInfo
    {
        public override string Name => "set_gpledsta";

        public override string CmdText => "AT+GPLEDSTA";

        public override string Target => CmdIndex.Name;
    }
    
    /// <summary>
    /// A Set class is declared for VER just as for the writable settings, and it follows the same
    /// shape as every other pair.
    /// </summary>
    public class VER_Get_ATCommand : ATCommandInfo
    {
        public override string Name => "get_ver";

        public override string CmdText => "AT+VER";

        public override string Target => CmdIndex.Name;
    }
    public class VER_Set_ATCommand : ATCommandInfo
    {
        public override string Name => "set_ver";

        public override string CmdText => "AT+VER";

        public override string Target => CmdIndex.Name;
    }

    public class SN_Get_ATCommand : ATCommandInfo
    {
        public override string Name => "get_sn";

        public override string CmdText => "AT+SN";

        public override string Target => CmdIndex.Name;
    }
    public class SN_Set_ATCommand : ATCommandInfo
    {
        public override string Name => "set_sn";

        public override string CmdText => "AT+SN";

        public override string Target => CmdIndex.Name;
    }

    /// <summary>
    /// These class names use _GET/_SET in upper case, unlike the _Get/_Set used elsewhere, but Name
    /// still follows the lowercase get_/set_ pattern. AT+UART1 is also a leading substring of
    /// AT+UART1HMI.
    /// </summary>
    public class UART1_GET_ATCommand : ATCommandInfo
    {
        public override string Name => "get_uart1";

        public override string CmdText => "AT+UART1";

        public override string Target => CmdIndex.Name;
    }
    public class UART1_SET_ATCommand : ATCommandInfo
    {
        public override string Name => "set_uart1";

        public override string CmdText => "AT+UART1";

        public override string Target => CmdIndex.Name;
    }

    public class UART1HMI_Get_ATCommand : ATCommandInfo
    {
        public override string Name => "get_uart1hmi";

        public override string CmdText => "AT+UART1HMI";

        public override string Target => CmdIndex.Name;
    }
    public class UART1HMI_Set_ATCommand : ATCommandInfo
    {
        public override string Name => "set_uart1hmi";

        public override string CmdText => "AT+UART1HMI";

        public override string Target => CmdIndex.Name;
    }

    /// <summary>
    /// UART2 uses the same upper-case _GET/_SET class names as UART1, so code referring to these
    /// types must use that exact spelling.
    /// </summary>
    public class UART2_GET_ATCommand : ATCommandInfo
    {
        public override string Name => "get_uart2";

        public override string CmdText => "AT+UART2";

        public override string Target => CmdIndex.Name;
    }
    public class UART2_SET_ATCommand : ATCommandInfo
    {
        public override string Name => "set_uart2";

        public override string CmdText => "AT+UART2";

        public override string Target => CmdIndex.Name;
    }

    public class POSITIONING_Get_ATCommand : ATCommandInfo
    {
        public override string Name => "get_positioning";

        public override string CmdText => "AT+POSITIONING";

        public override string Target => CmdIndex.Name;
    }
    public class POSITIONING_Set_ATCommand : ATCommandInfo
    {
        public override string Name => "set_positioning";

        public override string CmdText => "AT+POSITIONING";

        public override string Target => CmdIndex.Name;
    }

    /// <summary>
    /// UARTFT1 and UARTFT2 differ only in their final digit, in the class name, Name and CmdText
    /// alike.
    /// </summary>
    public class UARTFT1_Get_ATCommand : ATCommandInfo
    {
        public override string Name => "get_uartft1";

        public override string CmdText => "AT+UARTFT1";

        public override string Target => CmdIndex.Name;
    }
    public class UARTFT1_Set_ATCommand : ATCommandInfo
    {
        public override string Name => "set_uartft1";

        public override string CmdText => "AT+UARTFT1";

        public override string Target => CmdIndex.Name;
    }

    public class UARTFT2_Get_ATCommand : ATCommandInfo
    {
        public override string Name => "get_uartft2";

        public override string CmdText => "AT+UARTFT2";

        public override string Target => CmdIndex.Name;
    }
    public class UARTFT2_Set_ATCommand : ATCommandInfo
    {
        public override string Name => "set_uartft2";

        public override string CmdText => "AT+UARTFT2";

        public override string Target => CmdIndex.Name;
    }

    public class WANMODE_Get_ATCommand : ATCommandInfo
    {
        public override string Name => "get_wanmode";

        public override string CmdText => "AT+WANMODE";

        public override string Target => CmdIndex.Name;
    }
    public class WANMODE_Set_ATCommand : ATCommandInfo
    {
        public override string Name => "set_wanmode";

        public override string CmdText => "AT+WANMODE";

        public override string Target => CmdIndex.Name;
    }

    public class WANDHCP_Get_ATCommand : ATCommandInfo
    {
        public override string Name => "get_wandhcp";

        public override string CmdText => "AT+WANDHCP";

        public override string Target => CmdIndex.Name;
    }
    public class WANDHCP_Set_ATCommand : ATCommandInfo
    {
        public override string Name => "set_wandhcp";

        public override string CmdText => "AT+WANDHCP";

        public override string Target => CmdIndex.Name;
    }
     
    /// <summary>
    /// CmdText keeps mixed case ("PrivHub") while Name is all lowercase, so a case-sensitive
    /// comparison against "AT+PRIVHUB" would not match. AT+PrivHub is also a leading substring of
    /// AT+PrivHubEn.
    /// </summary>
    public class PrivHub_Get_ATCommand : ATCommandInfo
    {
        public override string Name => "get_privhub";

        public override string CmdText => "AT+PrivHub";

        public override string Target => CmdIndex.Name;
    }
    public class PrivHub_Set_ATCommand : ATCommandInfo
    {
        public override string Name => "set_privhub";

        public override string CmdText => "AT+PrivHub";

        public override string Target => CmdIndex.Name;
    }

    /// <summary>
    /// These are the Get and Set forms of AT+PrivHubEn, whose CmdText begins with the full
    /// AT+PrivHub text of the pair above.
    /// </summary>
    public class PrivHubEn_Get_ATCommand : ATCommandInfo
    {
        public override string Name => "get_privhuben";

        public override string CmdText => "AT+PrivHubEn";

        public override string Target => CmdIndex.Name;
    }
    public class PrivHubEn_Set_ATCommand : ATCommandInfo
    {
        public override string Name => "set_privhuben";

        public override string CmdText => "AT+PrivHubEn";

        public override string Target => CmdIndex.Name;
    }

    /// <summary>
    /// These two class names are spelled ATComand, with a single m, so any code naming these types
    /// must use that spelling; Name and CmdText follow the usual pattern.
    /// </summary>
    public class WFMODE_Get_ATComand : ATCommandInfo
    {
        public override string Name => "get_wfmode";

        public override string CmdText => "AT+WFMODE";

        public override string Target => CmdIndex.Name;
    }
    public class WFMODE_Set_ATComand : ATCommandInfo
    {
        public override string Name => "set_wfmode";

        public override string CmdText => "AT+WFMODE";

        public override string Target => CmdIndex.Name;
    }

    public class WSLK_Get_ATCommand : ATCommandInfo
    {
        public override string Name => "get_wslk";

        public override string CmdText => "AT+WSLK";

        public override string Target => CmdIndex.Name;
    }
    public class WSLK_Set_ATCommand : ATCommandInfo
    {
        public override string Name => "set_wslk";

        public override string CmdText => "AT+WSLK";

        public override string Target => CmdIndex.Name;
    }

    public class WIFISW_Get_ATCommand : ATCommandInfo
    {
        public override string Name => "get_wifisw";

        public override string CmdText => "AT+WIFISW";

        public override string Target => CmdIndex.Name;
    }
    public class WIFISW_Set_ATCommand : ATCommandInfo
    {
        public override string Name => "set_wifisw";

        public override string CmdText => "AT+WIFISW";

        public override string Target => CmdIndex.Name;
    }

    /// <summary>
    /// As with every pair, the get and set classes for WSTA differ only in the get_ or set_ prefix
    /// of Name.
    /// </summary>
    public class WSTA_Get_ATCommand : ATCommandInfo
    {
        public override string Name => "get_wsta";

        public override string CmdText => "AT+WSTA";

        public override string Target => CmdIndex.Name;
    }
    public class WSTA_Set_ATCommand : ATCommandInfo
    {
        public override string Name => "set_wsta";

        public override string CmdText => "AT+WSTA";

        public override string Target => CmdIndex.Name;
    }

    public class WFENC_Get_ATCommand : ATCommandInfo
    {
        public override string Name => "get_wfenc";

        public override string CmdText => "AT+WFENC";

        public override string Target => CmdIndex.Name;
    }
    public class WFENC_Set_ATCommand : ATCommandInfo
    {
        public override string Name => "set_wfenc";

        public override string CmdText => "AT+WFENC";

        public override string Target => CmdIndex.Name;
    }

    public class WSIG_Get_ATCommand : ATCommandInfo
    {
        public override string Name => "get_wsig";

        public override string CmdText => "AT+WSIG";

        public override string Target => CmdIndex.Name;
    }
    /// <summary>
    /// This is the last Get/Set pair. A new command keeps the same shape: a class deriving from
    /// ATCommandInfo that overrides Name, CmdText and Target, with Target set to CmdIndex.Name.
    /// </summary>
    public class WSIG_Set_ATCommand : ATCommandInfo
    {
        public override string Name => "set_wsig";

        public override string CmdText => "AT+WSIG";

        public override string Target => CmdIndex.Name;
    }

    /// <summary>
    /// Holds the single value that every command class above returns as its Target.
    /// </summary>
    public static class CmdIndex
    {
        /// <summary>
        /// A const is copied into each referencing assembly at compile time, so changing this value
        /// also means rebuilding any other assembly that reads it.
        /// </summary>
        public const string Name = "plcnet210";
    }
}
