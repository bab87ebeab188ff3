/*
 * Keeps what it has worked out about effect lists, footsteps and creatures in
 * ConditionalWeakTables, so no entry outlives its key. Register labels each of a non-player
 * creature's own sound lists with that creature and a reason, and Find reads that label back.
 * IsAttack, StepOwner and PrefabOf work out their answer the first time they are asked and reuse
 * it for as long as the key lives.
 */
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

namespace HouseTrained.Sounds;

// Why each sound starts, kept per effect list rather than per creature.
internal static class SoundBook
{
    private static readonly ConditionalWeakTable<EffectList, Tag> tags = new ConditionalWeakTable<EffectList, Tag>();
    private static readonly ConditionalWeakTable<EffectList, Flag> attacks = new ConditionalWeakTable<EffectList, Flag>();
    private static readonly ConditionalWeakTable<FootStep, Tag> steps = new ConditionalWeakTable<FootStep, Tag>();
    private static readonly ConditionalWeakTable<Character, Name> names = new ConditionalWeakTable<Character, Name>();

    private sealed class Flag
    {
        internal bool Attack;
    }

    private sealed class Name
    {
        internal string Prefab;
    }

    internal sealed class Tag
    {
        internal readonly Character Owner;
        internal readonly SoundWhy Why;

        internal Tag(Character owner, SoundWhy why)
        {
            Owner = owner;
            Why = why;
        }
    }

    internal static void Register(Character creature)
    {
        if (!creature || creature is Player) return;

        SoundLists.Own(creature, (list, why) =>
        {
            if (list != null)
            {
                tags.Remove(list);
                // Add throws on a key already present, hence the Remove; a list shared by several
                // creatures, or reached twice by SoundLists.Own, keeps whichever creature and
                // reason came last.
                tags.Add(list, new Tag(creature, why));
            }
        });
    }

    internal static Tag Find(EffectList list)
    {
        return list != null && tags.TryGetValue(list, out Tag tag) ? tag : null;
    }

    internal static bool IsAttack(EffectList list, Character attacker)
    {
        if (list == null || !(attacker is Humanoid humanoid)) return false;

        if (!attacks.TryGetValue(list, out Flag flag))
        {
            flag = new Flag { Attack = IsAttackOf(list, humanoid) };
            // Cached per list, not per attacker, so the first humanoid asked about a list decides
            // the answer for every later one.
            attacks.Add(list, flag);
        }

        return flag.Attack;
    }

    private static bool IsAttackOf(EffectList list, Humanoid humanoid)
    {
        Inventory inventory = humanoid.GetInventory();
        if (inventory == null) return false;

        bool found = false;

        foreach (ItemDrop.ItemData item in inventory.GetAllItems())
        {
            SoundLists.Shared(item?.m_shared, each =>
            {
                // Compares the exact list instance, not its contents; the loop returns at the
                // first item whose shared data holds it.
                found |= ReferenceEquals(each, list);
            });

            if (found) return true;
        }

        return false;
    }

    internal static Character StepOwner(FootStep foot)
    {
        if (!foot) return null;

        if (!steps.TryGetValue(foot, out Tag tag))
        {
            // A player's steps are never a tame's.
            var creature = foot.GetComponentInParent<Character>();
            // Owner is null both when no Character is above the footstep and when it is a
            // player's.
            tag = new Tag(creature is Player ? null : creature, SoundWhy.Moving);
            steps.Add(foot, tag);
        }

        return tag.Owner;
    }

    internal static string PrefabOf(Character creature)
    {
        if (!creature) return null;

        if (!names.TryGetValue(creature, out Name name))
        {
            // The prefab name is worked out once per creature and reused.
            name = new Name { Prefab = Utils.GetPrefabName(creature.gameObject) };
            names.Add(creature, name);
        }

        return name.Prefab;
    }
}
