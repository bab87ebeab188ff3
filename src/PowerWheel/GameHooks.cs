/*
 * Checks by reflection, once, that the game's members and types the wheel relies on are present
 * with the expected types. Each required name that fails goes into `missing`; each optional one
 * goes into `missingOptional` with a note on what goes without it. Along the way it keeps
 * delegates and fields for a few of them, which the wrappers below then call. Resolve has to run
 * before any wrapper: `takeInput` and `initRadialData` stay null until then. `TakesInput` and
 * `InitRadialData` call them without a check, while `SetSubTitle`, `CentreSubTitle` and
 * `CanMakeRadialData` test for null first.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.InputSystem;
using UnityEngine.UI;
using Valheim.UI;

namespace PowerWheel;

/// <summary>
///  Whatever the game doesn't hand over directly, found by reflection and checked once by <see cref="Resolve" />.
/// </summary>
static class GameHooks
{
    /// <summary>
    /// The Any flags also reach non-public members, for the few the game keeps private. The Public
    /// ones hold the rest to public members, so one that isn't public counts as missing.
    /// </summary>
    const BindingFlags AnyInstance = BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance;
    const BindingFlags AnyStatic = BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static;
    const BindingFlags PublicInstance = BindingFlags.Instance | BindingFlags.Public;
    const BindingFlags PublicStatic = BindingFlags.Static | BindingFlags.Public;
    /// <summary>
    ///  The buttons the game reads for the power.
    /// </summary>
    internal const string PowerButton = "GP", PadPowerButton = "JoyGP", PadAltKeys = "JoyAltKeys";

    /// <summary>
    /// The game's parameterless Player.Update, or null where it isn't found; in that case
    /// "Player.Update" is also in `missing`.
    /// </summary>
    internal static MethodInfo PlayerUpdate { get; private set; }
    static Func<Player, bool> takeInput;

    /// <summary>
    /// The getter of RadialBase.ShowThrowHint, kept only when the property is a bool with a public
    /// getter; otherwise null and listed as optional.
    /// </summary>
    internal static MethodInfo ShowThrowHint { get; private set; }

    /// <summary>Boss stones: see <see cref="TrophiesKnown" />.</summary>
    internal static MethodInfo BossStoneSetActivated { get; private set; }
    /// <summary>
    ///  Whether the boss stones' activation and the parts read beside it (the stone's item stand and its power,
    ///  the player's custom data, the current world and its UID) are all found as expected.
    /// </summary>
    internal static bool TrophiesKnown { get; private set; }

    internal static void Resolve(List<string> missing, List<string> missingOptional)
    {
        // Passing Type.EmptyTypes picks only the overload with no parameters.
        PlayerUpdate = typeof(Player).GetMethod("Update", AnyInstance, null, Type.EmptyTypes, null);
        Need(missing, PlayerUpdate != null, "Player.Update");
        // The return type is checked first because CreateDelegate throws on a mismatch. The open
        // delegate takes the player as its first argument, in place of `this`.
        var take = typeof(Player).GetMethod("TakeInput", AnyInstance, null, Type.EmptyTypes, null);
        if (take == null || take.ReturnType != typeof(bool)) missing.Add("Player.TakeInput");
        else takeInput = (Func<Player, bool>)Delegate.CreateDelegate(typeof(Func<Player, bool>), take);
        // Method matches the exact parameter list, so here only SetGuardianPower(string) counts.
        Need(missing, Method(typeof(Player), "SetGuardianPower", PublicInstance, typeof(string)),
            "Player.SetGuardianPower");
        Need(missing, Method(typeof(Player), "StartGuardianPower", PublicInstance), "Player.StartGuardianPower");
        Need(missing, Method(typeof(Player), "GetGuardianPowerName", PublicInstance),
            "Player.GetGuardianPowerName");
        Need(missing, Method(typeof(Player), "HaveUniqueKey", PublicInstance, typeof(string)),
            "Player.HaveUniqueKey");
        Need(missing, Method(typeof(Player), "InPlaceMode", PublicInstance), "Player.InPlaceMode");
        Need(missing, Field(typeof(Player), "m_guardianPowerCooldown", typeof(float), PublicInstance),
            "Player.m_guardianPowerCooldown");
        // Field compares the declared type exactly, so a field of any other type, even a related
        // one, counts as missing.
        Need(missing, Field(typeof(ObjectDB), "m_StatusEffects", typeof(List<StatusEffect>), PublicInstance),
            "ObjectDB.m_StatusEffects");
        Need(missing, Method(typeof(ZInput), "ResetButtonStatus", PublicStatic, typeof(string)),
            "ZInput.ResetButtonStatus");
        Need(missing, Method(typeof(ZInput), "GetButtonDef", PublicInstance, typeof(string)),
            "ZInput.GetButtonDef");
        // Only a public getter is asked of ButtonAction here; the false means a setter isn't
        // needed.
        Need(missing, Property(typeof(ZInput.ButtonDef), "ButtonAction", typeof(InputAction), PublicInstance, false),
            "ZInput.ButtonDef.ButtonAction");
        Need(missing, Field(typeof(Hud), "m_radialMenu", typeof(RadialBase), PublicInstance), "Hud.m_radialMenu");
        Need(missing, Method(typeof(Hud), "InRadial", PublicStatic), "Hud.InRadial");
        Need(missing, Method(typeof(Hud), "IsPieceSelectionVisible", PublicStatic), "Hud.IsPieceSelectionVisible");
        Need(missing, Field(typeof(RadialData), "SO", typeof(RadialDataSO), PublicStatic), "RadialData.SO");
        Need(missing, Field(typeof(RadialDataSO), "GroupElement", typeof(GroupElement), PublicInstance),
            "RadialDataSO.GroupElement");
        Need(missing, Field(typeof(RadialDataSO), "EmptyElement", typeof(EmptyElement), PublicInstance),
            "RadialDataSO.EmptyElement");
        Need(missing, Field(typeof(RadialDataSO), "MaxElementsRange", typeof(int[]), PublicInstance),
            "RadialDataSO.MaxElementsRange");
        Need(missing, Field(typeof(RadialDataSO), "ElementsDistance", typeof(float), PublicInstance),
            "RadialDataSO.ElementsDistance");
        // A check on a type, not a member: OpenRadialConfig must be unsealed, must implement
        // IRadialConfig and must derive from ScriptableObject.
        Need(missing, !typeof(OpenRadialConfig).IsSealed && typeof(IRadialConfig).IsAssignableFrom(typeof(OpenRadialConfig))
            && typeof(ScriptableObject).IsAssignableFrom(typeof(OpenRadialConfig)), "OpenRadialConfig");
        Need(missing, Method(typeof(RadialBase), "Open", PublicInstance, typeof(IRadialConfig), typeof(IRadialConfig)),
            "RadialBase.Open");
        Need(missing, Method(typeof(RadialBase), "ConstructRadial", PublicInstance, typeof(List<RadialMenuElement>)),
            "RadialBase.ConstructRadial");
        Need(missing, Method(typeof(RadialBase), "QueuedClose", PublicInstance), "RadialBase.QueuedClose");
        Need(missing, Property(typeof(RadialBase), "CanOpen", typeof(bool), PublicInstance, true),
            "RadialBase.CanOpen");
        Need(missing, Property(typeof(RadialBase), "StartItemIndex", typeof(int), PublicInstance, true), "RadialBase.StartItemIndex");
        Need(missing, Property(typeof(RadialBase), "MaxElementsPerLayer", typeof(int), PublicInstance, false),
            "RadialBase.MaxElementsPerLayer");
        Need(missing, Property(typeof(RadialBase), "Selected", typeof(RadialMenuElement), PublicInstance, false), "RadialBase.Selected");
        Need(missing, Property(typeof(RadialBase), "CurrentConfig", typeof(IRadialConfig), PublicInstance, false),
            "RadialBase.CurrentConfig");
        Need(missing, Property(typeof(RadialBase), "InfoPosition", typeof(Vector2), PublicInstance, false),
            "RadialBase.InfoPosition");
        // Written only, never read.
        Need(missing, Property(typeof(RadialBase), "ShouldAnimateIn", typeof(bool), PublicInstance, true, false),
            "RadialBase.ShouldAnimateIn");
        Need(missing, Property(typeof(RadialBase), "OnInteractionDelay", typeof(Action<float>), PublicInstance, true),
            "RadialBase.OnInteractionDelay");
        // Each of the three input readers must be a Func<bool> with a public getter and setter,
        // reported as "RadialBase.GetReleaseToUse" and so on.
        foreach (var pick in new[] { "GetReleaseToUse", "GetConfirm", "GetBack" })
            Need(missing, Property(typeof(RadialBase), pick, typeof(Func<bool>), PublicInstance, true), "RadialBase." + pick);
        Need(missing, Property(typeof(RadialBase), "GetMouseDirection", typeof(Func<Vector2>), PublicInstance, true), "RadialBase.GetMouseDirection");
        Need(missing, Method(typeof(GroupElement), "Init", PublicInstance, typeof(IRadialConfig), typeof(IRadialConfig),
            typeof(RadialBase)), "GroupElement.Init");
        Need(missing, Method(typeof(EmptyElement), "Init", PublicInstance), "EmptyElement.Init");
        Need(missing, Property(typeof(RadialMenuElement), "Interact", typeof(Func<bool>), PublicInstance, true), "RadialMenuElement.Interact");
        Need(missing, Property(typeof(RadialMenuElement), "CloseOnInteract", typeof(Func<bool>), PublicInstance, true),
            "RadialMenuElement.CloseOnInteract");
        Need(missing, Property(typeof(RadialMenuElement), "Activated", typeof(float), PublicInstance, true), "RadialMenuElement.Activated");
        Need(missing, Property(typeof(RadialMenuElement), "Icon", typeof(Image), PublicInstance, false),
            "RadialMenuElement.Icon");
        Need(missing, Property(typeof(RadialMenuElement), "ElementTransform", typeof(RectTransform), PublicInstance, false),
            "RadialMenuElement.ElementTransform");
        Need(missing, Method(typeof(PlayerController), "SetTakeInputDelay", PublicStatic, typeof(float)),
            "PlayerController.SetTakeInputDelay");
        // Unlike the Property helper, GetSetMethod(true) also accepts a non-public setter, so only
        // the property's type and some setter are needed.
        var subTitle = typeof(RadialMenuElement).GetProperty("SubTitle", PublicInstance);
        var subTitleWrite = subTitle?.PropertyType == typeof(string) ? subTitle.GetSetMethod(true) : null;
        if (subTitleWrite == null) missingOptional.Add("RadialMenuElement.SubTitle's setter (the wheel's center shows no cooldown and no \"Locked\")");
        else setSubTitle = (Action<RadialMenuElement, string>)Delegate.CreateDelegate(typeof(Action<RadialMenuElement, string>), subTitleWrite);
        // The center's texts: `RadialBase.m_elementInfo`, its type's `m_subTitle`. A miss, or some other type,
        // and the wheel goes on without them.
        radialInfo = typeof(RadialBase).GetField("m_elementInfo", AnyInstance);
        // Both fields must be found, with the right types, for either to be kept.
        infoSubTitle = typeof(ElementInfo).GetField("m_subTitle", AnyInstance);
        if (radialInfo == null || radialInfo.FieldType != typeof(ElementInfo)
            || infoSubTitle == null || !typeof(TMP_Text).IsAssignableFrom(infoSubTitle.FieldType))
        {
            // Both are cleared together, so CentreSubTitle, which tests only radialInfo, never
            // reaches a null infoSubTitle.
            infoSubTitle = null; radialInfo = null;
            missingOptional.Add("RadialBase.m_elementInfo or ElementInfo.m_subTitle (the cooldown in the wheel's"
                + " center doesn't count down while the pointer rests on one power)");
        }
        // Only the static Init taking exactly a RadialDataSO is bound; it becomes a delegate with
        // no target.
        var init = typeof(RadialData).GetMethod("Init", PublicStatic, null, new[] { typeof(RadialDataSO) }, null);
        initRadialData = init != null
            ? (Action<RadialDataSO>)Delegate.CreateDelegate(typeof(Action<RadialDataSO>), init) : null;
        // The initializer type is looked up by its full name in the game's assembly. It must be a
        // Component, because FindInitializerData searches for it with GetComponentsInChildren.
        initializerType = typeof(RadialData).Assembly.GetType("Valheim.UI.RadialDataInitializer");
        initializerData = initializerType != null && typeof(Component).IsAssignableFrom(initializerType)
            ? initializerType.GetField("_dataObject", AnyInstance) : null;
        // A `_dataObject` of any type but RadialDataSO is treated as absent.
        if (initializerData != null && initializerData.FieldType != typeof(RadialDataSO)) initializerData = null;
        // At most one note is added. A missing Init is reported first; the initializer's note is
        // added only when Init was found.
        if (initRadialData == null)
            missingOptional.Add("RadialData.Init (the power wheel opens only once the game's own wheel, G, has been"
                + " opened since the game started)");
        else if (initializerData == null)
            missingOptional.Add("RadialDataInitializer._dataObject (before the game's own wheel has opened, the power"
                + " wheel finds the wheel's data among the game's loaded objects instead)");
        // Only SetActivated(bool, bool) is matched.
        BossStoneSetActivated = typeof(BossStone).GetMethod("SetActivated", AnyInstance, null,
            new[] { typeof(bool), typeof(bool) }, null);
        // The chain stops at the first part that fails. The stone's item stand, its power, the
        // player's custom data, ZNet.instance, GetWorld returning World, and World.m_uid as a long
        // must all match.
        TrophiesKnown = BossStoneSetActivated != null && Field(typeof(BossStone), "m_itemStand", typeof(ItemStand), PublicInstance)
    && Field(typeof(ItemStand), "m_guardianPower", typeof(StatusEffect), PublicInstance)
            && Field(typeof(Player), "m_customData", typeof(Dictionary<string, string>), PublicInstance)
            && typeof(ZNet).GetMethod("GetWorld", PublicInstance, null, Type.EmptyTypes, null)?.ReturnType == typeof(World)
            && typeof(ZNet).GetProperty("instance", PublicStatic)?.PropertyType == typeof(ZNet)
            && Field(typeof(World), "m_uid", typeof(long), PublicInstance);
        if (!TrophiesKnown)
        {
            // Cleared so a caller that tests BossStoneSetActivated for null sees the same answer
            // as TrophiesKnown.
            BossStoneSetActivated = null;
            missingOptional.Add("BossStone.SetActivated or the parts beside it (\"What counts as earned\" at"
                + " TrophyAtStone counts only the powers taken at their stones)");
        }
        var throwHint = typeof(RadialBase).GetProperty("ShowThrowHint", PublicInstance);
        // GetGetMethod() with no argument returns only a public getter; a property of any type but
        // bool leaves this null.
        ShowThrowHint = throwHint?.PropertyType == typeof(bool) ? throwHint.GetGetMethod() : null;
        if (ShowThrowHint == null) missingOptional.Add("RadialBase.ShowThrowHint (the game's drop hints may show"
            + " under the power wheel)");
    }

    // ---- RadialData ----

    internal static bool CanMakeRadialData => initRadialData != null;

    /// <summary>
    ///  Makes the wheel's data with the game's own `RadialData.Init`; only where <see cref="CanMakeRadialData" />.
    /// </summary>
    internal static void InitRadialData(RadialDataSO data) => initRadialData(data);

    // The game's holder of the wheel's data, and the field in it that holds the data.
    static Type initializerType;
    static FieldInfo initializerData;
    /// <summary>
    /// Null until Resolve finds RadialData.Init; CanMakeRadialData reads this.
    /// </summary>
    static Action<RadialDataSO> initRadialData;

    /// <summary>
    ///  The wheel's data as held by one of the game's initializers under `Hud`, or, if there is none, by any
    ///  loaded initializer, or, failing that, any of the wheel's data that is loaded; null if none is found.
    /// </summary>
    internal static RadialDataSO FindInitializerData()
    {
        // The first search covers Hud's children, inactive ones included because of the true. The
        // `data != null` test uses Unity's own comparison, so a destroyed asset is skipped.
        if (initializerData != null && Hud.instance != null)
            foreach (Component c in Hud.instance.GetComponentsInChildren(initializerType, true))
                if (initializerData.GetValue(c) is RadialDataSO data && data != null) return data;
        // Resources.FindObjectsOfTypeAll also returns objects outside the scene and inactive ones,
        // so an initializer that isn't under Hud can still be found.
        if (initializerData != null)
            foreach (UnityEngine.Object c in Resources.FindObjectsOfTypeAll(initializerType))
                if (c != null && initializerData.GetValue(c) is RadialDataSO data && data != null) return data;
        // The last fallback, reached even when the initializer's field is unknown, takes the first
        // live RadialDataSO, whatever holds it.
        foreach (RadialDataSO data in Resources.FindObjectsOfTypeAll<RadialDataSO>())
            if (data != null) return data;
        return null;
    }

    /// <summary>Whether it takes input: how a wheel waiting out the lock reads it.</summary>
    internal static bool TakesInput(Player player) => takeInput(player);

    // ---- RadialMenuElement.SubTitle ----

    static Action<RadialMenuElement, string> setSubTitle;
    /// <summary>
    /// The bool tells the caller whether the text was set at all.
    /// </summary>
    internal static bool SetSubTitle(RadialMenuElement element, string text)
    {
        // Where Resolve found no setter, nothing is written and the result is false.
        if (setSubTitle == null) return false;
        setSubTitle(element, text);
        return true;
    }

    // ---- the center's own text ----

    static FieldInfo radialInfo, infoSubTitle;

    /// <summary>The text the wheel currently shows in its center, or null if there is none.</summary>
    internal static TMP_Text CentreSubTitle(RadialBase radial)
        => radialInfo != null && radial != null && radialInfo.GetValue(radial) is { } info ? infoSubTitle.GetValue(info) as TMP_Text : null;

    /// <summary>
    /// Records the name only when the check failed, so `missing` lists only what is absent.
    /// </summary>
    static void Need(List<string> missing, bool found, string name)
    {
        if (!found) missing.Add(name);
    }

    /// <summary>
    /// With a null binder and the exact parameter types, a lookup with no parameters given matches
    /// only the overload with none. For example, Method(typeof(Player), "InPlaceMode",
    /// PublicInstance) matches InPlaceMode() and no other overload.
    /// </summary>
    static bool Method(Type type, string name, BindingFlags flags, params Type[] parameters)
        => type.GetMethod(name, flags, null, parameters, null) != null;

    static bool Field(Type type, string name, Type fieldType, BindingFlags flags)
    {
        // A field that is present but has another type still fails, since the type must equal
        // `fieldType`.
        var info = type.GetField(name, flags);
        return info != null && info.FieldType == fieldType;
    }

    /// <summary>Present with this type, with a public getter and setter where they are asked for.</summary>
    static bool Property(Type type, string name, Type propertyType, BindingFlags flags, bool set, bool get = true)
    {
        // GetGetMethod() and GetSetMethod() with no argument return only public accessors. For
        // example, ShouldAnimateIn passes set true and get false, so it needs just a public
        // setter, while CanOpen needs both.
        var info = type.GetProperty(name, flags);
        return info != null && info.PropertyType == propertyType
            && (!get || info.GetGetMethod() != null) && (!set || info.GetSetMethod() != null);
    }
}
