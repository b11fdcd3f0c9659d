/*
 * Checks that a Wake-on-LAN magic packet reaches UDP port 7. The packet can come from
 * SendWakeupPacket directly or from ReadSessionSalt when a printer does not answer. Each test
 * binds a UdpClient to port 7 before the call and compares the datagram it receives with the
 * packet built here.
 */
using System;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using Xunit;

namespace De.Lantavo.BroadcastSearch.Tests
{
    /// <summary>
    /// Listens on UDP port 7 in kip-client, where the limited broadcast loops back; the tests of
    /// this collection run one at a time.
    /// </summary>
    [Collection("UDP port 7")]
    public class WakeupTests
    {
        private static readonly byte[] Mac = { 0x02, 0x00, 0x5e, 0x00, 0x09, 0x09 };

        /// <summary>
        /// Six 0xFF bytes followed by the MAC repeated 16 times give a packet of 6 + 96 = 102
        /// bytes.
        /// </summary>
        private static readonly byte[] MagicPacket =
            Enumerable.Repeat((byte)0xFF, 6).Concat(Enumerable.Repeat(Mac, 16).SelectMany(b => b)).ToArray();

        [Fact]
        public void ReadSessionSaltReadsTheSaltOrWakesThePrinter()
        {
            var kipOne = LantavoAddressGetter.ManualAgent("kip-one.lan", "public");
            Assert.Equal(Convert.FromHexString("5a17c3e9018b44f2"), LantavoAddressGetter.ReadSessionSalt(kipOne));

            // Nothing answers at 192.0.2.9, so the printer is taken to be asleep.
            var asleep = new LantavoKipAgent { IpAddress = "192.0.2.9" };
            asleep.SetMacAddress(Mac);
            using (var listener = Listen())
            {
                Assert.Null(LantavoAddressGetter.ReadSessionSalt(asleep));
                Assert.Equal(MagicPacket, Receive(listener));
            }

            // An agent with no address is rejected with an ArgumentException before anything is
            // sent.
            Assert.Throws<ArgumentException>(() => LantavoAddressGetter.ReadSessionSalt(new LantavoKipAgent()));
        }

        [Fact]
        public void SendWakeupPacketBroadcastsTheMagicPacket()
        {
            using (var listener = Listen())
            {
                LantavoKipAgent.SendWakeupPacket(Mac);
                Assert.Equal(MagicPacket, Receive(listener));
            }

            // A MAC of five bytes instead of six is rejected.
            Assert.Throws<ArgumentException>(() => LantavoKipAgent.SendWakeupPacket(new byte[5]));
        }

        private static UdpClient Listen()
        {
            // The port is bound before the wakeup is sent, so the packet is not lost. The 5000 ms
            // timeout makes Receive throw instead of blocking when no packet comes.
            var listener = new UdpClient(7);
            listener.Client.ReceiveTimeout = 5000;
            return listener;
        }

        private static byte[] Receive(UdpClient listener)
        {
            // Receive fills in the sender, so it can start as null.
            IPEndPoint sender = null;
            return listener.Receive(ref sender);
        }
    }
}
