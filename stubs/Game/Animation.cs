// Stand-in for the parts of a creature the pack only names: its synced animation, the animation events, what it
// wears, its look by level, the damage it does by running into things, and the stand-in an item floats on.
using UnityEngine;

public class ZSyncAnimation : MonoBehaviour
{
    public static int GetHash(string name) => name.GetStableHashCode();
    /// <summary>The animation triggers set, in order.</summary>
    public readonly System.Collections.Generic.List<string> m_triggers = new System.Collections.Generic.List<string>();
    public void SetTrigger(string name) => m_triggers.Add(name);
}

public class CharacterAnimEvent : MonoBehaviour { }

public class VisEquipment : MonoBehaviour { }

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
