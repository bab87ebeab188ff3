using System;
using System.Collections.Generic;
using UnityEngine;
using Jotunn.Managers;
using Outfitter.Equip;
using Outfitter.Loadouts;

namespace Outfitter.Stands
{
    /// <summary>
    /// Changing what a stand holds from the world: naming it, marking it
    /// as holding one of your loadouts, taking that off, making it
    /// personal. Each change is checked against the stand as it is at
    /// that moment.
    /// A stand holds nothing of its own save the mark: claim it, re-test
    /// it, change it, send it. If another player changed it meanwhile,
    /// nothing is changed.
    /// </summary>
#pragma warning disable CS0618
    internal static class StandEdits
    {
        /// <summary>
        /// One stand for the List window, whatever is there.
        /// </summary>
        internal sealed class Listed
        {
            internal IStand Stand;
            internal string Name;
            /// <summary>From the point of the world the list was lit from.</summary>
            internal float Distance;
            internal StandMark Mark;
            internal Loadout Loadout;
            internal bool Mine;
            internal bool Usable;
            internal long Personal;
            internal string PersonalName = string.Empty;
            internal bool Blocked;
        }

        // --- the list's window onto the stands --------------------------

        /// <summary>
        /// Every stand near that point, marked or not, with what it holds,
        /// whether it is personal and whether this player may use it, all
        /// read now.
        /// </summary>
        internal static List<Listed> Near(Vector3 at)
        {
            // Every stand in range is listed, valid ones only; null or invalid entries are dropped
            // rather than shown as gaps.
            List<Listed> all = new List<Listed>();
            long me = Stands.Me();
            bool onlyMine = StandSettings.Which.Value == WhichStands.OnlyOnesIBuilt;
            foreach (IStand stand in Stands.Nearby(at, StandSettings.ListRange.Value))
            {
                if (stand == null || !stand.Valid) continue;
                StandMark seen = StandMark.Read(stand);
                bool mine = false;
                // The loadout is looked up only for a marked stand; an unmarked one lists a null
                // loadout and mine stays false.
                Loadout loadout = seen.Marked ? StandLoadouts.Of(seen, me, out mine) : null;
                ValueTuple<long, string> pers = StandPersonal.Read(stand);
                long personal = pers.Item1;
                string personalName = pers.Item2;
                all.Add(new Listed
                {
                    Stand = stand,
                    Name = StandTitle.Shown(stand, Stands.GameName(stand)),
                    Distance = Vector3.Distance(at, stand.Position),
                    Mark = seen,
                    Loadout = loadout,
                    Mine = mine && seen.By == me,
                    Usable = stand.MayUse(onlyMine, flash: false),
                    Personal = personal,
                    PersonalName = personalName,
                    Blocked = personal != 0 && personal != me,
                });
            }
            return all;
        }

        /// <summary>
        /// The stand near that point whose mark is this player's and names
        /// the loadout: the first this player may use now, otherwise (unless
        /// <paramref name="usableOnly"/>) the first that names it at all, or
        /// null. <paramref name="except"/> is skipped.
        /// </summary>
        internal static IStand StandOf(Loadout loadout, Vector3 at,
            IStand except = null, bool usableOnly = false)
        {
            if (loadout == null) return null;
            long me = Stands.Me();
            // The first matching stand that may not be used now is kept as a fallback, so a usable
            // one later in the scan still wins.
            IStand asleep = null;
            foreach (IStand stand in Stands.Nearby(at, StandSettings.ListRange.Value))
            {
                if (stand == null || !stand.Valid) continue;
                // Stands are compared by Key, not by reference, so the same stand met through
                // another object is still skipped.
                if (except != null && stand.Key == except.Key) continue;
                StandMark seen = StandMark.Read(stand);
                // Only this player's own mark counts: another player's stand naming the same
                // loadout Id is passed over.
                if (!seen.Marked || seen.Id != loadout.Id || seen.By != me) continue;
                if (StandJob.StillMayUse(stand) && !StandPersonal.Blocks(stand))
                    return stand;
                // The null-coalescing assignment keeps the first unusable match, not the last.
                if (!usableOnly) asleep = asleep ?? stand;
            }
            return asleep;
        }

        // --- renaming ---------------------------------------------------

