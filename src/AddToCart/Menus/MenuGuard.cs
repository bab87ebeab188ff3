using System;
using System.Reflection;
using HarmonyLib;

namespace AddToCart.Menus;

/// <summary>
/// Takes one menu's bar off for the rest of the session when something goes wrong with it: that menu is left
/// as the game has it, and the rest of the mod keeps working. Once a bar is off, it stays off until the game
/// is started again.
/// </summary>
internal static class MenuGuard
{
    /// <summary>
    /// Set only by Lose and never cleared, so a lost bar stays lost for the session.
    /// </summary>
    private static bool craftingLost;

    private static bool buildLost;

    /// <summary>Whether the crafting window's bar is on: the module on, the bar not lost, its hooks found and its setting on.</summary>
    internal static bool CraftingOn => Module.IsOn && !craftingLost && MenuHooks.CraftingFound && MenuSettings.Crafting is { Value: true };

    /// <summary>
    /// Same test as CraftingOn, for the build menus.
    /// </summary>
    internal static bool BuildOn => Module.IsOn && !buildLost && MenuHooks.BuildFound && MenuSettings.Build is { Value: true };

    /// <summary>Runs a step of a bar, taking the bar off if it throws, so the game keeps working.</summary>
    internal static void Crafting(string task, Action work)
    {
        Run(MenuKind.Crafting, task, work);
    }

    internal static void Build(string task, Action work)
    {
        Run(MenuKind.Build, task, work);
    }

    private static void Run(MenuKind menu, string task, Action work)
    {
        // A lost bar's steps are skipped outright, so nothing more of it runs against the game.
        if (menu == MenuKind.Crafting ? craftingLost : buildLost)
        {
            return;
        }

        try
        {
            work();
        }
        catch (Exception error)
        {
            Lose(menu, "an error while " + task, error);
        }
    }

    /// <summary>
    /// Takes the bar off for the rest of the session and logs why, once.
    /// </summary>
    internal static void Lose(MenuKind menu, string why, Exception error)
    {
        // Only the first loss is logged; later errors of the same menu return here.
        if (menu == MenuKind.Crafting ? craftingLost : buildLost)
        {
            return;
        }

        if (menu == MenuKind.Crafting)
        {
            craftingLost = true;
        }
        else
        {
            buildLost = true;
        }

        // Logging is wrapped so a failing logger can't turn a lost bar into a thrown error.
        try
        {
            string whose = menu == MenuKind.Crafting ? "the crafting window" : "the build menus";

            Module.Log.LogWarning($"Add to Cart's bar in {whose} is off until the game is started again, after {why}: {whose} {(menu == MenuKind.Crafting ? "is" : "are")}"
                                  + $" the game's own. The rest of Add to Cart works on.\n{error}");
        }
        catch (Exception)
        {
        }
    }

    /// <summary>
    /// One of a bar's patches failed to apply: undoes our patches of that method, takes the bar off, and
    /// returns null so the caller carries on. Null also when nothing failed.
    /// </summary>
    internal static Exception Patching(MenuKind menu, MethodBase original, Exception error, Harmony harmony)
    {
        if (error == null)
        {
            return null;
        }

        try
        {
            if (original != null && harmony != null)
            {
                // Only this Harmony instance's patches of the method are removed, by its own id;
                // other mods' patches stay.
                harmony.Unpatch(original, HarmonyPatchType.All, harmony.Id);
            }
        }
        catch (Exception)
        {
        }

        Lose(menu, "its patch of the game couldn't be applied (another mod's patch on the same method may have failed first)", error);

        // Always null, so a Harmony finalizer using this swallows the error and patching carries
        // on.
        return null;
    }
}
