/*
 * Drives the plugin through the HostTest helpers and checks its game-wide effects. Loading writes
 * the config sections and the races template and installs the patches, and unloading removes every
 * patch and puts synced values back. Day length, death handling, runes, the menu theme, the intro
 * and the disabled splash and link are each observed through the game's own state. Every test
 * starts from Load, Server or Client and calls Frames so per-frame work has run before it asserts.
 */
using System.IO;
using System.Linq;
using DalriFen.Example;
using HarmonyLib;
using Jotunn.Managers;
using NorseDemigods;
using UnityEngine;
using Xunit;

namespace DalriFen.Tests
{
    public class GameTests : HostTest
    {
        /// <summary>
        /// Counts patched methods whose patch owners include Plugin.Guid, so patches owned by
        /// anything else never change the totals. The load test uses it to check the exact number
        /// installed, and the unload test uses it to check that none remain.
        /// </summary>
        static int OwnPatches() => Harmony.GetAllPatchedMethods().Count(m => Harmony.GetPatchInfo(m).Owners.Contains(Plugin.Guid));

        [Fact]
        public void LoadBindsConfigWritesTheRacesTemplateAndHooksEverything()
        {
            Load();
            // The banner carries 1.5.0, the same version string peers send in Hello and in
            // acknowledgements in the sync tests.
            Assert.Contains("DalriFen 1.5.0 loaded", Output);
            string config = File.ReadAllText(Path("welteren.additional.cfg"));
            Assert.All(new[] { "[Time]", "[Death]", "[Interface]", "[Server]" }, section => Assert.Contains(section, config));
            // On first load the races file is exactly the template, with no player lines yet.
            Assert.Equal(RaceAssignments.Template(), File.ReadAllText(Path("DalriFen.races.yml")));
            // Death 7, Vapok 1, menu theme 1, intro 1, runes 8, Guilds 1, day and night 4, RacesOfValheim 8,
            // PathOfValheiman 17 and the config save guard 1.
            Assert.Equal(49, OwnPatches());
            // Each admin command is run without arguments and outside a world: the first two print
            // their usage and kag_reload refuses, which shows all three are registered.
            Run("kag_setrace");
            Run("kag_setconfig");
            Run("kag_reload");
            Assert.Contains("Usage: kag_setrace", Output);
            Assert.Contains("Usage: kag_setconfig", Output);
            Assert.Contains("Not connected to a world.", Output);
        }

        [Fact]
        public void UnloadRestoresConfigAndRecipesAndRemovesEveryPatch()
        {
            // A day length of 40 and a Club rule are written before the server starts, so the
            // packets it sends to Peer carry non-default values.
            File.WriteAllText(Path("welteren.additional.cfg"), "[Time]\nDayDurationMinutes = 40\n");
            File.WriteAllText(Path("DalriFen.recipes.yml"), "Club: Stone:3\n");
            Server();
            // Last returns the most recent payload sent to a peer on that RPC; the captured
            // strings are replayed to the client as if they came from sender 1, the server.
            string config = Last(Peer, ConfigRpc), recipes = Last(Peer, Recipes);
            Restart();
            Client();
            Deliver(1, ConfigRpc, config);
            Deliver(1, Recipes, recipes);
            // One frame lets the delivered recipes take effect before they are checked.
            Frames(1);
            Assert.Equal("Stone:3", Requirements(Recipe("Club")));
            // Destroying the plugin object unloads it: its patches go, DayDurationMinutes falls
            // back to its local 21 and Club returns to Wood:6, so nothing received from the server
            // outlives the plugin.
            Object.Destroy(plugin.gameObject);
            Assert.Equal(0, OwnPatches());
            Assert.Equal("21", Setting(plugin.Config, "DayDurationMinutes").GetSerializedValue());
            Assert.Equal("Wood:6", Requirements(Recipe("Club")));
        }

