/*
 * Appends Topper-Upper's lines to the hover text the game builds for fed objects and for chests.
 * Each Harmony postfix below runs last and passes the finished text to On. On checks the mod
 * switch, looks the component up in Registry and calls Add inside Module.Guard. Add works out from
 * the object's mark and its kind's switch whether it is fed now, then writes a state line, a key
 * line and, for a station, its linked chests and link key. A chest goes through AddToChest
 * instead: it shows the linking choices while a station is being linked, and otherwise the
 * stations the chest already serves.
 */
using BepInEx.Configuration;
using HarmonyLib;
using TopperUpper.Logic;
using UnityEngine;

namespace TopperUpper;

/// <summary>
/// Adds lines to the hover text of the objects Topper-Upper feeds: whether the game is feeding
/// this one, what its key does, and for a station its linked chests and the linking key.
/// </summary>
internal static class Hover
{
    private const string Grey = "#c8c8c8";

    /// <summary>The text with the Topper-Upper lines added, or the text unchanged: the hover
    /// lines or the feeding of this kind are switched off, or the object can't be fed.</summary>
    internal static string Add(Fed fed, string text)
    {
        // A null fed or an empty hover comes back unchanged, so no lines hang under a blank hover.
        if (fed == null || string.IsNullOrEmpty(text)) { return text; }

        // Lights and stations each have their own hover switch and feeding switch. A light must
        // also read through Lights.Read, and a station must pass Stations.Feedable; otherwise the
        // text is returned untouched.
        if (fed.IsLight
                ? !Settings.LightHover.Value || !Settings.FeedLights.Value || !Lights.Read(fed, out Lights.State _)
                : !Settings.StationHover.Value || !Settings.FeedStations.Value || !Stations.Feedable(fed))
        {
            return text;
        }

        System.Text.StringBuilder builder = new System.Text.StringBuilder(text);
        bool switchedOn = fed.IsLight ? Lights.KindSaysFed(fed) : Stations.KindSaysFed(fed);
        // The object's own mark. FeedMark.IsFed combines it with the kind's switch, and a mark of
        // 2 is what the state text below reads as "Left alone".
        int alone = fed.Mark;
        bool fedNow = FeedMark.IsFed(alone, switchedOn);
        KeyboardShortcut key = fed.IsLight ? Settings.LightKey.Value : Settings.StationKey.Value;
        string keyName = Keys.Text(key);
        string action = fed.IsLight ? "topped up" : "fed";
        // Example: a light that isn't fed now reads "Left alone" when its mark is 2, and "Not
        // topped up (its kind's switch)" for any other mark.
        string state = fedNow
            ? (fed.IsLight ? "Topped up from chests" : "Fed from chests")
            : alone == 2 ? "Left alone" : "Not " + action + " (its kind's switch)";

        // A cooking station: its state comes from Cooking, and an unfed, unlinked one says nothing.
        if (!fed.IsLight && fed.Component is CookingStation station && Cooking.IsCookingKind(fed))
        {
            // A cooking station with no lines to give adds nothing at all: it isn't fed, its mark
            // is 0, it has no linked chests and it isn't the station being linked.
            if (!fedNow && alone == 0 && Links.Of(fed).Count == 0
                && !ReferenceEquals(Links.Linking, fed)) { return text; }

            // Cooking.State replaces the general state. When it gives null, only the link key line
            // is offered, and with no link key bound nothing is added.
            state = Cooking.State(fed, station, fedNow);

            if (state == null)
            {
                if (Settings.LinkKey.Value.MainKey == KeyCode.None) { return text; }

                string choose = "\n[<color=yellow><b>" + Keys.Text(Settings.LinkKey.Value) + "</b></color>] ";
                // This returns early, so such a station gets neither the feed key line nor the
                // chest summary below.
                return text + choose + (ReferenceEquals(Links.Linking, fed) ? "Done linking" : "Link chests to cook here");
            }
        }

        // The key line names what the key would do next. With the three-step setting the key
        // cycles through fed, left alone and as its kind, so the line just says "Change".
        string keyLine = fedNow ? "Leave it alone" : fed.IsLight ? "Top it up" : "Feed it";

        if ((fed.IsLight ? Settings.LightKeySteps.Value : Settings.StationKeySteps.Value)
            == KeySteps.FedLeftAloneAndAsItsKind) { keyLine = "Change"; }

        builder.Append("\n<color=" + Grey + ">" + state + "</color>");

        // KeyCode.None means the key is unbound, so the state line then stands without a key part.
        if (key.MainKey != KeyCode.None)
        {
            builder.Append("  [<color=yellow><b>" + keyName + "</b></color>] " + keyLine);
        }

        if (!fed.IsLight)
        {
            // An empty summary adds no line.
            string linked = Links.Summary(fed);

            if (linked.Length > 0) { builder.Append("\n<color=" + Grey + ">" + linked + "</color>"); }

            // The label flips to "Done linking" while this very station is the one being linked.
            if (Settings.LinkKey.Value.MainKey != KeyCode.None)
            {
                builder.Append("  [<color=yellow><b>" + Keys.Text(Settings.LinkKey.Value) + "</b></color>] "
                               + (ReferenceEquals(Links.Linking, fed) ? "Done linking" : "Link chests"));
            }
        }

        // fed.Why is shown only while the object counts as fed, to say why it isn't being fed at
        // this moment.
        if (fedNow && !string.IsNullOrEmpty(fed.Why))
        {
            builder.Append("\n<color=" + Grey + ">Not " + action + " now: " + fed.Why + "</color>");
        }

        return builder.ToString();
    }

