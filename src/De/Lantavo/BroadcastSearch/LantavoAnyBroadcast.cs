/*
 * Looks for SNMP agents on a background thread. It sends an existence query from a socket bound to
 * the wildcard address of the chosen address family and keeps one agent per responding IP address.
 * FindAgents checks the community manager and starts a named thread that runs DoFindAgents.
 * DoFindAgents opens an SnmpSocket, calls DiscoverAgents and appends the result to Agents. Agents
 * is filled by the worker thread, so it is complete only after FindAgentsThread has finished. If
 * socket setup fails, the exception is swallowed and Agents stays unchanged.
 */
using Dart.Snmp;
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using IPEndPoint = System.Net.IPEndPoint;

namespace De.Lantavo.BroadcastSearch
{
  internal class LantavoAnyBroadcast
  {
    public AddressFamily AddressFamily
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

    public LantavoAnyBroadcast(AddressFamily addressFamily)
    {
      this.AddressFamily = addressFamily;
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

      // Each call starts a new thread and overwrites FindAgentsThread; an earlier thread keeps
      // running and writes into the same Agents list.
      FindAgentsThread = new Thread(new ParameterizedThreadStart(DoFindAgents));
      FindAgentsThread.Name = "Find Agents Broadcast";

      FindAgentsThread.Start(snmpCommunityManager);
    }

    private
      static
      IPEndPoint
      CreateIPEndPoint(
        AddressFamily addressFamily
        )
    {
      // InterNetworkV6 binds to IPv6Any; every other family falls back to the IPv4 Any address,
      // and port 0 lets the OS pick a free local port.
      return new IPEndPoint(addressFamily == AddressFamily.InterNetworkV6 ? IPAddress.IPv6Any : IPAddress.Any, 0);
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
        var localEndPoint = CreateIPEndPoint(this.AddressFamily);

        using(var socket = new SnmpSocket(snmpCommunityManager.SnmpManager, localEndPoint))
        {
          // AddRange runs once, after DiscoverAgents has returned, and the socket is disposed
          // right after it.
          this.Agents.AddRange(DiscoverAgents(socket, snmpCommunityManager.SnmpCommunity));
        }
      }
      catch(Exception)
      {
      } 
    }

    private
      static 
      List<LantavoKipAgent>
      DiscoverAgents(
        SnmpSocket socket, 
        string snmpCommunity
        )
    {
      var result = new List<LantavoKipAgent>();

      var existMsg = LantavoAddressGetter.ExistNodes(snmpCommunity);

      // This is set before GetResponses so that the 500 ms receive timeout is in effect while
      // replies are collected.
      socket.ReceiveTimeout = 500;

      try
      {
        var responses = socket.GetResponses(existMsg);

        foreach(var response in responses)
        {
          try
          {
            // Matches on the origin address text, so a host that replies several times yields only
            // its first identifiable reply.
            var hasIpAddress = false;

            foreach(var lantavoKipAgent in result)
            {
              if(lantavoKipAgent.IpAddress == response.Origin.Address.ToString())
              {
                hasIpAddress = true;

                break;
              }
            }

            if(!hasIpAddress)
            {
              // IdAgent can return null, and such responses are skipped.
              var agent = LantavoAddressGetter.IdAgent(response, 1);

              if(agent != null)
              {
                result.Add(agent);
              }
            }
          }
          catch(Exception)
          {
          } 
        }
      }
      catch(Exception)
      {
      }

      return result;
    }

    public override string ToString()
    {
      return string.Format(
        System.Globalization.CultureInfo.InvariantCulture,
        "AddressFamily={0}",
        this.AddressFamily
        );
    }
  }
}
