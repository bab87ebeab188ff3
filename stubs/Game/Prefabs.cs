// Stand-in for the parts the game's prefabs are made of: stations and their conversions, creature drops and
// tameness, and the armor stand, each with the fields the pack reads.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public class Smelter : MonoBehaviour
{
    [Serializable]
    public class ItemConversion
    {
        public ItemDrop m_from;
        public ItemDrop m_to;
    }
    public List<ItemConversion> m_conversion = new List<ItemConversion>();
}

public class Fermenter : MonoBehaviour
{
    [Serializable]
    public class ItemConversion
    {
        public ItemDrop m_from;
        public ItemDrop m_to;
    }
    public List<ItemConversion> m_conversion = new List<ItemConversion>();
}

public class CookingStation : MonoBehaviour
{
    [Serializable]
    public class ItemConversion
    {
        public ItemDrop m_from;
        public ItemDrop m_to;
    }
    public List<ItemConversion> m_conversion = new List<ItemConversion>();
}

public class ShieldGenerator : MonoBehaviour
{
    public List<ItemDrop> m_fuelItems = new List<ItemDrop>();
}

public class Turret : MonoBehaviour
{
    [Serializable]
    public struct AmmoType
    {
        public ItemDrop m_ammo;
    }
    public List<AmmoType> m_allowedAmmo = new List<AmmoType>();
}

public class CharacterDrop : MonoBehaviour
{
    [Serializable]
    public class Drop
    {
        public GameObject m_prefab;
        public int m_amountMin = 1;
        public int m_amountMax = 1;
        public float m_chance = 1f;
    }
    public List<Drop> m_drops = new List<Drop>();
}

/// <summary>A creature's tameness: tamed or not, fed or hungry, following someone or staying, its saddle, and its name.</summary>
public class Tameable : MonoBehaviour, Interactable, Hoverable
{
    public bool m_commandable = true;
    public bool m_startsTamed;
    public float m_fedDuration = 600f;
    public float m_unsummonDistance;
    public float m_unsummonOnOwnerLogoutSeconds;
    public Skills.SkillType m_levelUpOwnerSkill;
    public ItemDrop m_saddleItem;
    public Sadle m_saddle;
    public Vector3 m_dropSaddleOffset = new Vector3(0f, 1f, 0f);
    public EffectList m_petEffect = new EffectList();
    public EffectList m_sootheEffect = new EffectList();
    public EffectList m_tamedEffect = new EffectList();
    private Character m_character;
    private MonsterAI m_monsterAI;
    private ZNetView m_nview;

    private void Awake()
    {
        m_character = GetComponent<Character>();
        m_monsterAI = GetComponent<MonsterAI>();
        m_nview = GetComponent<ZNetView>();
        if (m_saddle == null) m_saddle = GetComponentInChildren<Sadle>(true);
        if (m_nview != null && m_nview.IsValid())
        {
            m_nview.Register<ZDOID, bool>("Command", RPC_Command);
            if (m_startsTamed) m_character?.SetTamed(true);
        }
    }

    public bool IsTamed() => m_character != null && m_character.IsTamed();

    public bool IsHungry()
    {
        if (m_nview == null || !m_nview.IsValid()) return false;
        long fed = m_nview.GetZDO().GetLong(ZDOVars.s_tameLastFeeding, 0L);
        return ZNet.instance == null || (ZNet.instance.GetTime() - new System.DateTime(fed)).TotalSeconds > m_fedDuration;
    }

    public string GetHoverName() => m_character != null ? m_character.GetHoverName() : name;

    /// <summary>The tame's own name, given by a player.</summary>
    public string GetText() => m_nview != null && m_nview.IsValid() ? m_nview.GetZDO().GetString(ZDOVars.s_tamedName) : "";

    public void SetText(string text) { if (m_nview != null && m_nview.IsValid()) m_nview.GetZDO().Set(ZDOVars.s_tamedName, text); }

    public bool HaveSaddle() => m_saddle != null && m_nview != null && m_nview.IsValid() && m_nview.GetZDO().GetBool(ZDOVars.s_haveSaddleHash);

