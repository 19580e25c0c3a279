// Stand-in for the PathOfValheiman mod (namespace PassiveTree): its main-menu logo and Discord button, the passive
// tree window and its setup wizard, difficulty administration and config sync, the gear sheet and permadeath.
using System.Linq;
using UnityEngine;
using UnityEngine.UI;

namespace PassiveTree.UI
{
    public static class GameLogo
    {
        static Sprite ours;
        public static Sprite Ours()
        {
            return ours ?? (ours = Sprite.Create(new Texture2D(512, 256, TextureFormat.RGBA32, false), new Rect(0, 0, 512, 256), new Vector2(0.5f, 0.5f), 100f));
        }
        /// <summary>
        /// Puts Ours on the main menu's logo Image, made the first time.
        /// </summary>
        public static void Apply()
        {
            FejdStartup menu = Object.FindFirstObjectByType<FejdStartup>();
            if (menu == null) return;
            Transform found = menu.transform.Find("PT_Logo");
            Image image = found != null ? found.gameObject.GetComponent<Image>() : null;
            if (image == null)
            {
                GameObject logo = new GameObject("PT_Logo", typeof(RectTransform));
                logo.transform.parent = menu.transform;
                image = logo.AddComponent<Image>();
            }
            image.sprite = Ours();
        }
    }

    public static class MenuDiscord
    {
        public static void Add(FejdStartup menu)
        {
            Button button = new GameObject("PT_Discord").AddComponent<Button>();
            button.transform.parent = menu.transform;
            button.onClick.AddListener(() => Application.OpenURL("https://discord.gg/passivetree"));
            menu.m_menuButtons = menu.m_menuButtons.Append(button).ToArray();
        }
    }

    public class TreeWindow
    {
        static TreeWindow window;
        GameObject root;
        /// <summary>
        /// Opens the window, building it the first time, or closes it when it is open.
        /// </summary>
        public static void Toggle()
        {
            if (window == null || !window.root.Alive)
            {
                window = new TreeWindow { root = new GameObject("PT_TreeWindow") };
                window.BuildTopBar();
            }
            else window.root.SetActive(!window.root.activeSelf);
        }
        void BuildTopBar()
        {
            foreach (string name in new[] { "Settings", "BuildsManager", "Close" }) new GameObject(name).transform.parent = root.transform;
        }
    }

    public static class SetupWizard
    {
        static GameObject panel;
        /// <summary>
        /// Shows the wizard the first time; true when it was shown.
        /// </summary>
        public static bool MaybeShow()
        {
            if (panel != null) return false;
            Build();
            return true;
        }
        public static void Build() { panel = new GameObject("PT_SetupWizard"); }
        public static void OpenForTest() { Build(); }
    }
}

namespace PassiveTree
{
    public static class DifficultyAdmin
    {
        public static string Role, State;
        // Of its own, the mod lets the server edit and nobody else.
        public static bool SenderCanEdit(long sender) { return ZRoutedRpc.instance != null && sender == ZRoutedRpc.instance.GetServerPeerID(); }
        public static bool CanEdit => ZNet.instance != null && ZNet.instance.IsServer();
        public static void ReceiveRole(long sender, string role) { Role = role; }
        public static void ReceiveState(long sender, string state) { State = state; }
    }

    public static class ConfigSync
    {
        public static string Applied;
        public static void OnApply(long sender, string config) { Applied = config; }
    }

    public static class Permadeath
    {
        public static void DestroyItems() { Player.m_localPlayer?.GetInventory().GetAllItems().Clear(); }
    }
}

namespace PassiveTree.Gear
{
    public class Sheet
    {
        public GameObject foldTab = new GameObject("FoldTab"), settingsButton = new GameObject("SettingsButton"), settings = new GameObject("GearSettings");
        public void SyncFold() { foldTab.SetActive(!Module.Compact); }
        public void Tick() { settingsButton.SetActive(true); }
        public void ToggleSettings() { settings.SetActive(!settings.activeSelf); }
    }

    public static class Module
    {
        public static bool Compact { get; set; }
    }
}
