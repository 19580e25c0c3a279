/*
 * Turns race choice into a server-side assignment and syncs configuration and recipes from the
 * server to each client. Awake binds settings, installs Harmony patches and registers console
 * commands; Update runs Tick about once per real second. Tick resets per-session state whenever
 * the ZNet instance changes and re-registers the routed RPC handlers on each new ZRoutedRpc. On
 * the server it reloads changed files and walks the peers; on a client it keeps sending Hello and
 * enforces the received config. The handshake runs Hello, then config, recipes and race
 * assignment, then two acks; the assigned race is applied through the race type's Reset and Select
 * methods while the applying flag is set.
 */
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using Steamworks;
using UnityEngine;
using UnityEngine.UI;

namespace DalriFen
{
    /// <summary>
    /// The hard dependencies make BepInEx load the race mod and Jotunn first and refuse to load
    /// this plugin without them; the soft ones only affect load order when those plugins are
    /// present.
    /// </summary>
    [BepInPlugin(Guid, "DalriFen", Version)]
    [BepInDependency("com.nandor.racesofvalheim", BepInDependency.DependencyFlags.HardDependency)]
    [BepInDependency("treextr.pathofvalheiman", BepInDependency.DependencyFlags.SoftDependency)]
    [BepInDependency("adrian.valheim.guilds", BepInDependency.DependencyFlags.SoftDependency)]
    [BepInDependency("NorseDemigods", BepInDependency.DependencyFlags.SoftDependency)]
    [BepInDependency("vapok.mods.adventurebackpacks", BepInDependency.DependencyFlags.SoftDependency)]
    [BepInDependency("com.jotunn.jotunn", BepInDependency.DependencyFlags.HardDependency)]
    public sealed class Plugin : BaseUnityPlugin
    {
        /// <summary>
        /// Also used as the Harmony id, so UnpatchSelf in OnDestroy removes only the patches made
        /// under this id.
        /// </summary>
        public const string Guid = "welteren.additional";
        public const string Version = "1.5.0";
        /// <summary>
        /// Hello and both ack handlers compare this string exactly; a peer sending anything else is
        /// ignored, never becomes verified, and is disconnected after the grace period when
        /// RequireClientMod is on.
        /// </summary>
        private const string NetworkVersion = "1.5.0";
        /// <summary>
        /// Both sides must register these exact names; every handler takes a single string
        /// argument.
        /// </summary>
        private const string HelloRpc = "KAGAdditional_Hello_v1";
        private const string AssignRpc = "KAGAdditional_Assign_v1";
        private const string ConfigRpc = "KAGAdditional_Config_v2";
        private const string AdminRpc = "KAGAdditional_Admin_v2";
        private const string ReplyRpc = "KAGAdditional_Reply_v2";
        private const string ConfigAckRpc = "KAGAdditional_ConfigAck_v2";
        private const string RecipesRpc = "KAGAdditional_Recipes_v3";
        private const string RecipesAckRpc = "KAGAdditional_RecipesAck_v3";
        private const string Discord = "https://discord.gg/ExampleInvite";
        /// <summary>
        /// Static Harmony patch methods have no plugin instance, so they reach state through this
        /// field; it is null before Awake and after OnDestroy, which the guards check.
        /// </summary>
        internal static Plugin One;
        private Harmony harmony;
        private Type raceType;
        private object raceInstance;
        /// <summary>
        /// The ZRoutedRpc the handlers are registered on; a mismatch with the current instance
        /// triggers re-registration, and null blocks every outgoing call.
        /// </summary>
        private ZRoutedRpc registered;
        /// <summary>
        /// The ZNet instance that the per-session collections below belong to.
        /// </summary>
        private ZNet session;
        /// <summary>
        /// Deadlines on Time.realtimeSinceStartup for the one-second tick, the three-second Hello
        /// repeat and the three-second race reapply throttle.
        /// </summary>
        private float nextTick;
        private float nextRequest;
        private float nextApply;
        /// <summary>
        /// Canonical race for the local character; null until the server answers, or on a host
        /// until the local Steam ID resolves, and Tick applies nothing while it is null.
        /// </summary>
        private string assigned;
        /// <summary>
        /// True only inside ApplyRace, which is the sole window in which SelectionGuard lets the
        /// race mod's Reset and Select methods run.
        /// </summary>
        private bool applying;
        /// <summary>
        /// Reapplication is forced when the local Player object differs from this one, for example
        /// after a respawn or a character switch.
        /// </summary>
        private Player lastPlayer;
        private string assignmentFile;
        /// <summary>
        /// Last write time of the assignment file, so ReloadAssignments parses again only after the
        /// file changes.
        /// </summary>
        private DateTime fileStamp;
        private RaceAssignments assignments = new RaceAssignments();
        private ConfigEntry<bool> requireClients;
        private ConfigEntry<int> graceSeconds;
        private ConfigEntry<float> logoOffset;
        private Sprite logo;
        private Texture2D logoTexture;
        private bool ready;
        /// <summary>
        /// Real time when a peer was first seen or last sent a changed payload; the disconnect
        /// grace period is measured from this value.
        /// </summary>
        private readonly Dictionary<long, float> firstSeen = new Dictionary<long, float>();
        /// <summary>
        /// Peers that sent a matching Hello and whose socket name produced a SteamID64; config,
        /// recipes, admin rights and acks are granted only to these.
        /// </summary>
        private readonly HashSet<long> verified = new HashSet<long>();
        /// <summary>
        /// Each logo transform's original anchored position, so the offset is always applied from
        /// the baseline and never adds up across calls.
        /// </summary>
        private readonly Dictionary<RectTransform, Vector2> logoPositions = new Dictionary<RectTransform, Vector2>();
        /// <summary>
        /// Admin flag taken from the first character of the last config payload accepted from the
        /// server.
        /// </summary>
        private bool clientAdmin;
        private readonly ConfigAuthority authority = new ConfigAuthority();
        private string configSnapshot;
        /// <summary>
        /// Last payload sent per peer; a resend happens only when the payload differs, and it
        /// clears that peer's ack.
        /// </summary>
        private readonly Dictionary<long, string> sentConfig = new Dictionary<long, string>();
        private readonly HashSet<long> configConfirmed = new HashSet<long>();
        private readonly Dictionary<long, string> sentRecipes = new Dictionary<long, string>();
        private readonly HashSet<long> recipesConfirmed = new HashSet<long>();
        private RecipeAuthority recipes;
        /// <summary>
        /// Recipe payload the client last acknowledged, so each distinct payload is acked once.
        /// </summary>
        private string recipeAck;
        /// <summary>
        /// Looked up once by reflection; ServerPeerId yields 0 when no RPC instance is registered,
        /// and callers treat 0 as no server to talk to.
        /// </summary>
        private static readonly MethodInfo ServerPeerMethod = AccessTools.Method(typeof(ZRoutedRpc), "GetServerPeerID");
        private long ServerPeerId { get { return registered != null ? (long)ServerPeerMethod.Invoke(registered, null) : 0L; } }

