/*
 * Tests of LantavoAddressGetter against the printers on the test network. Each test calls one
 * static method with a community or an address and compares the agents it returns, field by field,
 * with the values those printers are set up to report.
 */
using System;
using System.Linq;
using System.Net;
using System.Threading.Tasks;
using Xunit;

namespace De.Lantavo.BroadcastSearch.Tests
{
    /// <summary>
    /// Runs inside kip-client (stubs/kip-printer/lan), where the stand-ins kip-one, kip-two and a
    /// printer of another make answer.
    /// </summary>
    public class LantavoAddressGetterTests
    {
        /// <summary>
        /// The three addresses lie in the documentation ranges TEST-NET-1, TEST-NET-2 and
        /// TEST-NET-3.
        /// </summary>
        private const string KipOne = "192.0.2.2";
        private const string KipTwo = "198.51.100.2";
        private const string Other = "203.0.113.2";

        [Fact]
        public async Task FindAgentsAsyncFindsTheKipPrinters()
        {
            // The result is materialised once, so every check below works on the same set of
            // agents.
            var agents = (await LantavoAddressGetter.FindAgentsAsync("public")).ToList();

            // The limited and the directed broadcast both reach kip-one.
            Assert.Equal(new[] { KipOne, KipTwo }, agents.Select(a => a.IpAddress).Distinct().Order(StringComparer.Ordinal));
            var one = agents.First(a => a.IpAddress == KipOne);
            Assert.Equal(("kip-one", "KIP 7170E", "Plan room", false), (one.HostName, one.Model, one.DisplayName, one.IsColor));
            Assert.Equal(Convert.FromHexString("02005e000101"), one.GetMacAddress());
            Assert.Equal(Convert.FromHexString("800054b77f1122334455667788990a1b2c3d4e5f60"), one.GetUniqueId());
            var two = agents.First(a => a.IpAddress == KipTwo);
            // kip-two's expected HostName is its address text, while kip-one's is a name.
            Assert.Equal((KipTwo, "KIP C970", "Studio", true), (two.HostName, two.Model, two.DisplayName, two.IsColor));
            Assert.Equal(Convert.FromHexString("02005e000202"), two.GetMacAddress());
            Assert.Equal(Convert.FromHexString("800054b77f0f1e2d3c4b5a69788796a5b4c3d2e1f0"), two.GetUniqueId());

            // A community that is only whitespace throws, but a community that no printer answers
            // gives an empty result.
            await Assert.ThrowsAsync<ArgumentException>(() => LantavoAddressGetter.FindAgentsAsync("  "));
            Assert.Empty(await LantavoAddressGetter.FindAgentsAsync("private"));
        }

        [Fact]
        public void FindAgentIdentifiesAKipPrinterByAddress()
        {
            var agent = LantavoAddressGetter.FindAgent(KipTwo, "public");

            Assert.Equal((KipTwo, "KIP C970", "Studio", true), (agent.IpAddress, agent.Model, agent.DisplayName, agent.IsColor));
            // A printer of another make and an empty address both give null rather than an
            // exception.
            Assert.Null(LantavoAddressGetter.FindAgent(Other, "public"));
            Assert.Null(LantavoAddressGetter.FindAgent("", "public"));
        }

        [Fact]
        public void ManualAgentIdentifiesAKipPrinterByHostName()
        {
            var agent = LantavoAddressGetter.ManualAgent("kip-one.lan", "public");

            Assert.Equal((KipOne, "KIP 7170E", "Plan room"), (agent.IpAddress, agent.Model, agent.DisplayName));
            Assert.Null(LantavoAddressGetter.ManualAgent("other.lan", "public"));
            // A name that does not resolve also gives null.
            Assert.Null(LantavoAddressGetter.ManualAgent("nowhere.lan", "public"));
        }

        [Fact]
        public void AddressesResolveFromLiteralsAndHostNames()
        {
            Assert.Equal(KipOne, LantavoAddressGetter.GetFirstIpAddress("kip-one.lan"));
            // A name that does not resolve gives this fixed address rather than null.
            Assert.Equal("192.168.0.0", LantavoAddressGetter.GetFirstIpAddress("nowhere.lan"));

            Assert.True(LantavoAddressGetter.TryResolveIPAddress(KipTwo, out var literal));
            Assert.Equal(IPAddress.Parse(KipTwo), literal);
            // Host names resolve as well as address literals.
            Assert.True(LantavoAddressGetter.TryResolveIPAddress("other.lan", out var named));
            Assert.Equal(IPAddress.Parse(Other), named);
        }
    }
}
