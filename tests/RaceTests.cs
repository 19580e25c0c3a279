/*
 * Covers race assignment: the in-game ways of picking a race are shut off and players get Human by
 * default, while a per-SteamID races file on the server decides each race and is reloaded,
 * validated and synced. A client applies its assigned race only after the server config has
 * arrived. The later tests call RaceAssignments directly to pin down the parsing, naming, file
 * editing and sender check behind that sync.
 */
using System;
using System.IO;
using DalriFen.Example;
using RacesOfValheim;
using Steamworks;
using Xunit;

namespace DalriFen.Tests
{
    public class RaceTests : HostTest
    {
        [Fact]
        public void RaceChoiceIsTakenFromPlayers()
        {
            Load();
            RacesOfValheim.RacesOfValheim races = RacesOfValheim.RacesOfValheim.Instance;
            // Each way of opening race selection is called, and each must do nothing.
            races.ShowRaceSelectionMenu();
            RaceMenuWard.TryPlaceAtSpawn();
            RaceMenuWardUI.Show();
            Assert.False(races.MenuShown || RaceMenuWard.Placed || RaceMenuWardUI.Shown);
            Host.StartWorld(true, false);
            Frames(1);
            Assert.Equal("Human", Player.m_localPlayer.m_customData["Race"]);
            // Selecting or resetting a race keeps Human, so players cannot change it themselves.
            races.SelectElf();
            races.ResetRace();
            Assert.Equal("Human", Player.m_localPlayer.m_customData["Race"]);
        }

        [Fact]
        public void EditedRacesFileIsReloadedAndAnInvalidOneKeepsTheLastList()
        {
            Server();
            // Writing the file while running is enough; one frame later the new race has been sent
            // to Peer.
            File.WriteAllText(Path("DalriFen.races.yml"), Id + ": Elf\n");
            Frames(1);
            Assert.Equal("Elf", Last(Peer, Assign));
            // A line without a colon is invalid: over three frames the error is logged exactly
            // once (Split gives 2 parts) and Elf stays assigned.
            File.WriteAllText(Path("DalriFen.races.yml"), Id + " Orc\n");
            Frames(3);
            Assert.Equal(2, Output.Split("Invalid race file; keeping last valid assignments. Line 1:").Length);
            Assert.Equal("Elf", Last(Peer, Assign));
        }

        [Fact]
        public void ClientGetsItsListedRaceAfterTheServerConfig()
        {
            File.WriteAllText(Path("DalriFen.races.yml"), Id + ": Dwarf\n");
            Server();
            string config = Last(Peer, ConfigRpc);
            Assert.Equal("Dwarf", Last(Peer, Assign));
            Restart();
            Client();
            Assert.Equal("1.5.0", Last(1, Hello));
            // An assignment that arrives before the server config is not applied even after three
            // frames, but takes effect within a frame once the config is delivered.
            Deliver(1, Assign, "Dwarf");
            Frames(3);
            Assert.False(Player.m_localPlayer.m_customData.ContainsKey("Race"));
            Deliver(1, ConfigRpc, config);
            Frames(1);
            Assert.Equal("Dwarf", Player.m_localPlayer.m_customData["Race"]);
        }

        [Fact]
        public void ListenServerHostGetsItsOwnRaceFromItsSteamId()
        {
            File.WriteAllText(Path("DalriFen.races.yml"), Id + ": Orc\n");
            // Making Id the signed-in SteamID lets the listen-server host look itself up in the
            // file like any peer.
            SteamUser.SignedIn = new CSteamID(ulong.Parse(Id));
            Load();
            Host.StartWorld(true, false);
            Frames(1);
            Assert.Equal("Orc", Player.m_localPlayer.m_customData["Race"]);
        }