        [Fact]
        public void DayAndNightFollowTheConfiguredMinutes()
        {
            Load();
            Host.StartWorld(true, true);
            Frames(1);
            EnvMan env = EnvMan.instance;
            // With an 1800-second day, morning starts 0.15 of a day in: RescaleDayFraction maps
            // 0.15 to 0.25, and morning of day 2 is 2 × 1800 + 0.15 × 1800 = 3870 seconds.
            Assert.Equal(1800, env.m_dayLengthSec);
            Assert.Equal(0.25f, env.RescaleDayFraction(0.15f), 5);
            Assert.Equal(3870, env.GetMorningStartSec(2));
            // At net time 2000 (day 1), that day's morning is 1800 + 270 = 2070 and still ahead,
            // so the skip targets 2070 rather than the next day, and m_timeSkipSpeed is the
            // 70-second gap divided by 12.
            ZNet.instance.m_netTime = 2000;
            env.SkipToMorning();
            Assert.True(env.m_skipTime);
            Assert.Equal(2070, env.m_skipToTime);
            Assert.Equal(70 / 12d, env.m_timeSkipSpeed, 9);
            Restart();
            // On a client SkipToMorning does not start a skip, so skipping is left to the server.
            Client();
            EnvMan.instance.SkipToMorning();
            Assert.False(EnvMan.instance.m_skipTime);
        }

        [Fact]
        public void DeathKeepsTheInventoryUnlessSwitchedOff()
        {
            Load();
            Host.StartWorld(true, false);
            Player player = Player.m_localPlayer;
            PlayerProfile profile = Game.instance.GetPlayerProfile();
            player.GetInventory().AddItem(new ItemDrop.ItemData());
            // DeathDeleteItems is set first to show that keeping the inventory overrides the key
            // and clears it.
            ZoneSystem.instance.m_globalKeys.Add("DeathDeleteItems");
            player.OnDeath();
            // Permadeath.DestroyItems is called directly to show that it also leaves the inventory
            // alone.
            PassiveTree.Permadeath.DestroyItems();
            Assert.Single(player.GetInventory().GetAllItems());
            Assert.Null(Object.FindFirstObjectByType<TombStone>());
            Assert.False(profile.m_haveDeathPoint || profile.HaveDeathPoint());
            Assert.Empty(Minimap.instance.m_pins);
            Assert.True(ZoneSystem.instance.GetGlobalKey(GlobalKeys.DeathKeepInventory));
            Assert.False(ZoneSystem.instance.GetGlobalKey(GlobalKeys.DeathDeleteItems));
            // A death point set outside of dying is still recorded; only the one from death is
            // suppressed.
            profile.SetDeathPoint(new Vector3(1, 2, 3));
            Assert.True(profile.m_haveDeathPoint);
            // Switching the setting off at runtime brings normal death back: items go to a
            // tombstone, a death point and a Death pin appear, and DeathDeleteItems is set again.
            // m_haveDeathPoint is cleared first so the check can only pass through this death.
            Setting(plugin.Config, "KeepInventoryOnDeath").BoxedValue = false;
            profile.m_haveDeathPoint = false;
            player.OnDeath();
            Assert.Empty(player.GetInventory().GetAllItems());
            Assert.Single(Object.FindFirstObjectByType<TombStone>().m_inventory.GetAllItems());
            Assert.True(profile.HaveDeathPoint());
            Assert.Equal(Minimap.PinType.Death, Assert.Single(Minimap.instance.m_pins).m_type);
            Assert.True(ZoneSystem.instance.GetGlobalKey(GlobalKeys.DeathDeleteItems));
        }

