/*
 * Exercises the server-to-client sync of settings and recipes, and the admin commands built on it.
 * The server sends each peer a config packet and a recipes packet, expects both to be
 * acknowledged, and drops peers that do not finish in time. Clients apply only well-formed packets
 * from sender 1 and restore their own values when the world goes away. Files edited on the server
 * are picked up on later frames, and invalid ones leave the last valid state in place.
 */
using System.IO;
using DalriFen.Example;
using UnityEngine;
using Xunit;

namespace DalriFen.Tests
{
    public class SyncTests : HostTest
    {
        [Fact]
        public void PeersWithoutACompleteHandshakeAreDisconnectedAfterTheTimeout()
        {
            // With a 20-second timeout, all three peers remain after 19 frames, but after 22 only
            // Peer is left, the one peer that sent both ConfigAck and RecipesAck.
            File.WriteAllText(Path("welteren.additional.cfg"), "[Server]\nHandshakeTimeoutSeconds = 20\n");
            Server();
            AddPeer(8, "76561198000000002");
            AddPeer(9, "playfab/4F2A77C1B0");
            Deliver(8, Hello, "1.5.0");
            Deliver(9, Hello, "1.5.0");
            Deliver(Peer, ConfigAck, "1.5.0");
            Deliver(Peer, RecipesAck, "1.5.0");
            Frames(19);
            Assert.Equal(3, ZNet.instance.GetPeers().Count);
            Frames(3);
            Assert.Equal(Peer, Assert.Single(ZNet.instance.GetPeers()).m_uid);
            Assert.Contains("Disconnecting peer8", Output);
            // A peer that reconnects after being dropped starts a fresh handshake and is sent the
            // config again, so 8 gets two sends in total.
            Frames(1);
            AddPeer(8, "76561198000000002");
            Deliver(8, Hello, "1.5.0");
            Assert.Equal(2, Sent(8, ConfigRpc).Length);
        }

        [Fact]
        public void ServerSettingsAreLockedOnTheClientAndThePlayersOwnComeBack()
        {
            File.WriteAllText(Path("welteren.additional.cfg"), "[Time]\nDayDurationMinutes = 40\n");
            File.WriteAllText(Path("com.nandor.racesofvalheim.cfg"), "[Elf]\nSpeedBonus = 0.3\n");
            Server();
            string config = Last(Peer, ConfigRpc);
            Restart();
            GameObject world = Client();
            // Neither the packet from 99 nor the one with an extra entry line is applied or
            // acknowledged, so DayDurationMinutes stays at 21.
            Deliver(99, ConfigRpc, config);
            Deliver(1, ConfigRpc, config.Replace("KAGCFG2\n", "KAGCFG2\nkag\tAA==\tAA==\tAA==\n"));
            Assert.Equal("21", Setting(plugin.Config, "DayDurationMinutes").GetSerializedValue());
            Assert.Empty(Sent(1, ConfigAck));
            // The unaltered packet applies both the plugin's 40 and the other config's Elf speed
            // bonus, and is acknowledged with the version.
            Deliver(1, ConfigRpc, config);
            Assert.Equal("40", Setting(plugin.Config, "DayDurationMinutes").GetSerializedValue());
            Assert.Equal(0.3f, RacesOfValheim.RacesOfValheim.Instance.ElfSpeedBonus.Value);
            Assert.Equal("1.5.0", Last(1, ConfigAck));
            // A local change made while synced is undone within a frame, and saving writes the
            // player's own 21 rather than the server's 40.
            Setting(plugin.Config, "DayDurationMinutes").BoxedValue = 25;
            Frames(1);
            Assert.Equal("40", Setting(plugin.Config, "DayDurationMinutes").GetSerializedValue());
            plugin.Config.Save();
            Assert.Contains("DayDurationMinutes = 21", File.ReadAllText(Path("welteren.additional.cfg")));
            // Destroying the world object ends the session and brings back both local values, 21
            // and 0.1.
            Object.Destroy(world);
            Frames(1);
            Assert.Equal("21", Setting(plugin.Config, "DayDurationMinutes").GetSerializedValue());
            Assert.Equal(0.1f, RacesOfValheim.RacesOfValheim.Instance.ElfSpeedBonus.Value);
        }
    
        [Fact]
        public void ServerRecipesApplyOnServerAndClientAndTheOriginalsComeBack()
        {
            File.WriteAllText(Path("DalriFen.recipes.yml"), "Club: Stone:3\n");
            Server();
            Assert.Equal("Stone:3", Requirements(Recipe("Club")));
            // The packet is the KAGRCP3 header line followed by the file text.
            Assert.Equal("KAGRCP3\nClub: Stone:3\n", Last(Peer, Recipes));
            // An edit is applied within two frames, and kag_reload with a Torch-only file puts
            // Club back to its base Wood:6 while applying Torch.
            File.WriteAllText(Path("DalriFen.recipes.yml"), "Club: Wood:2, Stone:4\n");
            Frames(2);
            Assert.Equal("Wood:2, Stone:4", Requirements(Recipe("Club")));
            File.WriteAllText(Path("DalriFen.recipes.yml"), "Torch: Resin:5\n");
            Run("kag_reload");
            Assert.Equal("Wood:6", Requirements(Recipe("Club")));
            Assert.Equal("Resin:5", Requirements(Recipe("Torch")));
            Frames(2);
            // The first send, the edit and the reload make three recipe packets to Peer.
            Assert.Equal(3, Sent(Peer, Recipes).Length);
            Restart();
            GameObject world = Client();
            // The Recipe object is fetched before the packet arrives, so the checks see that same
            // object changed in place and later restored.
            Recipe torch = Recipe("Torch");
            Deliver(1, Recipes, "KAGRCP3\nTorch: Resin:5\n");
            Frames(3);
            Assert.Equal("Resin:5", Requirements(torch));
            Assert.Single(Sent(1, RecipesAck));
            Object.Destroy(world);
            Frames(1);
            Assert.Equal("Wood:1, Resin:1", Requirements(torch));
        }

