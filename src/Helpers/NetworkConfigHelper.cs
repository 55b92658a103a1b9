/*
 * Both public queries look the adapter up again on every call, so they reflect its current
 * configuration, and both keep only IPv4 addresses.
 */
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;

namespace TALDANIX.Check.Server.Helpers
{
    /// <summary>
    /// Reads the IPv4 gateway and DNS servers of the network adapter with the given id.
    /// </summary>
    public class NetworkConfigHelper
    {
        private readonly string networkInterfaceId;

        public NetworkConfigHelper(string networkInterfaceId)
        {
            this.networkInterfaceId = networkInterfaceId;
        }

        public IPAddress? GetDefaultGateway()
        {
            // An unknown id gives null; if, say, an IPv6 gateway is listed before an IPv4 one, the
            // IPv4 one is returned.
            return GetIPProperties()?.GatewayAddresses.Select(x => x.Address)
                                     .FirstOrDefault(x => x.AddressFamily == AddressFamily.InterNetwork);
        }

        public List<IPAddress> GetDnsServers()
        {
            // An unknown id yields an empty list rather than null.
            return GetIPProperties()?.DnsAddresses.Where(x => x.AddressFamily == AddressFamily.InterNetwork).ToList() ?? new();
        }

        private IPInterfaceProperties? GetIPProperties()
        {
            return NetworkInterface.GetAllNetworkInterfaces().FirstOrDefault(x => x.Id == networkInterfaceId)?.GetIPProperties();
        }
    }
}
