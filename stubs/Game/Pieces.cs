// Stand-in for the game's building pieces and their network state: the prefab scene, object
// ownership between peers, chests with their inventories, and piece durability.
using System.Collections.Generic;
using UnityEngine;

public class ZNetScene : MonoBehaviour
{
    public static ZNetScene instance;

    public List<GameObject> m_prefabs = new List<GameObject>();

    private readonly Dictionary<string, GameObject> m_namedPrefabs = new Dictionary<string, GameObject>();

    private void Awake()
    {
        instance = this;
        foreach (GameObject prefab in m_prefabs)
        {
            m_namedPrefabs[prefab.name] = prefab;
        }
    }

    public GameObject GetPrefab(string name)
    {
        return m_namedPrefabs.TryGetValue(name, out GameObject prefab) ? prefab : null;
    }
}

/// <summary>
/// An object's synced state, owned by one peer at a time; only the owner's changes count.
/// </summary>
public class ZNetView : MonoBehaviour
{
    public const long LocalPeer = 1;

    public long m_owner = LocalPeer;

    public bool m_valid = true;

    public bool IsValid()
    {
        return m_valid;
    }

    public bool IsOwner()
    {
        return m_owner == LocalPeer;
    }

    public void ClaimOwnership()
    {
        m_owner = LocalPeer;
    }
}

public class Container : MonoBehaviour
{
    private ZNetView m_nview;
    private Inventory m_inventory;

    private void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        m_inventory = new Inventory();
    }

    public Inventory GetInventory()
    {
        return m_inventory;
    }
}

public class Inventory
{
    private readonly List<ItemDrop.ItemData> m_inventory = new List<ItemDrop.ItemData>();

    public List<ItemDrop.ItemData> GetAllItems()
    {
        return m_inventory;
    }

    public void AddItem(ItemDrop.ItemData item)
    {
        m_inventory.Add(item);
    }

    public void RemoveItem(ItemDrop.ItemData item, int amount)
    {
        item.m_stack -= amount;
        if (item.m_stack <= 0)
        {
            m_inventory.Remove(item);
        }
    }
}

public class HitData
{
    public enum DamageModifier
    {
        Normal,
        Resistant,
        Weak,
        Immune,
        Ignore,
        VeryResistant,
        VeryWeak
    }

    public struct DamageModifiers
    {
        public DamageModifier m_poison;
    }
}

public class WearNTear : MonoBehaviour
{
    public HitData.DamageModifiers m_damages;

    public float m_health = 100f;
}

public class Piece : MonoBehaviour
{
    /// <summary>
    /// The game gives back the piece's build materials here; the pieces of these scenes cost none,
    /// so only the plug-ins' patches drop anything.
    /// </summary>
    public void DropResources()
    {
    }
}
