/*
 * Keeps two plugins' configuration in step with a server and patches several game methods through
 * Harmony. ConfigAuthority collects the entries of this plugin's config file, and of a second
 * plugin's if it is loaded. It turns them into a size-limited text snapshot and applies a received
 * snapshot by overwriting, locking and later restoring local values. The static classes each bind
 * settings or resolve target methods, then install prefixes, postfixes or finalizers that reshape
 * the day/night cycle, keep inventory on death, add per-demigod rune items, force a compact gear
 * panel and reroute the Skills button. DayNightCycle's prefixes read its bound entries, so its
 * Bind must run before the patched methods are called.
 */
using System;
using System.Collections.Generic;
using System.Collections;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using HarmonyLib;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using UnityEngine;
using UnityEngine.UI;

namespace DalriFen
{
    /// <summary>
    /// Lifecycle: Discover fills the entry map, then the server calls Snapshot and the client calls
    /// Apply. Enforce reasserts locked values, and Restore puts back the pre-Apply values and save
    /// flags.
    /// </summary>
    public sealed class ConfigAuthority
    {
        /// <summary>
        /// Maps the composite Key(group, section, key) to its live entry; a later AddFile
        /// overwrites rows with the same key.
        /// </summary>
        readonly Dictionary<string, ConfigEntryBase> entries = new Dictionary<string, ConfigEntryBase>();
        /// <summary>
        /// Local serialized value seen before the first Apply touched the entry; later Applys keep
        /// it, so Restore returns to the player's own settings.
        /// </summary>
        readonly Dictionary<ConfigEntryBase, string> originals = new Dictionary<ConfigEntryBase, string>();
        /// <summary>
        /// Server value as reread from the entry after setting it, so comparisons use the entry's
        /// own serialized form.
        /// </summary>
        readonly Dictionary<ConfigEntryBase, string> locked = new Dictionary<ConfigEntryBase, string>();
        /// <summary>
        /// Each file's SaveOnConfigSet as it was before the first Apply.
        /// </summary>
        readonly Dictionary<ConfigFile, bool> saveFlags = new Dictionary<ConfigFile, bool>();
        readonly List<ConfigFile> files = new List<ConfigFile>();
        /// <summary>
        /// Last write time seen per file, used by ReloadServerFiles to skip unchanged files.
        /// </summary>
        readonly Dictionary<ConfigFile, DateTime> stamps = new Dictionary<ConfigFile, DateTime>();
        /// <summary>
        /// applying suppresses the Changed handler while this class writes values itself; active
        /// means locked values are being enforced.
        /// </summary>
        bool applying, active;
        public bool Received { get; private set; }
        public void Discover(BaseUnityPlugin owner)
        {
            AddFile("kag", owner.Config);
            // The second group is added only when that plugin is loaded and has an instance.
            if (Chainloader.PluginInfos.TryGetValue("com.nandor.racesofvalheim", out PluginInfo info) && info.Instance != null)
                AddFile("races", info.Instance.Config);
        }
        /// <summary>
        /// Section and key are Base64-encoded so tabs or newlines inside them cannot break the tab-
        /// and newline-separated packet; for example section "Time" becomes "VGltZQ==".
        /// </summary>
        static string Key(string group, string section, string key) =>
            group + '\t' + Convert.ToBase64String(Encoding.UTF8.GetBytes(section)) + '\t' + Convert.ToBase64String(Encoding.UTF8.GetBytes(key));
        void AddFile(string group, ConfigFile file)
        {
            // The handler is subscribed once per file, but calling AddFile again still refreshes
            // the entry map with any entries bound since.
            if (!files.Contains(file))
            {
                files.Add(file);
                file.SettingChanged += Changed;
            }
            foreach (KeyValuePair<ConfigDefinition, ConfigEntryBase> e in file)
                entries[Key(group, e.Key.Section, e.Key.Key)] = e.Value;
        }
        public bool Manages(ConfigFile file) { return files.Contains(file); }
        public void ReloadServerFiles(bool force)
        {
            foreach (ConfigFile file in files)
            {
                DateTime stamp = File.GetLastWriteTimeUtc(file.ConfigFilePath);
                // Reloads when forced, when the file has never been stamped, or when its write
                // time changed.
                if (force || !stamps.TryGetValue(file, out DateTime old) || old != stamp)
                {
                    file.Reload();
                    // The stamp is read after Reload, so the next check compares against the state
                    // just loaded.
                    stamps[file] = File.GetLastWriteTimeUtc(file.ConfigFilePath);
                }
            }
        }
        public void SetServerValue(string group, string section, string key, string value)
        {
            // Unknown keys throw FormatException without touching any file.
            if (!entries.TryGetValue(Key(group, section, key), out ConfigEntryBase entry)) throw new FormatException("Unknown configuration entry");
            // Parsing first makes a malformed value throw before the entry is changed; the
            // converted result is discarded.
            TomlTypeConverter.ConvertToValue(value, entry.SettingType);
            entry.SetSerializedValue(value);
            entry.ConfigFile.Save();
        }
        public string Snapshot()
        {
            // Each row has four tab-separated fields: group, encoded section, encoded key and
            // encoded value. Ordinal ordering makes the same configuration always produce the same
            // text.
            StringBuilder b = new StringBuilder("KAGCFG2\n");
            foreach (KeyValuePair<string, ConfigEntryBase> e in entries.OrderBy(p => p.Key, StringComparer.Ordinal))
                b.Append(e.Key).Append('\t').Append(Convert.ToBase64String(Encoding.UTF8.GetBytes(e.Value.GetSerializedValue()))).Append('\n');
            string s = b.ToString();
            // 1 << 20 is 1,048,576 characters, the same limit Decode enforces.
            if (s.Length > 1 << 20) throw new InvalidOperationException("Server configuration exceeds 1 MiB");
            return s;
        }
        public static Dictionary<string, string> Decode(string text)
        {
            // Rejects null, oversized or wrongly headed text; the header is 8 characters, which
            // Substring(8) skips.
            if (text == null || text.Length > (1 << 20) || !text.StartsWith("KAGCFG2\n", StringComparison.Ordinal)) throw new FormatException("Invalid configuration packet");
            Dictionary<string,string> d=new Dictionary<string,string>(StringComparer.Ordinal);
            foreach(string line in text.Substring(8).Split('\n')) {
                // The trailing newline leaves an empty final element, which is skipped.
                if(line.Length==0) continue;
                string[] p=line.Split('\t');
                if(p.Length!=4||(p[0]!="kag"&&p[0]!="races")) throw new FormatException("Invalid config row");
                // Decoding section and key only checks that they are valid Base64 and UTF-8; the
                // stored key keeps them encoded so it matches the entry map's keys.
                Encoding.UTF8.GetString(Convert.FromBase64String(p[1]));Encoding.UTF8.GetString(Convert.FromBase64String(p[2]));
                string n=p[0]+'\t'+p[1]+'\t'+p[2];
                if(d.ContainsKey(n)) throw new FormatException("Duplicate configuration key");
                // The returned map goes from the composite key to the plain serialized value.
                d.Add(n, Encoding.UTF8.GetString(Convert.FromBase64String(p[3])));
            }
            return d;
        }
        public void Apply(string text)
        {
            Dictionary<string,string> values=Decode(text);
            // Equal counts plus every local key being present means the two key sets are
            // identical; any difference throws before anything changes.
            if(values.Count!=entries.Count||entries.Keys.Any(k=>!values.ContainsKey(k))) throw new InvalidOperationException("Server/client configuration schema differs. Install matching RacesOfValheim and KAG versions.");
            // Every value is parsed up front so a bad value aborts the whole Apply instead of
            // leaving it half applied.
            foreach(KeyValuePair<string,string> value in values) TomlTypeConverter.ConvertToValue(value.Value, entries[value.Key].SettingType);
            applying=true;
            try {
                // Saving is switched off so server values are not written into local files; the
                // flag is recorded only once, so a second Apply cannot record the already forced
                // false.
                foreach(ConfigFile file in files) { if(!saveFlags.ContainsKey(file)) saveFlags[file]=file.SaveOnConfigSet; file.SaveOnConfigSet=false;}
                foreach(KeyValuePair<string,string> item in values) {
                    ConfigEntryBase entry=entries[item.Key];if(!originals.ContainsKey(entry)) originals[entry]=entry.GetSerializedValue();
                    entry.SetSerializedValue(item.Value);locked[entry]=entry.GetSerializedValue();
                }
                active=true;
                Received=true;
            } finally { applying=false; }
        }
        /// <summary>
        /// Runs on every SettingChanged of a managed file. While values are active, it reverts any
        /// locked entry that now differs from the server value.
        /// </summary>
        void Changed(object sender, SettingChangedEventArgs args)
        {
            if(!active||applying) return;
            string expected;
            if(!locked.TryGetValue(args.ChangedSetting, out expected)) return;
            if(args.ChangedSetting.GetSerializedValue()==expected) return;
            applying=true;
            // applying is set so the revert's own SettingChanged event returns early instead of
            // recursing.
            try { args.ChangedSetting.SetSerializedValue(expected); } finally { applying=false; }
        }
        /// <summary>
        /// Reasserts every locked value and re-disables saving, covering files reloaded from disk
        /// or save flags changed elsewhere.
        /// </summary>
        public void Enforce()
        {
            if(!active) return;
            applying=true;
            try {
                foreach(ConfigFile c in files) c.SaveOnConfigSet=false;
                foreach(KeyValuePair<ConfigEntryBase,string> item in locked) if(item.Key.GetSerializedValue()!=item.Value) item.Key.SetSerializedValue(item.Value);
            } finally { applying=false; }
        }
        public void Restore()
        {
            // active is cleared first so the restoring writes are not reverted by Changed.
            active=false;Received=false;applying=true;
            try {
                foreach(KeyValuePair<ConfigEntryBase,string> item in originals) item.Key.SetSerializedValue(item.Value);
                // Flags are restored after the values, so putting back the originals happens with
                // saving off and writes nothing to disk.
                foreach(KeyValuePair<ConfigFile,bool> flag in saveFlags) flag.Key.SaveOnConfigSet=flag.Value;
                // Clearing lets a later Apply record fresh originals and save flags.
                originals.Clear();locked.Clear();saveFlags.Clear();
            } finally { applying=false; }
        }
    }

