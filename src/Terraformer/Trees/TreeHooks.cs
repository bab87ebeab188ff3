using System;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace Terraformer.Trees;

/// <summary>
///     The game members the tree feature hooks or reads, found once by name and exact signature. Whatever could not be
///     found is named in <see cref="Missing"/>.
/// </summary>
internal static class TreeHooks
{
    /// <summary>
    /// NonPublic is included because the game's members looked up here may be private; Static is
    /// left out, so only instance members match.
    /// </summary>
    private const BindingFlags AnyInstance =
        BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic;

    private static FieldInfo? buildSelection; // the build bar's view (Hud.m_buildSelection)
    private static PropertyInfo? selectionText; // its `text` - null when either is missing

    internal static MethodInfo? Grow { get; private set; }
    internal static MethodInfo? PlantAwake { get; private set; }
    internal static MethodInfo? PlacePiece { get; private set; }
    internal static MethodInfo? SetupPieceInfo { get; private set; }
    internal static MethodInfo? SetupPlacementGhost { get; private set; }
    internal static MethodInfo? RangeInt { get; private set; } // UnityEngine.Random.Range(int,int)
    internal static MethodInfo? RangeFloat { get; private set; } // UnityEngine.Random.Range(float,float)

    /// <summary>
    ///     Resolves every member by name and signature; when any is missing, one line naming them and what is lost
    ///     is added to <paramref name="missingOptional"/>.
    /// </summary>
    internal static void Resolve(List<string> missingOptional)
    {
        // Cleared first so a second Resolve lists only what is missing now, not what was missing
        // before.
        Missing.Clear();
        Grow = Method(typeof(Plant), "Grow", typeof(GameObject));
        PlantAwake = Method(typeof(Plant), "Awake", typeof(void));
        PlacePiece = Method(
            typeof(Player), "PlacePiece", typeof(void), typeof(Piece), typeof(Vector3), typeof(Quaternion), typeof(bool), typeof(bool));
        SetupPieceInfo = Method(typeof(Hud), "SetupPieceInfo", typeof(void), typeof(Piece));
        SetupPlacementGhost = Method(typeof(Player), "SetupPlacementGhost", typeof(void));
        RangeInt = typeof(UnityEngine.Random).GetMethod(
            nameof(UnityEngine.Random.Range), BindingFlags.Static | BindingFlags.Public, null, new[] { typeof(int), typeof(int) }, null);
        RangeFloat = typeof(UnityEngine.Random).GetMethod(
            nameof(UnityEngine.Random.Range), BindingFlags.Static | BindingFlags.Public, null, new[] { typeof(float), typeof(float) }, null);
        // Range has several overloads; a match with the right parameters but the wrong return type
        // is treated as missing, so the Grow rewrite never swaps in a call of another shape.
        if (RangeInt is not { ReturnType: { } intReturn } || intReturn != typeof(int))
        {
            RangeInt = null;
            Missing.Add("UnityEngine.Random.Range(int, int)");
        }

        if (RangeFloat is not { ReturnType: { } floatReturn } || floatReturn != typeof(float))
        {
            RangeFloat = null;
            Missing.Add("UnityEngine.Random.Range(float, float)");
        }

        buildSelection = typeof(Hud).GetField("m_buildSelection", AnyInstance);
        selectionText = buildSelection?.FieldType.GetProperty("text", BindingFlags.Instance | BindingFlags.Public);
        // The bar's text must be a readable and writable string; anything less clears both fields
        // together, so CanNameInBar stays false and BarText and SetBarText never read a half-found
        // pair.
        if (selectionText is null
            || selectionText.PropertyType != typeof(string)
            || !selectionText.CanRead
            || !selectionText.CanWrite)
        {
            buildSelection = null;
            selectionText = null;
            Missing.Add("Hud.m_buildSelection.text");
        }

        // One line per Resolve, and only when something is missing, e.g. "Plant.Grow,
        // Hud.SetupPieceInfo (the grown tree's preview is off; the build bar says nothing ...)".
        if (Missing.Count > 0)
        {
            missingOptional.Add(string.Join(", ", Missing) + " (" + Losses() + ")");
        }
    }

    /// <summary>What is lost because of the missing members.</summary>
    private static string Losses()
    {
        var lost = new List<string>(3);
        if (Lost)
        {
            lost.Add("the grown tree's preview is off");
        }

        if (!CanNameInBar || SetupPieceInfo is null)
        {
            lost.Add("the build bar says nothing after a tool's name (the grown tree, \"paint only\")");
        }

        // When the preview is already lost, the turn loss is left out, since its patch is switched
        // off together with the preview.
        if (!Lost && SetupPlacementGhost is null)
        {
            lost.Add("\"Keep my turn\" doesn't hold after planting");
        }

        return string.Join("; ", lost);
    }