        [Fact]
        public void BadRecipesKeepTheLastValidRulesAndUnknownNamesAreSkipped()
        {
            File.WriteAllText(Path("DalriFen.recipes.yml"), "Ghost: Wood:1\nTorch: Feather:2\nClub: Stone:3\n");
            Server();
            // Unknown item names and unknown resources skip only their own rule: Torch keeps its
            // base cost and Club still applies.
            Assert.Contains("unknown item: Ghost", Output);
            Assert.Contains("Recipe rule skipped for Torch, unknown resource.", Output);
            Assert.Equal("Wood:1, Resin:1", Requirements(Recipe("Torch")));
            Assert.Equal("Stone:3", Requirements(Recipe("Club")));
            // A zero amount, a missing colon and a repeated item each make the whole file invalid;
            // each is logged once (Split gives 4 parts), Club keeps Stone:3 and nothing is resent.
            foreach (string bad in new[] { "Club: Stone:0\n", "Club Stone:1\n", "Club: Stone:1\nClub: Wood:1\n" })
            {
                File.WriteAllText(Path("DalriFen.recipes.yml"), bad);
                Frames(1);
            }
            Assert.Equal(4, Output.Split("Invalid recipe file; keeping last valid recipes. Line ").Length);
            Assert.Equal("Stone:3", Requirements(Recipe("Club")));
            Assert.Single(Sent(Peer, Recipes));
            Restart();
            Client();
            // The client rejects a packet with a KAGRCP2 header, keeps the base recipes and sends
            // no acknowledgement.
            Deliver(1, Recipes, "KAGRCP2\nClub: Stone:1\n");
            Frames(1);
            Assert.Contains("Server recipes rejected: Invalid recipe packet", Output);
            Assert.Equal("Wood:6", Requirements(Recipe("Club")));
            Assert.Empty(Sent(1, RecipesAck));
        }

        [Fact]
        public void ReloadRepliesAndSendsTheConfigAgain()
        {
            Server();
            // A reload replies in the console and, a frame later, sends Peer a second config
            // packet.
            Run("kag_reload");
            Assert.Contains("Server configuration reloaded.", Output);
            Frames(1);
            Assert.Equal(2, Sent(Peer, ConfigRpc).Length);
        }

        [Fact]
        public void SetConfigSavesAndResendsAndRefusesBadInput()
        {
            Server();
            string before = Last(Peer, ConfigRpc);
            // The arguments are the config name kag and then section|key|value; the value is saved
            // to the file and a changed packet goes out.
            Run("kag_setconfig kag Time|DayDurationMinutes|30");
            Assert.Contains("Server setting saved: kag / Time / DayDurationMinutes", Output);
            Assert.Contains("DayDurationMinutes = 30", File.ReadAllText(Path("welteren.additional.cfg")));
            Frames(1);
            Assert.NotEqual(before, Last(Peer, ConfigRpc));
            // Exactly two of these failures are logged with the [Info:DalriFen] prefix (Split
            // gives 3 parts), the others bring the format hint and the usage line, and the saved
            // 30 stays.
            Run("kag_setconfig kag Time|Nope|1");
            Run("kag_setconfig kag Time|DayDurationMinutes|soon");
            Run("kag_setconfig kag Time|DayDurationMinutes");
            Run("kag_setconfig kag");
            Assert.Contains("Admin command failed: Unknown configuration entry", Output);
            Assert.Equal(3, Output.Split("[Info:DalriFen] Admin command failed").Length);
            Assert.Contains("Expected section|key|value", Output);
            Assert.Contains("Usage: kag_setconfig kag Interface|LogoOffsetDown|60", Output);
            Assert.Equal("30", Setting(plugin.Config, "DayDurationMinutes").GetSerializedValue());
        }

        [Fact]
        public void AdminCommandsCrossTheNetworkOnlyForAdminsAndTheTrustedServer()
        {
            Load();
            // Outside a world, admin commands are refused locally.
            Run("kag_reload");
            Assert.Contains("Not connected to a world.", Output);
            Host.StartWorld(false, false);
            Frames(1);
            // On a client the command is forwarded to the server, sender 1, as race, Id and the
            // race as typed, separated by tabs.
            Run("kag_setrace " + Id + " orc");
            Assert.Equal("race\t" + Id + "\torc", Last(1, Admin));
            // Replies are printed only when they come from the server.
            Deliver(99, Reply, "Forged reply");
            Deliver(1, Reply, "Server says hello");
            Assert.DoesNotContain("Forged reply", Output);
            Assert.Contains("Server says hello", Output);
            Restart();
            Server(Id);
            AddPeer(8, "76561198000000002");
            Deliver(8, Hello, "1.5.0");
            // On the server, the non-admin peer 8 is denied and the admin Peer's reload goes
            // through, and each gets its own reply.
            Deliver(8, Admin, "reload");
            Deliver(Peer, Admin, "reload");
            Assert.Equal("Denied: only a server admin may change races/settings.", Last(8, Reply));
            Assert.Equal("Server configuration reloaded.", Last(Peer, Reply));
        }
    }
}
