// Stand-in for the Dart.Snmp library: messages, variables and their values, with only the
// members that De.Lantavo.BroadcastSearch calls.
using System;
using System.Collections.Generic;
using System.Text;

namespace Dart.Snmp
{
    /// <summary>
    /// A GetRequest to send.
    /// </summary>
    public class GetMessage
    {
        public SnmpVersion Version { get; set; }
        public string Community { get; set; }
        public List<Variable> Variables { get; } = new List<Variable>();
    }

    /// <summary>
    /// A GetResponse received from an agent.
    /// </summary>
    public class ResponseMessage
    {
        public System.Net.IPEndPoint Origin { get; internal set; }
        public List<Variable> Variables { get; } = new List<Variable>();
    }

    /// <summary>
    /// An OID and its value; a variable to request has no value and goes out as NULL.
    /// </summary>
    public class Variable
    {
        public Variable(string oid)
        {
            Oid = oid;
        }

        public string Oid { get; }
        public SimpleType Value { get; internal set; }
    }

    /// <summary>
    /// A decoded value: its content bytes.
    /// </summary>
    public class SimpleType
    {
        private readonly byte[] _content;

        internal SimpleType(byte[] content)
        {
            _content = content;
        }

        /// <summary>
        /// Creates the value of the type that the tag names.
        /// </summary>
        internal static SimpleType Create(byte tag, byte[] content)
        {
            switch (tag)
            {
                case Ber.Integer:
                    return new Integer(content);
                case Ber.OctetString:
                    return new OctetString(content);
                default:
                    return new SimpleType(content);
            }
        }

        public byte[] ToArray()
        {
            return (byte[])_content.Clone();
        }

        public override string ToString()
        {
            return BitConverter.ToString(_content);
        }

        public class Integer : SimpleType
        {
            internal Integer(byte[] content) : base(content)
            {
                Value = Ber.ToInt32(content);
            }

            public int Value { get; }
        }

        public class OctetString : SimpleType
        {
            internal OctetString(byte[] content) : base(content)
            {
            }

            public override string ToString()
            {
                return Encoding.UTF8.GetString(_content);
            }
        }
    }
}