        /// <summary>
        /// Asks the player for a name for the stand; the answer goes
        /// through Rename, which checks the stand again.
        /// </summary>
        internal static void AskRename(IStand stand)
        {
            IWearer wearer;
            // MayRename is checked here too so a refused stand says why before the name box opens,
            // not after the player types.
            if (!Ready(stand, out wearer) || !MayRename(stand)) return;
            StandJob.AskName(stand, "Name this armor stand", StandTitle.Read(stand),
                Stands.GameName(stand), name => Rename(stand, name));
        }

        /// <summary>
        /// Writing the name to the stand, re-tested first the way every
        /// change here is; an empty name gives the stand the game's name
        /// back. A name it already has changes nothing.
        /// </summary>
        internal static void Rename(IStand stand, string name)
        {
            IWearer wearer;
            // Both gates run again when the answer comes, since the stand or its mark may have
            // changed while the box was open.
            if (!Ready(stand, out wearer) || !MayRename(stand)) return;
            // The mark read here is the one the claim callback compares against; a change between
            // the two means nothing is written.
            StandMark seen = StandMark.Read(stand);
            // Text.Plain limits the name to 40; a null answer is taken as empty, which gives back
            // the game's name.
            string plain = Text.Plain(name ?? string.Empty, StandTitle.MaxName);
            if (StandTitle.Read(stand) == plain)
            {
                StandJob.Said(Already(plain), false);
                return;
            }
            StandJob.Claim(new[] { stand }, held =>
            {
                if (!Held(held, stand) || !Usable(stand) || !StandJob.StillSeen(stand, seen)) return;
                // A false write is reported as the name being there already, the same words as the
                // early check.
                if (!StandTitle.Write(stand, plain))
                {
                    StandJob.Said(Already(plain), false);
                    return;
                }
                Finish(stand);
                // Hover lines are cached per stand, so a new name would not show until the cache
                // ran out without this.
                StandHover.Forget();
                StandJob.Said(plain.Length > 0
                    ? "This stand is " + plain + " now."
                    : "This stand has the game's name again.", false);
            }, "rename");
        }

        /// <summary>
        /// Whether this player may rename the stand, from the mark as it
        /// is at that moment: your own stands and unmarked ones, yes; a
        /// mark that is somebody else's means you may not.
        /// </summary>
        private static bool MayRename(IStand stand)
        {
            // The personal check comes first, so a stand refused that way never reaches the mark
            // test.
            if (StandPersonal.Refused(stand)) return false;
            StandMark seen = StandMark.Read(stand);
            // An unmarked stand may be renamed by anyone who passed Ready; only a mark by another
            // player refuses.
            if (seen.Marked && seen.By != Stands.Me())
            {
                StandJob.Said("This stand holds " + Whose(seen) + ": only they can rename it.",
                    isError: true);
                return false;
            }
            return true;
        }

        /// <summary>
        /// What is said when the stand already has that name (empty is the
        /// game's own name).
        /// </summary>
        private static string Already(string plain)
        {
            return plain.Length > 0
                ? "This stand is " + plain + " already."
                : "This stand has the game's name already.";
        }

        // --- leaving and taking off the stand ---------------------------

        /// <summary>
        /// Taking the mark off a stand: the loadout stays in your list.
        /// Another player's mark is theirs to take off; a stand without a
        /// mark, or one changed meanwhile, changes nothing.
        /// </summary>
        internal static void Unassign(IStand stand)
        {
            IWearer wearer;
            if (!Ready(stand, out wearer) || StandPersonal.Refused(stand)) return;
            StandMark seen = StandMark.Read(stand);
            if (!seen.Marked)
            {
                StandJob.Said("This stand holds no loadout.", isError: true);
                return;
            }
            if (seen.By != Stands.Me())
            {
                StandJob.Said("This stand holds " + Whose(seen) + ": only they can take it off.",
                    isError: true);
                return;
            }
            StandJob.Claim(new[] { stand }, held =>
            {
                // The callback re-tests hold, use and the mark read above, so a mark changed
                // meanwhile is left as it is.
                if (!Held(held, stand) || !Usable(stand) || !StandJob.StillSeen(stand, seen))
                    return;
                StandMark.Clear(stand);
                Finish(stand);
                StandJob.Said("An ordinary stand again (" + Named(seen) + " stays in your list).",
                    false);
            }, "unassign");
        }