        /// <summary>
        /// Order matters: settings are bound before the helpers install, Harmony exists before any
        /// Patch call, and ready is set last. Patch and NeedType throw on a missing target, so a
        /// failure anywhere in Awake leaves ready false and Update never ticks.
        /// </summary>
        private void Awake()
        {
            One = this;
            DayNightCycle.Bind(Config);
            DeathRules.Bind(Config);
            MenuTheme.Bind(Config);
            logoOffset = Config.Bind("Interface", "LogoOffsetDown", 60f, "Move the main-menu logo down in UI units. Positive = lower. Restart the game after editing.");
            requireClients = Config.Bind("Server", "RequireClientMod", true, "Disconnect peers that do not complete the DalriFen version handshake. Server setting only.");
            graceSeconds = Config.Bind("Server", "HandshakeTimeoutSeconds", 60, new ConfigDescription("Seconds allowed after a peer joins. Server setting only.", new AcceptableValueRange<int>(20, 300)));
            assignmentFile = Path.Combine(BepInEx.Paths.ConfigPath, "DalriFen.races.yml");
            // The template is written only when the file is absent, so an edited file is never
            // overwritten.
            if (!File.Exists(assignmentFile)) File.WriteAllText(assignmentFile, RaceAssignments.Template());
            recipes = new RecipeAuthority(Path.Combine(BepInEx.Paths.ConfigPath, "DalriFen.recipes.yml"),
                text => Logger.LogInfo(text));
            harmony = new Harmony(Guid);
            DeathRules.Install(harmony);
            // Every loaded assembly that contains the splash manager type gets its startup check
            // blocked; if no assembly has it, nothing is patched.
            foreach (Assembly assembly in AppDomain.CurrentDomain.GetAssemblies())
            {
                Type splashManager = assembly.GetType("Vapok.Common.Managers.Splash.ModSplashManager", false);
                if (splashManager != null)
                {
                    Patch(splashManager, "CheckAndQueueStartupSplashes", nameof(Block), null);
                    Logger.LogInfo("Vapok automatic startup splash disabled: " + assembly.GetName().Name);
                }
            }
            MenuTheme.Install(harmony);
            Patch(typeof(Game), "ShowIntro", nameof(SkipTextIntro), null);
            DemigodRunes.Install(harmony, message => Logger.LogInfo(message));
            // The guild UI is optional; only its link builder is blocked, and only when the type
            // exists.
            Type guild = AccessTools.TypeByName("Guilds.GuildUI");
            if (guild != null) { Patch(guild, "BuildDiscordLink", nameof(Block), null); Logger.LogInfo("Guilds: Northarun Discord link hidden."); }
            DayNightCycle.Install(harmony);
            Logger.LogInfo("Day/night hooks installed and verified. Config: [Time] DayDurationMinutes / NightDurationMinutes.");
            raceType = AccessTools.TypeByName("RacesOfValheim.RacesOfValheim");
            // Throwing here stops Awake before ready is set, so none of the race logic runs
            // without the race mod.
            if (raceType == null) throw new InvalidOperationException("RacesOfValheim 1.6.6 is required.");
            Patch(raceType, "ShowRaceSelectionMenu", nameof(Block), null);
            Patch(raceType, "ResetRace", nameof(SelectionGuard), null);
            // Together with the ResetRace patch, every per-race Select method is gated by
            // SelectionGuard, so only ApplyRace can change the race.
            foreach (string race in RaceAssignments.Names)
                Patch(raceType, "Select" + RaceAssignments.Canonical(race), nameof(SelectionGuard), null);
            Patch(NeedType("RacesOfValheim.RaceMenuWard"), "TryPlaceAtSpawn", nameof(Block), null);
            Patch(NeedType("RacesOfValheim.RaceMenuWardUI"), "Show", nameof(Block), null);
            Type gameLogo = AccessTools.TypeByName("PassiveTree.UI.GameLogo");
            // The passive-tree hooks are installed only when its logo type exists; once it does,
            // the other tree types are required, and NeedType throws if any is missing.
            if (gameLogo != null)
            {
                GearInterface.Install(harmony);
                SkillsButton.Install(harmony);
                Patch(gameLogo, "Ours", nameof(LogoPrefix), null);
                Patch(gameLogo, "Apply", null, nameof(LogoPositionPostfix));
                Patch(NeedType("PassiveTree.UI.MenuDiscord"), "Add", null, nameof(DiscordPostfix));
                Patch(NeedType("PassiveTree.UI.TreeWindow"), "BuildTopBar", null, nameof(TreePostfix));
                Type wizard = NeedType("PassiveTree.UI.SetupWizard");
                Patch(wizard, "MaybeShow", nameof(WizardGuard), null);
                Patch(wizard, "Build", nameof(Block), null);
                Patch(wizard, "OpenForTest", nameof(Block), null);
                Type admin = NeedType("PassiveTree.DifficultyAdmin");
                // The tree mod's admin checks are redirected to this plugin's server-side admin
                // test and to the client's received admin flag.
                Patch(admin, "SenderCanEdit", nameof(PathAdminGuard), null);
                Patch(admin, "get_CanEdit", nameof(PathCanEdit), null);
                // These handlers run only when PathServerMessage accepts the sender as the server.
                Patch(NeedType("PassiveTree.ConfigSync"), "OnApply", nameof(PathServerMessage), null);
                Patch(admin, "ReceiveRole", nameof(PathServerMessage), null);
                Patch(admin, "ReceiveState", nameof(PathServerMessage), null);
                Logger.LogInfo("PathOfValheiman hooks enabled: logo, Discord, tree Settings and BuildsManager buttons.");
            }
            authority.Discover(this);
            // Authority discovery runs first, so ConfigSaveGuard can ask whether a file is managed
            // as soon as saves are intercepted.
            Patch(typeof(ConfigFile), "Save", nameof(ConfigSaveGuard), null);
            RegisterCommands();
            ready = true;
            Logger.LogInfo("DalriFen 1.5.0 loaded. Race selection and automatic starter altar disabled.");
            Logger.LogInfo("Server assignment file: " + assignmentFile);
        }

