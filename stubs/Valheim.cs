// Stand-in for Valheim's own classes (global namespace): the network session and its routed RPCs, the player, death
// and graves, the world's global keys, day and night, the main menu, the console and the item and recipe database.
// The host makes them as the game would; each does a plain version of the game's work.
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.UI;

public class ZNet : MonoBehaviour
{
    public static ZNet instance;
    // Set by the host: a dedicated server, a listen-server host, or a client.
    public bool m_isServer = true, m_isDedicated;
    public double m_netTime;
    public readonly List<ZNetPeer> m_peers = new List<ZNetPeer>();
    // Host names of the admins.
    public readonly List<string> m_adminList = new List<string>();
    void Awake() { instance = this; }
    void Update() { m_netTime += Time.deltaTime; }
    void OnDestroy() { if (instance == this) { instance = null; ZRoutedRpc.instance = null; } }
    public bool IsServer() { return m_isServer; }
    public bool IsDedicated() { return m_isDedicated; }
    public double GetTimeSeconds() { return m_netTime; }
    public List<ZNetPeer> GetPeers() { return m_peers; }
    public ZNetPeer GetPeer(long uid) { return m_peers.Find(p => p.m_uid == uid); }
    void Disconnect(ZNetPeer peer) { m_peers.Remove(peer); }
    bool IsAdmin(string hostName) { return m_adminList.Contains(hostName); }
}

public class ZNetPeer
{
    public ISocket m_socket;
    public long m_uid;
    public bool m_server;
    public string m_playerName = "";
    public ZNetPeer(ISocket socket, bool server) { m_socket = socket; m_server = server; }
}

public interface ISocket
{
    string GetHostName();
}

/// <summary>
/// A socket that answers the host name it was made with: a SteamID64 on Steam, else an address or a crossplay name.
/// </summary>
public class ZSocket : ISocket
{
    readonly string hostName;
    public ZSocket(string hostName) { this.hostName = hostName; }
    public string GetHostName() { return hostName; }
}

public class ZRoutedRpc
{
    public static ZRoutedRpc instance;
    public readonly long m_id = System.Random.Shared.NextInt64(1, long.MaxValue);
    readonly bool server;
    readonly Dictionary<string, System.Action<long, object[]>> functions = new Dictionary<string, System.Action<long, object[]>>();
    // The wire: every call to another peer, in order.
    public readonly List<RoutedRPCData> m_sent = new List<RoutedRPCData>();
    public ZRoutedRpc(bool server) { this.server = server; instance = this; }

    public class RoutedRPCData
    {
        public long m_senderPeerID, m_targetPeerID;
        public string m_methodName;
        public object[] m_parameters;
    }

    public void Register<T>(string name, System.Action<long, T> f) { functions[name] = (sender, parameters) => f(sender, (T)parameters[0]); }
    public void InvokeRoutedRPC(long targetPeerID, string methodName, params object[] parameters)
    {
        // Only a target equal to m_id runs locally. In the game a target of 0 means everybody, the
        // sender included, but here it goes onto the wire like any other peer.
        if (targetPeerID == m_id) Deliver(m_id, methodName, parameters);
        else m_sent.Add(new RoutedRPCData { m_senderPeerID = m_id, m_targetPeerID = targetPeerID, m_methodName = methodName, m_parameters = parameters });
    }
    /// <summary>
    /// Host call: hands in a message that a peer sent.
    /// </summary>
    public void Deliver(long senderPeerID, string methodName, params object[] parameters)
    {
        if (functions.TryGetValue(methodName, out System.Action<long, object[]> function)) function(senderPeerID, parameters);
    }
    public long GetServerPeerID()
    {
        if (server) return m_id;
        ZNetPeer peer = ZNet.instance?.GetPeers().Find(p => p.m_server);
        return peer != null ? peer.m_uid : 0L;
    }
}

public class Game : MonoBehaviour
{
    public static Game instance;
    public readonly PlayerProfile m_playerProfile = new PlayerProfile();
    public bool m_introShown, m_introSkipped;
    void Awake() { instance = this; }
    void OnDestroy() { if (instance == this) instance = null; }
    public PlayerProfile GetPlayerProfile() { return m_playerProfile; }
    public void ShowIntro() { m_introShown = true; }
    void SkipIntro() { m_introSkipped = true; }
}

