/*
 * Exposes the virtual adapter, two virtual port and virtual USB state holders, plus an sn check.
 */
namespace CyroTo.Abstractions
{
    public interface IStateStorageManager
    {
        VNetAdpState VNetAdpState { get; }
        VPortState VPortState1 { get; }
        VPortState VPortState2 { get; }
        VUsbState VUsbState { get; }

        bool CheckSnState(string sn);
    }
}
