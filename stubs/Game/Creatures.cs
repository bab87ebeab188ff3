// Stand-in for the game's creature and fish parts: a creature's AI (a monster's eats the items on its list, looked for
// within its range), and a Fish, an item that lives in the water and bites on its baits, each with a chance.
using System;
using System.Collections.Generic;
using UnityEngine;

public class BaseAI : MonoBehaviour
{
    public bool m_sleeping;
    public bool IsSleeping() => m_sleeping;
}

public class MonsterAI : BaseAI
{
    public List<ItemDrop> m_consumeItems = new List<ItemDrop>();
    /// <summary>How far a tame creature looks for its food.</summary>
    public float m_consumeSearchRange = 5f;
}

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
