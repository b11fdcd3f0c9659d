/*
 * Holds what discovery learned about one KIP device and converts its unique ID to and from the
 * short text code built by UniqueString. The MAC address and unique ID are byte arrays copied on
 * every get and set, so callers never share the stored buffers. SendWakeupPacket broadcasts a
 * Wake-on-LAN packet for a given MAC address.
 */
using System;
using System.Net.Sockets;

namespace De.Lantavo.BroadcastSearch
{
    public class LantavoKipAgent
    {
        /// <summary>
        /// Both arrays are reached only through CreateCopyOfArray; null is stored and returned as
        /// null.
        /// </summary>
        private byte[] _macAddress;
        private byte[] _uniqueId;

        public byte[] GetMacAddress()
        {
            return CreateCopyOfArray(_macAddress);
        }

        public void SetMacAddress(byte[] value)
        {
            _macAddress = CreateCopyOfArray(value);
        }

        public byte[] GetUniqueId()
        {
            return CreateCopyOfArray(_uniqueId);
        }

        public void SetUniqueId(byte[] value)
        {
            _uniqueId = CreateCopyOfArray(value);
        }

        public string SnmpCommunity { get; set; }
        public string IpAddress { get; set; }
        public string HostName { get; set; }
        public string Model { get; set; }
        public string DisplayName { get; set; }
        public bool IsColor { get; set; }
        public string SoftwareVersion { get; set; }

        /// <summary>
        /// Constructor.
        /// </summary>
        public LantavoKipAgent()
        {
            // New agents default to the community "public", which callers may overwrite.
            SnmpCommunity = @"public";
        }

        /// <summary>
        /// Convert UniqueID to an alphabetical string. E. g. 11:22:33:44:55:66:77 => RN0UXE-CXHJK
        /// This string is shown at the printer display as unique id.
        /// </summary>
        /// <returns></returns>
        public string UniqueString()
        {
            // Entries 0 to 31 give the character code for one 5-bit value; GetIdFromIdString holds
            // the inverse tables, so both must change together.
            var alphabet = new[]
            {
                //  00, 01, 02, 03, 04, 05, 06, 07, 08, 09,
                    0x4B, 0x4A, 0x50, 0x37, 0x30, 0x31, 0x32, 0x54, 0x33, 0x34, // 0x00-0x09
                //  0A, 0B, 0C, 0D, 0E, 0F, 10, 11, 12, 13,
                    0x35, 0x36, 0x38, 0x39, 0x41, 0x43, 0x44, 0x45, 0x46, 0x47, // 0x0A-0x13
                //  14, 15, 16, 17, 18, 19, 1A, 1B, 1C, 1D,
                    0x48, 0x4C, 0x4D, 0x4E, 0x52, 0x53, 0x55, 0x56, 0x57, 0x58, // 0x14-0x1D
                //  1E, 1F,
                    0x59, 0x5A                                                  // 0x1E-0x1F
            };
            if (_uniqueId == null)
            {
                return "null";
            }
            var result = string.Empty;
            // The ID is taken in groups of five bytes, each read little-endian into one value of
            // up to 40 bits and written as (bits + 4) / 5 characters of 5 bits each, lowest bits
            // first. A full group gives 8 characters and a 2-byte tail gives 4, so a 7-byte ID
            // yields 8 characters, a dash and 4 more; a dash is added only when another group
            // follows.
            for (var i = 0; _uniqueId.Length > i; i += 5)
            {
                ulong x = 0;
                int byteCount;
                for (byteCount = 0; byteCount < 5 && _uniqueId.Length > i + byteCount; byteCount++)
                {
                    x = x + ((ulong)_uniqueId[i + byteCount] << (byteCount * 8)); // Shift byteCount bytes left
                }
                var charCount = ((byteCount * 8) + 4) / 5;

                for (var j = 0; j < charCount; j++)
                {
                    var idx = (int)((x >> (j * 5)) & 0x1f); // Extract 5 least significant bits of x, shifted by j * 5 bits to right
                    result += ((char)alphabet[idx]).ToString(); // Additional bits are not shown
                }
                if (_uniqueId.Length > i + 5)
                {
                    result += @"-";
                }
            }
            return result;
        }

