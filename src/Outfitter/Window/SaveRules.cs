using System;
using Outfitter.Loadouts;

namespace Outfitter.Window
{
    // How the new-loadout buttons take their items: through the window's own picks, or the whole
    // inventory. With nothing picked both are the whole inventory.
    internal static class SaveRules
    {
        internal static InventoryTake Takes(bool savesPicks, int picks)
        {
            // A picks setting with nothing picked falls back to everything, never to an empty
            // loadout.
            return savesPicks && picks > 0 ? InventoryTake.Picked : InventoryTake.Everything;
        }

        // The name a duplicate copy opens with: the original's, marked, cut so it fits within max.
        internal static string CopyName(string name, int max)
        {
            string text = (name ?? string.Empty).Trim();
            string add = " (copy)";
            if (text.Length + add.Length > max)
                text = text.Substring(0, Math.Max(0, max - add.Length)).TrimEnd();
            return text + add;
        }

        // A copy of the loadout with a fresh id, the given name, and the given saver.
        internal static Loadout Duplicate(Loadout from, string id, string name, long by, string byName)
        {
            // Nothing to copy gives null, which callers must allow.
            if (from == null) return null;
            var copy = from.Clone();
            copy.Id = id;
            copy.Name = name;
            copy.SavedBy = by;
            copy.SavedByName = byName ?? string.Empty;
            return copy;
        }

        /// <summary>Why a new loadout cannot be saved, or null when it can.</summary>
        internal static string WhyNoNew(SaveState state)
        {
            // Writable but full gives the full wording; not writable gives its own reason, which
            // wins over full.
            if (state.Writable) return state.Full ? state.FullWords : null;
            return state.WhyNotWritable;
        }

        // Duplicate copies the whole open loadout as a new one. Gated by a loadout's being open and the limit, only.
        internal static SaveButton Duplicate(SaveState state)
        {
            string reason = state.Open == null
                ? "Duplicate: pick a loadout on the left first."
                : WhyNoNew(state);
            return new SaveButton
            {
                Acts = reason == null,
                Lit = false,
                Words = reason ?? "Copies " + state.Open + " whole as a new loadout (its items, food slots and switches), and opens it.",
            };
        }

        // Save cells as new: the highlighted cells of the open loadout. The key's name is resolved by the caller
        // and passed in, so the label needs no game type.
        internal static SaveButton SaveCells(SaveState state)
        {
            string keyWords = state.KeyWords != null ? "hold " + state.KeyWords + " and click them"
                : "set a key in \"Highlight cells: hold this and click\"";
            string reason = state.Open == null
                ? "Save cells as new: pick a loadout on the left, then highlight some of its cells (" + keyWords + ")."
                : state.LoadoutHighlights <= 0
                    ? "Save cells as new: highlight cells of " + state.Open + " first (" + keyWords + ")."
                    : WhyNoNew(state);
            return new SaveButton
            {
                Acts = reason == null,
                Lit = reason == null,
                Words = reason ?? string.Format("Saves the {0} highlighted cell{1} of {2} as a new loadout, each item in its cell.",
                    state.LoadoutHighlights, Plural(state.LoadoutHighlights), state.Open),
            };
        }

        // Save new from your inventory: lit, with the picked wording, only when it takes the picked cells.
        internal static SaveButton NewFromInventory(SaveState state)
        {
            string reason = WhyNoNew(state);
            var takes = Takes(state.SavesPicks, state.Picks);
            return new SaveButton
            {
                Acts = reason == null,
                Lit = reason == null && takes == InventoryTake.Picked,
                Words = reason ?? (takes == InventoryTake.Picked
                    ? string.Format("Saves the {0} highlighted cell{1} of your inventory as a new loadout.",
                        state.Picks, Plural(state.Picks))
                    : "Saves everything you carry and wear as a new loadout" + OnlySome(state) + "."),
            };
        }

        // Replace from inventory, the same rule against the open loadout (its items, food slots kept).
        internal static SaveButton Replace(SaveState state)
        {
            string reason = state.Open == null
                ? "Replace from inventory: pick a loadout on the left first; its items become what you carry."
                : !state.Writable ? state.WhyNotWritable : null;
            var takes = Takes(state.SavesPicks, state.Picks);
            return new SaveButton
            {
                Acts = reason == null,
                Lit = reason == null && takes == InventoryTake.Picked,
                Words = reason ?? (takes == InventoryTake.Picked
                    ? string.Format("Replaces {0}'s items with the {1} highlighted cell{2} of your inventory, after asking. Its food slots stay; Undo takes it back while the window is open.",
                        state.Open, state.Picks, Plural(state.Picks))
                    : "Replaces " + state.Open + "'s items with everything you carry and wear, after asking"
                        + OnlySome(state) + ". Its food slots stay; Undo takes it back while the window is open."),
            };
        }

        internal static string ReplaceQuestion(string name, InventoryTake takes, int picks, int carried, int slots)
        {
            string wearing = takes == InventoryTake.Picked
                ? $"the {picks} highlighted cell{Plural(picks)} of your inventory"
                : $"everything you carry and wear ({carried} item{Plural(carried)}; " + (picks > 0 ? "your settings take everything" : "no cells picked") + ")";
            string keep = slots > 0
                ? $" Its {slots} food slot{Plural(slots)} stay{(slots == 1 ? "s" : "")}, with {(slots == 1 ? "its rule" : "their rules")}."
                : string.Empty;
            return $"Replace {name}'s items with {wearing}?{keep} Undo takes it back while the window is open.";
        }

        // "(to take only some cells, highlight them: ...)" when the settings take picks, naming each way
        // of highlighting that has a key.
        private static string OnlySome(SaveState state)
        {
            if (!state.SavesPicks) return string.Empty;
            string outfitter = state.KeyWords != null ? "Show inventory, then " + state.KeyWords + " + click" : null;
            string game = state.PickKeyWords != null ? state.PickKeyWords + " + click in the game's own" : null;
            // Both ways joined with "or" when both have keys; one alone when only one does; none
            // gives no hint.
            string via = outfitter != null && game != null ? outfitter + ", or " + game : (outfitter ?? game);
            return via != null ? " (to take only some cells, highlight them: " + via + ")" : string.Empty;
        }

        private static string Plural(int count)
        {
            return count == 1 ? string.Empty : "s";
        }
    }
}
