using System.Collections.Generic;
using HarmonyLib;
using DrareVex.Kit;
using UnityEngine;

namespace HouseTrained;

// "Look around this spot too". When the pickup key is pressed on a growable drop, everything of the
// chosen kinds within reach of the chosen centre is picked up in the same press, as far as the
// player's inventory has room for it.
internal static class Eggs
{
    // The layers the sweep looks for drops on and the layers that block the line of sight, looked
    // up once.
    private static int itemMask;
    /// <summary>
    /// The line of sight counts pieces, ground, solid statics and vehicles as blocking; other
    /// layers let the line pass.
    /// </summary>
    private static int sightMask;

    internal static void PickAround(ItemDrop pointed, Player player)
    {
        // Which kind of drop the key points at, how far the sweep reaches and where it goes from.
        string kind = KindOf(pointed);
        float radius = EggRules.Radius(Settings.EggsRadius.Value);
        Vector3 from = Settings.EggsFrom.Value == EggCenter.You
            ? player.transform.position
            : pointed.transform.position;
        var which = Settings.EggsWhich.Value;
        var warmth = Settings.EggsWarmth.Value;
        bool onlySeen = Settings.EggsOnlySeen.Value;
        bool skipWards = Settings.EggsSkipWards.Value;

        // A zero mask means not looked up yet; both masks are filled together, so one check covers
        // both.
        if (itemMask == 0)
        {
            itemMask = LayerMask.GetMask("item");
            sightMask = LayerMask.GetMask("piece", "Default", "static_solid", "Default_small", "terrain", "vehicle");
        }

        // Where the line of sight to each drop starts.
        var eye = player.m_eye != null ? player.m_eye.position : player.GetCenterPoint();

        // Every drop the sweep reaches, what it is and how close it sits, with the pointed one
        // first. The pointed one is marked reserved: the game picks that one up itself.
        var seen = new List<EggSeen>();
        var found = new List<ItemDrop>(); // seen[i] stands for found[i]
        // A drop is looked at only once, however many of its colliders the sweep hits.
        var held = new HashSet<ItemDrop>();
        // Without a valid network view the pointed drop is left out of the plan, and the sweep
        // still runs around the centre.
        var pointedView = pointed.GetComponent<ZNetView>();
        if (pointedView != null && pointedView.IsValid()) // the one the key points at always counts
        {
            pointed.Load();
            // Id -1 marks the pointed drop; every other id is its index in found, which is what
            // the plan hands back.
            seen.Add(Seen(pointed, -1, 0f, true));
            found.Add(pointed);
        }
        // The sphere is centred on the chosen point, so with the player as centre the pointed drop
        // may lie outside it and still count.
        foreach (var hit in Physics.OverlapSphere(from, radius, itemMask))
        {
            var body = hit != null ? hit.attachedRigidbody : null;
            var drop = body != null ? body.GetComponent<ItemDrop>() : null;
            // A drop with several colliders is hit several times; the set lets only the first hit
            // through.
            if (drop == null || drop == pointed || !held.Add(drop))
            {
                continue;
            }
            // Only growable drops that are not placed pieces.
            if (drop.GetComponent<EggGrow>() == null || drop.IsPiece())
            {
                continue;
            }
            var view = drop.GetComponent<ZNetView>();
            if (view == null || !view.IsValid() || drop.InTar())
            {
                continue;
            }

            // Loaded before its kind and stack are read, so KindOf and Seen see current item data.
            drop.Load();
            float distance = Vector3.Distance(from, drop.transform.position);
            if (!EggRules.Counts(which, kind, KindOf(drop), distance, radius))
            {
                continue;
            }
            // Whether it is growing, seen from the eye and inside a ward the player has no access
            // to - EggRules.Takes weighs these against the settings.
            bool growing = view.GetZDO().GetFloat(ZDOVars.s_growStart) > 0f;
            // With the sight setting off, every drop counts as seen and no ray is cast.
            bool seenClean = !onlySeen
                || !Physics.Linecast(eye, Middle(drop), sightMask, QueryTriggerInteraction.Ignore);
            // With the ward setting off, no access check is made and no drop counts as warded.
            bool othersWard = skipWards && !PrivateArea.CheckAccess(drop.transform.position, 0f, false, false);
            if (!EggRules.Takes(growing, warmth, seenClean, onlySeen, othersWard, skipWards))
            {
                continue;
            }
            seen.Add(Seen(drop, found.Count, distance, false));
            found.Add(drop);
        }

        // The plan decides which of the drops fit into the inventory, given the free stack space
        // and the empty slots; whatever does not fit stays on the ground and the counts say so.
        int picked = 0;
        int leftBehind = 0;
        var inventory = player.GetInventory();
        // The plan returns indexes into seen, and found shares them, so found[slot] is the drop
        // the entry stands for.
        foreach (int slot in EggRules.Plan(seen, (name, level) => inventory.FindFreeStackSpace(name, level),
            inventory.GetEmptySlots(), out picked, out leftBehind))
        {
            // The reserved drop is the one the game picks up itself.
            if (!seen[slot].Reserved)
            {
                // Picked up in the order the plan gives; the pointed drop is skipped so it is not
                // picked up twice.
                found[slot].Pickup(player);
            }
        }

        if (Settings.EggsSay.Value)
        {
            // The radius passed here is the one the sweep used, after EggRules.Radius, not the raw
            // setting.
            Say.TopLeft(EggRules.Line(picked, leftBehind, radius), false);
        }
    }

    // What the sweep knows about one drop.
    private static EggSeen Seen(ItemDrop drop, int id, float distance, bool reserved) =>
        new EggSeen
        {
            Id = id,
            Kind = KindOf(drop),
            Name = drop.m_itemData.m_shared.m_name,
            WorldLevel = drop.m_itemData.m_worldLevel,
            Stack = drop.m_itemData.m_stack,
            MaxStack = drop.m_itemData.m_shared.m_maxStackSize,
            Distance = distance,
            Reserved = reserved
        };

    // The point the line of sight aims at: the middle of the drop's collider, or just above it.
    private static Vector3 Middle(ItemDrop drop)
    {
        var collider = drop.GetComponentInChildren<Collider>();
        return collider != null
            ? collider.bounds.center + Vector3.up * 0.05f
            : drop.transform.position + Vector3.up * 0.1f;
    }

    // The prefab the drop was made from, or else the prefab name of the drop's own object.
    private static string KindOf(ItemDrop drop)
    {
        var made = drop.m_itemData?.m_dropPrefab;
        return made != null ? made.name : Utils.GetPrefabName(drop.gameObject);
    }
}
