using System;
using System.Linq;
using System.Threading.Tasks;

namespace De.Lantavo.BroadcastSearch.Example
{
    /// <summary>
    /// Lists the KIP printers that a broadcast search finds and, given an address or host name,
    /// reads that printer's session salt.
    /// </summary>
    internal static class Program
    {
        private static async Task<int> Main(string[] args)
        {
            if (args.Length < 1 || args.Length > 2)
            {
                Console.Error.WriteLine("usage: Example COMMUNITY [ADDRESS]");
                return 2;
            }
            var community = args[0];

            // The limited and the directed broadcast can both reach a printer.
            var agents = (await LantavoAddressGetter.FindAgentsAsync(community)).DistinctBy(a => a.IpAddress);
            foreach (var agent in agents)
            {
                var mac = agent.GetMacAddress();
                Console.WriteLine(string.Join("  ", agent.IpAddress, agent.HostName, agent.Model, agent.DisplayName,
                                              agent.IsColor ? "colour" : "monochrome", agent.UniqueString(),
                                              mac == null ? "-" : BitConverter.ToString(mac).Replace('-', ':')));
            }

            if (args.Length == 2)
            {
                var agent = LantavoAddressGetter.ManualAgent(args[1], community);
                if (agent == null)
                {
                    Console.WriteLine($"{args[1]}: no KIP printer");
                    return 1;
                }
                agent.SnmpCommunity = community;
                var salt = LantavoAddressGetter.ReadSessionSalt(agent);
                Console.WriteLine(salt == null ? $"{args[1]}: no salt came" : $"{args[1]}: salt {Convert.ToHexString(salt)}");
            }
            return 0;
        }
    }
}
