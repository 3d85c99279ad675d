/*
 * Bit flags for AT command results: Success is OK|Query, and All is OK|ERR|Query, leaving out Raw.
 */
using System;

namespace CyroTo.Models.ATCommands
{
    [Flags]
    public enum ATCommandResultType
    {
        OK = 0x01,
        ERR = 0x02,
        Query = 0x04,
        Success = 0x05,
        All = 0x07,

        Raw = 0x08
    }
}