        /// <summary>
        /// Marking a stand with one of your loadouts. A stand that already
        /// holds it, or holds another player's loadout, is refused. A stand
        /// holding another of your loadouts is swapped with the loadout's
        /// old stand when the settings say so, otherwise the player is asked
        /// first. Else the loadout moves from its old stand, or the stand is
        /// simply marked.
        /// </summary>
        internal static void Assign(IStand target, Loadout loadout)
        {
            IWearer wearer;
            if (loadout == null || !Ready(target, out wearer) || StandPersonal.Refused(target)) return;
            long me = Stands.Me();
            StandMark there = StandMark.Read(target);
            // Same Id and same author means this exact loadout is there already; the same Id under
            // another player's mark falls to the next test.
            if (there.Marked && there.Id == loadout.Id && there.By == me)
            {
                StandJob.Said("This stand holds " + loadout.Name + " already.", isError: true);
                return;
            }
            if (there.Marked && there.By != me)
            {
                StandJob.Said("This stand holds " + Whose(there) + ": only they can change it (or save over it with "
                    + StandInput.Text(StandSettings.SaveKey.Value) + ").", isError: true);
                return;
            }
            // The target itself is excluded, so the old stand found is never the stand being
            // assigned.
            IStand from = StandOf(loadout, wearer.Position, target, usableOnly: false);
            IStand left = null;
            // An old stand that may not be used is kept only to be mentioned afterwards; it is
            // neither moved from nor swapped.
            if (from != null && (!StandJob.StillMayUse(from) || StandPersonal.Blocks(from)))
            {
                left = from;
                from = null;
            }
            if (there.Marked)
            {
                bool mine;
                Loadout other = StandLoadouts.Of(there, me, out mine);
                // Swap needs a usable old stand; without one, marked targets always go through the
                // question instead.
                if (from != null && StandSettings.Onto.Value == OntoAnother.SwapThem)
                {
                    Swap(from, target, loadout, other, there);
                    return;
                }
                string otherName = other != null ? other.Name : Named(there);
                string after = other != null
                    ? otherName + "'s gear comes to you; " + otherName + " stays in your list."
                    : otherName + " isn't in your list: whatever of it is on the stand stays there.";
                // The old stand's mark is read now, before the question, so the answer is checked
                // against the state the player was asked about.
                StandMark seenFrom = from != null ? StandMark.Read(from) : null;
                Ask(Capital(Called(target, "this stand")) + " holds " + otherName + ". Put " + loadout.Name
                        + " on it instead?\n\n" + after,
                    "Put it on the stand", "Cancel", target,
                    () => Replace(target, there, other, loadout, from, seenFrom, left));
                return;
            }
            // Target unmarked from here on: move from a usable old stand, or just mark it.
            if (from != null)
            {
                Move(from, target, loadout);
                return;
            }
            Mark(target, there, loadout, left);
        }

        /// <summary>
        /// From the List window: with a stand given, the loadout is put on
        /// it; without one, the loadout's stand near the player is found
        /// and its mark taken off.
        /// </summary>
        internal static void MoveTo(Loadout loadout, IStand target)
        {
            if (loadout == null) return;
            if (target != null)
            {
                Assign(target, loadout);
                return;
            }
            // With no target the loadout's nearest stand is found around the player; no player
            // means nothing found.
            IWearer wearer = Outfitter.Equip.Outfit.WearerOf();
            IStand from = wearer != null
                ? StandOf(loadout, wearer.Position, null, usableOnly: false)
                : null;
            if (from == null)
            {
                StandJob.Said(loadout.Name + " isn't on a stand near you.", isError: true);
                return;
            }
            if (!StandJob.StillMayUse(from) || StandPersonal.Blocks(from))
            {
                StandJob.Said(loadout.Name + " is only on stands you may not use near you ("
                    + Called(from, "its stand") + ": " + WhyNot(from) + ").", isError: true);
                return;
            }
            // Unassign runs all its own gates again, including whose mark it is.
            Unassign(from);
        }

