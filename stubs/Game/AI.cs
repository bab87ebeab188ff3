// Stand-in for the game's creature minds: BaseAI, and MonsterAI with the food a tame creature looks for and how far.
using System.Collections.Generic;
using UnityEngine;

public class BaseAI : MonoBehaviour { }

public class MonsterAI : BaseAI
{
    public List<ItemDrop> m_consumeItems = new List<ItemDrop>();
    public float m_consumeSearchRange = 5f;
}