        /// <summary>
        /// Convert UniqueString to the unique ID. E. g. RN0UXE-CXHJK => 11:22:33:44:55:66:77
        /// </summary>
        /// <param name="name"></param>
        /// <exception cref="ArgumentNullException"><paramref name="name"/> is null.</exception>
        public static byte[] GetIdFromIdString(string name)
        {
            if (name == null)
            {
                throw new ArgumentNullException(nameof(name));
            }
            var letterValues = new byte[]
            {
                //                                                 no content
                0x0e, 0xff, 0x0f, 0x10, 0x11, 0x12, 0x13, 0x14, 0xff, 0x01, //  0x00-0x09
                0x00, 0x15, 0x16, 0x17, 0xff, 0x02, 0xff, 0x18, 0x19, 0x07, //  0x0A-0x13
                0x1a, 0x1b, 0x1c, 0x1d, 0x1e, 0x1f                          //  0x14-0x1D
            };
            var digitValues = new byte[]
            {
                 0x04, 0x05, 0x06, 0x08, 0x09, 0x0A, 0x0B, 0x03, 0x0C, 0x0D // 0x30-0x39
            };
            // The output buffer holds 24 bytes, so a string that decodes to more throws
            // IndexOutOfRangeException; the array is trimmed at the end to the bytes actually
            // written.
            var result = new byte[24];
            var pos = 0;
            ulong x = 0;
            var outPos = 0;
            // Dashes are skipped, so group borders come from counting characters: every 8 accepted
            // characters pack 40 bits little-endian into 5 bytes, reversing UniqueString.
            // Lowercase letters also return null, and an empty string gives an empty array.
            for (var i = 0; i < name.Length; i++)
            {
                var c = name[i];
                byte y = 0;
                // Letters and digits are mapped back through tables that invert the UniqueString
                // alphabet. A letter not in it (B, I, O, Q) or any other character except '-' makes
                // the method return null.
                if (c >= 0x41 && c <= 0x5a)
                {
                    var tableIndex = (c - 0x41);
                    if (tableIndex < letterValues.Length)
                    {
                        y = letterValues[tableIndex];
                    }
                }
                else if (c >= 0x30 && c <= 0x39)
                {
                    var tableIndex = (c - 0x30);
                    if (tableIndex < digitValues.Length)
                    {
                        y = digitValues[tableIndex];
                    }
                }
                else if (c == '-')
                {
                    continue;
                }
                else
                {
                    return null;
                }
                if (y == 0xff)
                {
                    return null;
                }
                x = x + ((ulong)y << (pos * 5));
                pos++;
                if (pos == 8)
                {
                    for (var j = 0; j < 5; j++)
                    {
                        result[outPos + j] = (byte)((x >> (j * 8)) & 0xff);
                    }
                    pos = 0;
                    x = 0;
                    outPos = outPos + 5;
                }
            }
            // A partial group writes one byte each time more than 8 bits remain: 4 characters (20
            // bits) give 2 bytes and 7 characters (35 bits) give 4, matching what UniqueString
            // produces for 2 and 4 leftover bytes.
            if (pos != 0)
            {
                var bits = pos * 5;
                var highPos = 0;
                while (bits > 8)
                {
                    result[outPos + highPos] = (byte)((x >> (highPos * 8)) & 0xff);
                    bits = bits - 8;
                    highPos++;
                }
                outPos = outPos + highPos;
            }
            Array.Resize(ref result, outPos);
            return result;
        }

        /// <summary>
        /// Builds the standard Wake-on-LAN magic packet, six 0xFF bytes followed by the first six
        /// MAC bytes repeated 16 times, 102 bytes in all, and sends it to the limited broadcast
        /// address on UDP port 7. Longer arrays are accepted, but only their first six bytes are
        /// used.
        /// </summary>
        public static void SendWakeupPacket(byte[] mac)
        {
            if (mac == null)
            {
                throw new ArgumentNullException(nameof(mac));
            }
            if (mac.Length < 6)
            {
                throw new ArgumentException(@"MAC-address is too short!", nameof(mac));
            }
            using (var sender = new UdpClient())
            {
                sender.EnableBroadcast = true;
                sender.Connect(System.Net.IPAddress.Broadcast, 7);
                var index = 0;
                var buffer = new byte[102];
                for (var i = 0; i < 6; i++)
                {
                    buffer[index++] = 0xFF;
                }
                for (var i = 0; i < 16; i++)
                {
                    for (var j = 0; j < 6; j++)
                    {
                        buffer[index++] = mac[j];
                    }
                }
                sender.Send(buffer, index);
            }
        }

        /// <summary>
        /// Returns null when no display name was read.
        /// </summary>
        public override string ToString()
        {
            return DisplayName;
        }

        /// <summary>
        /// A null source gives null; otherwise a new array of the same length is filled with
        /// Array.Copy.
        /// </summary>
        private static byte[] CreateCopyOfArray(byte[] source)
        {
            byte[] result;
            if (source != null)
            {
                var length = source.Length;
                result = new byte[length];
                Array.Copy(source, result, length);
            }
            else
            {
                result = null;
            }
            return result;
        }
    }
}