        private static Type NeedType(string name)
        {
            // Throws MissingMemberException instead of returning null, so a missing required type
            // aborts Awake.
            return AccessTools.TypeByName(name) ?? throw new MissingMemberException(name);
        }

        /// <summary>
        /// Prefixes get Priority.First so they run before other mods' prefixes and can skip the
        /// original; postfixes get Priority.Last so they see the final state. A missing method
        /// throws and aborts Awake.
        /// </summary>
        private void Patch(Type type, string method, string prefix, string postfix)
        {
            MethodInfo target = AccessTools.Method(type, method);
            if (target == null) throw new MissingMethodException(type.FullName, method);
            harmony.Patch(target,
                prefix != null ? new HarmonyMethod(typeof(Plugin), prefix) { priority = Priority.First } : null,
                postfix != null ? new HarmonyMethod(typeof(Plugin), postfix) { priority = Priority.Last } : null);
            Logger.LogInfo("Bound " + type.FullName + "." + method);
        }

        /// <summary>
        /// A Harmony prefix returning false skips the original method; on methods with a return
        /// value the result keeps its default.
        /// </summary>
        private static bool Block() { return false; }

        private static bool SkipTextIntro(Game __instance)
        {
            // Calls Game.SkipIntro through reflection in place of the original ShowIntro.
            AccessTools.Method(typeof(Game), "SkipIntro").Invoke(__instance, null);
            return false;
        }

        /// <summary>
        /// Lets the original run only while ApplyRace has set applying, so menu clicks or other
        /// callers cannot change the race.
        /// </summary>
        private static bool SelectionGuard() { return One != null && One.applying; }