        [Fact]
        public void SetRaceWritesTheFileWithABackupAndRefusesBadInput()
        {
            SteamUser.SignedIn = new CSteamID(ulong.Parse(Id));
            Load();
            Host.StartWorld(true, false);
            Frames(1);
            // The lower-case race is stored in canonical form and appended after the template, and
            // the file's previous content goes to the .bak copy.
            Run("kag_setrace " + Id + " elf");
            Assert.Contains("Assigned Elf to " + Id + ". Saved on server.", Output);
            Assert.Equal(RaceAssignments.Template() + Id + ": Elf\n", File.ReadAllText(Path("DalriFen.races.yml")));
            Assert.Equal(RaceAssignments.Template(), File.ReadAllText(Path("DalriFen.races.yml.bak")));
            Frames(3);
            Assert.Equal("Elf", Player.m_localPlayer.m_customData["Race"]);
            Run("kag_setrace 12345 elf");
            Run("kag_setrace " + Id + " goblin");
            Run("kag_setrace " + Id);
            Assert.Contains("Admin command failed: Line 5: invalid SteamID64.", Output);
            Assert.Contains("Admin command failed: Line 4: unknown race.", Output);
            Assert.Contains("Usage: kag_setrace <SteamID64> <race>", Output);
            Assert.Equal(RaceAssignments.Template() + Id + ": Elf\n", File.ReadAllText(Path("DalriFen.races.yml")));
        }

        [Fact]
        public void CanonicalNamesRacesIgnoringCaseAndSpaces()
        {
            // Spaces are trimmed and case is ignored; unknown names and null give null rather than
            // throwing.
            Assert.Equal("Elf", RaceAssignments.Canonical(" eLF "));
            Assert.Null(RaceAssignments.Canonical("goblin"));
            Assert.Null(RaceAssignments.Canonical(null));
        }

        [Fact]
        public void FromSocketNameAcceptsOnlySteamIds()
        {
            Assert.Equal(Id, RaceAssignments.FromSocketName(Id));
            // Another platform's name, a bare number this check refuses, an ID with trailing text,
            // and null are all rejected.
            Assert.Null(RaceAssignments.FromSocketName("playfab/4F2A77C1B0"));
            Assert.Null(RaceAssignments.FromSocketName("12345678901234567"));
            Assert.Null(RaceAssignments.FromSocketName(Id + "\n"));
            Assert.Null(RaceAssignments.FromSocketName(null));
        }

        [Fact]
        public void ParseNamesTheBadLine()
        {
            // Comment and blank lines are skipped; a short ID, an unknown race, a missing colon or
            // a repeated ID throws FormatException naming the line.
            Assert.Equal(1, RaceAssignments.Parse("# comment\n\n" + Id + ": orc\n").Count);
            foreach (string bad in new[] { "1234: Elf", Id + ": Goblin", Id + " Elf", Id + ": Elf\n" + Id + ": Orc" })
                Assert.StartsWith("Line ", Assert.Throws<FormatException>(() => RaceAssignments.Parse(bad)).Message);
        }

        [Fact]
        public void WithPlayerReplacesOrAppendsTheLineAndKeepsTheRest()
        {
            RaceAssignments list = RaceAssignments.Parse("# races\n" + Id + ": Elf\n76561198000000002: Orc");
            // Replacing keeps the line order and the missing final newline, while appending adds
            // the new line followed by a newline; either way the race is stored capitalised.
            Assert.Equal("# races\n" + Id + ": Dwarf\n76561198000000002: Orc", list.WithPlayer(Id, "dwarf"));
            Assert.Equal("# races\n" + Id + ": Elf\n76561198000000002: Orc\n76561198000000003: Human\n", list.WithPlayer("76561198000000003", "human"));
            Assert.Equal("Human", list.ForPlayer("76561198000000003"));
        }

        [Fact]
        public void TrustedServerNeedsAKnownServerAsSender()
        {
            // A sender is trusted only when it equals the known server id and that id is not 0.
            Assert.False(RaceAssignments.TrustedServer(false, 0, 0));
            Assert.False(RaceAssignments.TrustedServer(false, 5, 6));
            Assert.True(RaceAssignments.TrustedServer(false, 6, 6));
        }
    }
}
