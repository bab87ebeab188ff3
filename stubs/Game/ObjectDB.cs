// Stand-in for the game's object database: the lists of the game's things that a world loads, here its status
// effects.
using System.Collections.Generic;
using UnityEngine;

public class ObjectDB : MonoBehaviour
{
    public static ObjectDB instance;
    public List<StatusEffect> m_StatusEffects = new List<StatusEffect>();

    private void Awake() => instance = this;
    private void OnDestroy() { if (instance == this) instance = null; }

    /// <summary>The status effect whose object name hashes to <paramref name="nameHash"/>, or null.</summary>
    public StatusEffect GetStatusEffect(int nameHash) => m_StatusEffects.Find(effect => effect != null && effect.name.GetStableHashCode() == nameHash);
}
