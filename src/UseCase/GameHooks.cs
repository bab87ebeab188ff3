/*
 * Looks up, by reflection, the game's tooltip, inventory, store, offering-bowl and door members
 * that other code patches or reads, and keeps them in properties and private field accessors.
 * Resolve must run first; until then every member here is null. A required member that is absent
 * is named in «missing». Optional ones are named in «missingOptional» with a note on what then
 * goes without. Current and Tooltip read the tooltip's static fields through the accessors, and
 * give null when these were not found.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace UseCase;

/// <summary>
/// The game methods and fields this part reads, looked up once. A missing required one is
/// reported in «missing», a missing optional one in «missingOptional».
/// </summary>
internal static class GameHooks
{
    /// <summary>
    /// Public and non-public together, so private game members are found as well.
    /// </summary>
    private const BindingFlags AnyInstance = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic;
    private const BindingFlags AnyStatic = BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic;

    internal static MethodInfo TooltipLateUpdate { get; private set; }

    internal static MethodInfo CreateItemTooltip { get; private set; }

    internal static MethodInfo SetupRequirement { get; private set; }

    internal static MethodInfo FillList { get; private set; }

    internal static AccessTools.FieldRef<StoreGui, List<GameObject>> StoreItems { get; private set; }

    internal static AccessTools.FieldRef<StoreGui, Trader> StoreTrader                        { get; private set; }

    /// <summary>OfferingBowl.Start and Door.Awake: optional, used to see altars and locked doors.</summary>
    internal static MethodInfo BowlStart { get; private set; }
    internal static MethodInfo DoorAwake { get; private set; }

    internal static void Resolve(List<string> missing, List<string> missingOptional)
    {
        // An empty parameter array matches only the overload that takes no arguments.
        TooltipLateUpdate = Method(typeof(UITooltip), "LateUpdate", AnyInstance, new Type[0], missing);
        current = Static<UITooltip, UITooltip>("m_current", missing);
        tooltip = Static<UITooltip, GameObject>("m_tooltip", missing);

        CreateItemTooltip = Method(typeof(InventoryGrid), "CreateItemTooltip",
            AnyInstance, new[] { typeof(ItemDrop.ItemData), typeof(UITooltip) }, missing);

        // Only the form of SetupRequirement that answers true or false is used.
        SetupRequirement = Method(typeof(InventoryGui), "SetupRequirement", AnyStatic,
            new[] { typeof(Transform), typeof(Piece.Requirement), typeof(Player), typeof(bool), typeof(int), typeof(int) },
            missing);
        // A form that returns anything but bool is treated as absent: it is reported with its
        // reason and nulled, so callers never invoke it.
        if (SetupRequirement != null && SetupRequirement.ReturnType != typeof(bool))
        {
            missing.Add("InventoryGui.SetupRequirement (it no longer answers true or false)");
            SetupRequirement = null;
        }

        // The trader's list: optional, and all three are needed for it.
        var optionalMissing = new List<string>();
        FillList  = Method(typeof(StoreGui), "FillList", AnyInstance, new Type[0], optionalMissing);
        StoreItems = Field<StoreGui, List<GameObject>>("m_itemList", optionalMissing);
        StoreTrader = Field<StoreGui, Trader>("m_trader", optionalMissing);
        // The names are joined into one entry, e.g. "StoreGui.FillList, StoreGui.m_trader (the
        // trader's list then has no panel)". Only FillList is nulled, which is enough to mark the
        // panel as off.
        if (optionalMissing.Count > 0)
        {
            FillList = null;
            missingOptional.Add($"{string.Join(", ", optionalMissing)} (the trader's list then has no panel)");
        }

        // Altars and locked doors: optional too.
        var lessOptionalMissing = new List<string>();
        BowlStart = Method(typeof(OfferingBowl), "Start", AnyInstance, new Type[0], lessOptionalMissing);
        DoorAwake = Method(typeof(Door), "Awake", AnyInstance, new Type[0], lessOptionalMissing);
        // Unlike the store, whichever of the two was found keeps its value.
        if (lessOptionalMissing.Count > 0)
        {
            missingOptional.Add($"{string.Join(", ", lessOptionalMissing)} (altars and locked doors are" +
                                " then never seen, so they stay \"???\" while hidden until seen)");
        }
    }

    internal static UITooltip Current() => current == null ? null : current();

    internal static GameObject Tooltip() => tooltip == null ? null : tooltip();

    private static MethodInfo Method(Type type, string name, BindingFlags flags, Type[] parameters,
        List<string> missing)
    {
        // The null binder and modifiers with exact types find only the overload whose parameters
        // are exactly these.
        MethodInfo found = type.GetMethod(name, flags, null, parameters, null);
        if (found == null)
        {
            missing.Add($"{type.Name}.{name}");
        }

        return found;
    }

    private static AccessTools.FieldRef<F> Static<T, F>(string name, List<string> missing)
    {
        FieldInfo field = typeof(T).GetField(name, AnyStatic);
        // A field of another type counts as missing too, since the typed accessor could not be
        // built over it.
        if (field == null || field.FieldType != typeof(F))
        {
            missing.Add($"{typeof(T).Name}.{name}");
            return null;
        }

        // The accessor reads the static field with no instance, each time it is called.
        return AccessTools.StaticFieldRefAccess<F>(field);
    }

    private static AccessTools.FieldRef<T, F> Field<T, F>(string name, List<string> missing)
    {
        FieldInfo field = typeof(T).GetField(name, AnyInstance);
        if (field == null || field.FieldType != typeof(F))
        {
            missing.Add($"{typeof(T).Name}.{name}");
            return null;
        }

        return AccessTools.FieldRefAccess<T, F>(field);
    }

    /// <summary>
    /// Left null when the lookup failed, which Current and Tooltip check before calling.
    /// </summary>
    private static AccessTools.FieldRef<UITooltip> current;
    private static AccessTools.FieldRef<GameObject> tooltip;
}