    /// <summary>
    /// Replaces the EnvMan methods that set the cycle length, map the time fraction, compute
    /// morning and skip the night, so all four follow the configured day and night lengths.
    /// </summary>
    internal static class DayNightCycle
    {
        static ConfigEntry<int> day, night;
        internal static void Install(Harmony harmony)
        {
            Install(harmony,"FixedUpdate","SetCycle");
            Install(harmony,"RescaleDayFraction","RescaleTime");
            Install(harmony,"GetMorningStartSec","Morning");
            Install(harmony,"SkipToMorning","Sleep");
        }
        static void Install(Harmony harmony,string target,string prefix)
        {
            MethodInfo method=AccessTools.Method(typeof(EnvMan),target)??throw new MissingMethodException(typeof(EnvMan).FullName,target);
            // Priority.Last makes these prefixes run after other prefixes on the same methods.
            harmony.Patch(method,prefix:new HarmonyMethod(typeof(DayNightCycle),prefix){priority=Priority.Last});
            var owned=Harmony.GetPatchInfo(method);
            // Fails loudly if the prefix is not registered under this Harmony instance's own id.
            if(owned==null||!owned.Prefixes.Any(p=>p.owner==harmony.Id&&p.PatchMethod.Name==prefix)) throw new InvalidOperationException("Time patch was not installed: "+target);
        }
        internal static void Bind(ConfigFile config)
        {
            day=config.Bind("Time","DayDurationMinutes",21,new ConfigDescription("Real minutes from dawn to dusk. Server authoritative. Change before starting the world; changing cycle length changes the displayed day number.",new AcceptableValueRange<int>(1,1440)));
            night=config.Bind("Time","NightDurationMinutes",9,new ConfigDescription("Real minutes from dusk to dawn. Server authoritative. Sleeping still skips the night. Change before starting the world.",new AcceptableValueRange<int>(1,1440)));
        }
        /// <summary>
        /// Example: 21 + 9 minutes gives 1800 seconds.
        /// </summary>
        internal static long CycleSeconds{get{return (day.Value+night.Value)*60L;}}
        /// <summary>
        /// Night is split evenly around the cycle start, so dawn sits at this fraction and dusk at
        /// one minus it; with 21 and 9 minutes, 9 / 60 = 0.15, and dusk is at 0.85.
        /// </summary>
        internal static double Dawn{get{return night.Value/(2d*(day.Value+night.Value));}}
        // This mapping preserves Valheim's existing shape: dawn at 0.25 and dusk at 0.75.
        internal static float Rescale(float fraction,double dawn)
        {
            // With dawn 0.15: fraction 0.075 maps to 0.125, 0.5 maps to 0.25 + 0.35 / 0.7 * 0.5 =
            // 0.5, and 0.925 maps to 0.875, so the pieces meet at the boundaries.
            if(fraction<dawn)return (float)(fraction/dawn*0.25);
            if(fraction<=1-dawn)return (float)(0.25+(fraction-dawn)/(1-2*dawn)*0.5);
            return (float)(0.75+(fraction-(1-dawn))/dawn*0.25);
        }
        /// <summary>
        /// This prefix returns void, so the original FixedUpdate still runs with the overwritten
        /// length.
        /// </summary>
        static void SetCycle(ref long ___m_dayLengthSec){___m_dayLengthSec=CycleSeconds;}
        static bool RescaleTime(float __0,ref float __result){__result=Rescale(__0,Dawn);return false;}
        /// <summary>
        /// night * 30 is half the night in seconds, which is the dawn offset; with 9 minutes, day 3
        /// starts at 3 * 1800 + 270 = 5670.
        /// </summary>
        static bool Morning(int __0,ref double __result){__result=__0*CycleSeconds+night.Value*30d;return false;}
        static bool Sleep(ref bool ___m_skipTime,ref double ___m_skipToTime,ref double ___m_timeSkipSpeed)
        {
            // Non-server peers skip the original entirely.
            if(ZNet.instance==null||!ZNet.instance.IsServer())return false;
            double now=ZNet.instance.GetTimeSeconds(),start=night.Value*30d;
            // Finds the first dawn strictly after now. Example: now 2000, start 270, cycle 1800
            // gives floor(0.96) + 1 = 1, so the target is 2070.
            double target=(Math.Floor((now-start)/CycleSeconds)+1)*CycleSeconds+start;
            // Speed is the remaining distance divided by 12, so it grows with the length of the
            // jump.
            ___m_skipTime=true;___m_skipToTime=target;___m_timeSkipSpeed=(target-now)/12d;
            return false;
        }
    }