        private static bool ConfigSaveGuard(ConfigFile __instance)
        {
            // Saving goes ahead when there is no plugin, no world, the game is hosting, or the
            // file is not managed; it is blocked only for managed files while connected as a
            // client.
            return One == null || ZNet.instance == null || ZNet.instance.IsServer() ||
                   !One.authority.Manages(__instance);
        }

        private static bool WizardGuard(ref bool __result)
        {
            // Forces MaybeShow to report false and skips it, so the setup wizard never opens.
            __result = false;
            return false;
        }

        private static bool PathAdminGuard(long __0, ref bool __result)
        {
            // The first argument is the sender's peer id; only a verified peer that ZNet lists as
            // admin passes.
            __result = One != null && One.IsServerAdmin(__0);
            return false;
        }

        private static bool PathCanEdit(ref bool __result)
        {
            // The host can always edit, and a client can edit only after the server's config
            // payload flagged it as admin.
            __result = ZNet.instance != null && (ZNet.instance.IsServer() || (One != null && One.clientAdmin));
            return false;
        }

        /// <summary>
        /// Used both as a Harmony prefix and directly by this plugin's own handlers; any sender
        /// that RaceAssignments.TrustedServer rejects makes the handler return early.
        /// </summary>
        private static bool PathServerMessage(long __0)
        {
            return One != null && ZNet.instance != null && RaceAssignments.TrustedServer(ZNet.instance.IsServer(), __0, One.ServerPeerId);
        }

        private void Update()
        {
            // Time.realtimeSinceStartup ignores timeScale, so the one-second cadence keeps going
            // while the game is paused.
            if (!ready || Time.realtimeSinceStartup < nextTick) return;
            nextTick = Time.realtimeSinceStartup + 1f;
            // Exceptions are logged and swallowed, so one failing tick does not stop later ticks.
            try { Tick(); }
            catch (Exception exception) { Logger.LogError("KAG update: " + exception); }
        }

        private void Tick()
        {
            ZNet net = ZNet.instance;
            // Outside a world, the managed config is restored and all session state is dropped, so
            // the next connection starts clean.
            if (net == null)
            {
                authority.Restore();
                recipes.Reset(); recipeAck = null;
                sentRecipes.Clear(); recipesConfirmed.Clear();
                clientAdmin = false;
                sentConfig.Clear(); configConfirmed.Clear(); configSnapshot = null;
                session = null; registered = null; assigned = null; lastPlayer = null;
                verified.Clear(); firstSeen.Clear(); return;
            }
            // A new ZNet instance means a new session; the same reset runs, the timers are zeroed
            // so Hello goes out on the first eligible tick, and a server force-reloads both files.
            if (session != net)
            {
                authority.Restore();
                recipes.Reset(); recipeAck = null;
                sentRecipes.Clear(); recipesConfirmed.Clear();
                clientAdmin = false;
                sentConfig.Clear(); configConfirmed.Clear(); configSnapshot = null;
                session = net; registered = null; assigned = null; lastPlayer = null;
                verified.Clear(); firstSeen.Clear(); nextRequest = 0f; nextApply = 0f;
                if (net.IsServer()) { ReloadAssignments(true); ReloadServerConfig(true); }
            }
            // Each new ZRoutedRpc starts with no handlers, so all eight are registered again on
            // it.
            if (ZRoutedRpc.instance != null && registered != ZRoutedRpc.instance)
            {
                registered = ZRoutedRpc.instance;
                registered.Register<string>(HelloRpc, ReceiveHello);
                registered.Register<string>(AssignRpc, ReceiveAssignment);
                registered.Register<string>(ConfigRpc, ReceiveConfig);
                registered.Register<string>(AdminRpc, ReceiveAdmin);
                registered.Register<string>(ReplyRpc, ReceiveReply);
                registered.Register<string>(ConfigAckRpc, ReceiveConfigAck);
                registered.Register<string>(RecipesRpc, ReceiveRecipes);
                registered.Register<string>(RecipesAckRpc, ReceiveRecipesAck);
            }
            if (net.IsServer())
            {
                ReloadAssignments(false);
                ReloadServerConfig(false);
                // The snapshot is rebuilt every tick, so SendConfig in ServerPeers compares
                // against current values, and any change reaches verified peers within a second.
                configSnapshot = authority.Snapshot();
                recipes.ServerTick(false);
                ServerPeers();
                // A listen-server host has no peer entry for itself, so it looks up its own race
                // from the local Steam ID.
                if (!net.IsDedicated()) assigned = assignments.ForPlayer(LocalSteamId());
            }
            else if (registered != null && Time.realtimeSinceStartup >= nextRequest && ServerPeerId != 0L)
            {
                // Hello repeats every three seconds for the whole session; the server answers with
                // config and recipes only when they changed, but resends the assignment every
                // time.
                nextRequest = Time.realtimeSinceStartup + 3f;
                registered.InvokeRoutedRPC(ServerPeerId, HelloRpc, NetworkVersion);
            }

            if (!net.IsServer())
            {
                // A client reasserts the server's config and recipes on every tick.
                authority.Enforce();
                recipes.Tick();
                // ReceiveRecipes clears recipeAck, so a payload that was accepted again is
                // acknowledged again even if its text is the same.
                if (recipes.Received && recipeAck != recipes.Payload && registered != null && ServerPeerId != 0L)
                {
                    registered.InvokeRoutedRPC(ServerPeerId, RecipesAckRpc, NetworkVersion);
                    recipeAck = recipes.Payload;
                }
            }

            Player player = Player.m_localPlayer;
            // Clearing lastPlayer makes the next spawned character get the race reapplied.
            if (player == null) { lastPlayer = null; return; }
            // On a client nothing is applied until the server's config has also arrived.
            if (assigned == null || (!net.IsServer() && !authority.Received)) return;
            string current;
            player.m_customData.TryGetValue("Race", out current);
            // For example, a custom data Race of "Elf" against an assigned "Dwarf" triggers
            // ApplyRace; attempts are then spaced at least three seconds apart until the values
            // match.
            if (lastPlayer != player || current != assigned)
            {
                if (Time.realtimeSinceStartup >= nextApply)
                {
                    nextApply = Time.realtimeSinceStartup + 3f;
                    ApplyRace(player, assigned);
                    lastPlayer = player;
                }
            }
        }

