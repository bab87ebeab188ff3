// Stand-in for the game's record of one hit: its damage of each kind, where it landed, who dealt it, and the kinds
// of thing that can deal one.
using UnityEngine;

public class HitData
{
    public enum HitType { Undefined, PlayerHit, EnemyHit, Turret, Catapult }

    /// <summary>Damage of each kind.</summary>
    public struct DamageTypes
    {
        public float m_damage, m_blunt, m_slash, m_pierce, m_chop, m_pickaxe, m_fire, m_frost, m_lightning, m_poison, m_spirit;

        public float GetTotalDamage() => m_damage + m_blunt + m_slash + m_pierce + m_chop + m_pickaxe + m_fire + m_frost + m_lightning + m_poison + m_spirit;
    }

    public DamageTypes m_damage;
    public Vector3 m_point;
    public Vector3 m_dir;
    public ZDOID m_attacker;

    public float GetTotalDamage() => m_damage.GetTotalDamage();

    public void SetAttacker(Character attacker) => m_attacker = attacker != null ? attacker.GetZDOID() : ZDOID.None;

    /// <summary>Who dealt the hit: the character here with that record, or null.</summary>
    public Character GetAttacker()
    {
        if (m_attacker.IsNone()) return null;
        foreach (Character c in Character.GetAllCharacters()) if (c != null && c.GetZDOID() == m_attacker) return c;
        return null;
    }
}