        /// <summary>
        /// Making a stand your personal one, or ordinary again: the stand is
        /// claimed and re-tested, and a personal mark changed meanwhile
        /// changes nothing. WhyNotToggle has the reasons it may be refused.
        /// </summary>
        internal static void TogglePersonal(IStand stand)
        {
            IWearer wearer;
            if (!Ready(stand, out wearer)) return;
            string refused = StandPersonal.WhyNotToggle(stand);
            if (refused != null)
            {
                StandJob.Said(refused, isError: true);
                return;
            }
            StandMark seen = StandMark.Read(stand);
            // The personal owner is read before the claim; on is decided from it, so the toggle
            // goes the way it looked when pressed.
            long was = StandPersonal.Read(stand).Item1;
            bool on = was == 0;
            StandJob.Claim(new[] { stand }, held =>
            {
                if (!Held(held, stand) || !Usable(stand) || !StandJob.StillSeen(stand, seen)) return;
                // A personal mark changed by someone else between press and claim aborts, even if
                // the stand mark is unchanged.
                if (StandPersonal.Read(stand).Item1 != was)
                {
                    StandJob.Said("This stand changed meanwhile: nothing changed. Point at it to see it now.",
                        isError: true);
                    return;
                }
                if (on)
                    StandPersonal.Write(stand, Stands.Me(), Stands.MyName());
                else
                    StandPersonal.Clear(stand);
                Finish(stand);
                StandHover.Forget();
                StandJob.Said(on
                    ? Capital(Called(stand, "this stand")) + " is your personal stand now: other players' Outfitter keys and buttons leave it alone."
                    : Capital(Called(stand, "this stand")) + " isn't personal any more.", false);
            }, "personal");
        }

        // --- marking a stand with a loadout -----------------------------

        /// <summary>
        /// Marking an unmarked stand with the loadout; <paramref name="left"/>
        /// is an old stand of it that may not be used, and is said so.
        /// </summary>
        private static void Mark(IStand target, StandMark seen, Loadout loadout, IStand left)
        {
            StandJob.Claim(new[] { target }, held =>
            {
                if (!Held(held, target) || !Usable(target) || !StandJob.StillSeen(target, seen)) return;
                StandMark.Write(target, StandMark.For(loadout, Stands.Me(), Stands.MyName()));
                // Become is called on every stand that gets a loadout mark.
                StandPersonal.Become(target);
                Finish(target);
                StandJob.Said(loadout.Name + " is on " + Called(target, "this stand")
                    + " now: hang it back there with " + StandInput.Text(StandSettings.EquipKey.Value) + ".",
                    false);
                SayLeft(loadout, left);
            }, "assign");
        }

        private static void Move(IStand from, IStand to, Loadout loadout)
        {
            // Both marks are read before the claim so that either stand changing meanwhile aborts
            // the whole move.
            StandMark seenFrom = StandMark.Read(from);
            StandMark seenTo = StandMark.Read(to);
            // Both stands are held while the pieces go from the one onto
            // the other, and both are re-tested against the marks read
            // before; the mark moves to the new stand.
            StandJob.Claim(new[] { from, to }, held =>
            {
                if (!Held(held, from) || !Held(held, to)
                    || !Usable(from) || !Usable(to)
                    || !StandJob.StillSeen(from, seenFrom) || !StandJob.StillSeen(to, seenTo))
                    return;
                int moved = 0, stayed = 0;
                if (StandSettings.MoveGear.Value)
                    GearAcross(from, to, loadout, out moved, out stayed);
                // The mark is cleared from the old stand even when some pieces stayed there.
                StandMark.Clear(from);
                StandMark.Write(to, StandMark.For(loadout, Stands.Me(), Stands.MyName()));
                StandPersonal.Become(to);
                Finish(from, to);
                string along = moved > 0 ? ", " + StandJob.Pieces(moved) + " along" : string.Empty;
                StandJob.Said(loadout.Name + " moved to " + Called(to, "the new stand") + along + ".");
                if (stayed > 0)
                    StandJob.Said(Capital(StandJob.Pieces(stayed)) + " of it stayed on "
                        + Called(from, "the old stand") + ": "
                        + (stayed == 1 ? "its place" : "their places") + " on "
                        + Called(to, "the new stand") + " "
                        + (stayed == 1 ? "is" : "are") + " taken.");
            }, "move");
        }