public class PlayerProfile
{
    public bool m_haveDeathPoint;
    public Vector3 m_deathPoint;
    public void SetDeathPoint(Vector3 point) { m_haveDeathPoint = true; m_deathPoint = point; }
    public bool HaveDeathPoint() { return m_haveDeathPoint; }
}

public class ItemDrop : MonoBehaviour
{
    public ItemData m_itemData = new ItemData();

    public class ItemData
    {
        public int m_stack = 1;
        public GameObject m_dropPrefab;
    }
}

public class Inventory
{
    readonly List<ItemDrop.ItemData> items = new List<ItemDrop.ItemData>();
    public void AddItem(ItemDrop.ItemData item) { items.Add(item); }
    public bool ContainsItem(ItemDrop.ItemData item) { return items.Contains(item); }
    public List<ItemDrop.ItemData> GetAllItems() { return items; }
    public bool RemoveItem(ItemDrop.ItemData item, int amount)
    {
        if (!items.Contains(item)) return false;
        item.m_stack -= amount;
        if (item.m_stack <= 0) items.Remove(item);
        return true;
    }
}

public class Humanoid : MonoBehaviour
{
    protected readonly Inventory m_inventory = new Inventory();
    public Inventory GetInventory() { return m_inventory; }
    // Using an item consumes one of it.
    public void UseItem(Inventory inventory, ItemDrop.ItemData item, bool fromInventoryGui) { (inventory ?? m_inventory).RemoveItem(item, 1); }
}

public class TombStone : MonoBehaviour
{
    public readonly Inventory m_inventory = new Inventory();
}

public class Player : Humanoid
{
    public static Player m_localPlayer;
    public readonly Dictionary<string, string> m_customData = new Dictionary<string, string>();
    void OnDestroy() { if (m_localPlayer == this) m_localPlayer = null; }
    public void OnDeath()
    {
        CreateTombStone();
        Game.instance.GetPlayerProfile().SetDeathPoint(transform.position);
        Minimap.instance.AddPin(transform.position, Minimap.PinType.Death, "$hud_mapday", true, false);
    }
    /// <summary>
    /// Moves the inventory into a grave, unless the world keeps inventory on death.
    /// </summary>
    public void CreateTombStone()
    {
        if (m_inventory.GetAllItems().Count == 0 || ZoneSystem.instance.GetGlobalKey(GlobalKeys.DeathKeepInventory)) return;
        TombStone grave = new GameObject("Player_tombstone").AddComponent<TombStone>();
        grave.m_inventory.GetAllItems().AddRange(m_inventory.GetAllItems());
        m_inventory.GetAllItems().Clear();
    }
}

public class Minimap : MonoBehaviour
{
    public static Minimap instance;
    public readonly List<PinData> m_pins = new List<PinData>();
    void Awake() { instance = this; }
    void OnDestroy() { if (instance == this) instance = null; }

    public enum PinType { Icon0, Death }

    public class PinData
    {
        public Vector3 m_pos;
        public PinType m_type;
        public string m_name;
    }

    public PinData AddPin(Vector3 pos, PinType type, string name, bool save, bool isChecked)
    {
        PinData pin = new PinData { m_pos = pos, m_type = type, m_name = name };
        m_pins.Add(pin);
        return pin;
    }
}

// The game's numbers for the keys that DalriFen answers.
public enum GlobalKeys { DeathDeleteItems = 20, DeathDeleteUnequipped = 21, DeathKeepInventory = 23 }

public class ZoneSystem : MonoBehaviour
{
    public static ZoneSystem instance;
    public readonly HashSet<string> m_globalKeys = new HashSet<string>(System.StringComparer.OrdinalIgnoreCase);
    void Awake() { instance = this; }
    void OnDestroy() { if (instance == this) instance = null; }
    public bool GetGlobalKey(GlobalKeys key) { return GetGlobalKey(key.ToString()); }
    public bool GetGlobalKey(string name) { return m_globalKeys.Contains(name); }
}

