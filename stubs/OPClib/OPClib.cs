// Stands in for the native OPC DA server DLL that EltaTia wraps as the static class OPClib (only the members
// EltaTia calls). Tags are kept in memory. Activation always refuses: the licence check stays in force, so
// EltaTia's StartOpcServer stops there; no COM server is registered and no OPC client is served.
using System.Collections.Concurrent;
using System.Threading;

public static class OPClib
{
    public delegate void WriteNotificationDelegate(uint hItem, ref object Value, ref uint ResultCode);
    public delegate void UnknownItemDelegate(string PathName, string ItemName);
    public delegate void DisconnectDelegate(uint NumbrClients);

    /// <summary>A tag held by the server: its name, value, OPC quality word and whether clients may write it.</summary>
    public class Tag
    {
        public string Name;
        public object Value;
        public ushort Quality;
        public bool Writable;
    }

    private static int lastHandle;

    /// <summary>The tags by handle.</summary>
    public static readonly ConcurrentDictionary<uint, Tag> Tags = new ConcurrentDictionary<uint, Tag>();

    /// <summary>Activation with a serial number: no serial is valid for this stand-in.</summary>
    public static bool Deactivate30MinTimer(string serialNumber) => false;

    // Registration and serving need COM on Windows: refused here.
    public static bool UpdateRegistry(string clsid, string name, string description, string exePath) => false;
    public static bool UnregisterServer(string clsid, string name) => false;
    public static bool InitWTOPCsvr(string clsid, int rate) => false;
    public static bool UninitWTOPCsvr() => false;
    public static void SetVendorInfo(string vendor) { }
    public static bool EnableWriteNotification(WriteNotificationDelegate callback, bool convertToNative) => false;
    public static void EnableUnknownItemNotification(UnknownItemDelegate callback) { }
    public static void EnableDisconnectNotification(DisconnectDelegate callback) { }
    public static void RefreshAllClients() { }
    public static void RequestDisconnect() { }

    public static uint CreateTag(string name, object value, ushort quality, bool writable)
    {
        uint handle = (uint)Interlocked.Increment(ref lastHandle);
        Tags[handle] = new Tag { Name = name, Value = value, Quality = quality, Writable = writable };
        return handle;
    }

    public static bool UpdateTag(uint handle, object value, ushort quality)
    {
        if (!Tags.TryGetValue(handle, out Tag tag))
        {
            return false;
        }
        tag.Value = value;
        tag.Quality = quality;
        return true;
    }

    public static bool RemoveTag(uint handle) => Tags.TryRemove(handle, out _);
}