        /// <summary>
        /// Swapping two of your stands: the loadout goes onto the stand you
        /// picked and the loadout that stand held goes onto the loadout's
        /// old stand. With move-gear on, what the picked stand wears goes to
        /// your inventory, the loadout's pieces move across, and the other
        /// loadout's pieces are put back on the old stand where there is
        /// room; the rest stays with you.
        /// </summary>
        private static void Swap(IStand from, IStand to, Loadout loadout, Loadout other,
            StandMark otherMark)
        {
            // The target's mark is not read again: it is checked against otherMark, the mark
            // Assign read before choosing to swap.
            StandMark seenFrom = StandMark.Read(from);
            StandJob.Claim(new[] { from, to }, held =>
            {
                if (!Held(held, from) || !Held(held, to)
                    || !Usable(from) || !Usable(to)
                    || !StandJob.StillSeen(from, seenFrom) || !StandJob.StillSeen(to, otherMark)) return;
                IWearer wearer = Outfitter.Equip.Outfit.WearerOf();
                if (wearer == null || wearer.Unavailable) return;
                string otherName = other != null ? other.Name : Named(otherMark);
                List<Moved> back = null;
                int toSwapped = 0, fromMoved = 0, toReceded = 0;
                if (StandSettings.MoveGear.Value)
                {
                    // Only slots holding the other loadout's pieces are taken off the target, not
                    // everything it wears.
                    List<int> onStands = new List<int>(StandPlan.OnStand(to,
                        StandPlan.Pieces(other, to), StandJob.Rules()).Keys);
                    back = StandMoves.TakeAll(to, wearer.Inventory, onStands, out int roomWord, out _);
                    // A null result means the inventory had no room; roomWord is how many pieces
                    // needed it. The stand is sent and nothing is swapped.
                    if (back == null)
                    {
                        to.Send();
                        StandJob.Said("No room in your inventory for " + otherName + "'s "
                            + StandJob.Pieces(roomWord) + ", to swap the stands: make room, then try again.",
                            isError: true);
                        return;
                    }
                    // The target is emptied first so the loadout's pieces have free places to move
                    // into.
                    GearAcross(from, to, loadout, out toSwapped, out fromMoved);
                    foreach (Moved gone in back)
                        if (StandMoves.PutBack(from, gone, wearer)) toReceded++;
                }
                // A loadout no longer in the list is rebuilt from the mark's Id and name, so the
                // old stand still carries that mark.
                StandMark.Write(from, StandMark.For(other ?? Clone(otherMark), Stands.Me(), Stands.MyName()));
                StandMark.Write(to, StandMark.For(loadout, Stands.Me(), Stands.MyName()));
                StandPersonal.Become(from);
                StandPersonal.Become(to);
                Finish(from, to);
                string toName = Called(to, "the stand you picked");
                string fromName = Called(from, "the stand " + loadout.Name + " left");
                StandJob.Said("Swapped: " + loadout.Name + " on " + toName + ", " + otherName
                    + " on " + fromName + ".");
                if (fromMoved > 0)
                    StandJob.Said(Capital(StandJob.Pieces(fromMoved)) + " of " + loadout.Name
                        + " stayed on " + fromName + ": " + (fromMoved == 1 ? "its place" : "their places")
                        + " on " + toName + " " + (fromMoved == 1 ? "is" : "are") + " taken.");
                // Example: 5 pieces taken, 3 put back, 2 stay with the player.
                int home = back != null ? back.Count - toReceded : 0;
                if (home > 0)
                    StandJob.Said(Capital(StandJob.Pieces(home)) + " of " + otherName + " stayed with you: "
                        + (home == 1 ? "its place" : "their places") + " on " + fromName
                        + " " + (home == 1 ? "is" : "are") + " taken.");
                if (other == null && StandSettings.MoveGear.Value)
                    StandJob.Said(otherName + " isn't in your list: whatever of it was on "
                        + toName + " stayed there.");
            }, "swap");
        }

