using System;
using System.Collections.Generic;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using DrareVex.Catalogue;
using DrareVex.Chests;
using UnityEngine;

namespace StoreStash
{
    /// <summary>
    /// Carrying a chest's setup to another: copy it from one, paste it onto another.
    /// The setup's own text is what's moved: see <see cref="ItemPicks.Text"/>.
    /// </summary>
    internal static class SetupClipboard
    {
        /// <summary>How long a pasting waits on its chest, in seconds.</summary>
        internal const float WaitForService = 5f;

        /// <summary>The clock.</summary>
        internal static Func<float> Clock = () => Time.time;

        /// <summary>The operating system's clipboard ("" when it holds nothing).</summary>
        internal static Func<string> ReadClipboard = () => GUIUtility.systemCopyBuffer;

        /// <summary>Puts text on the operating system's clipboard.</summary>
        internal static Action<string> WriteClipboard = text => GUIUtility.systemCopyBuffer = text;

        /// <summary>A pasting that stays across frames.</summary>
        sealed class Pending
        {
            /// <summary>
            /// Held across frames: the chest may be destroyed while the pasting waits, which
            /// Advance checks on each step.
            /// </summary>
            internal Container Chest;

            /// <summary>The setup's text: what's pasted.</summary>
            internal string Text;

            /// <summary>When it started.</summary>
            internal float Since;

            /// <summary>Whether the question went out.</summary>
            internal bool Started;

            /// <summary>Whether its chest was claimed: the pasting is waiting for its turn.</summary>
            internal bool Claimed;

            /// <summary>When it was claimed.</summary>
            internal float ClaimedAt;
        }

        static Pending pending;

        /// <summary>The text of the last setup copied.</summary>
        internal static string Copied { get; private set; }

        // ------------------------------------------------------------- copying

        /// <summary>Copies the chest's setup: for pasting on another.</summary>
        internal static void Copy(Container chest)
        {
            // Silent for chests that can't be set up: the keys act on whatever is pointed at.
            if (chest == null || !Setups.Settable(chest)) return;           // not one of ours

            var picks = ItemPicks.Parse(ChestSetup.Read(chest));
            if (picks == null || picks.IsEmpty)
            { Messages.Center("This chest has no setup to copy."); return; }

            // An unreadable setup is never copied, so only setups this version can read are
            // carried to another chest.
            if (!picks.Readable)
            {
                Messages.Center(picks.TooLong
                    ? "This chest's setup is longer than a setup can be (another mod's, or another version's): it can't be copied."
                    : "This chest was set up by a newer version of the pack: update StoreStash to copy it.");
                return;
            }

            // The pack's own copy is kept even when the clipboard can't be written; a clipboard
            // failure is only logged.
            Copied = picks.Text();
            if (SetupSettings.SystemClipboard.Value)
                try { WriteClipboard(Copied); }
                catch (Exception e) { Module.Log.LogWarning("Couldn't put the setup on the clipboard: " + e.Message); }

            Messages.Center("Setup copied: " + Setups.Describe(picks, 4));
        }

        // -------------------------------------------------------------- paste

        /// <summary>Carries the copied setup onto the chest's: the chest must be your own.</summary>
        internal static void Paste(Container chest)
        {
            if (chest == null || !Setups.Settable(chest)) return;           // not one of ours

            if (!ChestAccess.MayTouch(chest))
            { Messages.Center(Mine.Whose(chest, true) + " personal chest: look, don't touch."); return; }

            var copied = Source(out string why);
            if (copied == null) { Messages.Center(why); return; }

            PasteInto(chest, copied);
        }

        /// <summary>Writes a copied setup onto a chest: true when it was done.</summary>
        static bool PasteInto(Container chest, ItemPicks copied)
        {
            var current = ItemPicks.Parse(ChestSetup.Read(chest));
            // A setup that is too long is pasted over, but one from a newer version is left alone.
            if (current != null && !current.Readable && !current.TooLong)
            {
                // The chest wears a setup of a version that can't be merged into: don't flatten it by
                // pasting over it.
                Messages.Center("This chest was set up by a newer version of the pack: update StoreStash to change it.");
                return false;
            }

            var with = Combine(current, copied, SetupSettings.Paste.Value, out bool whole);

            // An empty result clears the chest's setup instead of writing an empty one.
            if (!Setups.Write(chest, with.IsEmpty ? null : with))
            {
                Messages.Center("Couldn't paste: the chest isn't yours right now. Try again in a moment.");
                return false;
            }

            Messages.Center(whole
                ? "Setup pasted: this chest takes " + Setups.Describe(with, 4)
                : "Setup pasted, but not all of it fitted (a setup holds only so much): this chest takes " + Setups.Describe(with, 4));
            return true;
        }