    // Enabled by default.
    internal static class DeathRules
    {
        /// <summary>
        /// When enabled, forces keep-inventory global keys and suppresses tombstones, and also
        /// suppresses death points and death pins during a death.
        /// </summary>
        static ConfigEntry<bool> keep;
        /// <summary>
        /// Per-thread depth counter that is nonzero only while Player.OnDeath runs with the rule
        /// enabled.
        /// </summary>
        [ThreadStatic] static int dying;
        /// <summary>
        /// Reads as disabled until Bind has run.
        /// </summary>
        static bool Enabled{get{return keep!=null&&keep.Value;}}
        internal static void Bind(ConfigFile config){keep=config.Bind("Death","KeepInventoryOnDeath",true,"Server setting: keep all carried inventory on death, prevent new tombstones and death map markers. Existing graves and pins are not deleted. Skill/food death penalties are unchanged.");}
        internal static void Install(Harmony h)
        {
            // The prefix runs first to raise the depth, and the finalizer runs last and restores
            // it even if OnDeath throws.
            h.Patch(AccessTools.Method(typeof(Player),"OnDeath"),prefix:new HarmonyMethod(typeof(DeathRules),"Begin"){priority=Priority.First},finalizer:new HarmonyMethod(typeof(DeathRules),"End"){priority=Priority.Last});
            Patch(h,AccessTools.Method(typeof(Player),"CreateTombStone"),"NoGrave");
            Patch(h,AccessTools.Method(typeof(PlayerProfile),"SetDeathPoint"),"NoDeathPoint");
            Patch(h,AccessTools.Method(typeof(PlayerProfile),"HaveDeathPoint"),"NoSkull");
            Patch(h,AccessTools.Method(typeof(Minimap),"AddPin"),"NoPin");
            Patch(h,AccessTools.Method(typeof(ZoneSystem),"GetGlobalKey",new[]{typeof(GlobalKeys)}),"KeepKey");
            var permadeath=AccessTools.TypeByName("PassiveTree.Permadeath");
            // The optional item-destroying method is blocked by the same prefix as tombstones, and
            // only when that type exists.
            if(permadeath!=null) Patch(h,AccessTools.Method(permadeath,"DestroyItems"),"NoGrave");
        }
        static void Patch(Harmony h,MethodInfo m,string prefix){if(m==null)throw new MissingMethodException("Death rule target: "+prefix);h.Patch(m,prefix:new HarmonyMethod(typeof(DeathRules),prefix){priority=Priority.First});}
        /// <summary>
        /// Saving the previous depth lets nested deaths unwind correctly.
        /// </summary>
        static void Begin(out int __state){__state=dying;if(Enabled)dying++;}
        static void End(int __state){dying=__state;}
        static bool NoGrave(){return !Enabled;}
        /// <summary>
        /// Death points are blocked only during OnDeath; other callers run normally.
        /// </summary>
        static bool NoDeathPoint(){return !Enabled||dying==0;}
        /// <summary>
        /// While enabled, the death-point skull never shows, whether or not a death is in progress.
        /// </summary>
        static bool NoSkull(ref bool __result){if(!Enabled)return true;__result=false;return false;}
        /// <summary>
        /// __1 is the pin type argument; only Death pins added during OnDeath are suppressed, with
        /// a null result.
        /// </summary>
        static bool NoPin(Minimap.PinType __1, ref Minimap.PinData __result){if(!Enabled||dying==0||__1!=Minimap.PinType.Death)return true;__result=null;return false;}
        /// <summary>
        /// The keep-inventory key reads true and both deletion keys read false; all other keys use
        /// the original.
        /// </summary>
        static bool KeepKey(GlobalKeys __0,ref bool __result){if(!Enabled)return true;if(__0==GlobalKeys.DeathKeepInventory){__result=true;return false;}if(__0==GlobalKeys.DeathDeleteItems||__0==GlobalKeys.DeathDeleteUnequipped){__result=false;return false;}return true;}
    }

