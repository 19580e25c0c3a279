using System;
using System.IO;
using System.Linq;
using BepInEx;
using BepInEx.Configuration;
using DalriFen.Example;
using Steamworks;
using UnityEngine;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace DalriFen.Tests
{
    /// <summary>
    /// Each test starts the plug-in as the example host does, in a fresh config folder, with the output captured.
    /// Whatever is still alive at the end is destroyed, the plug-in included.
    /// </summary>
    public abstract class HostTest : IDisposable
    {
        protected const string Id = "76561198000000001";
        protected const long Peer = 7;
        protected const string Hello = "KAGAdditional_Hello_v1", Assign = "KAGAdditional_Assign_v1", ConfigRpc = "KAGAdditional_Config_v2",
            Admin = "KAGAdditional_Admin_v2", Reply = "KAGAdditional_Reply_v2", ConfigAck = "KAGAdditional_ConfigAck_v2",
            Recipes = "KAGAdditional_Recipes_v3", RecipesAck = "KAGAdditional_RecipesAck_v3";
        readonly StringWriter output = new StringWriter();
        readonly TextWriter console = System.Console.Out;
        protected Plugin plugin;

        protected HostTest()
        {
            Paths.ConfigPath = Directory.CreateTempSubdirectory("dalrifen").FullName;
            System.Console.SetOut(output);
        }

        protected string Output => output.ToString();
        protected static string Path(string name) => System.IO.Path.Combine(Paths.ConfigPath, name);
        protected Plugin Load() { return plugin = Host.LoadPlugins(); }
        protected static void Frames(int count) { for (int i = 0; i < count; i++) Host.Frame(); }
        protected static void Run(string line) { Console.instance.TryRunCommand(line); }
        protected static void Deliver(long sender, string method, string payload) { ZRoutedRpc.instance.Deliver(sender, method, payload); }
        protected static ZRoutedRpc.RoutedRPCData[] Sent(long target, string method) =>
            ZRoutedRpc.instance.m_sent.Where(m => m.m_targetPeerID == target && m.m_methodName == method).ToArray();
        protected static string Last(long target, string method) => (string)Sent(target, method).Last().m_parameters[0];
        protected static ConfigEntryBase Setting(ConfigFile file, string key) => file.First(e => e.Key.Key == key).Value;
        protected static Recipe Recipe(string item) => ObjectDB.instance.m_recipes.First(r => r.m_item.name == item);
        protected static string Requirements(Recipe recipe) => string.Join(", ", recipe.m_resources.Select(r => r.m_resItem.name + ":" + r.m_amount));

        protected static void AddPeer(long uid, string hostName)
        {
            ZNet.instance.m_peers.Add(new ZNetPeer(new ZSocket(hostName), false) { m_uid = uid, m_playerName = "peer" + uid });
        }

        /// <summary>
        /// A dedicated server whose peer 7, on Steam as Id, has said Hello.
        /// </summary>
        protected void Server(params string[] admins)
        {
            Load();
            Host.StartWorld(true, true);
            ZNet.instance.m_adminList.AddRange(admins);
            AddPeer(Peer, Id);
            Frames(1);
            Deliver(Peer, Hello, "1.5.0");
        }

        /// <summary>
        /// A client of server peer 1 that has said Hello.
        /// </summary>
        protected GameObject Client()
        {
            Load();
            GameObject world = Host.StartWorld(false, false);
            Frames(1);
            return world;
        }

        /// <summary>
        /// Ends this run of the host and starts the next one in a fresh config folder.
        /// </summary>
        protected void Restart()
        {
            Close();
            Paths.ConfigPath = Directory.CreateTempSubdirectory("dalrifen").FullName;
        }

        static void Close()
        {
            foreach (UnityEngine.Object obj in UnityEngine.Resources.FindObjectsOfTypeAll<UnityEngine.Object>()) UnityEngine.Object.Destroy(obj);
            SteamUser.SignedIn = null;
        }

        public void Dispose()
        {
            Close();
            System.Console.SetOut(console);
        }
    }
}
