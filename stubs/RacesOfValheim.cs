// Stand-in for the RacesOfValheim mod: its plug-in with two settings, the race menu, the reset and the selection of a
// race (kept in the local player's "Race"), and the starter ward with its interface.
using BepInEx;
using BepInEx.Configuration;

namespace RacesOfValheim
{
    [BepInPlugin("com.nandor.racesofvalheim", "RacesOfValheim", "1.6.6")]
    public class RacesOfValheim : BaseUnityPlugin
    {
        public static RacesOfValheim Instance;
        public ConfigEntry<bool> RacialStats;
        public ConfigEntry<float> ElfSpeedBonus;
        public bool MenuShown;
        void Awake()
        {
            Instance = this;
            RacialStats = Config.Bind("General", "RacialStats", true, "Apply each race's bonuses.");
            ElfSpeedBonus = Config.Bind("Elf", "SpeedBonus", 0.1f, "Extra run speed of elves.");
        }
        public void ShowRaceSelectionMenu() { MenuShown = true; }
        public void ResetRace() { Player.m_localPlayer?.m_customData.Remove("Race"); }
        void Select(string race) { Player.m_localPlayer.m_customData["Race"] = race; }
        public void SelectHuman() { Select("Human"); }
        public void SelectElf() { Select("Elf"); }
        public void SelectDwarf() { Select("Dwarf"); }
        public void SelectOrc() { Select("Orc"); }
    }

    public static class RaceMenuWard
    {
        public static bool Placed;
        public static void TryPlaceAtSpawn() { Placed = true; }
    }

    public static class RaceMenuWardUI
    {
        public static bool Shown;
        public static void Show() { Shown = true; }
    }
}
