// Stand-in for the MQTTnet 3.x namespaces MQTTnet.Packets and MQTTnet.Extensions.ManagedClient: the project
// imports them (using) but calls nothing in them, so they only have to exist.
namespace MQTTnet.Packets
{
    internal static class NamespaceMarker
    {
    }
}

namespace MQTTnet.Extensions.ManagedClient
{
    internal static class NamespaceMarker
    {
    }
}