        private void ReloadAssignments(bool force)
        {
            // The stamp is stored before parsing, so a broken file is not parsed again every tick;
            // it is retried only after it changes or on a forced reload.
            DateTime stamp = File.GetLastWriteTimeUtc(assignmentFile);
            if (!force && stamp == fileStamp) return;
            fileStamp = stamp;
            try
            {
                assignments = RaceAssignments.Parse(File.ReadAllText(assignmentFile));
                Logger.LogInfo("Loaded server race assignments: " + assignments.Count + " SteamID64 entries. Unlisted players: Human.");
            }
            catch (Exception exception) { Logger.LogError("Invalid race file; keeping last valid assignments. " + exception.Message); }
        }

        private static string LocalSteamId()
        {
            // Any exception, such as Steam not being initialized, yields null, and the host then
            // gets no race from the assignment file.
            try { CSteamID id = SteamUser.GetSteamID(); return RaceAssignments.FromSocketName(id.ToString()); }
            catch { return null; }
        }

        private void ReceiveHello(long sender, string version)
        {
            // Only a server accepts Hello, and only with the exact network version.
            if (ZNet.instance == null || !ZNet.instance.IsServer() || version != NetworkVersion || registered == null) return;
            ZNetPeer peer = ZNet.instance.GetPeer(sender);
            if (peer == null || peer.m_socket == null) return;
            string steam = RaceAssignments.FromSocketName(peer.m_socket.GetHostName());
            // Without a SteamID64 from the socket name the peer stays unverified, and with
            // RequireClientMod on it is disconnected once the grace period ends.
            if (steam == null)
            {
                Logger.LogWarning("Cannot authenticate SteamID64 for peer " + sender + ". Use Steam networking; crossplay IDs are not Steam IDs.");
                return;
            }
            // The peer is marked verified before SendConfig runs, because IsServerAdmin returns
            // false for unverified peers and would otherwise always send the non-admin flag.
            verified.Add(sender);
            SendConfig(sender);
            SendRecipes(sender);
            registered.InvokeRoutedRPC(sender, AssignRpc, assignments.ForPlayer(steam));
        }

        private void ReceiveAssignment(long sender, string race)
        {
            // Assignments are taken only from the server; an unrecognized race name makes
            // Canonical return null and the previous assignment stays.
            if (ZNet.instance == null || registered == null || !RaceAssignments.TrustedServer(ZNet.instance.IsServer(), sender, ServerPeerId)) return;
            string canonical = RaceAssignments.Canonical(race);
            if (canonical == null) return;
            if (assigned != canonical) Logger.LogInfo("Server assigned race: " + canonical);
            assigned = canonical;
        }

