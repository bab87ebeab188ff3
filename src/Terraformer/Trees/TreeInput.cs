/*
 * Hooks the game with Harmony patches so a sapling's grown tree can be previewed, chosen and then
 * grown as chosen. Each frame the placement patches read the tree keys, using the rotation
 * captured before the game's own update, and draw the grown tree on the ghost. Planting arms
 * TreeLock with the pick, Plant.Awake writes it into the new plant's ZDO, and the Plant.Grow
 * transpiler swaps the game's Random.Range rolls for reads of that ZDO. Every class hands a
 * patching failure to TreeHooks.Patching through its Cleanup, which unhooks that class and logs
 * what is lost.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using HarmonyLib;

namespace Terraformer.Trees;

/// <summary>Reads the tree keys each placement frame, with the rotation the frame started with.</summary>
[HarmonyPatch]
internal static class TreeInputPatch
{
    /// <summary>
    /// Harmony skips this class when Prepare returns false; Lost is also true once a preview patch
    /// has failed, so a failure in one preview patch keeps later preview patches from being
    /// applied.
    /// </summary>
    private static bool Prepare() => !TreeHooks.Lost
                                     && GameHooks.UpdatePlacement is not null;

    private static MethodBase TargetMethod() => GameHooks.UpdatePlacement;

    /// <summary>
    /// The rotation is saved before the original runs, so Frame sees the rotation the frame started
    /// with even if the game changes it during the update; 0 is a placeholder that is never read,
    /// because the postfix returns early for other players or when off.
    /// </summary>
    private static void Prefix(Player __instance, out int __state) =>
        __state = __instance == Player.m_localPlayer && Module.IsOn ? GameHooks.PlaceRotation(__instance) : 0;

    private static void Postfix(Player __instance, bool takeInput, int __state)
    {
        if (!Module.IsOn || __instance != Player.m_localPlayer)
        {
            return;
        }

        Module.Guard("reading the grown tree's keys", () => TreeControls.Frame(__instance, takeInput, __state));
    }

    /// <summary>
    /// Harmony calls Cleanup after patching with any error; Patching returns null, so the error is
    /// not rethrown, and TreePart.Preview lands in its default branch, which sets Failed and so
    /// turns the whole preview off.
    /// </summary>
    private static Exception? Cleanup(MethodBase? original, Exception? ex, Harmony? harmony) =>
        TreeHooks.Patching(
            "the placement input (Player.UpdatePlacement)", TreePart.Preview, typeof(TreeInputPatch), original, ex, harmony);
}

/// <summary>Shows the grown tree on the placement ghost, after the game's own update.</summary>
[HarmonyPatch]
internal static class TreeGhostPatch
{
    private static bool Prepare() => !TreeHooks.Lost
                                     && GameHooks.UpdatePlacementGhost is not null;

    private static MethodBase TargetMethod() => GameHooks.UpdatePlacementGhost;

    /// <summary>
    /// Runs after other postfixes, so the grown tree is put on the ghost after any other changes to
    /// it.
    /// </summary>
    [HarmonyPriority(Priority.Last)]
    private static void Postfix(Player __instance)
    {
        if (__instance != Player.m_localPlayer)
        {
            return;
        }

        if (!Module.IsOn)
        {
            // Off must not leave the grown tree on the ghost.
            Module.Guard("taking the grown tree away", TreeGhost.Clear);
            return;
        }

        Module.Guard("showing the grown tree", () => TreeControls.Place(__instance));
    }

    private static Exception? Cleanup(MethodBase? original, Exception? ex, Harmony? harmony) =>
        TreeHooks.Patching(
            "the placement ghost (Player.UpdatePlacementGhost)", TreePart.Preview, typeof(TreeGhostPatch), original, ex, harmony);
}

/// <summary>
///     Player.PlacePiece: arms or disarms the pick for the sapling being planted, and keeps the placement rotation
///     when "keep my turn" is on.
/// </summary>
[HarmonyPatch]
internal static class TreePlacePatch
{
    /// <summary>
    /// Sentinel in __state meaning no rotation was saved; the postfix only writes the rotation back
    /// when __state holds something else.
    /// </summary>
    private const int NoTurn = int.MinValue;

    private static bool Prepare() => !TreeHooks.Lost;

    private static MethodBase TargetMethod() => TreeHooks.PlacePiece!;

    private static void Prefix(Player __instance, Piece piece, out int __state)
    {
        // keep stays NoTurn unless the guarded lambda reaches the assignment, so a failure inside
        // it leaves the rotation alone.
        int keep = NoTurn;

        if (Module.IsOn && __instance == Player.m_localPlayer)
        {
            Module.Guard("noting the grown tree a sapling is planted with", () =>
            {
                bool showing = TreeControls.ShowingFor(__instance, piece);
                // Runs for every local placement, previewed or not, so a pick armed by an earlier
                // click is disarmed when this click doesn't preview a sapling.
                TreeLock.BeforePlacing(piece, showing);

                if (showing && TreeSettings.KeepTurn.Value)
                {
                    keep = GameHooks.PlaceRotation(__instance);
                }
            });
        }

        __state = keep;
    }

    private static void Postfix(Player __instance, int __state)
    {
        if (__state == NoTurn || !Module.IsOn)
        {
            return;
        }

        // PlaceRotation returns a ref, which lets the result be assigned straight back;
        // TurnAfterPlacing gets the saved rotation and the rotation the game left after placing.
        Module.Guard(
            "keeping the sapling's turn",
            () => GameHooks.PlaceRotation(__instance) = TreeRules.TurnAfterPlacing(__state, GameHooks.PlaceRotation(__instance), true, true));
    }

    private static Exception? Cleanup(MethodBase? original, Exception? ex, Harmony? harmony) =>
        TreeHooks.Patching("planting (Player.PlacePiece)", TreePart.Preview, typeof(TreePlacePatch), original, ex, harmony);
}

/// <summary>Player.SetupPlacementGhost: keeps the sapling's turn when the ghost is remade.</summary>
[HarmonyPatch]
internal static class TreeTurnPatch
{
    private const int NoTurn = int.MinValue;

    /// <summary>
    /// Also needs SetupPlacementGhost, which Lost doesn't cover, because this class hooks that
    /// method.
    /// </summary>
    private static bool Prepare() => !TreeHooks.Lost
                                     && TreeHooks.SetupPlacementGhost is not null;

    private static MethodBase TargetMethod() => TreeHooks.SetupPlacementGhost!;

    private static void Prefix(Player __instance, out int __state)
    {
        int keep = NoTurn;

        if (Module.IsOn && __instance == Player.m_localPlayer)
        {
            Module.Guard(
                "keeping the sapling's turn as the ghost is remade",
                () =>
                {
                    if (TreeControls.KeepsTurn(__instance))
                    {
                        keep = GameHooks.PlaceRotation(__instance);
                    }
                });
        }

        __state = keep;
    }

    private static void Postfix(Player __instance, int __state)
    {
        if (__state == NoTurn || !Module.IsOn)
        {
            return;
        }

        Module.Guard(
            "putting the sapling's turn back",
            () =>
            {
                // The saved rotation is put back only when RestoresTurn agrees after the ghost has
                // been rebuilt.
                if (TreeControls.RestoresTurn(__instance, true))
                {
                    GameHooks.PlaceRotation(__instance) = __state;
                }
            });
    }

    /// <summary>
    /// TreePart.Turn sets neither Failed nor BarFailed, so a failure here costs only "keep my turn"
    /// and leaves the preview working.
    /// </summary>
    private static Exception? Cleanup(MethodBase? original, Exception? ex, Harmony? harmony) =>
        TreeHooks.Patching(
            "the ghost being remade (Player.SetupPlacementGhost)", TreePart.Turn, typeof(TreeTurnPatch), original, ex, harmony);
}

/// <summary>
///     Plant.Awake: whether the plant is a sapling just planted is noted before the original runs, and its pick is
///     written after.
/// </summary>
[HarmonyPatch]
internal static class TreeAwakePatch
{
    private static bool Prepare() => !TreeHooks.Lost;

    private static MethodBase TargetMethod() => TreeHooks.PlantAwake!;

    private static void Prefix(Plant __instance, out bool __state)
    {
        bool fresh = false;

        // Waiting is checked first, so the ZDO lookup in IsFresh runs only while a pick is armed.
        if (Module.IsOn && TreeLock.Waiting)
        {
            // Freshness is read before the original runs, so its zero-plant-time test sees the ZDO
            // as it was when the plant woke.
            Module.Guard("looking at a sapling just planted", () => fresh = TreeLock.IsFresh(__instance));
        }

        __state = fresh;
    }

    private static void Postfix(Plant __instance, bool __state)
    {
        if (!__state || !Module.IsOn)
        {
            return;
        }

        Module.Guard("locking a sapling's grown tree", () => TreeLock.AfterWaking(__instance, true));
    }

    private static Exception? Cleanup(MethodBase? original, Exception? ex, Harmony? harmony) =>
        TreeHooks.Patching("a plant waking (Plant.Awake)", TreePart.Preview, typeof(TreeAwakePatch), original, ex, harmony);
}

/// <summary>
///     Hud.SetupPieceInfo: appends the chosen tree, or the paint-only line, to the build bar's text for the selected
///     piece.
/// </summary>
[HarmonyPatch]
internal static class TreeBarPatch
{
    /// <summary>
    /// Doesn't depend on Lost: the build bar text still works when the preview is off.
    /// </summary>
    private static bool Prepare() => TreeHooks.SetupPieceInfo is not null
                                     && TreeHooks.CanNameInBar;

    private static MethodBase TargetMethod() => TreeHooks.SetupPieceInfo!;

    private static void Postfix(Hud __instance, Piece piece)
    {
        // Once BarFailed is set, either by a failed patch or by BarBroke, the bar is left alone
        // for the rest of the session.
        if (!Module.IsOn || piece == null || TreeHooks.BarFailed)
        {
            return;
        }

        try
        {
            string? suffix = TreeRules.BarSuffix(
                TreeControls.BarText(Player.m_localPlayer, piece),
                PaintOnly.BarSuffix(piece));
            // The live text is read only when there is a suffix; null means the hud's bar or its
            // text couldn't be reached, and then nothing is written.
            string? live = suffix is not null ? TreeHooks.BarText(__instance) : null;
            if (live is not null)
            {
                TreeHooks.SetBarText(__instance, live + suffix);
            }
        }
        catch (Exception error)
        {
            // BarBroke sets BarFailed and logs only the first failure, so one exception stops all
            // later writes to the bar.
            TreeHooks.BarBroke(error);
        }
    }

    private static Exception? Cleanup(MethodBase? original, Exception? ex, Harmony? harmony) =>
        TreeHooks.Patching("the build bar (Hud.SetupPieceInfo)", TreePart.Bar, typeof(TreeBarPatch), original, ex, harmony);
}

/// <summary>What a plant's ZDO locks for its grown tree.</summary>
internal readonly struct Pick
{
    internal Pick(int? tree, float? size, float? turn)
    {
        Tree = tree;
        Size = size;
        Turn = turn;
    }

    /// <summary>The locked tree, if any - else the game's roll.</summary>
    internal int? Tree { get; }

    /// <summary>The locked size, if any - else the game's roll.</summary>
    internal float? Size { get; }

    /// <summary>The locked turn, if any - else the game's roll.</summary>
    internal float? Turn { get; }

    /// <summary>
    /// True when nothing is locked, as for the default value PickOf returns for a plant with no
    /// ZDO.
    /// </summary>
    internal bool IsEmpty => Tree is null && Size is null && Turn is null;
}

/// <summary>
///     Plant.Grow: the game's random rolls for the grown tree, its turn and its size are rewritten to read the pick
///     locked in the plant's ZDO; a grow without one keeps the game's roll.
/// </summary>
[HarmonyPatch]
internal static class TreeGrowPatch
{
    /// <summary>
    /// Whether the last transpiler run replaced the rolls in Plant.Grow; false when it fell back to
    /// the original instructions.
    /// </summary>
    internal static bool Rewritten { get; private set; }

    private static bool Prepare() => TreeHooks.Grow is not null
                                     && TreeHooks.RangeInt is not null
                                     && TreeHooks.RangeFloat is not null;

    private static MethodBase TargetMethod() => TreeHooks.Grow!;

    private static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> instructions)
    {
        // Copied into a list so the untouched instructions can still be returned when Rewrite
        // returns null or throws.
        List<CodeInstruction> il = instructions.ToList();
        string? problem;

        try
        {
            if (TreeGrow.Rewrite(
                    il, TreeHooks.RangeInt!, TreeHooks.RangeFloat!, TreeGrow.TreeMethod, TreeGrow.TurnMethod, TreeGrow.SizeMethod,
                    out problem)
                is { } patched)
            {
                Rewritten = true;

                return patched;
            }
        }
        catch (Exception error)
        {
            problem = "Reading Plant.Grow failed (" + error.Message + ")";
        }

        Rewritten = false;
        // A warning is logged only when WarningOnce returns text for this problem.
        string? warning = TreeGrow.WarningOnce(problem);
        if (warning is not null)
        {
            Module.Log.LogWarning(warning);
        }

        // The unmodified body keeps every one of the game's rolls, so saplings grow as the game
        // picks.
        return il;
    }

    /// <summary>
    /// TreePart.Grow doesn't set Failed, so the preview stays on while growing falls back to the
    /// game's own rolls.
    /// </summary>
    private static Exception? Cleanup(MethodBase? original, Exception? ex, Harmony? harmony) =>
        TreeHooks.Patching("a sapling growing (Plant.Grow)", TreePart.Grow, typeof(TreeGrowPatch), original, ex, harmony);
}
