// Stand-in for the game's loot: drop tables and what a character drops on death.
using System;
using System.Collections.Generic;
using UnityEngine;

[Serializable]
public partial class DropTable
{
    [Serializable]
    public partial struct DropData
    {
        public GameObject m_item;
    }

    public List<DropData> m_drops = new List<DropData>();
    /// <summary>Chance (0..1) that the table drops anything at all.</summary>
    public float m_dropChance = 1f;

    /// <summary>Every listed item once, or nothing when the chance roll fails.</summary>
    public List<GameObject> GetDropList()
    {
        var list = new List<GameObject>();
        if (m_dropChance < 1f && UnityEngine.Random.value >= m_dropChance) return list;
        foreach (DropData d in m_drops)
            if (d.m_item != null) list.Add(d.m_item);
        return list;
    }
}

public partial class CharacterDrop : MonoBehaviour
{
    [Serializable]
    public partial class Drop
    {
        public GameObject m_prefab;
        /// <summary>Chance (0..1) that this drop is rolled in.</summary>
        public float m_chance = 1f;
    }

    public List<Drop> m_drops = new List<Drop>();
    [NonSerialized] public Character m_character;

    public void Awake() => m_character = GetComponent<Character>();

    /// <summary>Each listed prefab whose chance roll succeeds.</summary>
    public List<GameObject> GenerateDropList()
    {
        var list = new List<GameObject>();
        foreach (Drop d in m_drops)
            if (d != null && d.m_prefab != null && (d.m_chance >= 1f || UnityEngine.Random.value < d.m_chance))
                list.Add(d.m_prefab);
        return list;
    }

    /// <summary>Drops what the rolled list holds where the character died.</summary>
    public void OnDeath()
    {
        foreach (GameObject prefab in GenerateDropList())
            Instantiate(prefab, transform.position + Vector3.up * 0.5f, Quaternion.identity);
    }
}
