// Stand-in for Jotunn: the item manager that holds custom items, each a clone of a base item, and their configs.
using System.Collections.Generic;
using Jotunn.Configs;
using UnityEngine;

namespace Jotunn.Configs
{
    public class ItemConfig
    {
        public string Name, Description;
        public int Amount = 1;
        public RequirementConfig[] Requirements = new RequirementConfig[0];
    }

    public class RequirementConfig
    {
        public string Item;
        public int Amount, AmountPerLevel;
        public bool Recover;
        public RequirementConfig(string item, int amount, int amountPerLevel, bool recover) { Item = item; Amount = amount; AmountPerLevel = amountPerLevel; Recover = recover; }
    }
}

namespace Jotunn.Entities
{
    public class CustomItem
    {
        public GameObject ItemPrefab { get; }
        public ItemConfig ItemConfig { get; }
        /// <summary>
        /// Clones the base item (a custom item, else one of the game's) into a prefab of the given name whose drop is itself.
        /// </summary>
        public CustomItem(string name, string basePrefabName, ItemConfig itemConfig)
        {
            GameObject basePrefab = Managers.ItemManager.Instance.GetItem(basePrefabName)?.ItemPrefab ?? ObjectDB.instance?.GetItemPrefab(basePrefabName);
            ItemPrefab = new GameObject(name);
            ItemDrop drop = ItemPrefab.AddComponent<ItemDrop>();
            if (basePrefab != null) drop.m_itemData.m_stack = basePrefab.GetComponent<ItemDrop>().m_itemData.m_stack;
            drop.m_itemData.m_dropPrefab = ItemPrefab;
            ItemConfig = itemConfig;
        }
    }
}

namespace Jotunn.Managers
{
    public class ItemManager
    {
        readonly Dictionary<string, Entities.CustomItem> items = new Dictionary<string, Entities.CustomItem>();
        public static ItemManager Instance { get; } = new ItemManager();
        public bool AddItem(Entities.CustomItem customItem) { return items.TryAdd(customItem.ItemPrefab.name, customItem); }
        public Entities.CustomItem GetItem(string itemName) { return itemName != null && items.TryGetValue(itemName, out Entities.CustomItem item) ? item : null; }
    }
}
