// Stand-in for the Dart.Snmp library: the BER encoding of SNMP v1 messages that its socket
// sends and receives.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace Dart.Snmp
{
    internal static class Ber
    {
        internal const byte Integer = 0x02;
        internal const byte OctetString = 0x04;
        internal const byte Null = 0x05;
        internal const byte ObjectIdentifier = 0x06;
        internal const byte Sequence = 0x30;
        internal const byte GetRequest = 0xA0;
        internal const byte GetResponse = 0xA2;

        internal static byte[] EncodeGetRequest(GetMessage message, int requestId)
        {
            var bindings = new List<byte>();
            foreach (var variable in message.Variables)
            {
                bindings.AddRange(Tlv(Sequence, Tlv(ObjectIdentifier, EncodeOid(variable.Oid)).Concat(Tlv(Null))));
            }
            var pdu = Tlv(GetRequest, EncodeInteger(requestId).Concat(EncodeInteger(0)).Concat(EncodeInteger(0))
                                                              .Concat(Tlv(Sequence, bindings)));
            var community = Tlv(OctetString, Encoding.UTF8.GetBytes(message.Community ?? string.Empty));
            return Tlv(Sequence, EncodeInteger((int)message.Version).Concat(community).Concat(pdu)).ToArray();
        }

        /// <summary>
        /// Decodes a GetResponse; null when the datagram does not decode or answers another
        /// request.
        /// </summary>
        internal static ResponseMessage DecodeResponse(byte[] data, int length, int requestId)
        {
            try
            {
                var message = new Reader(new Reader(data, length).Read(Sequence));
                message.Read(Integer);
                message.Read(OctetString);
                var pdu = new Reader(message.Read(GetResponse));
                if (ToInt32(pdu.Read(Integer)) != requestId)
                {
                    return null;
                }
                pdu.Read(Integer);
                pdu.Read(Integer);
                var bindings = new Reader(pdu.Read(Sequence));
                var response = new ResponseMessage();
                while (!bindings.AtEnd)
                {
                    var binding = new Reader(bindings.Read(Sequence));
                    var variable = new Variable(DecodeOid(binding.Read(ObjectIdentifier)));
                    var content = binding.Read(out var tag);
                    variable.Value = SimpleType.Create(tag, content);
                    response.Variables.Add(variable);
                }
                return response;
            }
            catch (Exception)
            {
                return null;
            }
        }

        internal static int ToInt32(byte[] content)
        {
            var value = content.Length > 0 && content[0] >= 0x80 ? -1 : 0;
            foreach (var b in content)
            {
                value = (value << 8) | b;
            }
            return value;
        }

        private static IEnumerable<byte> EncodeInteger(int value)
        {
            var content = new List<byte>();
            do
            {
                content.Insert(0, (byte)value);
                value >>= 8;
            }
            while (!(value == 0 && content[0] < 0x80) && !(value == -1 && content[0] >= 0x80));
            return Tlv(Integer, content);
        }

        private static IEnumerable<byte> EncodeOid(string oid)
        {
            var arcs = oid.Split('.').Select(uint.Parse).ToArray();
            var content = new List<byte>();
            for (var i = 1; i < arcs.Length; i++)
            {
                var arc = i == 1 ? arcs[0] * 40 + arcs[1] : arcs[i];
                var start = content.Count;
                content.Add((byte)(arc & 0x7F));
                while ((arc >>= 7) != 0)
                {
                    content.Insert(start, (byte)(0x80 | (arc & 0x7F)));
                }
            }
            return content;
        }

        private static string DecodeOid(byte[] content)
        {
            var arcs = new List<ulong>();
            ulong arc = 0;
            foreach (var b in content)
            {
                arc = (arc << 7) | ((ulong)b & 0x7F);
                if ((b & 0x80) == 0)
                {
                    if (arcs.Count == 0)
                    {
                        var first = Math.Min(arc / 40, 2);
                        arcs.Add(first);
                        arc -= first * 40;
                    }
                    arcs.Add(arc);
                    arc = 0;
                }
            }
            return string.Join(".", arcs);
        }

        private static IEnumerable<byte> Tlv(byte tag, IEnumerable<byte> content = null)
        {
            var bytes = content?.ToArray() ?? Array.Empty<byte>();
            var header = new List<byte> { tag };
            if (bytes.Length < 0x80)
            {
                header.Add((byte)bytes.Length);
            }
            else
            {
                var length = BitConverter.GetBytes(bytes.Length).Reverse().SkipWhile(b => b == 0).ToArray();
                header.Add((byte)(0x80 | length.Length));
                header.AddRange(length);
            }
            return header.Concat(bytes);
        }

        /// <summary>
        /// Reads the TLVs of one constructed value in turn.
        /// </summary>
        private class Reader
        {
            private readonly byte[] _data;
            private readonly int _end;
            private int _position;

            public Reader(byte[] data, int length = -1)
            {
                _data = data;
                _end = length < 0 ? data.Length : length;
            }

            public bool AtEnd => _position >= _end;

            public byte[] Read(byte expectedTag)
            {
                var content = Read(out var tag);
                if (tag != expectedTag)
                {
                    throw new FormatException($"Tag 0x{tag:X2} where 0x{expectedTag:X2} was expected.");
                }
                return content;
            }

            public byte[] Read(out byte tag)
            {
                tag = Next();
                var length = (int)Next();
                if (length >= 0x80)
                {
                    var count = length & 0x7F;
                    length = 0;
                    for (var i = 0; i < count; i++)
                    {
                        length = checked((length << 8) | Next());
                    }
                }
                if (length < 0 || length > _end - _position)
                {
                    throw new FormatException("Length beyond the end of the data.");
                }
                var content = new byte[length];
                Array.Copy(_data, _position, content, 0, length);
                _position += length;
                return content;
            }

            private byte Next()
            {
                if (_position >= _end)
                {
                    throw new FormatException("Unexpected end of the data.");
                }
                return _data[_position++];
            }
        }
    }
}
