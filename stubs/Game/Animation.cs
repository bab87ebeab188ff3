// Stand-in for the parts of a creature the pack only names: the animation events, its look by level, the damage it
// does by running into things, and the stand-in an item floats on. (Its synced animation stands in
// StationExtension.cs, what it wears in VisEquipment.cs.)
using UnityEngine;

public class CharacterAnimEvent : MonoBehaviour { }

/// <summary>A creature's look by its level: the model it changes.</summary>
public class LevelEffects : MonoBehaviour { }

/// <summary>The damage a creature does running into things: the object that deals it.</summary>
public class MovementDamage : MonoBehaviour
{
    public GameObject m_runDamageObject;
}

/// <summary>What an item floating on the ground rests on; its parent is the item's body.</summary>
public class FloatingTerrainDummy : MonoBehaviour
{
    public Rigidbody m_parent;
}
