/*
 * Finds KIP printers over SNMP v1 and queries single ones by address. FindAgentsAsync runs
 * DoFindAgents as a separately started task; it builds one LantavoLocalBroadcast per local IPv4
 * subnet and IPv6 link-local address, starts their searches and an IPv4 LantavoAnyBroadcast
 * search, joins their threads, then looks up DNS host names for the merged results. DiscoverAgents
 * and ManualAgent send the ExistNodes request, FindAgent sends KipNodes, and every reply is judged
 * by IdAgent, which accepts only a matching SNMP engine ID prefix and IEEE 1284 manufacturer. Each
 * method that creates a Manager imports the MIB into it before any socket uses it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using Dart.Snmp;

namespace De.Lantavo.BroadcastSearch
{
    // Class is used by platform builds
    // ReSharper disable once ClassNeverInstantiated.Global
    public static class LantavoAddressGetter
    {
        /// <summary>
        /// Gets the first counterpart IP address for a hostname or address string.
        /// </summary>
        /// <param name="hostNameOrAddress">A string that specifies the IP addresses of the host.</param>
        /// <returns>First suitable IPV4 address or 192.168.0.0 as default.</returns>
        // Class is used by platform builds
        // ReSharper disable once MemberCanBePrivate.Global
        public static string GetFirstIpAddress(string hostNameOrAddress)
        {
            // Every input goes through Dns.GetHostEntry, and the first IPv4 entry in the returned
            // order wins; IPv6 entries are ignored. When DNS yields no IPv4 address or throws for
            // any reason, including a null or unknown name, the fixed fallback string is returned,
            // so callers never get null.
            try
            {
                var hostEntry = Dns.GetHostEntry(hostNameOrAddress);
                var ipv4Addresses =
                    (from ipAddress in hostEntry.AddressList
                        where ipAddress.AddressFamily == AddressFamily.InterNetwork
                        select ipAddress.ToString());
                // The LINQ query is lazy and is not a list, so ToList materialises it once before
                // Count and indexing.
                var addressList = ipv4Addresses as IList<string> ?? ipv4Addresses.ToList();
                return addressList.Count > 0 ? addressList[0] : "192.168.0.0";
            }
            catch (Exception)
            {
                return "192.168.0.0";
            }
        }

        /// <summary>
        /// Reads the raw bytes of the KipSessionSalt variable with one SNMP v1 GET that uses the
        /// agent's own community. On any failure in the request a Wake-on-LAN packet is broadcast
        /// to the agent's stored MAC address and null is returned. If no MAC address is stored,
        /// SendWakeupPacket throws ArgumentNullException out of the catch block instead.
        /// </summary>
        public static byte[] ReadSessionSalt(LantavoKipAgent agent)
        {
            if (agent == null)
            {
                throw new ArgumentNullException(nameof(agent));
            }
            if (agent.IpAddress == null)
            {
                throw new ArgumentException(@"IpAddress is null!", nameof(agent));
            }

            byte[] body = null;
            using (var manager = new Manager())
            {
                // Load the MIB
                Mib.Import(manager.Mib);

                // Create a SNMP version 1 GET request message querying for octet string variables
                var getRequest = new GetMessage
                {
                    Version = SnmpVersion.V1,
                    Community = agent.SnmpCommunity
                };
                // FindAddresses runs outside the try block, so an IpAddress that is not a literal
                // address throws FormatException to the caller rather than taking the wake-up
                // path.
                var addresses = FindAddresses(agent.IpAddress);
                getRequest.Variables.Add(new Variable(LantavoKipOidHelper.KipSessionSalt));
                try
                {
                    // The socket is bound to the first local address on the agent's subnet with an
                    // ephemeral port; if no local address matches, indexing the empty list throws
                    // and the catch below handles it like a timeout.
                    using (var socket = new SnmpSocket(manager, new System.Net.IPEndPoint(addresses[0], 0)))
                    {
                        var response = socket.GetResponse(getRequest, agent.IpAddress);

                        // Only the first variable is read, matching the single variable requested,
                        // and its octets are returned unchanged.
                        body = response.Variables[0].Value.ToArray();
                    }
                }
                catch (Exception) // Timeout
                {
                    LantavoKipAgent.SendWakeupPacket(agent.GetMacAddress());
                }
            }
            return body;
        }

        /// <summary>
        /// Because this is an async method, the argument exceptions below are not thrown at the
        /// call site but stored in the returned task and rethrown when it is awaited. The search
        /// runs in DoFindAgents on a Task created with the community as its state object and
        /// started on the current task scheduler, so the joins and DNS lookups there do not block
        /// the caller.
        /// </summary>
        public static async Task<IEnumerable<LantavoKipAgent>> FindAgentsAsync(string snmpCommunity)
        {
            if (snmpCommunity == null)
            {
                throw new ArgumentNullException(nameof(snmpCommunity));
            }
            if (string.IsNullOrWhiteSpace(snmpCommunity))
            {
                throw new ArgumentException(@"SNMP community name is empty or consists of only white-space characters.", nameof(snmpCommunity));
            }

            var task = new Task<IEnumerable<LantavoKipAgent>>(DoFindAgents, snmpCommunity);
            task.Start();

            return await task;
        }

        /// <summary>
        /// Queries one literal address with the KipNodes request on the standard SNMP port 161 and
        /// identifies the reply with IdAgent at position 0, since KipNodes has no leading extra
        /// variable. No host name is looked up here. A null or empty address, an unparsable one, a
        /// missing reply or a reply that fails identification all give null, because every
        /// exception is swallowed.
        /// </summary>
        public static LantavoKipAgent FindAgent(string address, string snmpCommunity)
        {
            LantavoKipAgent result = null;
            if (!string.IsNullOrEmpty(address))
            {
                using (var manager = new Manager())
                {
                    // Load the MIB
                    Mib.Import(manager.Mib);

                    try
                    {
                        var ipAddress = IPAddress.Parse(address);
                        // The local end point is built from the target's address family only.
                        using (var socket = new SnmpSocket(manager, new Dart.Snmp.IPEndPoint(ipAddress.AddressFamily)))
                        {
                            result = IdAgent(socket.GetResponse(KipNodes(snmpCommunity),
                                                           new Dart.Snmp.IPEndPoint(ipAddress, 161)), 0);
                        }
                    }
                    catch (Exception)
                    {
                    }
                }
            }
            return result;
        }

        /// <summary>
        /// A literal IPv4 or IPv6 string is accepted without DNS. Otherwise the first IPv4 entry
        /// from Dns.GetHostEntry is preferred and the first entry of any family is the fallback, so
        /// a name resolving only to IPv6 addresses yields its first IPv6 address. Null, empty or
        /// whitespace input, a DNS failure or an empty address list return false with a null
        /// address.
        /// </summary>
        public static bool TryResolveIPAddress(string serverNameOrURL, out IPAddress resolvedIPAddress)
        {
            bool foundAddress;
            if (!string.IsNullOrWhiteSpace(serverNameOrURL))
            {
                try
                {
                    foundAddress = IPAddress.TryParse(serverNameOrURL, out resolvedIPAddress);
                    if (!foundAddress)
                    {
                        var hostEntry = Dns.GetHostEntry(serverNameOrURL);
                        if (hostEntry?.AddressList != null && hostEntry.AddressList.Length > 0)
                        {
                            foreach (var address in hostEntry.AddressList)
                            {
                                if (address.AddressFamily == AddressFamily.InterNetwork)
                                {
                                    resolvedIPAddress = address;
                                    foundAddress = true;
                                    break;
                                }
                            }
                            if (!foundAddress)
                            {
                                resolvedIPAddress = hostEntry.AddressList[0];
                                foundAddress = true;
                            }
                        }
                    }
                }
                catch (Exception)
                {
                    foundAddress = false;
                    resolvedIPAddress = null;
                }
            }
            else
            {
                foundAddress = false;
                resolvedIPAddress = null;
            }
            return foundAddress;
        }


        /// <summary>
        /// Like FindAgent, but it accepts host names through TryResolveIPAddress and sends the
        /// ExistNodes request, so the engine ID sits at position 1 and the first variable must
        /// start with the Kip constant. It returns the first reply IdAgent accepts; an unresolvable
        /// name, a socket error or no accepted reply yields null.
        /// </summary>
        public static LantavoKipAgent ManualAgent(string address, string snmpCommunity)
        {
            LantavoKipAgent result = null;
            if (TryResolveIPAddress(address, out var resolvedIPAddress))
            {
                using (var manager = new Manager())
                {
                    // Load the MIB
                    Mib.Import(manager.Mib);
                    // The socket binds to the wildcard address of the resolved target's family on
                    // an ephemeral port.
                    using (var socket = resolvedIPAddress.AddressFamily == AddressFamily.InterNetworkV6
                        ? new SnmpSocket(manager, new System.Net.IPEndPoint(IPAddress.IPv6Any, 0))
                        : new SnmpSocket(manager, new System.Net.IPEndPoint(IPAddress.Any, 0)))
                    {
                        try
                        {
                            var existMsg = ExistNodes(snmpCommunity);

                            // Start receiving UDP datagrams.
                            socket.ReceiveTimeout = 500;

                            // Identify KIP agent regarding IANA number:
                            var responses =
                                socket.GetResponses(existMsg,
                                                          new Dart.Snmp.IPEndPoint(resolvedIPAddress, 161));
                            // Several replies may arrive; a reply whose first variable is shorter
                            // than three characters, or that throws anywhere while it is checked,
                            // is skipped by the empty catch and the next one is tried.
                            foreach (var response in responses)
                            {
                                try
                                {
                                    var nameString = response.Variables[0].Value.ToString();
                                    if (nameString.Substring(0, 3) == LantavoKipOidHelper.Kip)
                                    {
                                        var agent = IdAgent(response, 1);
                                        if (agent != null)
                                        {
                                            return agent;
                                        }
                                    }
                                }
                                catch
                                {
                                    // ignored
                                }
                            }
                        }
                        catch
                        {
                            // term when server fails to response
                        }
                    }
                }
            }
            return result;
        }

        /// <summary>
        /// Collects local unicast addresses that can reach the target. For an IPv4 target these are
        /// IPv4 addresses on interfaces that are up and whose mask places them in the target's
        /// subnet; for an IPv6 target, every IPv6 address on interfaces that are up, without any
        /// prefix test. Duplicates from several interfaces are dropped, the list is empty when
        /// nothing matches, and interfaces or addresses whose properties throw are skipped.
        /// </summary>
        private static List<IPAddress> FindAddresses(string ipAddressString)
        {
            var result = new List<IPAddress>();
            var ipAddress = IPAddress.Parse(ipAddressString);
            var allNetworkInterfaces = NetworkInterface.GetAllNetworkInterfaces();
            foreach (var networkInterface in allNetworkInterfaces)
            {
                try
                {
                    if (networkInterface.OperationalStatus == OperationalStatus.Up)
                    {
                        if (networkInterface.Supports(NetworkInterfaceComponent.IPv4) ||
                            networkInterface.Supports(NetworkInterfaceComponent.IPv6))
                        {
                            foreach (var unicastIPAddressInformation in
                                networkInterface.GetIPProperties().UnicastAddresses)
                            {
                                try
                                {
                                    // An IPv4 address without a mask cannot be tested by
                                    // IsInSameSubnet and falls through to the IPv6 branch, which
                                    // rejects it.
                                    if ((unicastIPAddressInformation.Address.AddressFamily ==
                                         AddressFamily.InterNetwork) &&
                                        (ipAddress.AddressFamily == AddressFamily.InterNetwork) &&
                                        unicastIPAddressInformation.IPv4Mask != null)
                                    {
                                        if (IsInSameSubnet(ipAddress, unicastIPAddressInformation.Address,
                                                        unicastIPAddressInformation.IPv4Mask))
                                        {
                                            if (!result.Contains(unicastIPAddressInformation.Address))
                                            {
                                                result.Add(unicastIPAddressInformation.Address);
                                            }
                                        }
                                    }
                                    else if ((ipAddress.AddressFamily == AddressFamily.InterNetworkV6) &&
                                             (unicastIPAddressInformation.Address.AddressFamily ==
                                              AddressFamily.InterNetworkV6))
                                    {
                                        if (!result.Contains(unicastIPAddressInformation.Address))
                                        {
                                            result.Add(unicastIPAddressInformation.Address);
                                        }
                                    }
                                }
                                catch (Exception)
                                {
                                    //silently ignore interface cannot be investigated
                                }
                            }
                        }
                    }
                }
                catch (Exception)
                {
                    //silently ignore interface cannot be investigated
                }
            }
            return result;
        }

        /// <summary>
        /// Builds one search target per local source address on interfaces that are up. An IPv4
        /// address with a mask is paired with its subnet's directed broadcast, and an IPv6
        /// link-local address with ff02::1, the all-nodes link-local multicast group. Other IPv6
        /// addresses are skipped, and an interface or address whose properties throw is ignored.
        /// </summary>
        private static List<LantavoLocalBroadcast> FindBroadcasts()
        {
            var result = new List<LantavoLocalBroadcast>();

            var allNetworkInterfaces = NetworkInterface.GetAllNetworkInterfaces();
            foreach (var networkInterface in allNetworkInterfaces)
            {
                try
                {
                    if (networkInterface.OperationalStatus == OperationalStatus.Up)
                    {
                        if (networkInterface.Supports(NetworkInterfaceComponent.IPv4) ||
                            networkInterface.Supports(NetworkInterfaceComponent.IPv6))
                        {
                            foreach (var unicastIPAddressInformation in
                                    networkInterface.GetIPProperties().UnicastAddresses)
                            {
                                try
                                {
                                    if ((unicastIPAddressInformation.Address.AddressFamily ==
                                            AddressFamily.InterNetwork) &&
                                            unicastIPAddressInformation.IPv4Mask != null)
                                    {
                                        var broadcastAddress = GetBroadcastAddress(unicastIPAddressInformation.Address,
                                            unicastIPAddressInformation.IPv4Mask);
                                        var broadcast = new LantavoLocalBroadcast(unicastIPAddressInformation.Address,
                                            broadcastAddress.ToString());
                                        // Contains relies on LantavoLocalBroadcast equality to
                                        // drop duplicate interface entries.
                                        if (!result.Contains(broadcast))
                                        {
                                            result.Add(broadcast);
                                        }
                                    }
                                    else if ((unicastIPAddressInformation.Address.AddressFamily ==
                                            AddressFamily.InterNetworkV6) &&
                                            unicastIPAddressInformation.Address.IsIPv6LinkLocal)
                                    {
                                        var broadcast = new LantavoLocalBroadcast(unicastIPAddressInformation.Address,
                                            "ff02::1");
                                        if (!result.Contains(broadcast))
                                        {
                                            result.Add(broadcast);
                                        }
                                    }
                                }
                                catch (Exception)
                                {
                                    //silently ignore interface cannot be investigated
                                }
                            }
                        }
                    }
                }
                catch (Exception)
                {
                    //silently ignore interface cannot be investigated
                }
            }

            return result;
        }

        private static IPAddress GetBroadcastAddress(IPAddress address, IPAddress subnetMask)
        {
            var ipAddressBytes = address.GetAddressBytes();
            var subnetMaskBytes = subnetMask.GetAddressBytes();

            if (ipAddressBytes.Length != subnetMaskBytes.Length)
                throw new ArgumentException(
                    @"Lengths of IP address and subnet mask do not match.",
                    nameof(subnetMask));

            var broadcastAddress = new byte[ipAddressBytes.Length];
            for (var i = 0; i < broadcastAddress.Length; i++)
            {
                broadcastAddress[i] = (byte)(ipAddressBytes[i] | (subnetMaskBytes[i] ^ byte.MaxValue));
            }

            return new IPAddress(broadcastAddress);
        }

        private static bool IsInSameSubnet(IPAddress addressOne, IPAddress addressTwo, IPAddress subnetMask)
        {
            var ipOneBytes = addressOne.GetAddressBytes();
            var ipTwoBytes = addressTwo.GetAddressBytes();
            var subnetMaskBytes = subnetMask.GetAddressBytes();

            if (ipOneBytes.Length != subnetMaskBytes.Length)
                throw new ArgumentException(
                    @"Lengths of IP address and subnet mask do not match.",
                    nameof(addressOne));
            if (ipTwoBytes.Length != subnetMaskBytes.Length)
                throw new ArgumentException(
                    @"Lengths of IP address and subnet mask do not match.",
                    nameof(addressTwo));

            for (var i = 0; i < subnetMaskBytes.Length; i++)
            {
                if ((ipOneBytes[i] & subnetMaskBytes[i]) != (ipTwoBytes[i] & subnetMaskBytes[i]))
                {
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// Body of the FindAgentsAsync task; state carries the community string, which
        /// FindAgentsAsync has already checked.
        /// </summary>
        private static IEnumerable<LantavoKipAgent> DoFindAgents(object state)
        {
            var snmpCommunity = state as string;
            var agentList = new List<LantavoKipAgent>();
            var clippedAgentList = new List<LantavoKipAgent>();
            var broadcasts = FindBroadcasts();
            var anyBroadcast = new LantavoAnyBroadcast(AddressFamily.InterNetwork);
            using (var manager = new Manager())
            {
                // All searches share this one LantavoCommunityManager, which wraps the same
                // Manager and community.
                var communityManager = new LantavoCommunityManager(manager, snmpCommunity);
                // Load the MIB
                Mib.Import(manager.Mib);
                // The any-broadcast search is started before the per-interface searches.
                anyBroadcast.FindAgents(communityManager);

                foreach (var broadcast in broadcasts)
                {
                    broadcast.FindAgents(communityManager);
                }
            }

            // Wait for end of threads.            
            anyBroadcast.FindAgentsThread.Join();
            // Results are appended in a fixed order, any-broadcast agents first and then each
            // local broadcast's agents, without de-duplication across searches.
            agentList.AddRange(anyBroadcast.Agents);
            foreach (var broadcast in broadcasts)
            {
                // A broadcast whose search thread was never created contributes no agents.
                if (broadcast.FindAgentsThread != null)
                {
                    broadcast.FindAgentsThread.Join();
                    agentList.AddRange(broadcast.Agents);
                }
            }

            // Find host names.
            foreach (var agent in agentList)
            {
                // Reverse DNS per agent keeps only the first label, so a name like plotter.lan
                // becomes plotter and a name without a dot is used whole. A SocketException, such
                // as a missing reverse entry, falls back to the IP string; other exception types
                // propagate out of the task.
                try
                {
                    var hostEntry = Dns.GetHostEntry(agent.IpAddress);
                    var hostName = hostEntry.HostName;
                    var parts = hostName.Contains(@".") ? hostName.Split('.') : Enumerable.Empty<string>();
                    var labels = parts as IList<string> ?? parts.ToList();
                    if (labels.Count > 0)
                    {
                        agent.HostName = labels[0];
                    }
                    else
                    {
                        agent.HostName = hostName;
                    }
                }
                catch (SocketException)
                {
                    agent.HostName = agent.IpAddress;
                }
                // Each agent is kept whether or not a name was found.
                clippedAgentList.Add(agent);
            }
            return clippedAgentList;
        }

        /// <summary>
        /// Builds the discovery GET request used by DiscoverAgents and ManualAgent. The first
        /// variable is the SnmpEngineIdIanaAgentNumber node from MibNodes, followed by the same
        /// five variables as KipNodes. IdAgent reads those five from position 1 in the order engine
        /// ID, IEEE 1284 device ID, printer name, marker colorants and physical address, so this
        /// order must match its offsets.
        /// </summary>
        internal static GetMessage ExistNodes(string snmpCommunity)
        {
            // Create GET-message
            var existMsg = new GetMessage
            {
                Version = SnmpVersion.V1
            };
            existMsg.Community = snmpCommunity;
            var nodes = new MibNodes();
            // Id from SNMPv3            
            existMsg.Variables.Add(nodes.CreateVariable(
                NodeName.SnmpEngineIdIanaAgentNumber));
            existMsg.Variables.Add(new Variable(
                LantavoKipOidHelper.SnmpEngineId));
            existMsg.Variables.Add(new Variable(
                LantavoKipOidHelper.PpmPrinterIeee1284DeviceId));
            existMsg.Variables.Add(new Variable(
                LantavoKipOidHelper.PpmPrinterName));
            existMsg.Variables.Add(new Variable(
                LantavoKipOidHelper.PrtMarkerProcessColorants));
            existMsg.Variables.Add(new Variable(
                LantavoKipOidHelper.IfPhysAddress));

            return existMsg;
        }

        /// <summary>
        /// Same variables in the same order as ExistNodes but without its leading node, so
        /// FindAgent identifies replies with IdAgent at position 0.
        /// </summary>
        private static GetMessage KipNodes(string snmpCommunity)
        {
            // Create GET-message
            var existMsg = new GetMessage
            {
                Version = SnmpVersion.V1
            };
            existMsg.Community = snmpCommunity;
            // Id from SNMPv3
            existMsg.Variables.Add(new Variable(
                LantavoKipOidHelper.SnmpEngineId));
            existMsg.Variables.Add(new Variable(
                LantavoKipOidHelper.PpmPrinterIeee1284DeviceId));
            existMsg.Variables.Add(new Variable(
                LantavoKipOidHelper.PpmPrinterName));
            existMsg.Variables.Add(new Variable(
                LantavoKipOidHelper.PrtMarkerProcessColorants));
            existMsg.Variables.Add(new Variable(
                LantavoKipOidHelper.IfPhysAddress));

            return existMsg;
        }

        /// <summary>
        /// Builds an agent from a reply only when it identifies as a KIP device; position is the
        /// index of the engine ID and the next four variables are read relative to it. The engine
        /// ID must be exactly 21 bytes and begin with the five ianaKip bytes; any other length
        /// leaves foundKipIana false and gives null, as does a mismatched byte. The IEEE 1284
        /// manufacturer must equal one of the two accepted strings. Later variables are optional,
        /// and missing ones leave DisplayName, IsColor and the MAC at their defaults.
        /// </summary>
        internal static LantavoKipAgent IdAgent(ResponseMessage response, int position)
        {
            LantavoKipAgent agent = null;
            // A reply with too few variables to hold the engine ID gives null.
            if (response.Variables.Count > position)
            {
                // Get SNMP engine ID, contains IANA number 21687
                var bytes = response.Variables[position].Value.ToArray();
                /* IANA:
                   80:00:54:b7:   <- VendorId from network packets is 311727, here we have 21687
                   7f             <- ?
                                  <- IANA number 21687 in hex end
                */
                var ianaKip = new byte[] { 0x80, 0x00, 0x54, 0xb7, 0x7f };
                var foundKipIana = false;
                //check KIP
                if (bytes.Length == 21)
                {
                    for (var i = 0; i < ianaKip.Length; i++)
                    {
                        foundKipIana = ianaKip[i] == bytes[i];
                        if (!foundKipIana)
                        {
                            return null;
                        }
                    }
                }

                // the received device is a KIP
                if (foundKipIana)
                {
                    var newAgent = new LantavoKipAgent();
                    // The address comes from the reply's origin, so a reply to a broadcast records
                    // the responding device's own address.
                    newAgent.IpAddress = response.Origin.Address.ToString();
                    //check KIP ieee1284 printer ID
                    if (response.Variables.Count > position + 1)
                    {
                        // Get Bytes
                        var ieee1284 = response.Variables[position + 1].Value.ToString();
                        var decode1284 = new LantavoDecodeIEEE1284();
                        decode1284.ExtractAll(ieee1284);
                        // Both manufacturer strings are accepted.
                        if (decode1284.Mfg == LantavoKipOidHelper.Kip || decode1284.Mfg == LantavoKipOidHelper.Katsuragawa)
                        {
                            newAgent.Model = decode1284.Model;
                            if (response.Variables.Count > position + 2)
                            {
                                newAgent.DisplayName = response.Variables[position + 2].Value.ToString();
                            }
                            // The full engine ID, prefix included, is stored as the unique ID that
                            // UniqueString encodes.
                            newAgent.SetUniqueId(bytes);
                            if (response.Variables.Count > position + 3)
                            {
                                // The marker colorants value is read as an SNMP Integer; a value
                                // of 1 means a single colorant and marks the agent as monochrome,
                                // any other value as colour.
                                newAgent.IsColor = (response.Variables[position + 3].Value as Dart.Snmp.SimpleType.Integer).Value != 1;
                            }
                            if (response.Variables.Count > position + 4)
                            {
                                newAgent.SetMacAddress(response.Variables[position + 4].Value.ToArray());
                            }

                            agent = newAgent;
                        }
                    }
                }
            }
            return agent;
        }


        /// <summary>
        /// Sends the ExistNodes request from the given socket to address on port 161, using the
        /// socket's address family for the target, and gathers every reply that IdAgent accepts.
        /// The static lock lets only one call run at a time, even across different sockets, and
        /// each call starts with a fresh list. Replies from an origin already in the list are
        /// skipped, so each responding address appears at most once per call.
        /// </summary>
        internal static List<LantavoKipAgent> DiscoverAgents(
            LantavoCommunityManager communityManager,
            SnmpSocket socket, string address)
        {
            List<LantavoKipAgent> listOfFoundAgents = null;
            lock (_lockObject)
            {
                listOfFoundAgents = new List<LantavoKipAgent>();

                // Create GET-message
                var existMsg = ExistNodes(communityManager.SnmpCommunity);

                // Start receiving UDP datagrams.
                socket.ReceiveTimeout = 500;

                // Identify KIP agent regarding IANA number:
                try
                {
                    // Any exception from GetResponses, or one escaping a single reply's handling,
                    // ends the loop; the agents gathered so far are still returned.
                    var responses = socket.GetResponses(existMsg, new Dart.Snmp.IPEndPoint(address, socket.AddressFamily, 161));
                    foreach (var response in responses)
                    {
                        try
                        {
                            bool isCachedAgent = false;
                            foreach (var cachedAgent in listOfFoundAgents)
                            {
                                if (cachedAgent.IpAddress == response.Origin.Address.ToString())
                                {
                                    isCachedAgent = true;
                                    break;
                                }
                            }
                            if (!isCachedAgent)
                            {
                                var nameString = response.Variables[0].Value.ToString();
                                // Substring throws ArgumentOutOfRangeException for a name shorter
                                // than three characters; the catch below drops just that reply.
                                if (!string.IsNullOrWhiteSpace(nameString) && nameString.Substring(0, 3) == LantavoKipOidHelper.Kip)
                                {
                                    var potentialAgent = IdAgent(response, 1);
                                    if (potentialAgent != null)
                                    {
                                        listOfFoundAgents.Add(potentialAgent);
                                    }
                                }
                            }
                        }
                        catch (ArgumentOutOfRangeException)
                        {
                            // term when string is not KIP
                        }
                    }
                }
                catch (Exception)
                {
                    // term when server fails to response
                }
            }
            return listOfFoundAgents;
        }

        /// <summary>
        /// Shared by every DiscoverAgents call to serialise them.
        /// </summary>
        private static readonly object _lockObject = new object();
    }
}