    public bool HaveRider() => m_saddle != null && m_saddle.HaveValidUser();

    [MethodImpl(MethodImplOptions.NoInlining)]
    public string GetHoverText()
    {
        if (!IsTamed()) return GetHoverName();
        string text = GetHoverName() + " ( $hud_tame )";
        if (m_commandable) text += "\n[<color=yellow><b>$KEY_Use</b></color>] " + (m_monsterAI != null && m_monsterAI.GetFollowTarget() != null ? "$hud_tamestay" : "$hud_tamefollow");
        return text;
    }

    /// <summary>E on a tame: one that can be commanded follows the player, or stays when it already follows.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool Interact(Humanoid user, bool hold, bool alt)
    {
        if (hold || !IsTamed() || !m_commandable || !(user is Player player)) return false;
        Command(player);
        return true;
    }

    public void Command(Humanoid user, bool message = true) => m_nview?.InvokeRPC("Command", user.GetZDOID(), message);

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void RPC_Command(long sender, ZDOID characterID, bool message)
    {
        Player player = FindPlayer(characterID);
        if (player == null || m_monsterAI == null) return;
        if (m_monsterAI.GetFollowTarget() != null)
        {
            m_monsterAI.SetFollowTarget(null);
            m_monsterAI.SetPatrolPoint();
            m_nview.GetZDO().Set(ZDOVars.s_follow, "");
            if (message) player.Message(MessageHud.MessageType.Center, GetHoverName() + " $hud_tamestay");
        }
        else
        {
            m_monsterAI.ResetPatrolPoint();
            m_monsterAI.SetFollowTarget(player.gameObject);
            m_nview.GetZDO().Set(ZDOVars.s_follow, player.GetPlayerName());
            if (message) player.Message(MessageHud.MessageType.Center, GetHoverName() + " $hud_tamefollow");
        }
    }

    private static Player FindPlayer(ZDOID characterID)
    {
        foreach (Player player in Player.GetAllPlayers()) if (player.GetZDOID() == characterID) return player;
        return null;
    }

    /// <summary>An item used on the tame: the saddle item puts a saddle on it.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool UseItem(Humanoid user, ItemDrop.ItemData item)
    {
        if (m_saddleItem == null || item == null || item.m_shared.m_name != m_saddleItem.m_itemData.m_shared.m_name || HaveSaddle()) return false;
        user.GetInventory().RemoveOneItem(item);
        m_nview.GetZDO().Set(ZDOVars.s_haveSaddleHash, true);
        return true;
    }

    /// <summary>Takes the saddle off, dropping its item at the tame's side. True when there was one.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool DropSaddle(Vector3 userPoint)
    {
        if (!HaveSaddle()) return false;
        m_nview.GetZDO().Set(ZDOVars.s_haveSaddleHash, false);
        if (m_saddleItem != null) ItemDrop.DropItem(m_saddleItem.m_itemData, 1, transform.position + transform.rotation * m_dropSaddleOffset, Quaternion.identity);
        return true;
    }
}

/// <summary>The obliterator: a container whose contents are destroyed.</summary>
public class Incinerator : MonoBehaviour { }

/// <summary>An armor stand: slots, each taking items of its types.</summary>
public class ArmorStand : MonoBehaviour
{
    [Serializable]
    public class ArmorStandSlot
    {
        public List<ItemDrop.ItemData.ItemType> m_supportedTypes = new List<ItemDrop.ItemData.ItemType>();
    }
    public List<ArmorStandSlot> m_slots = new List<ArmorStandSlot>();

    [MethodImpl(MethodImplOptions.NoInlining)]
    private bool CanAttach(ArmorStandSlot slot, ItemDrop.ItemData item)
    {
        ItemDrop.ItemData.ItemType type = item.m_shared.m_attachOverride != ItemDrop.ItemData.ItemType.None ? item.m_shared.m_attachOverride : item.m_shared.m_itemType;
        return slot.m_supportedTypes.Contains(type);
    }
}
