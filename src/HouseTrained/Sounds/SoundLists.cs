/*
 * Walks the effect lists of creatures and items through callbacks, so callers decide what to do
 * with each one. Own pairs each of a creature's own lists with a SoundWhy; Attacks and Shared
 * reach the lists on items and their attacks; Steps and Prefabs hand over effect prefabs. Own,
 * Shared and Attack pass each field as it is, null included, so their callbacks must accept null;
 * Steps and Prefabs pass only prefabs that exist.
 */
using System;
using UnityEngine;

namespace HouseTrained.Sounds;

// Which sound lists to visit, and what each one is for.
internal static class SoundLists
{
    internal static void Own(Character creature, Action<EffectList, SoundWhy> each)
    {
        if (!creature) return;

        // The AI's lists come first and MonsterAI's after them; since SoundBook.Register replaces
        // labels, a list reached twice keeps its later reason.
        BaseAI ai = creature.GetComponent<BaseAI>();
        if (ai)
        {
            each(ai.m_idleSound, SoundWhy.Calm);
            each(ai.m_alertedEffects, SoundWhy.Alert);

            if (ai is MonsterAI monster)
            {
                each(monster.m_sleepEffects, SoundWhy.Calm);
                each(monster.m_wakeupEffects, SoundWhy.Alert);
            }
        }

        // Every kind of being hit, and death, counts as Hurt.
        each(creature.m_hitEffects, SoundWhy.Hurt);
        each(creature.m_critHitEffects, SoundWhy.Hurt);
        each(creature.m_backstabHitEffects, SoundWhy.Hurt);
        each(creature.m_deathEffects, SoundWhy.Hurt);
        each(creature.m_jumpEffects, SoundWhy.Moving);
        each(creature.m_waterEffects, SoundWhy.Moving);
        each(creature.m_tarEffects, SoundWhy.Moving);
        each(creature.m_slideEffects, SoundWhy.Moving);
        each(creature.m_flyingContinuousEffect, SoundWhy.Moving);
        each(creature.m_pheromoneLoveEffect, SoundWhy.Content);

        // Only humanoid creatures have a consume-item list.
        if (creature is Humanoid humanoid) each(humanoid.m_consumeItemEffects, SoundWhy.Content);

        Tameable tame = creature.GetComponent<Tameable>();
        if (tame)
        {
            each(tame.m_petEffect, SoundWhy.Content);
            each(tame.m_sootheEffect, SoundWhy.Content);
            each(tame.m_tamedEffect, SoundWhy.Content);
        }

        Procreation breed = creature.GetComponent<Procreation>();
        if (breed)
        {
            each(breed.m_loveEffects, SoundWhy.Content);
            each(breed.m_birthEffects, SoundWhy.Content);
        }
    }

    // The sound lists of every item a humanoid creature can be given: its default items, its random
    // weapons, shields and sets, and its random items.
    internal static void Attacks(Humanoid creature, Action<EffectList> each)
    {
        // Items covers default items, random weapons and random shields; sets and random items are
        // walked one by one, and null entries are skipped further down.
        if (!creature) return;

        Items(creature.m_defaultItems, each);
        Items(creature.m_randomWeapon, each);
        Items(creature.m_randomShield, each);

        if (creature.m_randomSets != null)
        {
            foreach (Humanoid.ItemSet set in creature.m_randomSets) Items(set?.m_items, each);
        }

        if (creature.m_randomItems != null)
        {
            foreach (Humanoid.RandomItem random in creature.m_randomItems) Item(random?.m_prefab, each);
        }
    }

    private static void Items(GameObject[] items, Action<EffectList> each)
    {
        if (items == null) return;
        foreach (GameObject item in items) Item(item, each);
    }

    private static void Item(GameObject item, Action<EffectList> each)
    {
        ItemDrop drop = item ? item.GetComponent<ItemDrop>() : null;
        // Items without an ItemDrop, or without item data, add nothing.
        Shared(drop?.m_itemData?.m_shared, each);
    }

    /// <summary>
    /// The item's own effects come first, then those of its primary and secondary attacks.
    /// </summary>
    internal static void Shared(ItemDrop.ItemData.SharedData shared, Action<EffectList> each)
    {
        if (shared == null) return;

        each(shared.m_startEffect);
        each(shared.m_hitEffect);
        each(shared.m_hitTerrainEffect);
        each(shared.m_triggerEffect);
        each(shared.m_trailStartEffect);

        Attack(shared.m_attack, each);
        Attack(shared.m_secondaryAttack, each);
    }

    private static void Attack(Attack attack, Action<EffectList> each)
    {
        if (attack == null) return;

        each(attack.m_startEffect);
        each(attack.m_triggerEffect);
        each(attack.m_hitEffect);
        each(attack.m_hitTerrainEffect);
        each(attack.m_trailStartEffect);
        each(attack.m_burstEffect);
    }

    internal static void Steps(Character creature, Action<GameObject> each)
    {
        // Only the first FootStep among the children, inactive ones included, is used.
        FootStep step = creature ? creature.GetComponentInChildren<FootStep>(true) : null;
        if (step?.m_effects == null) return;

        foreach (FootStep.StepEffect effect in step.m_effects)
        {
            if (effect?.m_effectPrefabs != null)
            {
                foreach (GameObject prefab in effect.m_effectPrefabs)
                {
                    // The same prefab can be handed over more than once if several step effects
                    // use it.
                    if (prefab) each(prefab);
                }
            }
        }
    }

    internal static void Prefabs(EffectList list, Action<GameObject> each)
    {
        if (list?.m_effectPrefabs == null) return;

        foreach (EffectList.EffectData data in list.m_effectPrefabs)
        {
            // Only enabled entries that have a prefab are passed on.
            if (data != null && data.m_enabled && data.m_prefab) each(data.m_prefab);
        }
    }
}