public class EnvMan : MonoBehaviour
{
    public static EnvMan instance;
    public long m_dayLengthSec = 1200;
    public bool m_skipTime;
    public double m_skipToTime, m_timeSkipSpeed = 1;
    public long m_day;
    public float m_dayFraction;
    void Awake() { instance = this; }
    void OnDestroy() { if (instance == this) instance = null; }
    void FixedUpdate()
    {
        if (ZNet.instance == null) return;
        double time = ZNet.instance.GetTimeSeconds();
        m_day = (long)(time / m_dayLengthSec);
        m_dayFraction = RescaleDayFraction((float)(time % m_dayLengthSec / m_dayLengthSec));
    }
    /// <summary>
    /// Returns the fraction unchanged; the game rescales it so that day and night do not split the
    /// cycle evenly.
    /// </summary>
    public float RescaleDayFraction(float fraction) { return fraction; }
    // Morning is a quarter into the day.
    public double GetMorningStartSec(int day) { return day * m_dayLengthSec + m_dayLengthSec * 0.25; }
    public void SkipToMorning()
    {
        double now = ZNet.instance.GetTimeSeconds();
        m_skipToTime = GetMorningStartSec((int)(now / m_dayLengthSec) + 1);
        m_timeSkipSpeed = (m_skipToTime - now) / 12.0;
        m_skipTime = true;
    }
}

public class FejdStartup : MonoBehaviour
{
    public Button[] m_menuButtons = new Button[0];
}

public class MenuScene : MonoBehaviour
{
    public Color m_sunFogColor = new Color(1f, 0.8f, 0.6f, 1f), m_fogColor = new Color(0.5f, 0.5f, 0.5f, 1f), m_ambientLightColor = new Color(0.3f, 0.3f, 0.3f, 1f);
    public float m_fogDensity = 0.01f, m_windIntensity = 0.2f;
    public Light m_dirLight;
    void Update()
    {
        RenderSettings.fogColor = m_fogColor;
        RenderSettings.fogDensity = m_fogDensity;
        RenderSettings.ambientLight = m_ambientLightColor;
    }
}

public class Terminal : MonoBehaviour
{
    static readonly Dictionary<string, ConsoleCommand> commands = new Dictionary<string, ConsoleCommand>();

    public delegate void ConsoleEvent(ConsoleEventArgs args);

    public class ConsoleEventArgs
    {
        // The typed line split on spaces, the command first.
        public readonly string[] Args;
        public ConsoleEventArgs(string line) { Args = line.Split(' '); }
    }

    public class ConsoleCommand
    {
        internal readonly ConsoleEvent action;
        public ConsoleCommand(string command, string description, ConsoleEvent action) { this.action = action; commands[command] = this; }
    }

    /// <summary>
    /// Runs a typed line.
    /// </summary>
    public void TryRunCommand(string text)
    {
        ConsoleEventArgs args = new ConsoleEventArgs(text.Trim());
        if (commands.TryGetValue(args.Args[0], out ConsoleCommand command)) command.action(args);
        else System.Console.WriteLine("Unknown command: " + args.Args[0]);
    }
}

public class Console : Terminal
{
    public static Console instance;
    void Awake() { instance = this; }
    void OnDestroy() { if (instance == this) instance = null; }
    public void Print(string text) { System.Console.WriteLine(text); }
}

public class InventoryGui : MonoBehaviour
{
    public bool m_skillsDialogOpen;
    public void OnOpenSkills() { m_skillsDialogOpen = true; }
}

public class ObjectDB : MonoBehaviour
{
    public static ObjectDB instance;
    public List<GameObject> m_items = new List<GameObject>();
    public List<Recipe> m_recipes = new List<Recipe>();
    void Awake() { instance = this; }
    void OnDestroy() { if (instance == this) instance = null; }
    public GameObject GetItemPrefab(string name) { return m_items.FirstOrDefault(i => i.name == name); }
}

public class Recipe : UnityEngine.Object
{
    public ItemDrop m_item;
    public Piece.Requirement[] m_resources = new Piece.Requirement[0];
}

public class Piece : MonoBehaviour
{
    public class Requirement
    {
        public ItemDrop m_resItem;
        public int m_amount = 1;
    }
}
