// Stand-in for the Dart.Snmp library: the manager and its table of MIB nodes, with only the
// members that De.Lantavo.BroadcastSearch calls.
using System;
using System.Collections.Generic;

namespace Dart.Snmp
{
    /// <summary>
    /// The SNMP versions a message can carry; the value is the version field on the wire.
    /// </summary>
    public enum SnmpVersion
    {
        V1 = 0
    }

    /// <summary>
    /// Names of the nodes that every MibNodes table knows.
    /// </summary>
    public enum NodeName
    {
        /// <summary>
        /// sysDescr.0, the agent's description.
        /// </summary>
        SnmpEngineIdIanaAgentNumber
    }

    /// <summary>
    /// A table of node names to OIDs.
    /// </summary>
    public class MibNodes
    {
        private readonly Dictionary<string, string> _nodes = new Dictionary<string, string>
        {
            { NodeName.SnmpEngineIdIanaAgentNumber.ToString(), "1.3.6.1.2.1.1.1.0" }
        };

        public void Add(string name, string oid)
        {
            _nodes[name] = oid;
        }

        public Variable CreateVariable(NodeName name)
        {
            return new Variable(_nodes[name.ToString()]);
        }
    }

    /// <summary>
    /// Holds the MIB that sockets made with it share. Disposing it leaves those sockets open.
    /// </summary>
    public class Manager : IDisposable
    {
        public MibNodes Mib { get; } = new MibNodes();

        public void Dispose()
        {
        }
    }
}