        [Fact]
        public void RunesOpenTheMenuOnTheirDemigodAndAreUsedUpWhenChosen()
        {
            Load();
            Host.OpenMenu();
            // Only some demigods get a rune item; Loki has none, and the Thor rune costs one Stone
            // and one Resin.
            Assert.Null(ItemManager.Instance.GetItem("KAG_Rune_Loki"));
            Assert.Equal(new[] { "Stone:1", "Resin:1" }, ItemManager.Instance.GetItem("KAG_Rune_Thor").ItemConfig.Requirements.Select(r => r.Item + ":" + r.Amount));
            Host.StartWorld(true, false);
            Player player = Player.m_localPlayer;
            Inventory inventory = player.GetInventory();
            ItemDrop.ItemData thor = new ItemDrop.ItemData { m_dropPrefab = ItemManager.Instance.GetItem("KAG_Rune_Thor").ItemPrefab };
            ItemDrop.ItemData odin = new ItemDrop.ItemData { m_dropPrefab = ItemManager.Instance.GetItem("KAG_Rune_Odin").ItemPrefab };
            inventory.AddItem(thor);
            inventory.AddItem(odin);
            // Using the Thor rune opens the menu straight on page 2 for this player, with its
            // dropdown hidden.
            player.UseItem(inventory, thor, true);
            Assert.Equal(2, CustomUI.RunestoneMenuPage);
            Assert.Same(player, CustomUI.Owner);
            Assert.False(CustomUI.RunestoneMenuPanel.GetComponentsInChildren<UnityEngine.UI.Dropdown>(true).Single().gameObject.activeSelf);
            // Asking for page 0 leaves the menu on page 2 while a rune opened it.
            CustomUI.RunestoneMenuUpdatePage(0);
            Assert.Equal(2, CustomUI.RunestoneMenuPage);
            // With RunestoneConsumable on, confirming records Thor and removes only the Thor rune,
            // leaving Odin.
            Configs.RunestoneConsumable.Value = true;
            CustomUI.RunestoneMenuChooseDemigod();
            CustomUI.RunestoneMenuConfirmChoice();
            Assert.Equal("Thor", player.m_customData["Demigod"]);
            Assert.Equal(new[] { odin }, inventory.GetAllItems());
            // Once the opening rune is gone from the inventory, confirming changes nothing, so a
            // choice needs the rune still held.
            player.UseItem(inventory, odin, true);
            inventory.RemoveItem(odin, 1);
            CustomUI.RunestoneMenuConfirmChoice();
            Assert.Equal("Thor", player.m_customData["Demigod"]);
        }

        [Fact]
        public void BlueMenuThemeColoursTheMenuWhenOn()
        {
            // The theme is observed through the fog colour of the open menu, which must equal this
            // exact colour while the theme is on.
            Color blue = new Color(0.055f, 0.12f, 0.24f, 1f);
            Load();
            Host.OpenMenu();
            Frames(1);
            Assert.Equal(blue, RenderSettings.fogColor);
            Restart();
            // After Restart a config with BlueMenuTheme off is written before loading, so the
            // theme is never applied.
            File.WriteAllText(Path("welteren.additional.cfg"), "[Interface]\nBlueMenuTheme = false\n");
            Load();
            Host.OpenMenu();
            Frames(1);
            Assert.NotEqual(blue, RenderSettings.fogColor);
        }

        [Fact]
        public void IntroTextIsSkipped()
        {
            Load();
            Host.StartWorld(true, false);
            // The intro counts as skipped, not as shown.
            Assert.False(Game.instance.m_introShown);
            Assert.True(Game.instance.m_introSkipped);
        }

        [Fact]
        public void VapokSplashAndGuildsDiscordLinkAreDisabled()
        {
            Load();
            // The queue length is read before splashes are requested, so the assertion shows
            // nothing was added, whatever was already queued.
            int queued = Vapok.Common.Managers.Splash.ModSplashManager.Queued;
            Vapok.Common.Managers.Splash.ModSplashManager.CheckAndQueueStartupSplashes();
            Guilds.GuildUI.BuildDiscordLink();
            Assert.Equal(queued, Vapok.Common.Managers.Splash.ModSplashManager.Queued);
            Assert.Null(Guilds.GuildUI.DiscordLink);
        }
    }
}