        private void ServerPeers()
        {
            if (registered == null) return;
            List<ZNetPeer> peers = new List<ZNetPeer>(ZNet.instance.GetPeers());
            HashSet<long> present = new HashSet<long>();
            foreach (ZNetPeer peer in peers)
            {
                // Entries with uid 0, the server's own peer entry and peers without a socket are
                // skipped entirely.
                if (peer.m_uid == 0L || peer.m_server || peer.m_socket == null) continue;
                long id = peer.m_uid;
                present.Add(id);
                if (!firstSeen.ContainsKey(id)) firstSeen[id] = Time.realtimeSinceStartup;
                if (verified.Contains(id))
                {
                    // Config and recipes go out only when changed, while the assignment is resent
                    // to each verified peer on every tick.
                    SendConfig(id);
                    SendRecipes(id);
                    string steam = RaceAssignments.FromSocketName(peer.m_socket.GetHostName());
                    if (steam != null) registered.InvokeRoutedRPC(id, AssignRpc, assignments.ForPlayer(steam));
                }
                // A peer is kept when the setting is off, or when it is verified and both acks
                // have arrived.
                if (!requireClients.Value || (verified.Contains(id) && configConfirmed.Contains(id) && recipesConfirmed.Contains(id))) continue;
                // The check uses <=, so with a 60-second grace and firstSeen at 100 the peer stays
                // at 160 and is dropped from 160.x onward; any changed payload resets firstSeen
                // and restarts the window.
                if (Time.realtimeSinceStartup - firstSeen[id] <= graceSeconds.Value) continue;
                Logger.LogWarning("Disconnecting " + peer.m_playerName + ": DalriFen 1.5.0 handshake/configuration sync missing or no authenticated SteamID64. Install matching mods on the client and use Steam networking.");
                AccessTools.Method(typeof(ZNet), "Disconnect", new[] { typeof(ZNetPeer) }).Invoke(ZNet.instance, new object[] { peer });
                // If the peer is still listed on the next tick, it is seen again as new and gets a
                // fresh grace window.
                firstSeen.Remove(id);
            }
            // The union also catches verified peers whose firstSeen entry was already removed, so
            // every per-peer collection loses peers that have left.
            foreach (long id in firstSeen.Keys.Union(verified).ToArray()) if (!present.Contains(id))
            {
                firstSeen.Remove(id); verified.Remove(id); sentConfig.Remove(id); configConfirmed.Remove(id);
                sentRecipes.Remove(id); recipesConfirmed.Remove(id);
            }
        }

        /// <summary>
        /// A changed payload clears the peer's ack and restarts its grace window, so the peer must
        /// confirm the new recipes in time.
        /// </summary>
        private void SendRecipes(long peer)
        {
            string payload = recipes.Payload;
            string previous;
            if (sentRecipes.TryGetValue(peer, out previous) && previous == payload) return;
            recipesConfirmed.Remove(peer);
            firstSeen[peer] = Time.realtimeSinceStartup;
            registered.InvokeRoutedRPC(peer, RecipesRpc, payload);
            sentRecipes[peer] = payload;
        }

        private void ReceiveRecipes(long sender, string text)
        {
            if (!PathServerMessage(sender)) return;
            // recipeAck is cleared only after Accept succeeds; a rejected payload is logged and
            // never acknowledged.
            try { recipes.Accept(text); recipeAck = null; }
            catch (Exception exception) { Logger.LogError("Server recipes rejected: " + exception.Message); }
        }

        private void ReceiveRecipesAck(long sender, string version)
        {
            // Acks count only from verified peers with the matching version.
            if (ZNet.instance != null && ZNet.instance.IsServer() && version == NetworkVersion && verified.Contains(sender))
                recipesConfirmed.Add(sender);
        }

        private void ReloadServerConfig(bool force) { authority.ReloadServerFiles(force); }

        private void SendConfig(long peer)
        {
            if (configSnapshot == null) configSnapshot = authority.Snapshot();
            // The first line carries the peer's admin flag, so a change in admin status alone
            // changes the payload and triggers a resend.
            string payload = (IsServerAdmin(peer) ? "1\n" : "0\n") + configSnapshot;
            string previous;
            if (sentConfig.TryGetValue(peer, out previous) && previous == payload) return;
            configConfirmed.Remove(peer);
            firstSeen[peer] = Time.realtimeSinceStartup;
            registered.InvokeRoutedRPC(peer, ConfigRpc, payload);
            sentConfig[peer] = payload;
        }

        private void ReceiveConfig(long sender, string payload)
        {
            // The payload must be from the server, at least 10 characters and at most 1 MiB plus
            // 4, and it must start with "0\n" or "1\n".
            if (!PathServerMessage(sender) || payload == null || payload.Length < 10 || payload.Length > 1048576 + 4) return;
            if (!payload.StartsWith("0\n", StringComparison.Ordinal) && !payload.StartsWith("1\n", StringComparison.Ordinal)) return;
            try
            {
                // The two-character flag line is stripped before the authority applies the rest;
                // if Apply throws, no ack is sent and the admin flag keeps its old value.
                authority.Apply(payload.Substring(2));
                clientAdmin = payload[0] == '1';
                registered.InvokeRoutedRPC(ServerPeerId, ConfigAckRpc, NetworkVersion);
                // The logo is repositioned because the server's values may change LogoOffsetDown.
                LogoPositionPostfix();
                Logger.LogInfo("Server configuration applied and locked. Server admin: " + clientAdmin);
            }
            catch (Exception exception) { Logger.LogError("Server configuration rejected: " + exception.Message); }
        }

        private void ReceiveConfigAck(long sender, string version)
        {
            if (ZNet.instance != null && ZNet.instance.IsServer() && version == NetworkVersion && verified.Contains(sender)) configConfirmed.Add(sender);
        }