    internal static class DemigodRunes
    {
        /// <summary>
        /// All three types are resolved by name; when the UI type is absent, Install returns and
        /// nothing is patched.
        /// </summary>
        static Type ui,demigod,configs;static Action<string> log;static ItemDrop.ItemData usedRune;
        static string selectedClass;static bool opening,registered;
        /// <summary>
        /// Maps a rune prefab name to its demigod name; Add throws on a duplicate prefab.
        /// </summary>
        static readonly Dictionary<string,string> classes=new Dictionary<string,string>(StringComparer.Ordinal);
        static IList Defaults{get{return (IList)AccessTools.Property(demigod,"DemigodDefaults").GetValue(null,null);}}
        static string Name(object entry){return (string)AccessTools.Property(entry.GetType(),"Name").GetValue(entry,null);}
        static bool Hidden(object entry){return (bool)AccessTools.Property(entry.GetType(),"Hidden").GetValue(entry,null);}
        internal static string PrefabName(string name){return "KAG_Rune_"+name;}
        /// <summary>
        /// Returns the position in the full defaults list, counting hidden entries, of the first
        /// visible entry with that name, or -1.
        /// </summary>
        static int Index(string name)
        {
            IList defaults=Defaults;
            for(int i=0;i<defaults.Count;i++) if(Name(defaults[i])==name&&!Hidden(defaults[i])) return i;
            return -1;
        }
        internal static void Install(Harmony harmony,Action<string> logger)
        {
            ui=AccessTools.TypeByName("NorseDemigods.CustomUI");
            if(ui==null)return;
            log=logger;demigod=AccessTools.TypeByName("NorseDemigods.Demigod");
            configs=AccessTools.TypeByName("NorseDemigods.Configs");
            // Register runs after the other plugin adds its items, so the base runestone already
            // exists to clone.
            Hook(harmony,AccessTools.TypeByName("NorseDemigods.NorseDemigods"),"AddCustomItems",null,"Register");
            Hook(harmony,ui,"RunestoneMenuOpen","BeforeOpen","AfterOpen");
            Hook(harmony,ui,"BuildRunestoneMenu",null,"HideDropdown");
            Hook(harmony,ui,"RunestoneMenuUpdatePage","LockPage",null);
            Hook(harmony,ui,"RunestoneMenuChooseDemigod","ValidChoice",null);
            Hook(harmony,ui,"RunestoneMenuConfirmChoice","ValidChoice",null);
            Hook(harmony,ui,"RunestoneDemigodChosen","ConsumeRune",null);
            Hook(harmony,typeof(Humanoid),"UseItem","UseRune",null);
        }
        static void Hook(Harmony harmony,Type type,string name,string pre,string post)
        {
            MethodInfo m=AccessTools.Method(type,name)??throw new MissingMethodException(type.FullName,name);
            // Prefixes run first and postfixes last; a missing method throws.
            harmony.Patch(m,pre==null?null:new HarmonyMethod(typeof(DemigodRunes),pre){priority=Priority.First},post==null?null:new HarmonyMethod(typeof(DemigodRunes),post){priority=Priority.Last});
        }
        static void Register()
        {
            // registered makes a second call a no-op.
            if(registered)return;
            if(ItemManager.Instance.GetItem("DemigodRunestone")==null)throw new InvalidOperationException("DemigodRunestone is not registered.");
            foreach(object entry in Defaults)
            {
                if(Hidden(entry))continue;
                string name=Name(entry);
                string prefab=PrefabName(name);
                // One rune is cloned from DemigodRunestone for each visible default, costing one
                // Stone and one Resin.
                CustomItem item=new CustomItem(prefab,"DemigodRunestone",new ItemConfig{
                    Name="Rune "+name,Description="Use to read about "+name+" and choose this demigod.",Amount=1,
                    Requirements=new[]{
                        new RequirementConfig("Stone",1,0,true),
                        new RequirementConfig("Resin",1,0,true)
                    }
                });
                if(!ItemManager.Instance.AddItem(item))throw new InvalidOperationException("Cannot register "+prefab);
                classes.Add(prefab,name);
                log("Registered Rune "+name+": "+prefab);
            }
            registered=true;
        }
        static bool UseRune(Humanoid __instance,ItemDrop.ItemData item)
        {
            string cls;
            // Non-rune items fall through to the original UseItem.
            if(item==null||item.m_dropPrefab==null||!classes.TryGetValue(item.m_dropPrefab.name,out cls))return true;
            // A rune used by anyone but the local player, or no longer in the inventory, is
            // swallowed without opening anything.
            if(__instance!=Player.m_localPlayer||!__instance.GetInventory().ContainsItem(item))return false;
            if(Index(cls)<0) return false;
            usedRune=item;selectedClass=cls;opening=true;
            // opening tells BeforeOpen to keep the rune and class just set; finally clears it even
            // if the menu throws.
            try{AccessTools.Method(ui,"RunestoneMenuOpen").Invoke(null,null);}finally{opening=false;}
            return false;
        }
        static void BeforeOpen()
        {
            // When the menu opens normally, the first visible demigod is selected and a plain
            // runestone is chosen as the item to consume.
            if(opening)return;
            usedRune=null;selectedClass=null;
            foreach(object entry in Defaults) if(!Hidden(entry)){selectedClass=Name(entry);break;}
            if(Player.m_localPlayer!=null) usedRune=Player.m_localPlayer.GetInventory()
                .GetAllItems().Find(i=>i.m_dropPrefab!=null&&i.m_dropPrefab.name=="DemigodRunestone");
        }
        static void AfterOpen()
        {
            // Owner is set before the page jump and dropdown hiding.
            AccessTools.Property(ui,"Owner").SetValue(null,Player.m_localPlayer,null);
            int index=Index(selectedClass);
            if(index>=0) AccessTools.Method(ui,"RunestoneMenuUpdatePage").Invoke(null,new object[]{index});
            HideDropdown();
        }
        static void HideDropdown()
        {
            GameObject panel=(GameObject)AccessTools.Field(ui,"RunestoneMenuPanel").GetValue(null);
            if(panel==null)return;
            foreach(Dropdown dropdown in panel.GetComponentsInChildren<Dropdown>(true)) dropdown.gameObject.SetActive(false);
        }
        static void LockPage(ref int __0)
        {
            // Any requested page is replaced by the selected demigod's index, so the menu cannot
            // be paged away from it.
            int index=Index(selectedClass);
            if(index>=0) __0=index;
        }
        /// <summary>
        /// Blocks choosing and confirming unless the rune is still held and the demigod is enabled,
        /// then pins the page to the selected index.
        /// </summary>
        static bool ValidChoice()
        {
            Player player=Player.m_localPlayer;int index=Index(selectedClass);
            if(player==null||usedRune==null||!player.GetInventory().ContainsItem(usedRune)||index<0) return false;
            object entry=Defaults[index];
            if((bool)AccessTools.Method(demigod,"IsDemigodDisabled").Invoke(null,new object[]{entry}))return false;
            AccessTools.Field(ui,"RunestoneMenuPage").SetValue(null,index);
            return true;
        }
        static bool ConsumeRune()
        {
            // With no selection the original runs; otherwise the original is replaced entirely.
            if(selectedClass==null)return true;
            object config=AccessTools.Field(configs,"RunestoneConsumable").GetValue(null);
            // One item is removed only when the other plugin's consumable setting is on and the
            // rune is still in the inventory.
            if((bool)AccessTools.Property(config.GetType(),"Value").GetValue(config,null)&&Player.m_localPlayer!=null&&usedRune!=null&&Player.m_localPlayer.GetInventory().ContainsItem(usedRune))
                Player.m_localPlayer.GetInventory().RemoveItem(usedRune,1);
            // The state is cleared so the next menu opening starts fresh.
            usedRune=null;selectedClass=null;return false;
        }
    }