    /// <summary>The hover lines for a chest: the stations it is linked to, or what linking it
    /// would do while a station is being linked.</summary>
    internal static string AddToChest(Container chest, string text)
    {
        if (chest == null || string.IsNullOrEmpty(text)) { return text; }

        Fed linking = Links.Linking;

        // While any station is being linked, the linking lines are added even with station hovers
        // switched off, so the player can see each chest's role.
        if (linking != null) { return text + Linking(linking, chest); }

        if (!Settings.StationHover.Value) { return text; }

        System.Collections.Generic.List<System.Collections.Generic.KeyValuePair<Fed, string>> linked = Links.LinkedTo(chest);

        if (linked.Count == 0) { return text; }

        System.Text.StringBuilder builder = new System.Text.StringBuilder(text);

        foreach (System.Collections.Generic.KeyValuePair<Fed, string> link in linked)
        {
            // Each link's text starts with "its "; Substring drops those four characters so the
            // station's possessive name can stand in their place.
            builder.Append("\n<color=" + Grey + ">Linked: the " + Names.Of(link.Key) + "'s "
                           + link.Value.Substring("its ".Length) + "</color>");
        }

        return builder.ToString();
    }

    /// <summary>What linking this chest to the station would do: why it can't be linked
    /// (Links.WhyNotLinkable), or its role now and the two keystrokes.</summary>
    private static string Linking(Fed station, Container chest)
    {
        string name = Names.Of(station);
        // WhyNotLinkable gives null for a chest that can be linked; otherwise it gives a phrase
        // that completes "it is ...".
        string own = Links.WhyNotLinkable(chest);

        if (own != null) { return "\n<color=" + Grey + ">Linking the " + name + ": this chest can't be linked (it is " + own + ")</color>"; }

        // Both roles come back as out values. A null role from LinkWords reads as "not linked to
        // it".
        Links.RolesOf(station, chest, out bool input, out bool owner);

        string role = TopperUpper.Logic.LinkWords.Role(input, owner);

        System.Text.StringBuilder lines = new System.Text.StringBuilder();
        lines.Append("\n<color=" + Grey + ">Linking the " + name + ": this chest is " + (role ?? "not linked to it") + "</color>");

        // The use key toggles the input role, and alt plus use toggles the output role. The key
        // names come from the game's own bindings.
        string mine = Keys.UseName();
        lines.Append("\n[<color=yellow><b>" + mine + "</b></color>] " + (input ? "No longer its input" : "Make it an input"));
        lines.Append("\n[<color=yellow><b>" + Keys.AltName() + " + " + mine + "</b></color>] "
                     + (owner ? "No longer its output" : "Make it an output"));

        return lines.ToString();
    }

    /// <summary>
    /// The entry point for every postfix. result starts as the game's text, so the hover stays as
    /// the game built it unless the guarded call assigns a new one.
    /// </summary>
    internal static string On(MonoBehaviour component, string text)
    {
        if (!Module.IsOn || component == null || string.IsNullOrEmpty(text)) { return text; }

        string result = text;

        Module.Guard("adding a hover line", () => result = Add(Registry.Of(component), text));

        return result;
    }
}

/// <summary>Every object the mod feeds, through its own hover text. A cooking station's food
/// switch has its own GetHoverText, patched below.</summary>
[HarmonyPatch(typeof(Fireplace), nameof(Fireplace.GetHoverText))]
internal static class HoverFireplace
{
    /// <summary>
    /// Priority.Last runs this postfix after other patches' postfixes on the same hover, so the
    /// lines go on their finished text.
    /// </summary>
    [HarmonyPriority(Priority.Last)]
    private static void Postfix(Fireplace __instance, ref string __result) { __result = Hover.On(__instance, __result); }
}

[HarmonyPatch(typeof(Smelter), "OnHoverAddOre")]
internal static class HoverSmelterOre
{
    [HarmonyPriority(Priority.Last)]
    private static void Postfix(Smelter __instance, ref string __result) { __result = Hover.On(__instance, __result); }
}