        /// <summary>
        /// Putting the loadout on a stand that held another of your
        /// loadouts, after the player said yes: when that loadout is still
        /// in your list its pieces on the stand come to your inventory
        /// (nothing changes if there is no room); a loadout no longer in
        /// your list leaves its gear on the stand. The loadout's old stand,
        /// if any, loses its mark.
        /// </summary>
        private static void Replace(IStand target, StandMark seen, Loadout other,
            Loadout loadout, IStand from, StandMark seenFrom, IStand left)
        {
            List<IStand> need = new List<IStand> { target };
            if (from != null) need.Add(from);
            StandJob.Claim(need, held =>
            {
                if (!Held(held, target) || !Usable(target) || !StandJob.StillSeen(target, seen)
                    || (from != null && (!Held(held, from) || !Usable(from)
                        || !StandJob.StillSeen(from, seenFrom))))
                    return;
                IWearer wearer = Outfitter.Equip.Outfit.WearerOf();
                if (wearer == null || wearer.Unavailable) return;
                string otherName = other != null ? other.Name : Named(seen);
                int back = 0;
                // Only a loadout still in the list has its pieces taken; an unknown one leaves its
                // gear on the stand.
                if (other != null)
                {
                    List<int> onStands = new List<int>(StandPlan.OnStand(target,
                        StandPlan.Pieces(other, target), StandJob.Rules()).Keys);
                    List<Moved> gone = StandMoves.TakeAll(target, wearer.Inventory, onStands, out int roomWord, out _);
                    if (gone == null)
                    {
                        // The stand is sent before the early return, even though its mark is not
                        // written.
                        target.Send();
                        StandJob.Said("No room in your inventory for " + otherName + "'s " + StandJob.Pieces(roomWord)
                            + ": make room, then try again.", isError: true);
                        return;
                    }
                    back = gone.Count;
                }
                int fromMoved = 0, fromStayed = 0;
                if (from != null)
                {
                    // The loadout's old stand loses its mark; with move-gear
                    // on, the loadout's pieces there move to this stand first.
                    if (StandSettings.MoveGear.Value)
                        GearAcross(from, target, loadout, out fromMoved, out fromStayed);
                    StandMark.Clear(from);
                }
                StandMark.Write(target, StandMark.For(loadout, Stands.Me(), Stands.MyName()));
                StandPersonal.Become(target);
                // Both stands are finished only when there was an old stand.
                if (from != null) Finish(target, from);
                else Finish(target);
                StandJob.Said(loadout.Name + " is on " + Called(target, "this stand") + " now"
                    + (back > 0 ? "; " + otherName + "'s " + StandJob.Pieces(back) + " came to you." : "."));
                if (other == null)
                    StandJob.Said(otherName + " isn't in your list: whatever of it was on the stand stayed there.");
                if (fromStayed > 0)
                    StandJob.Said(Capital(StandJob.Pieces(fromStayed)) + " of " + loadout.Name + " stayed on "
                        + Called(from, "its old stand") + ": "
                        + (fromStayed == 1 ? "its place" : "their places") + " here "
                        + (fromStayed == 1 ? "is" : "are") + " taken.");
                SayLeft(loadout, left);
            }, "replace");
        }

        /// <summary>
        /// Moves the loadout's pieces that one stand wears onto the same
        /// places of the other stand, in slot order, counting what moved
        /// and what stayed.
        /// </summary>
        private static void GearAcross(IStand from, IStand to, Loadout loadout, out int moved, out int stayed)
        {
            moved = 0;
            stayed = 0;
            List<int> mine = new List<int>(StandPlan.OnStand(from,
                StandPlan.Pieces(loadout, from), StandJob.Rules()).Keys);
            // Slots are sorted so pieces move in slot order whatever order OnStand returns them.
            mine.Sort();
            foreach (int slot in mine)
            {
                // Each piece goes to the same slot number on the target; a taken slot leaves the
                // piece behind.
                if (StandMoves.Transfer(from, slot, to, slot)) moved++;
                else stayed++;
            }
        }

        // --- the gates and the questions common to the choices ----------

        /// <summary>
        /// Whether anything may be done with the stand now: the feature is
        /// on, the stand is there, the player is present and may use it;
        /// otherwise the reason is said.
        /// </summary>
        private static bool Ready(IStand stand, out IWearer wearer)
        {
            // The wearer is set before any check so the out value is always assigned, even on
            // early returns.
            wearer = Outfitter.Equip.Outfit.WearerOf();
            if (!Stands.Active)
            {
                StandJob.Said("Loadout Stands is off.", isError: true);
                return false;
            }
            if (stand == null || !stand.Valid)
            {
                StandJob.Said("The stand is gone.", isError: true);
                return false;
            }
            // A missing or unavailable player returns without any message.
            if (wearer == null || wearer.Unavailable) return false;
            bool onlyMine = StandSettings.Which.Value == WhichStands.OnlyOnesIBuilt;
            if (!stand.MayUse(onlyMine, flash: true))
            {
                // If the stand is usable once the built-by-me setting is ignored, that setting is
                // blamed; otherwise a ward is.
                StandJob.Said(onlyMine && stand.MayUse(false, false)
                        ? "You didn't build " + Called(stand, "this stand") + " (your settings: only stands you built)."
                        : "You may not use " + Called(stand, "this stand") + " (a ward).",
                    isError: true);
                return false;
            }
            return true;
        }

