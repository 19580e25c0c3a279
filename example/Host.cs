// The host's part: starts DalriFen as BepInEx does in the game, opens the main menu, starts a world as a listen-server
// host and runs each line of standard input in the game console.
using System.IO;
using BepInEx;
using Steamworks;
using UnityEngine;

namespace DalriFen.Example
{
    public static class Host
    {
        // dotnet run --project example -- [config folder] [SteamID64]
        public static void Main(string[] args)
        {
            Paths.ConfigPath = Path.GetFullPath(args.Length > 0 ? args[0] : "config");
            Directory.CreateDirectory(Paths.ConfigPath);
            if (args.Length > 1) SteamUser.SignedIn = new CSteamID(ulong.Parse(args[1]));
            Plugin plugin = LoadPlugins();
            GameObject menu = OpenMenu();
            Frame();
            Object.Destroy(menu);
            GameObject world = StartWorld(true, false);
            Step();
            for (string line; (line = System.Console.ReadLine()) != null;)
            {
                if (line.Trim().Length == 0) continue;
                Console.instance.TryRunCommand(line);
                Step();
            }
            Object.Destroy(world);
            Frame();
            Object.Destroy(plugin.gameObject);
        }

        /// <summary>
        /// The game console, then RacesOfValheim and DalriFen on one object, as BepInEx loads them.
        /// </summary>
        public static Plugin LoadPlugins()
        {
            new GameObject("Console").AddComponent<Console>();
            GameObject manager = new GameObject("BepInEx_Manager");
            manager.AddComponent<RacesOfValheim.RacesOfValheim>();
            return manager.AddComponent<Plugin>();
        }

        public static GameObject OpenMenu()
        {
            GameObject menu = new GameObject("Menu");
            FejdStartup startup = menu.AddComponent<FejdStartup>();
            menu.AddComponent<MenuScene>();
            NorseDemigods.NorseDemigods.AddCustomItems();
            PassiveTree.UI.GameLogo.Apply();
            PassiveTree.UI.MenuDiscord.Add(startup);
            return menu;
        }

        /// <summary>
        /// A world session as a dedicated server, a listen-server host or a client of a server peer with uid 1, with
        /// a few items and recipes and a local player.
        /// </summary>
        public static GameObject StartWorld(bool server, bool dedicated)
        {
            GameObject world = new GameObject("World");
            ZNet net = world.AddComponent<ZNet>();
            net.m_isServer = server;
            net.m_isDedicated = dedicated;
            new ZRoutedRpc(server);
            if (!server) net.m_peers.Add(new ZNetPeer(new ZSocket("server"), true) { m_uid = 1, m_playerName = "Server" });
            world.AddComponent<Game>().ShowIntro();
            world.AddComponent<ZoneSystem>();
            world.AddComponent<EnvMan>();
            world.AddComponent<Minimap>();
            ObjectDB db = world.AddComponent<ObjectDB>();
            foreach (string name in new[] { "Wood", "Stone", "Resin", "Club", "Torch" })
            {
                GameObject prefab = new GameObject(name);
                prefab.transform.parent = world.transform;
                prefab.AddComponent<ItemDrop>().m_itemData.m_dropPrefab = prefab;
                db.m_items.Add(prefab);
            }
            db.m_recipes.Add(new Recipe { m_item = Drop(db, "Club"), m_resources = new[] { Requirement(db, "Wood", 6) } });
            db.m_recipes.Add(new Recipe { m_item = Drop(db, "Torch"), m_resources = new[] { Requirement(db, "Wood", 1), Requirement(db, "Resin", 1) } });
            GameObject body = new GameObject("Player");
            body.transform.parent = world.transform;
            Player.m_localPlayer = body.AddComponent<Player>();
            return world;
        }

        static ItemDrop Drop(ObjectDB db, string name) { return db.GetItemPrefab(name).GetComponent<ItemDrop>(); }

        static Piece.Requirement Requirement(ObjectDB db, string name, int amount) { return new Piece.Requirement { m_resItem = Drop(db, name), m_amount = amount }; }

        public static void Frame() { Time.Frame(1f); }

        /// <summary>
        /// Five frames, one game second apart.
        /// </summary>
        public static void Step() { for (int i = 0; i < 5; i++) Frame(); }
    }
}