        private bool IsServerAdmin(long sender)
        {
            // Only the server decides admin status, and only for verified peers; the socket host
            // name is passed to ZNet's IsAdmin through reflection.
            if (ZNet.instance == null || !ZNet.instance.IsServer() || !verified.Contains(sender)) return false;
            ZNetPeer peer = ZNet.instance.GetPeer(sender);
            return peer != null && peer.m_socket != null &&
                   (bool)AccessTools.Method(typeof(ZNet), "IsAdmin", new[] { typeof(string) })
                       .Invoke(ZNet.instance, new object[] { peer.m_socket.GetHostName() });
        }

        private void RegisterCommands()
        {
            // Args[0] is the command word, so exactly two arguments are required; commands are
            // sent as tab-separated text.
            new Terminal.ConsoleCommand("kag_setrace", "kag_setrace <SteamID64> <race> - server/admin only", args =>
            {
                if (args.Args.Length != 3) { Print("Usage: kag_setrace <SteamID64> <race>"); return; }
                SubmitAdmin("race\t" + args.Args[1] + "\t" + args.Args[2]);
            });
            new Terminal.ConsoleCommand("kag_reload", "Reload server race and addon configuration (server/admin only)", args => SubmitAdmin("reload"));
            new Terminal.ConsoleCommand("kag_setconfig", "kag_setconfig <kag|races> <section>|<key>|<value> - server/admin only", args =>
            {
                if (args.Args.Length < 3) { Print("Usage: kag_setconfig kag Interface|LogoOffsetDown|60"); return; }
                // For "kag_setconfig kag Interface|LogoOffsetDown|60", the rest is joined and
                // split at most three times, giving "config", "kag", "Interface",
                // "LogoOffsetDown", "60" as the tab-separated command; any further '|' stays in
                // the value.
                string[] parts = string.Join(" ", args.Args.Skip(2).ToArray()).Split(new[] { '|' }, 3);
                if (parts.Length != 3) { Print("Expected section|key|value"); return; }
                SubmitAdmin("config\t" + args.Args[1] + "\t" + parts[0] + "\t" + parts[1] + "\t" + parts[2]);
            });
        }

        private void SubmitAdmin(string payload)
        {
            if (ZNet.instance == null || registered == null) { Print("Not connected to a world."); return; }
            // On the host the command runs directly with no admin check; a client's command goes
            // to the server and the answer comes back through ReplyRpc.
            if (ZNet.instance.IsServer()) { Print(ExecuteAdmin(payload)); return; }
            registered.InvokeRoutedRPC(ServerPeerId, AdminRpc, payload);
        }

        private void ReceiveAdmin(long sender, string payload)
        {
            // Payloads over 8192 characters are dropped without reply; any other request gets a
            // reply, and a non-admin gets the denial text.
            if (ZNet.instance == null || !ZNet.instance.IsServer() || registered == null || payload == null || payload.Length > 8192) return;
            string response = IsServerAdmin(sender) ? ExecuteAdmin(payload) : "Denied: only a server admin may change races/settings.";
            registered.InvokeRoutedRPC(sender, ReplyRpc, response);
        }

        private string ExecuteAdmin(string payload)
        {
            try
            {
                if (payload == "reload")
                {
                    ReloadAssignments(true);
                    ReloadServerConfig(true);
                    recipes.ServerTick(true);
                    // Clearing sentConfig makes ServerPeers resend config to every verified peer
                    // on the next tick, and each peer must acknowledge it again within its grace
                    // window.
                    configSnapshot = authority.Snapshot(); sentConfig.Clear();
                    return "Server configuration reloaded.";
                }
                string[] parts = payload.Split('\t');
                if (parts.Length == 5 && parts[0] == "config")
                {
                    authority.SetServerValue(parts[1], parts[2], parts[3], parts[4]);
                    configSnapshot = authority.Snapshot(); sentConfig.Clear();
                    return "Server setting saved: " + parts[1] + " / " + parts[2] + " / " + parts[3];
                }
                if (parts.Length != 3 || parts[0] != "race") return "Invalid admin command.";
                string next = assignments.WithPlayer(parts[1], parts[2]);
                // The new text is parsed before anything is written, so invalid input throws and
                // leaves the file untouched; the old file is copied to .bak first.
                RaceAssignments parsed = RaceAssignments.Parse(next);
                File.Copy(assignmentFile, assignmentFile + ".bak", true);
                File.WriteAllText(assignmentFile, next);
                assignments = parsed;
                // Storing the new stamp keeps the next tick's ReloadAssignments from parsing the
                // file just written.
                fileStamp = File.GetLastWriteTimeUtc(assignmentFile);
                return "Assigned " + RaceAssignments.Canonical(parts[2]) + " to " + parts[1] + ". Saved on server.";
            }
            catch (Exception exception) { return "Admin command failed: " + exception.Message; }
        }

        private void ReceiveReply(long sender, string text)
        {
            // Only server replies shorter than 2048 characters are printed.
            if (PathServerMessage(sender) && text != null && text.Length < 2048) Print(text);
        }

        private void Print(string text)
        {
            Logger.LogInfo(text);
            // Output always goes to the log, and to the in-game console only when it exists.
            if (Console.instance != null) Console.instance.Print(text);
        }

