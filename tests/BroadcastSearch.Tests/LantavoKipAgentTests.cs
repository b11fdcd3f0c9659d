/*
 * Checks the text form of a unique id: it is built from the id and parsed back into the same
 * bytes.
 */
using System;
using Xunit;

namespace De.Lantavo.BroadcastSearch.Tests
{
    public class LantavoKipAgentTests
    {
        [Fact]
        public void UniqueStringAndIdStringConvertBothWays()
        {
            var id = Convert.FromHexString("800054b77f1122334455667788990a1b2c3d4e5f60");
            var agent = new LantavoKipAgent();
            // An agent with no id gives the text "null".
            Assert.Equal("null", agent.UniqueString());

            agent.SetUniqueId(id);
            Assert.Equal("K0K3LVYC-ED327PL5-2VXDR85J-VK6U7TX6-K7", agent.UniqueString());
            Assert.Equal(id, LantavoKipAgent.GetIdFromIdString(agent.UniqueString()));
            // A string with a lowercase letter and only two groups gives null.
            Assert.Null(LantavoKipAgent.GetIdFromIdString("K0K3LVYC-ED327pL5"));
        }
    }
}
