// Stand-in for the Dart.Snmp library: its end point type, with only the constructors that
// De.Lantavo.BroadcastSearch calls.
using System.Linq;
using System.Net;
using System.Net.Sockets;

namespace Dart.Snmp
{
    public class IPEndPoint : System.Net.IPEndPoint
    {
        /// <summary>
        /// The any-address of the family, port 0.
        /// </summary>
        public IPEndPoint(AddressFamily addressFamily)
            : base(addressFamily == AddressFamily.InterNetworkV6 ? IPAddress.IPv6Any : IPAddress.Any, 0)
        {
        }

        public IPEndPoint(IPAddress address, int port) : base(address, port)
        {
        }

        /// <summary>
        /// The first address of the family that the address text or host name stands for.
        /// </summary>
        public IPEndPoint(string address, AddressFamily addressFamily, int port)
            : base(Dns.GetHostAddresses(address).First(a => a.AddressFamily == addressFamily), port)
        {
        }
    }
}
