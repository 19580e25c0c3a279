// Stand-in for the NorseDemigods mod: its runestone item, the demigods (one hidden), its settings and the runestone
// menu that gives the menu's owner a demigod.
using System.Collections.Generic;
using System.IO;
using BepInEx;
using BepInEx.Configuration;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using UnityEngine;
using UnityEngine.UI;

namespace NorseDemigods
{
    public static class NorseDemigods
    {
        public static void AddCustomItems()
        {
            ItemManager.Instance.AddItem(new CustomItem("DemigodRunestone", "Stone", new ItemConfig { Name = "Demigod Runestone" }));
        }
    }

    public class Demigod
    {
        public string Name { get; }
        public bool Hidden { get; }
        Demigod(string name, bool hidden) { Name = name; Hidden = hidden; }
        public static List<Demigod> DemigodDefaults { get; } = new List<Demigod>
        {
            new Demigod("Odin", false), new Demigod("Loki", true), new Demigod("Thor", false), new Demigod("Freyja", false)
        };
        public static readonly HashSet<string> Disabled = new HashSet<string>();
        public static bool IsDemigodDisabled(Demigod demigod) { return Disabled.Contains(demigod.Name); }
    }

    public static class Configs
    {
        public static ConfigEntry<bool> RunestoneConsumable = new ConfigFile(Path.Combine(Paths.ConfigPath, "NorseDemigods.cfg"), false)
            .Bind("Runestone", "RunestoneConsumable", true, "Choosing a demigod uses up the runestone.");
    }

    public static class CustomUI
    {
        public static Player Owner { get; set; }
        public static GameObject RunestoneMenuPanel;
        public static int RunestoneMenuPage;
        public static bool Confirming;
        public static void RunestoneMenuOpen()
        {
            if (RunestoneMenuPanel == null) BuildRunestoneMenu();
            RunestoneMenuPanel.SetActive(true);
            RunestoneMenuUpdatePage(0);
        }
        public static void BuildRunestoneMenu()
        {
            RunestoneMenuPanel = new GameObject("RunestoneMenu");
            GameObject dropdown = new GameObject("Dropdown");
            dropdown.transform.parent = RunestoneMenuPanel.transform;
            dropdown.AddComponent<Dropdown>();
        }
        public static void RunestoneMenuUpdatePage(int page) { RunestoneMenuPage = page; }
        public static void RunestoneMenuChooseDemigod() { Confirming = true; }
        public static void RunestoneMenuConfirmChoice()
        {
            Confirming = false;
            Owner.m_customData["Demigod"] = Demigod.DemigodDefaults[RunestoneMenuPage].Name;
            RunestoneDemigodChosen();
            RunestoneMenuPanel.SetActive(false);
        }
        public static void RunestoneDemigodChosen()
        {
            if (!Configs.RunestoneConsumable.Value) return;
            ItemDrop.ItemData stone = Owner.GetInventory().GetAllItems().Find(i => i.m_dropPrefab != null && i.m_dropPrefab.name == "DemigodRunestone");
            if (stone != null) Owner.GetInventory().RemoveItem(stone, 1);
        }
    }
}