        private void ApplyRace(Player player, string race)
        {
            // The race mod's static Instance is read lazily; while it is null nothing happens and
            // Tick retries after its throttle.
            if (raceInstance == null) raceInstance = AccessTools.Field(raceType, "Instance").GetValue(null);
            if (raceInstance == null) return;
            // The flag opens SelectionGuard for the reflected Reset and Select calls, and finally
            // closes it again even if either call throws.
            applying = true;
            try
            {
                AccessTools.Method(raceType, "ResetRace").Invoke(raceInstance, null);
                AccessTools.Method(raceType, "Select" + race).Invoke(raceInstance, null);
                Logger.LogInfo("Applied server race " + race + " to local character.");
            }
            finally { applying = false; }
        }

        private Sprite GetLogo()
        {
            // The sprite is cached after the first load; a missing or undecodable embedded image
            // throws.
            if (logo != null) return logo;
            using (Stream stream = Assembly.GetExecutingAssembly().GetManifestResourceStream("DalriFen.KAGlogo.png"))
            {
                if (stream == null) throw new FileNotFoundException("Embedded KAG logo missing");
                using (MemoryStream memory = new MemoryStream())
                {
                    stream.CopyTo(memory);
                    // LoadImage resizes the 2x2 placeholder to the image's real size, and passing
                    // true marks the texture non-readable after upload.
                    logoTexture = new Texture2D(2, 2, TextureFormat.RGBA32, false);
                    if (!ImageConversion.LoadImage(logoTexture, memory.ToArray(), true))
                        throw new InvalidDataException("Cannot decode KAG logo");
                }
            }
            logoTexture.name = "WelteRenLogo";
            // The sprite covers the whole texture, with a centered pivot and 100 pixels per unit.
            logo = Sprite.Create(logoTexture, new Rect(0, 0, logoTexture.width, logoTexture.height), new Vector2(0.5f, 0.5f), 100f);
            logo.name = "WelteRenLogo";
            return logo;
        }

        private static bool LogoPrefix(ref Sprite __result)
        {
            // Replaces the tree mod's logo with this sprite and skips the original.
            __result = One.GetLogo();
            return false;
        }

        private static void LogoPositionPostfix()
        {
            // Runs only while the main menu's FejdStartup exists; it is also called directly after
            // a server config is applied.
            if (One == null || UnityEngine.Object.FindFirstObjectByType<FejdStartup>() == null) return;
            // FindObjectsOfTypeAll also returns assets and prefabs, so only images in a valid
            // scene that show this sprite or texture are moved.
            foreach (Image image in Resources.FindObjectsOfTypeAll<Image>()) if (image != null && image.sprite == One.logo) if (image.gameObject.scene.IsValid()) One.MoveLogo(image.rectTransform);
            foreach (RawImage image in Resources.FindObjectsOfTypeAll<RawImage>()) if (image != null && One.logoTexture != null && image.texture == One.logoTexture) if (image.gameObject.scene.IsValid()) One.MoveLogo(image.rectTransform);
        }

        private void MoveLogo(RectTransform rect)
        {
            Vector2 baseline;
            // The first position seen becomes the baseline; with an offset of 60 a baseline of (0,
            // 200) always gives (0, 140), however often this is called.
            if (!logoPositions.TryGetValue(rect, out baseline)) logoPositions.Add(rect, baseline = rect.anchoredPosition);
            rect.anchoredPosition = baseline + new Vector2(0f, -logoOffset.Value);
        }

        private static void DiscordPostfix(FejdStartup __0)
        {
            // m_menuButtons is read through reflection; when it is not a Button array, nothing is
            // changed.
            Button[] buttons = AccessTools.Field(typeof(FejdStartup), "m_menuButtons").GetValue(__0) as Button[];
            if (buttons == null) return;
            foreach (Button button in buttons) if (button != null && button.name == "PT_Discord")
            {
                // Replacing the event drops every existing listener, so the PT_Discord button only
                // opens the Discord constant.
                button.onClick = new Button.ButtonClickedEvent();
                button.onClick.AddListener(() => Application.OpenURL(Discord));
            }
        }

        private static void TreePostfix(object __instance)
        {
            // Reads the window's root field through reflection and hides its Settings and
            // BuildsManager children if they exist.
            GameObject root = AccessTools.Field(__instance.GetType(), "root").GetValue(__instance) as GameObject;
            if (root == null) return;
            foreach (string name in new[] { "Settings", "BuildsManager" })
            {
                Transform child = root.transform.Find(name);
                if (child != null) child.gameObject.SetActive(false);
            }
        }

        private void OnDestroy()
        {
            // Restores the managed config, removes only this plugin's patches, frees the logo
            // objects and clears One only if it still points to this plugin.
            authority.Restore();
            if (recipes != null) recipes.Reset();
            if (harmony != null) harmony.UnpatchSelf();
            if (logo != null) Destroy(logo);
            if (logoTexture != null) Destroy(logoTexture);
            if (One == this) One = null;
        }
    }
}