    /// <summary>Whether the grown-tree preview is unavailable: a patch failed or one of its members is missing.</summary>
    internal static bool Lost => Failed
                                  || Grow is null
                                  || PlantAwake is null
                                  || PlacePiece is null
                                  || RangeInt is null
                                  || RangeFloat is null;

    /// <summary>A preview patch failed to apply.</summary>
    internal static bool Failed { get; private set; }

    /// <summary>The build bar couldn't be patched or written, so it keeps the game's own text this session.</summary>
    internal static bool BarFailed { get; private set; }

    /// <summary>Marks the build bar unusable for this session and logs it once.</summary>
    internal static void BarBroke(Exception error)
    {
        // Logs on the first failure only; later errors in the same session return here without
        // logging again.
        if (BarFailed)
        {
            return;
        }

        BarFailed = true;

        // Logging itself may throw; that is swallowed, so a broken bar never breaks the hud update
        // that called this.
        try
        {
            Module.Log.LogWarning(
                "The build bar couldn't be written, so it says nothing after a tool's name this session (the grown "
                + $"tree, \"paint only\"); the rest of Terraformer works. {error}");
        }
        catch (Exception)
        {
        }
    }

    /// <summary>
    ///     A patch's cleanup: when patching failed, marks the part it belongs to as lost, removes the patch class's
    ///     hooks from the original and logs what is lost. Always returns null so the failure is not rethrown.
    /// </summary>
    internal static Exception? Patching(
        string what, TreePart part, Type patchClass, MethodBase? original, Exception? error, Harmony? harmony)
    {
        // Harmony calls this finalizer-style hook on success too, with a null error; then nothing
        // is marked or logged.
        if (error is null)
        {
            return null;
        }

        string lost;
        switch (part)
        {
            case TreePart.Bar:
                BarFailed = true;
                lost = "the build bar says nothing after a tool's name (the grown tree, \"paint only\")";
                break;
            case TreePart.Grow:
                lost = "saplings grow as the game picks, even those planted with the preview";
                break;
            case TreePart.Turn:
                lost = "\"Keep my turn\" doesn't hold after planting";
                break;
            // Only Preview, the default, sets Failed and with it Lost; Grow and Turn failures
            // leave the preview itself running.
            default:
                Failed = true;
                lost = "the grown tree's preview is off";
                break;
        }

        try
        {
            if (original is not null && harmony is not null)
            {
                // Only the patch class's own declared hook methods are removed, so other mods'
                // patches on the same original stay in place.
                foreach (MethodInfo hook in patchClass.GetMethods(
                             BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
                    if (hook.Name == "Prefix" || hook.Name == "Postfix" || hook.Name == "Transpiler"
                        || hook.Name == "Finalizer")
                    {
                        harmony.Unpatch(original, hook);
                    }
                }
            }
        }
        catch (Exception)
        {
        }

        try
        {
            Module.Log.LogWarning(
                $"Couldn't patch {what}, so {lost} this session; the rest of Terraformer works. {error}");
        }
        catch (Exception)
        {
        }

        // Returning null swallows the patching error, so one failed patch doesn't stop the rest of
        // the mod from loading.
        return null;
    }

    /// <summary>Whether the build bar's text can be read and written.</summary>
    internal static bool CanNameInBar => buildSelection is not null && selectionText is not null;

    /// <summary>The build bar's text; null when the hud or the bar is missing.</summary>
    internal static string? BarText(Hud? hud)
    {
        object? bar = hud != null && buildSelection is not null ? buildSelection.GetValue(hud) : null;
        // selectionText is non-null whenever buildSelection is, because Resolve clears both
        // together.
        return bar is not null ? selectionText!.GetValue(bar) as string : null;
    }

    /// <summary>Rewrites the build bar's text.</summary>
    internal static void SetBarText(Hud? hud, string text)
    {
        object? bar = hud != null && buildSelection is not null ? buildSelection.GetValue(hud) : null;
        if (bar is not null)
        {
            selectionText!.SetValue(bar, text);
        }
    }

    /// <summary>The named method declared on the type with exactly these parameters and return type - or null, and its name added to <see cref="Missing"/>.</summary>
    private static MethodInfo? Method(Type type, string name, Type returns, params Type[] parameters)
    {
        // DeclaredOnly keeps an inherited method of the same name from matching; a return type
        // that differs counts as missing.
        MethodInfo? found = type.GetMethod(
            name, BindingFlags.DeclaredOnly | BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, parameters, null);
        if (found is null || found.ReturnType != returns)
        {
            Missing.Add(type.Name + "." + name);

            return null;
        }

        return found;
    }

    /// <summary>Every missing member by name - filled by Resolve().</summary>
    internal static readonly List<string> Missing = [];
}