        /// <summary>Pastes onto a chest that may be changed, and holds it when it was claimed here.</summary>
        static void PastedPointed(Container chest, ItemPicks copied)
        {
            // Holds on only to a claim that this paste itself made.
            if (PasteInto(chest, copied) && ChestClaims.ClaimedHere(chest)) ChestClaims.Hold(chest);
        }

        /// <summary>Pastes the copied setup onto the chest pointed at.</summary>
        internal static void PastePointed(Container chest)
        {
            if (chest == null || !Setups.Settable(chest)) return;           // not one of ours

            string refused = ChestFinder.Judge(chest, new ChestRules(), ChestClaims.PlayerId());
            if (refused != null) { Messages.Center("Can't paste: the chest is " + refused + "."); return; }

            if (!ChestAccess.MayTouch(chest))
            { Messages.Center(Mine.Whose(chest, true) + " personal chest: look, don't touch."); return; }

            var copied = Source(out string why);
            if (copied == null) { Messages.Center(why); return; }

            // A chest that may be changed now is pasted onto at once; otherwise it first has to be
            // claimed over later frames.
            if (ChestClaims.MayChange(chest, Module.Chests)) { PastedPointed(chest, copied); return; }

            // Only one pasting waits at a time; a second request is turned away rather than
            // queued.
            if (pending != null)
            {
                Messages.Center(pending.Chest == chest
                    ? "Still pasting onto this chest: waiting for it."
                    : "Still pasting onto the last chest. Try again in a moment.");
                return;
            }

            pending = new Pending
            {
                Chest = chest,
                Text  = copied.Text(),
                Since = Clock()
            };
            // Run at once so the claim may start this frame rather than the next.
            Advance();
        }

        /// <summary>Asks for the chest, and pastes once it's been claimed.</summary>
        internal static void Update()
        {
            if (pending != null) Advance();
        }

        /// <summary>Forgets a pasting that was waiting on its chest.</summary>
        internal static void Cancel() => pending = null;

        static void Advance()
        {
            // Kept in a local because the steps below may set pending to null.
            var waiting = pending;

            if (!SetupSettings.Active) { pending = null; return; }
            if (waiting.Chest == null) { pending = null; Messages.Center("Couldn't paste: the chest is gone."); return; }

            if (waiting.Claimed)                            // claimed: paste now, or say why not
            {
                if (ChestClaims.MayChange(waiting.Chest, Module.Chests)) { pending = null; Write(waiting); return; }

                // The five seconds are counted from the claim here, and from the start of the
                // pasting below, so each stage has its own time limit.
                if (Clock() - waiting.ClaimedAt > WaitForService)
                { pending = null; Messages.Center("Couldn't paste: the chest couldn't be changed in time. Try again."); }
                return;
            }

            if (waiting.Started) return;                    // asked: waiting for the answer
            if (Clock() - waiting.Since > WaitForService)
            { pending = null; Messages.Center("Couldn't paste: other chests were being taken from. Try again."); return; }
            // Only one claim runs at a time; the wait counts against the start's time limit.
            if (ChestClaims.Busy) return;                   // someone else is asking: wait for it to be over
            waiting.Started = true;

            // When Start refuses, Started is set back so the next frame asks again until the time
            // runs out.
            if (!ChestClaims.Start(Module.Chests, new[] { waiting.Chest }, result => Module.Guard(
                        "pasting a chest's setup", () => Claimed(waiting, result))))
                waiting.Started = false;
        }

        static void Claimed(Pending waiting, ClaimResult result)
        {
            // An answer that arrives after a cancel, a timeout or a newer pasting is ignored.
            if (pending != waiting) return;                 // already given up on

            if (!SetupSettings.Active) { pending = null; return; }

            if (result.Held.Contains(waiting.Chest))        // changeable: paste now
            {
                if (ChestClaims.MayChange(waiting.Chest, Module.Chests)) { pending = null; Write(waiting); return; }

                waiting.Claimed   = true;                   // not yet: wait for it
                waiting.ClaimedAt = Clock();
                return;
            }

            pending = null;
            if (result.InUse > 0) { Messages.Center("Can't paste: someone has the chest open, or is pulling its cart."); return; }
            if (result.NoAnswer > 0) { Messages.Center("Couldn't paste: the chest's owner didn't answer in time. Try again."); return; }
            Messages.Center("Couldn't paste: the chest is gone.");
        }

