/*
 * Builds tree node ids from a serial number, prefixing ld_ for local devices and d_ for cloud
 * devices so the two kinds never share an id.
 */
namespace CalleVia.Internals
{
    internal static class MainTreeNodeIdBuilder
    {
        public static string BuildLocalDeviceNodeId(string sn)
        {
            return "ld_" + sn;
        }

        public static string BuildCloudDeviceNodeId(string sn)
        {
            return "d_" + sn;
        }
    }
}
