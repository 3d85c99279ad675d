// Stand-in for the event argument classes and handler delegates that aximp makes for the VSPort ActiveX events
// (_IVSPortAxEvents); field names as the callers read them.
namespace AxVSPortLib
{
    public delegate void _IVSPortAxEvents_OnRxCharEventHandler(object sender, _IVSPortAxEvents_OnRxCharEvent e);
    public delegate void _IVSPortAxEvents_OnDTREventHandler(object sender, _IVSPortAxEvents_OnDTREvent e);
    public delegate void _IVSPortAxEvents_OnRTSEventHandler(object sender, _IVSPortAxEvents_OnRTSEvent e);
    public delegate void _IVSPortAxEvents_OnRINGEventHandler(object sender, _IVSPortAxEvents_OnRINGEvent e);
    public delegate void _IVSPortAxEvents_OnOpenCloseEventHandler(object sender, _IVSPortAxEvents_OnOpenCloseEvent e);
    public delegate void _IVSPortAxEvents_OnTimeoutsEventHandler(object sender, _IVSPortAxEvents_OnTimeoutsEvent e);
    public delegate void _IVSPortAxEvents_OnLineControlEventHandler(object sender, _IVSPortAxEvents_OnLineControlEvent e);
    public delegate void _IVSPortAxEvents_OnHandflowEventHandler(object sender, _IVSPortAxEvents_OnHandflowEvent e);
    public delegate void _IVSPortAxEvents_OnSpecialCharsEventHandler(object sender, _IVSPortAxEvents_OnSpecialCharsEvent e);
    public delegate void _IVSPortAxEvents_OnBaudRateEventHandler(object sender, _IVSPortAxEvents_OnBaudRateEvent e);
    public delegate void _IVSPortAxEvents_OnEventEventHandler(object sender, _IVSPortAxEvents_OnEventEvent e);
    public delegate void _IVSPortAxEvents_OnBreakEventHandler(object sender, _IVSPortAxEvents_OnBreakEvent e);

    public class _IVSPortAxEvents_OnRxCharEvent { public int count; public _IVSPortAxEvents_OnRxCharEvent(int count) { this.count = count; } }
    /// <summary>
    /// From here on, the event classes have no constructor and are filled by field initializers.
    /// Unlike them, aximp-generated event classes, like the OnRxChar one above, take each field as
    /// a constructor argument.
    /// </summary>
    public class _IVSPortAxEvents_OnDTREvent { public bool dtr; }
    public class _IVSPortAxEvents_OnRTSEvent { public bool rts; }
    public class _IVSPortAxEvents_OnRINGEvent { public bool ring; }
    public class _IVSPortAxEvents_OnOpenCloseEvent { public bool opened; }
    public class _IVSPortAxEvents_OnTimeoutsEvent
    {
        public int readIntervalTimeout, readTotalTimeoutConstant, readTotalTimeoutMultiplier, writeTotalTimeoutConstant, writeTotalTimeoutMultiplier;
    }
    public class _IVSPortAxEvents_OnLineControlEvent { public int parity, stopBits, wordLength; }
    public class _IVSPortAxEvents_OnHandflowEvent { public int controlHandShake, flowReplace, xOffLimit, xOnLimit; }
    public class _IVSPortAxEvents_OnSpecialCharsEvent { public byte breakChar, eofChar, errorChar, eventChar; }
    public class _IVSPortAxEvents_OnBaudRateEvent { public int baudrate; }
    public class _IVSPortAxEvents_OnEventEvent { public int evtMask; }
    public class _IVSPortAxEvents_OnBreakEvent { public bool bBreak; }
}