// Only for a smelter without an ore switch: otherwise the ore switch's hover carries the lines.
[HarmonyPatch(typeof(Smelter), "OnHoverAddFuel")]
internal static class HoverSmelterFuel
{
    [HarmonyPriority(Priority.Last)]
    private static void Postfix(Smelter __instance, ref string __result)
    {
        // A smelter with an ore switch and room for ore (m_maxOre above zero) carries the lines on
        // its ore hover. The fuel hover adds them only otherwise, so they never show twice.
        if (__instance.m_addOreSwitch == null || __instance.m_maxOre <= 0)
        {
            __result = Hover.On(__instance, __result);
        }
    }
}

[HarmonyPatch(typeof(Fermenter), nameof(Fermenter.GetHoverText))]
internal static class HoverFermenter
{
    [HarmonyPriority(Priority.Last)]
    private static void Postfix(Fermenter __instance, ref string __result) { __result = Hover.On(__instance, __result); }
}

[HarmonyPatch(typeof(ShieldGenerator), "OnHoverAddFuel")]
internal static class HoverShieldGenerator
{
    [HarmonyPriority(Priority.Last)]
    private static void Postfix(ShieldGenerator __instance, ref string __result) { __result = Hover.On(__instance, __result); }
}

[HarmonyPatch(typeof(CookingStation), "OnHoverFuelSwitch")]
internal static class HoverCookingFuel
{
    [HarmonyPriority(Priority.Last)]
    private static void Postfix(CookingStation __instance, ref string __result) { __result = Hover.On(__instance, __result); }
}

/// <summary>A cooking station's own hover text, for a station of a kind the mod cooks at.</summary>
[HarmonyPatch(typeof(CookingStation), nameof(CookingStation.GetHoverText))]
internal static class HoverCooking
{
    [HarmonyPriority(Priority.Last)]
    private static void Postfix(CookingStation __instance, ref string __result)
    {
        // Only a station that Cooking counts as a cooking kind gets the lines on its main hover;
        // other cooking stations show them on the fuel switch only.
        if (Module.IsOn && __instance != null && Cooking.IsCookingKind(Registry.Of(__instance)))
        {
            __result = Hover.On(__instance, __result);
        }
    }
}

[HarmonyPatch(typeof(Switch), nameof(Switch.GetHoverText))]
internal static class HoverCookingFoodSwitch
{
    [HarmonyPriority(Priority.Last)]
    private static void Postfix(Switch __instance, ref string __result)
    {
        if (!Module.IsOn || __instance == null || string.IsNullOrEmpty(__result)) { return; }

        // Switch is a general game type, so the owning CookingStation is looked up, and its
        // m_addFoodSwitch must be this very switch. The lines are then built for the station, not
        // the switch.
        CookingStation station = __instance.GetComponentInParent<CookingStation>();

        if (station != null && station.m_addFoodSwitch == __instance && Cooking.IsCookingKind(Registry.Of(station)))
        {
            __result = Hover.On(station, __result);
        }
    }
}

/// <summary>
/// The ballista, beehive and sap collector hovers go through On the same way as the fireplace.
/// </summary>
[HarmonyPatch(typeof(Turret), nameof(Turret.GetHoverText))]
internal static class HoverTurret
{
    [HarmonyPriority(Priority.Last)]
    private static void Postfix(Turret __instance, ref string __result) { __result = Hover.On(__instance, __result); }
}

[HarmonyPatch(typeof(Beehive), nameof(Beehive.GetHoverText))]
internal static class HoverBeehive
{
    [HarmonyPriority(Priority.Last)]
    private static void Postfix(Beehive __instance, ref string __result) { __result = Hover.On(__instance, __result); }
}

[HarmonyPatch(typeof(SapCollector), nameof(SapCollector.GetHoverText))]
internal static class HoverSapCollector
{
    [HarmonyPriority(Priority.Last)]
    private static void Postfix(SapCollector __instance, ref string __result) { __result = Hover.On(__instance, __result); }
}

/// <summary>A chest's hover text: the stations it is linked to, or the linking keys.</summary>
[HarmonyPatch(typeof(Container), nameof(Container.GetHoverText))]
internal static class HoverLinkedChest
{
    [HarmonyPriority(Priority.Last)]
    private static void Postfix(Container __instance, ref string __result)
    {
        // && binds tighter than ||, so the last test reads as "station hovers off and no station
        // being linked". Chest lines still appear while linking with hovers off.
        if (!Module.IsOn || __instance == null || string.IsNullOrEmpty(__result)
            || !Settings.StationHover.Value && Links.Linking == null) { return; }

        string text = __result;

        // text is captured for the lambda and stays the game's text unless the guarded call
        // assigns it.
        Module.Guard("adding a linked chest's hover line", () => text = Hover.AddToChest(__instance, text));

        __result = text;
    }
}
