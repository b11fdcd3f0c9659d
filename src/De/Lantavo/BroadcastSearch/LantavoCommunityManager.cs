/*
 * Holds an SNMP Manager together with a community string. The constructor rejects bad input, so
 * discovery code can rely on a non-null manager and a non-blank community.
 */
using System;
using System.Globalization;

using Dart.Snmp;

namespace De.Lantavo.BroadcastSearch
{
  internal class LantavoCommunityManager
  {
    public Manager SnmpManager
    {
      get;
    }

    public string SnmpCommunity
    {
      get;
    }

    public
      LantavoCommunityManager(
        Manager snmpManager,
        String snmpCommunity 
        )
    {
      if(snmpManager == null)
      {
        throw new ArgumentNullException(nameof(snmpManager));
      }

      // A null community gives ArgumentNullException; empty or whitespace-only text gives
      // ArgumentException instead.
      if(snmpCommunity == null)
      {
        throw new ArgumentNullException(nameof(snmpCommunity));
      }

      if(string.IsNullOrWhiteSpace(snmpCommunity))
      {
        throw new ArgumentException("Unsupported community string!", nameof(snmpCommunity));
      }

      SnmpManager = snmpManager;
      SnmpCommunity = snmpCommunity;
    }

    public override string ToString()
    {
      // The output includes the community string in plain text.
      return string.Format(
        CultureInfo.InvariantCulture,
        "SnmpCommunity={0}, SnmpManager={1}",
        SnmpCommunity,
        SnmpManager
        );
    }
  }
}
