using System.Linq;
using BepInEx.Configuration;
using HarmonyLib;
using DrareVex.Catalogue;
using DrareVex.Chests;
using UnityEngine;

namespace StoreStash
{
    /// <summary>
    /// What a chest's wearing, written on its hover text, with hints for the setup keys.
    /// </summary>
    internal static class SetupHover
    {
        /// <summary>The colour of the line saying what a chest takes.</summary>
        const string TakesColor = "#b5d98c";

        /// <summary>The colour of a hint's key.</summary>
        const string Yellow = "yellow";

        /// <summary>How many names fit on the hover's line.</summary>
        const int Most = 4;

        /// <summary>What's added for a chest's hover text.</summary>
        internal static string Add(Container chest, string text)
        {
            // Other chests keep their hover text unchanged.
            if (!Setups.Settable(chest)) return text;               // not one of ours

            if (SetupSettings.HoverLine.Value)
            {
                var picks = Setups.Of(ChestSetup.Read(chest));
                if (picks != null) text = text + "\n<color=" + TakesColor + ">Takes: "
                                              + Setups.Describe(picks, Most) + "</color>";
            }

            // The setup key's hint, and the tidy key's, on chests they may act on.
            if (SetupSettings.KeyHint.Value && (int)SetupSettings.Key.Value.MainKey != 0
                && ChestFinder.Judge(chest, new ChestRules(), ChestClaims.PlayerId()) == null)
                text = text + "\n[<color=" + Yellow + "><b>" + Settings.KeyText(SetupSettings.Key.Value)
                     + "</b></color>] Set up";
            if (WantsTidyHint() && Tidy.AlikeKey(chest) != null
                && ChestFinder.Judge(chest, new ChestRules(), ChestClaims.PlayerId()) == null)
                text = text + "\n[<color=" + Yellow + "><b>" + Settings.KeyText(OverflowSettings.Key.Value)
                     + "</b></color>] Tidy chests set up alike";

            // Copy/paste hints: each only where its key would do something.
            if (WantsCopyHint())
            {
                string copy = CopyHint(chest);
                // CopyHint gives "" when neither key would act, so no empty line is added.
                if (copy.Length > 0) text = text + "\n" + copy;
            }
            return text;
        }

        /// <summary>Whether the tidy hint is said: switched on, with a key of its own.</summary>
        internal static bool WantsTidyHint()
        {
            return OverflowSettings.Active && OverflowSettings.KeyHint.Value
                   && (int)OverflowSettings.Key.Value.MainKey != 0;
        }

        /// <summary>Whether the copy/paste hints are said: hints on, pointing keys in play, and a
        /// copy or paste key to say.</summary>
        internal static bool WantsCopyHint()
        {
            return SetupSettings.CopyHint.Value && !SetupKeys.PointingOff
                   && ((int)SetupSettings.CopyKeyPointing.Value.MainKey != 0
                       || (int)SetupSettings.PasteKeyPointing.Value.MainKey != 0);
        }

        /// <summary>"Copy setup  Paste setup" for a chest's hover, each part only while its key
        /// would do something there.</summary>
        static string CopyHint(Container chest)
        {
            string hint = "";
            var at = SetupSettings.CopyKeyPointing.Value;
            if ((int)at.MainKey != 0 && CopyActs(chest))
                hint = "[<color=" + Yellow + "><b>" + Settings.KeyText(at) + "</b></color>] Copy setup";
            var paste = SetupSettings.PasteKeyPointing.Value;
            if ((int)paste.MainKey != 0 && PasteActs(chest))
                hint += (hint.Length > 0 ? "  " : "") + "[<color=" + Yellow + "><b>" + Settings.KeyText(paste)
                      + "</b></color>] Paste setup";
            return hint;
        }

        /// <summary>Whether copying this chest's setup is possible: it has one that can be read.</summary>
        internal static bool CopyActs(Container chest)
        {
            var picks = Setups.Of(ChestSetup.Read(chest));
            return picks != null && picks.Readable;
        }

        /// <summary>Whether pasting the copied setup onto this chest is possible: something's been
        /// copied, the chest may be touched, and it isn't refused.</summary>
        internal static bool PasteActs(Container chest)
        {
            // Only the pack's own copy counts here: the clipboard isn't read on every hover.
            return SetupClipboard.Copied != null
                && ChestAccess.MayTouch(chest)
                && ChestFinder.Judge(chest, new ChestRules(), ChestClaims.PlayerId()) == null;
        }
    }

    /// <summary>
    /// Adds a chest's setup to the text its hover shows (<see cref="SetupHover"/>). Last of all, after
    /// other patches.
    /// </summary>
    [HarmonyPatch(typeof(Container), "GetHoverText")]
    internal static class SayWhatASetUpChestTakes
    {
        /// <summary>
        /// Runs last so the lines are appended after text that other patches add.
        /// </summary>
        [HarmonyPriority(Priority.Last)]
        static void Postfix(Container __instance, ref string __result)
        {
            if (!SetupSettings.Active || __instance == null || __result == null) return;
            // Returns early when no part is wanted, so the hover's hot path does no work.
            if (!SetupSettings.HoverLine.Value && !SetupSettings.KeyHint.Value
                && !SetupHover.WantsTidyHint() && !SetupHover.WantsCopyHint()) return;

            string text = __result;
            // A failure leaves text as it was, so the hover still shows the game's own text.
            Module.Guard("showing a chest's setup in its hover text", () => text = SetupHover.Add(__instance, text));
            __result = text;
        }
    }
}