        private static bool Held(StandClaimResult held, IStand stand)
        {
            // The claim may hold only some of the stands asked for; a missing one fails with the
            // claim's own words.
            if (held.Held.Contains(stand)) return true;
            StandJob.Said(StandJob.NotHeldWords(held), isError: true);
            return false;
        }

        /// <summary>
        /// The right to use a stand, checked again once it is claimed: a
        /// stand no longer usable is said so, and nothing is written to it.
        /// </summary>
        private static bool Usable(IStand stand)
        {
            // Refused rather than Blocks is used, the same test that gates the first step of each
            // change.
            if (StandJob.StillMayUse(stand) && !StandPersonal.Refused(stand)) return true;
            StandJob.Said("You may not use " + Called(stand, "this stand") + " any more ("
                + WhyNot(stand) + ").", isError: true);
            return false;
        }

        /// <summary>
        /// Why a stand may not be used now, in the player's words: another
        /// player's personal stand first, then the only-stands-you-built
        /// setting when that is the reason, otherwise a ward.
        /// </summary>
        private static string WhyNot(IStand stand)
        {
            if (StandPersonal.Blocks(stand))
            {
                string whose = StandPersonal.Read(stand).Item2;
                return "it's " + (whose.Length > 0 ? whose + "'s" : "another player's") + " personal stand";
            }
            if (StandSettings.Which.Value != WhichStands.OnlyOnesIBuilt || !stand.MayUse(false, false))
                return "a ward";
            return "you didn't build it, and your settings take only stands you built";
        }

        /// <summary>
        /// Says that the loadout also stays on an old stand the player may
        /// not use (nothing when <paramref name="left"/> is null or gone).
        /// </summary>
        private static void SayLeft(Loadout loadout, IStand left)
        {
            if (left != null && left.Valid)
                StandJob.Said(loadout.Name + " stays on " + Called(left, "its old stand")
                    + " too, with its gear there: you may not use that stand ("
                    + WhyNot(left) + ").");
        }

        /// <summary>
        /// Every stand a choice has changed is sent out, and is held for the
        /// seconds the settings say.
        /// </summary>
        private static void Finish(params IStand[] stands)
        {
            foreach (IStand one in stands)
            {
                one.Send();
                // Each changed stand is held for the configured seconds after it is sent.
                StandClaims.Hold(one, StandSettings.HoldSeconds.Value);
            }
        }

        private static void Ask(string question, string yes, string no, IStand stand, Action then)
        {
            StandJob.Ask(stand, question, yes, no, answer =>
            {
                if (answer) then();
            });
        }

        private static string Called(IStand stand, string otherwise)
        {
            string name = stand != null && stand.Valid ? StandTitle.Read(stand) : string.Empty;
            // Falls back to the given words when the stand has no name or is gone.
            return name.Length > 0 ? name : otherwise;
        }

        private static string Named(StandMark mark)
        {
            // A mark with an empty name is called its loadout.
            return mark.Name.Length > 0 ? mark.Name : "its loadout";
        }

        private static string Whose(StandMark mark)
        {
            return (mark.ByName.Length > 0 ? mark.ByName + "'s loadout" : "another player's loadout")
                   + (mark.Name.Length > 0 ? " " + mark.Name : string.Empty);
        }

        private static Loadout Clone(StandMark mark)
        {
            // Only Id and Name are carried; the rebuilt loadout has no items.
            return new Loadout { Id = mark.Id, Name = mark.Name };
        }

        private static string Capital(string text)
        {
            // Empty text comes back as it is, so text[0] is never read on it.
            return text.Length == 0 ? text : char.ToUpperInvariant(text[0]) + text.Substring(1);
        }
    }
#pragma warning restore CS0618
}
