// Stand-in for the game's creatures and world state: characters with their star level, the local
// player, a creature's death drop hook, the minimap and the world's global keys.
using System;
using System.Collections.Generic;
using UnityEngine;

public class Character : MonoBehaviour
{
    public int m_level = 1;

    public int GetLevel()
    {
        return m_level;
    }
}

public class Player : Character
{
    public static Player m_localPlayer;
}

public class CharacterDrop : MonoBehaviour
{
    /// <summary>
    /// Runs when the creature dies. The game's own drop list is not part of these scenes: the
    /// loot plug-in's patch rolls what drops.
    /// </summary>
    public void OnDeath()
    {
    }
}

public class Minimap : MonoBehaviour
{
    /// <summary>
    /// Runs once a frame; drawing the map is the engine's and is not rebuilt.
    /// </summary>
    private void Update()
    {
    }
}

public class ZoneSystem : MonoBehaviour
{
    public static ZoneSystem instance;

    private readonly Dictionary<string, string> m_globalKeys = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

    private void Awake()
    {
        instance = this;
    }

    public void SetGlobalKey(string name, string value = "")
    {
        m_globalKeys[name] = value;
    }

    public bool GetGlobalKey(string name)
    {
        return m_globalKeys.ContainsKey(name);
    }

    public bool GetGlobalKey(string name, out string value)
    {
        return m_globalKeys.TryGetValue(name, out value);
    }
}
