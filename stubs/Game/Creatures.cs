// Stand-in for the game's fish: a Fish, an item that lives in the water and bites on its baits, each with a chance.
// (A creature's AI, BaseAI and MonsterAI, stands in MonsterAI.cs.)
using System;
using System.Collections.Generic;
using UnityEngine;

public class Fish : MonoBehaviour
{
    [Serializable]
    public class BaitSetting
    {
        public ItemDrop m_bait;
        public float m_chance = 1f;
    }

    public List<BaitSetting> m_baits = new List<BaitSetting>();
    /// <summary>Whether it lies in water (the host or a test sets it).</summary>
    public bool m_inWater;

    public bool IsOutOfWater() => !m_inWater;
}
