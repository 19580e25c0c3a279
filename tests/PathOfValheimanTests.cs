/*
 * Checks how the passive-tree interface is branded and trimmed once the plugin loads, and that
 * difficulty editing and config applying accept only the right senders. The interface test walks
 * the main menu, the skills button and the character sheet. The difficulty test runs a server,
 * captures what an admin and a player are sent, then replays both to a client.
 */
using System.Linq;
using DalriFen.Example;
using PassiveTree;
using PassiveTree.Gear;
using PassiveTree.UI;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

namespace DalriFen.Tests
{
    public class PathOfValheimanTests : HostTest
    {
        /// <summary>
        /// Searches every loaded GameObject by exact name, inactive ones included.
        /// </summary>
        static bool Exists(string name) => UnityEngine.Resources.FindObjectsOfTypeAll<GameObject>().Any(o => o.name == name);

        [Fact]
        public void InterfaceShowsOurLogoAndInviteAndHidesTheRest()
        {
            Load();
            GameObject menu = Host.OpenMenu();
            // GameLogo.Apply is called again to show the logo stays as set: the texture
            // WelteRenLogo at width 512, moved 60 down.
            GameLogo.Apply();
            Image logo = menu.transform.Find("PT_Logo").gameObject.GetComponent<Image>();
            Assert.Equal("WelteRenLogo", logo.sprite.texture.name);
            Assert.Equal(512, logo.sprite.texture.width);
            Assert.Equal(-60f, logo.rectTransform.anchoredPosition.y);
            // Counting the opened URLs first lets the check see that the invite button opens
            // exactly one URL.
            int opened = Application.OpenedUrls.Count;
            menu.GetComponent<FejdStartup>().m_menuButtons.Single(b => b.name == "PT_Discord").onClick.Invoke();
            Assert.Equal("https://discord.gg/ExampleInvite", Application.OpenedUrls.Skip(opened).Single());
            InventoryGui inventory = new GameObject("Inventory").AddComponent<InventoryGui>();
            // Opening skills shows the tree window and its Close object instead of the skills
            // dialog, while Settings and BuildsManager stay inactive.
            inventory.OnOpenSkills();
            Assert.False(inventory.m_skillsDialogOpen);
            Assert.True(Exists("PT_TreeWindow") && Exists("Close"));
            Assert.DoesNotContain(UnityEngine.Resources.FindObjectsOfTypeAll<GameObject>(), o => (o.name == "Settings" || o.name == "BuildsManager") && o.activeSelf);
            // The setup wizard neither shows itself nor can be forced open.
            Assert.False(SetupWizard.MaybeShow());
            SetupWizard.OpenForTest();
            Assert.False(Exists("PT_SetupWizard"));
            Sheet sheet = new Sheet();
            sheet.SyncFold();
            sheet.Tick();
            // After a sync, a tick and a settings toggle, the sheet stays compact, and its fold
            // tab, settings button and settings panel stay hidden.
            sheet.ToggleSettings();
            Assert.True(Module.Compact);
            Assert.False(sheet.foldTab.activeSelf || sheet.settingsButton.activeSelf || sheet.settings.activeSelf);
        }

        [Fact]
        public void OnlyAdminsEditDifficultyAndOnlyTheServerIsHeard()
        {
            // The server runs with Id, so Peer is the admin and peer 8, with another SteamID, is
            // an ordinary player.
            Server(Id);
            AddPeer(8, "76561198000000002");
            Deliver(8, Hello, "1.5.0");
            Assert.True(DifficultyAdmin.SenderCanEdit(Peer));
            Assert.False(DifficultyAdmin.SenderCanEdit(8));
            // Only the apply from the server's own routed id is kept; the one from 8 is dropped.
            ConfigSync.OnApply(ZRoutedRpc.instance.m_id, "server");
            ConfigSync.OnApply(8, "peer");
            Assert.Equal("server", ConfigSync.Applied);
            // The admin and player packets differ, and on the client CanEdit follows whichever of
            // them last arrived from sender 1.
            string adminConfig = Last(Peer, ConfigRpc), playerConfig = Last(8, ConfigRpc);
            Restart();
            Client();
            Deliver(1, ConfigRpc, playerConfig);
            Assert.False(DifficultyAdmin.CanEdit);
            Deliver(1, ConfigRpc, adminConfig);
            Assert.True(DifficultyAdmin.CanEdit);
            // Role and state are taken only from sender 1; the forged values from 99 are ignored.
            DifficultyAdmin.ReceiveRole(1, "admin");
            DifficultyAdmin.ReceiveRole(99, "forged");
            DifficultyAdmin.ReceiveState(99, "forged");
            Assert.Equal("admin", DifficultyAdmin.Role);
            Assert.NotEqual("forged", DifficultyAdmin.State);
        }
    }
}
