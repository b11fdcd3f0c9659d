/*
 * Runs the same thread-based agent search as the wildcard variant, but binds the socket to one
 * given local address. The discovery is handed to LantavoAddressGetter.DiscoverAgents along with
 * the broadcast address. The worker thread appends its result to Agents, so the list is complete
 * only after FindAgentsThread ends. Exceptions from socket setup or discovery are swallowed, which
 * leaves Agents unchanged.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Threading;
using IPEndPoint = System.Net.IPEndPoint;

using Dart.Snmp;

namespace De.Lantavo.BroadcastSearch
{
  internal class LantavoLocalBroadcast
  {
    public IPAddress LocalIpAddress
    {
      get;
    }

    public String BroadcastAddress
    {
      get;
    }

    public Thread FindAgentsThread
    {
      get;
      private set;
    }

    public List<LantavoKipAgent> Agents
    {
      get;
    } = new List<LantavoKipAgent>();

    /// <summary>
    /// Neither argument is checked here; a null localIpAddress only fails later, in the IPEndPoint
    /// constructor on the worker thread, where the exception is swallowed.
    /// </summary>
    public LantavoLocalBroadcast(IPAddress localIpAddress, String broadcast)
    {
      this.LocalIpAddress = localIpAddress;
      this.BroadcastAddress = broadcast;
    }

    public
      void
      FindAgents(
        LantavoCommunityManager snmpCommunityManager
        )
    {
      if(snmpCommunityManager == null)
      {
        throw new ArgumentNullException(nameof(snmpCommunityManager));
      }

      // A repeated call replaces the thread reference, while the old thread still adds to the same
      // Agents list.
      this.FindAgentsThread = new Thread(new ParameterizedThreadStart(DoFindAgents));
      this.FindAgentsThread.Name = "Find Agents Broadcast";

      this.FindAgentsThread.Start(snmpCommunityManager);
    }

    private
      void
      DoFindAgents(
        object threadParameter
        )
    {
      var snmpCommunityManager = (LantavoCommunityManager)threadParameter;

      try
      {
        // Port 0 lets the OS choose the port, and binding to LocalIpAddress ties the query to that
        // interface.
        var localEndPoint = new IPEndPoint(this.LocalIpAddress, 0);

        using(var socket = new SnmpSocket(snmpCommunityManager.SnmpManager, localEndPoint))
        {
          // The broadcast address is passed on as the raw string given to the constructor.
          this.Agents.AddRange(LantavoAddressGetter.DiscoverAgents(snmpCommunityManager, socket, this.BroadcastAddress));
        }
      }
      catch(Exception)
      {
      }
    }

    public override string ToString()
    {
      return string.Format(
        System.Globalization.CultureInfo.InvariantCulture,
        "LocalIpAddress={0}, BroadcastAddress={1}",
        LocalIpAddress,
        BroadcastAddress
        );
    }
  }
}
