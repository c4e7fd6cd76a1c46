/*
 * Simulates network roles with World.Connect and the test routed RPC, whose m_sent records
 * outgoing calls as "peer N: name argument". Clients send CustomRecept_Submit to the server. The
 * server checks that the sender is an admin, stores the line and sends CustomRecept_Apply to every
 * peer. Each test disconnects in finally so the next one starts offline.
 */
using System.Linq;
using Example;
using Xunit;

namespace Tests
{
    // J13-J14: recipes shared over the network
    public class NetworkTests : GameTest
    {
        private const string Line = "1|Iron|1|forge|1|0|Wood:1:0";

        private static void EditAndSave(string amount)
        {
            OpenMenu();
            Click("Iron");
            Type("f_amount_0", amount);
            Click("Save and apply *");
        }

        [Fact]
        public void ReadOnly_ForAPlayerWhoIsNotAdmin()
        {
            SetData(Line);
            // As the screen message shows, this connection is a player who is not an admin.
            World.Connect(false, false);
            try
            {
                string screen = OpenMenu();
                Assert.Contains("You are not a server admin - recipes are read-only.", screen);
                Assert.Contains("[Save and apply](disabled)", screen);
                Click("Close");
                // Edits can still be made locally, but saving neither sends anything nor changes
                // the stored line.
                EditAndSave("4");
                Assert.Empty(ZRoutedRpc.instance.m_sent);
                Assert.Equal(Line, Data());
            }
            finally { World.Disconnect(); }
        }

        [Fact]
        public void Client_SubmitsToTheServer_TakesRecipesOnlyFromIt_AndDropsThemOnDisconnect()
        {
            SetData(Line);
            World.Connect(false, true);
            try
            {
                EditAndSave("4");
                Assert.Equal(new[] { "peer 1: CustomRecept_Submit 1|Iron|4|forge|1|0|Wood:1:0" }, ZRoutedRpc.instance.m_sent);
                // An apply from peer 5 is ignored. Only peer 1, the server, may replace the
                // recipes.
                ZRoutedRpc.instance.HandleRoutedRPC(5L, "CustomRecept_Apply", "1|Resin|1|forge|1|0|Wood:1:0");
                Assert.Equal("Iron", Custom().Single().m_item.name);
                ZRoutedRpc.instance.HandleRoutedRPC(1L, "CustomRecept_Apply", "1|Resin|1|forge|1|0|Wood:1:0");
                Assert.Equal("Resin", Custom().Single().m_item.name);
            }
            finally { World.Disconnect(); }
            // After the disconnect, the server's Resin is dropped. Once the poll runs, Iron is
            // back with the amount 4 from this client's own save.
            Frame(0.5f);
            Assert.Equal(4, Custom().Single(r => r.m_item.name == "Iron").m_amount);
        }

        [Fact]
        public void Server_TakesSubmissionsOnlyFromAdmins_KeepsThem_AndSendsThemToEverybody()
        {
            World.Connect(true, false);
            try
            {
                // Peers are added by id and host name. ADMIN_1 matches the adminlist written by
                // the fixture.
                World.Net.m_peers.Add(new ZNetPeer(7L, "ADMIN_1", false));
                World.Net.m_peers.Add(new ZNetPeer(8L, "PLAYER_2", false));
                // A submission from a non-admin changes nothing and sends nothing.
                ZRoutedRpc.instance.HandleRoutedRPC(8L, "CustomRecept_Submit", Line);
                Assert.Equal("", Data());
                Assert.Empty(ZRoutedRpc.instance.m_sent);

                ZRoutedRpc.instance.HandleRoutedRPC(7L, "CustomRecept_Submit", Line);
                Assert.Equal(Line, Data());
                // The line goes to both peers, including the admin who sent it.
                Assert.Equal(new[] { "peer 7: CustomRecept_Apply " + Line, "peer 8: CustomRecept_Apply " + Line }, ZRoutedRpc.instance.m_sent);
                Assert.Equal("Iron", Custom().Single().m_item.name);

                ZRoutedRpc.instance.m_sent.Clear();
                // The host's save must reach both peers, giving two matching messages.
                EditAndSave("3"); // the host's own Save publishes at once
                Assert.Equal(2, ZRoutedRpc.instance.m_sent.Count(s => s.EndsWith("CustomRecept_Apply 1|Iron|3|forge|1|0|Wood:1:0")));
            }
            finally { World.Disconnect(); }
        }
    }
}
