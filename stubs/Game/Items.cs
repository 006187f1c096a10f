// Stand-in for the game's items: item data on dropped items and in inventories, and the item
// prefab database.
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

public class ItemDrop : MonoBehaviour
{
    public ItemData m_itemData = new ItemData();

    /// <summary>
    /// The game writes the item data into the object's network state, which is not rebuilt here.
    /// </summary>
    public void Save()
    {
    }

    public static ItemDrop DropItem(ItemData item, int amount, Vector3 position)
    {
        // Makes a bare object named after the shared name, whereas the game instantiates the
        // item's drop prefab; m_dropPrefab is not used.
        var drop = new GameObject(item.m_shared.m_name, typeof(ItemDrop)).GetComponent<ItemDrop>();
        drop.transform.position = position;
        drop.m_itemData = item.Clone();
        drop.m_itemData.m_stack = amount;
        return drop;
    }

    public class ItemData
    {
        public SharedData m_shared = new SharedData();
        public int m_stack = 1;
        public int m_quality = 1;
        public int m_variant;
        public GameObject m_dropPrefab;
        public Dictionary<string, string> m_customData = new Dictionary<string, string>();

        public ItemData Clone()
        {
            var copy = (ItemData)MemberwiseClone();
            copy.m_customData = new Dictionary<string, string>(m_customData);
            return copy;
        }

        public enum ItemType
        {
            Material,
            Consumable,
            OneHandedWeapon,
            TwoHandedWeapon,
            Bow,
            Shield,
            Helmet,
            Chest,
            Legs
        }

        public class SharedData
        {
            public string m_name = "";
            public string m_setName = "";
            public ItemType m_itemType;
        }
    }
}

public class ObjectDB : MonoBehaviour
{
    public static ObjectDB instance;

    public List<GameObject> m_items = new List<GameObject>();

    private void Awake()
    {
        instance = this;
    }

    public GameObject GetItemPrefab(string name)
    {
        return m_items.FirstOrDefault(prefab => prefab.name == name);
    }
}