    /// <summary>
    /// Forces the equipment module to report compact, hides the fold tab, settings button and
    /// settings after each SyncFold and Tick, and blocks ToggleSettings; any missing type, field or
    /// method throws during Install.
    /// </summary>
    internal static class GearInterface
    {
        static FieldInfo foldTab,settingsButton,settings;
        internal static void Install(Harmony harmony)
        {
            Type sheet=AccessTools.TypeByName("PassiveTree.Gear.Sheet"),module=AccessTools.TypeByName("PassiveTree.Gear.Module");
            if(sheet==null||module==null)throw new MissingMemberException("PathOfValheiman equipment interface");
            foldTab=Field(sheet,"foldTab");settingsButton=Field(sheet,"settingsButton");settings=Field(sheet,"settings");
            harmony.Patch(Method(module,"get_Compact"),prefix:new HarmonyMethod(typeof(GearInterface),"Compact"){priority=Priority.First});
            foreach(string m in new[]{"SyncFold","Tick"}) harmony.Patch(Method(sheet,m),postfix:new HarmonyMethod(typeof(GearInterface),"HideControls"){priority=Priority.Last});
            harmony.Patch(Method(sheet,"ToggleSettings"),prefix:new HarmonyMethod(typeof(GearInterface),"BlockSettings"){priority=Priority.First});
        }
        static FieldInfo Field(Type type,string name){return AccessTools.Field(type,name)??throw new MissingFieldException(type.FullName,name);}
        static MethodInfo Method(Type type,string name){return AccessTools.Method(type,name)??throw new MissingMethodException(type.FullName,name);}            
        static bool Compact(ref bool __result){__result=true;return false;}
        static bool BlockSettings(){return false;}
        static void HideControls(object __instance){Hide(foldTab.GetValue(__instance));Hide(settingsButton.GetValue(__instance));Hide(settings.GetValue(__instance));}
        /// <summary>
        /// Accepts either a GameObject or a Component, and deactivates only objects that are still
        /// active.
        /// </summary>
        static void Hide(object value){GameObject g=value as GameObject; if(g==null&&value is Component)g=((Component)value).gameObject;if(g!=null&&g.activeSelf)g.SetActive(false);}
    }

    internal static class SkillsButton
    {
        /// <summary>
        /// Cached at Install so OpenTree needs no lookup.
        /// </summary>
        static MethodInfo toggle;
        internal static void Install(Harmony harmony)
        {
            Type window=AccessTools.TypeByName("PassiveTree.UI.TreeWindow")??throw new MissingMemberException("PassiveTree.UI.TreeWindow");
            toggle=AccessTools.Method(window,"Toggle")??throw new MissingMethodException(window.FullName,"Toggle");
            MethodInfo open=AccessTools.Method(typeof(InventoryGui),"OnOpenSkills")??throw new MissingMethodException(typeof(InventoryGui).FullName,"OnOpenSkills");
            // The inventory's Skills button opens the passive tree instead of the game's skills dialog.
            harmony.Patch(open,prefix:new HarmonyMethod(typeof(SkillsButton),"OpenTree"){priority=Priority.First});
        }
        /// <summary>
        /// Toggle is invoked as a static method with no arguments; returning false skips the
        /// original dialog.
        /// </summary>
        static bool OpenTree(){toggle.Invoke(null,null);return false;}
    }
}