        /// <summary>Writes a pending's text onto its chest.</summary>
        static void Write(Pending waiting)
        {
            // Checked again at write time, since the chest's owner may have changed while the
            // claim was pending.
            if (!ChestAccess.MayTouch(waiting.Chest))
            { Messages.Center(Mine.Whose(waiting.Chest, true) + " personal chest: look, don't touch."); return; }

            var copied = ItemPicks.Parse(waiting.Text);
            if (copied == null || copied.IsEmpty || !copied.Readable)
            { Messages.Center("That setup can't be pasted here."); return; }

            PastedPointed(waiting.Chest, copied);
        }

        // ----------------------------------------------------------- combining

        /// <summary>What a chest is left taking after "<paramref name="copied"/>" is pasted on: all of it for
        /// a whole-set paste, the chest's own plus the copy's for an added one (<paramref name="whole"/> says
        /// whether all of the copy fitted).</summary>
        internal static ItemPicks Combine(ItemPicks now, ItemPicks copied, PasteMode mode, out bool whole)
        {
            whole = true;
            // Replace, an unreadable current setup or none at all all give a copy of the pasted
            // setup; that copy always fits, so whole stays true.
            if (mode != PasteMode.Add || now == null || !now.Readable) return copied.Copy();

            var added = now.Copy();
            // AddAll reports false when the setup was too full to take everything.
            whole = added.AddAll(copied);
            return added;
        }

        // --------------------------------------------------------- where from

        /// <summary>What's said when nothing was copied to paste: naming each way a copy can be
        /// made that's switched on, keys before the window's button.</summary>
        static string NothingCopied
        {
            get
            {
                var atPointed = SetupSettings.CopyKeyPointing.Value;
                var anywhere  = SetupSettings.CopyKey.Value;
                // A key of 0 means unbound; pointing keys also count as absent when pointing is
                // off.
                bool hasPointed = (int)atPointed.MainKey != 0 && !SetupKeys.PointingOff;
                bool hasAnywhere = (int)anywhere.MainKey != 0;

                string ways;
                // Two actions bound to the same key are named once.
                if (hasPointed && hasAnywhere && Settings.KeyText(atPointed) == Settings.KeyText(anywhere))
                    ways = " (" + Settings.KeyText(anywhere) + ", pointing at it or with its window open)";
                else if (hasPointed || hasAnywhere)
                {
                    var named = new System.Collections.Generic.List<string>();
                    if (hasPointed) named.Add(Settings.KeyText(atPointed) + " pointing at it");
                    if (hasAnywhere) named.Add(Settings.KeyText(anywhere) + " with its window open");
                    ways = " (" + string.Join(", or ", named) + ")";
                }
                else if (SetupSettings.CopyButtons.Value)
                    ways = " (the Copy button in its setup window)";
                else
                    ways = " (give \"Copy key\" a key, in the settings' Chest setups)";

                return "Nothing copied yet: copy a chest's setup first" + ways + ".";
            }
        }

        /// <summary>The setup being carried: the pack's copy, or what's on the operating system's
        /// clipboard (when asked for), parsed. <paramref name="why"/> says why when there's none: the
        /// clipboard might hold anything (<see cref="ItemPicks.LooksLikeSetup"/>).</summary>
        static ItemPicks Source(out string why)
        {
            why = null;
            string text = Copied;

            // The system clipboard is read only when nothing was copied in this session.
            if (text == null && SetupSettings.SystemClipboard.Value)
            {
                try { text = ReadClipboard()?.Trim(); }
                catch (Exception) { text = null; }

                if (string.IsNullOrEmpty(text)) { why = NothingCopied; return null; }
                // Only a single-line string that looks like a setup is accepted, so arbitrary
                // clipboard contents give a plain message.
                if (text.IndexOf('\n') >= 0 || !ItemPicks.LooksLikeSetup(text))
                { why = "Your clipboard doesn't hold a chest's setup."; return null; }
                // Anything over 4000 characters is rejected before it is parsed.
                if (text.Length > 4000)        // too long to be a chest's setup
                { why = "The setup on your clipboard is too long to be a chest's."; return null; }
            }

            if (text == null) { why = NothingCopied; return null; }

            var code = ItemPicks.Parse(text);
            if (code == null || code.IsEmpty || !code.Readable)
            { why = "That setup can't be pasted here."; return null; }
            return code;
        }
    }
}
