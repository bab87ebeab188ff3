/*
 * Turns a list of uses into the panel's text. Build keeps only the uses Shows lets through and
 * groups them into sections, one per kind or, for buildings, one per tool. It orders the sections
 * by the chosen kind order and makes each one's lines through LinesOf. LinesOf sorts each section
 * with Ordered and words every line with Words and AmountPart, or marks it unknown through Known.
 * The sections are then flattened into rows, folded or capped as the view asks.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using DrareVex.Catalogue;

namespace UseCase
{
    internal static class Lines
    {
        /// <summary>
        /// Returns null when nothing passes the filters or every section ends with no lines, so
        /// callers can tell there is nothing to show.
        /// </summary>
        internal static PanelText Build(IEnumerable<Use> uses, View view, IKnowledge know, bool unfolded = false)
        {
            var sections = new Dictionary<string, Section>();
            foreach (var each in uses)
            {
                if (!Shows(each, view)) { continue; }
                var key = SectionKey(each, view);
                Section section;
                // A section's heading and tool order come from the first use that opens it; later
                // uses in the same section only add to its list.
                if (!sections.TryGetValue(key, out section)) { sections[key] = section = new Section { Kind = each.Kind, Heading = HeadingOf(each, view) }; section.ToolOrder = view.SplitBuildingByTool && each.Kind == UseKind.Building ? each.ToolOrder : 0; }
                section.Uses.Add(each);
            }
            if (sections.Count == 0) { return null; }

            var text = new PanelText { Title = view.Title ?? string.Empty };
            // Kinds missing from the chosen order sort after every listed one; tool order only
            // separates building sections under the same place.
            foreach (var section in sections.Values.OrderBy(each => Place(view.Order, each.Kind)).ThenBy(each => each.ToolOrder))
            {
                var lines = LinesOf(section, view, know);
                if (lines.Count != 0)
                {
                    text.Sections.Add(new System.ValueTuple<Row, List<Row>>(new Row(section.Heading, true), lines));
                }
            }
            if (text.Sections.Count == 0) { return null; }
            foreach (var section in text.Sections)
            {
                string heading = section.Item1.Text;
                List<Row> lines = section.Item2;
                // Folded, each section becomes a single heading row whose count and Stands sum
                // what its lines stand for, so a counted-at-the-end row adds its whole count.
                if (view.Long == LongLists.FoldedUntilKeyHeld && !unfolded)
                {
                    text.Rows.Add(new Row(heading + " (" + lines.Sum(line => line.Stands) + ")", true, lines.Sum(line => line.Stands)));
                    continue;
                }
                if (view.Headings) { text.Rows.Add(section.Item1); }
                // The cap applies only when at least two lines would be cut, so a line is never
                // replaced by "and 1 more". Example: with Cap 8, nine lines all show; ten show
                // eight plus "and 2 more".
                if (view.Long == LongLists.CapPerSection && view.Cap > 0 && lines.Count > view.Cap + 1)
                {
                    text.Rows.AddRange(lines.Take(view.Cap));
                    int rest = lines.Skip(view.Cap).Sum(line => line.Stands);
                    text.Rows.Add(new Row("and " + rest + " more", false, rest));
                    continue;
                }
                text.Rows.AddRange(lines);
            }
            return text;
        }

        internal static bool Shows(Use use, View view)
        {
            // KindOn is indexed by the kind's numeric value.
            if (!view.KindOn[(int)use.Kind]) { return false; }
            if (use.SelfUse && !view.SelfUses) { return false; }
            if (use.KeptLit && use.Kind == UseKind.Refueling && view.KeptLit == KeptLitPieces.LeftOutOfRefueling) { return false; }
            if (!use.InSeason && view.OutOfSeason == OutOfSeason.Hidden && (use.Kind == UseKind.Building || use.Kind == UseKind.Crafting || use.Kind == UseKind.Upgrading)) { return false; }
            if (use.Mod.Length > 0 && view.OtherMods == OtherMods.Hidden) { return false; }
            // A resource on the never list is matched by its prefab, its token, its localized name
            // or its other name, each loosely.
            if (!view.NeverList.IsEmpty && view.NeverList.HasAny(use.Prefab, use.Token, view.Localize(use.Token), use.OtherName)) { return false; }
            return true;
        }

        internal static bool Known(Use use, View view, IKnowledge know)
        {
            // With hiding off, every use counts as known and no "???" lines appear.
            if (!view.HideUnknown) { return true; }
            switch (use.KnownBy)
            {
                case KnownBy.Recipe:
                    // The game-wide unlock makes every recipe known only when the view lets it;
                    // otherwise the recipe itself must be known. Pieces follow the same rule with
                    // the pieces switch.
                    return view.EverythingWhenTheGameShowsAll && know.GameShowsAllRecipes
                        || know.KnowsRecipe(use.KnownKey);
                case KnownBy.Piece:
                    return view.EverythingWhenTheGameShowsAll && know.GameShowsAllPieces
                        || know.KnowsRecipe(use.KnownKey);
                case KnownBy.Seen:
                    switch (view.Places)
                    {
                        case PlacesUnknownUntil.BossBeaten:
                            // In this mode a place with a boss key waits for that key alone, and
                            // only places without one fall back to having been seen.
                            return use.BeatenKey.Length > 0 ? know.WorldHas(use.BeatenKey) : know.HasSeen(use.KnownKey);
                        case PlacesUnknownUntil.NeverHidden:
                            return true;
                        default:
                            // either: found once is enough, or its boss beaten
                            return know.HasSeen(use.KnownKey)
                                || (use.BeatenKey.Length > 0 && know.WorldHas(use.BeatenKey));
                    }
                case KnownBy.Material:
                    // Taming and bait uses are hidden only when that choice is on, and a use with
                    // no key is always known.
                    return !view.HideTamingAndBait || use.KnownKey.Length == 0 || know.KnowsMaterial(use.KnownKey);
                case KnownBy.GlobalKey:
                    return use.KnownKey.Length == 0 || know.WorldHas(use.KnownKey);
                default:
                    return true;
            }
        }

        // A line the player has not met stays in the list unless the choice hides it; it then reads "???"
        // at its own place, is left out, or is counted at the end of the section.
        private static List<Row> LinesOf(Section section, View view, IKnowledge know)
        {
            var known = new List<Use>();
            var unknown = new List<Use>();
            foreach (var use in section.Uses)
            {
                (Known(use, view, know) ? known : unknown).Add(use);
            }
            var lines = new List<Row>();
            var seen = new HashSet<string>(StringComparer.Ordinal);
            foreach (var use in Ordered(known, view))
            {
                var line = (view.Bullet.Length > 0 ? view.Bullet + " " : string.Empty) + Words(use, view);
                // Known lines with the same text show once, compared ordinally, so two uses that
                // word alike make one row; "???" lines are not merged.
                if (seen.Add(line)) { lines.Add(new Row(line, false)); }
            }
            switch (view.Unknown)
            {
                case UnknownLine.LeftOut:
                    break;
                case UnknownLine.CountedAtTheEnd:
                    // One row stands for all the unknown uses, and its Stands carries their count
                    // for folded and capped totals.
                    if (unknown.Count > 0) { lines.Add(new Row(unknown.Count + " more you haven't found", false, unknown.Count)); }
                    break;
                default:
                    foreach (var use in Ordered(unknown, view))
                    {
                        var note = view.Unknown == UnknownLine.HiddenWithAmount ? AmountPart(use, view) : string.Empty;
                        lines.Add(new Row((view.Bullet.Length > 0 ? view.Bullet + " " : string.Empty) + "???" + note, false));
                    }
                    break;
            }
            return lines;
        }

        private static IEnumerable<Use> Ordered(List<Use> uses, View view)
        {
            Comparison<Use> order;
            switch (view.Inside)
            {
                case InsideOrder.GameMenus:
                    // Game-menu order sorts by tool first, then by the game's own order within a
                    // tool.
                    order = (a, b) =>
                    {
                        int tool = a.ToolOrder.CompareTo(b.ToolOrder);
                        return tool != 0 ? tool : a.GameOrder.CompareTo(b.GameOrder);
                    };
                    break;
                case InsideOrder.AToZ:
                    order = (a, b) => Names.Compare(NameOf(a, view), NameOf(b, view));
                    break;
                default:
                    order = (a, b) =>
                    {
                        if (a.Sort == null || b.Sort == null)
                        {
                            // A use without a progression value sorts after one that has it, and
                            // two such uses fall back to their names.
                            int withNumber = (a.Sort == null).CompareTo(b.Sort == null);
                            return withNumber != 0 ? withNumber : Names.Compare(NameOf(a, view), NameOf(b, view));
                        }
                        return Browse.CompareProgression(a.Sort, b.Sort);
                    };
                    break;
            }
            // Each LINQ OrderBy is a stable sort, so uses the chosen order counts as equal keep
            // the tool-then-game order set by the first sort.
            return uses.OrderBy(use => use.ToolOrder).ThenBy(use => use.GameOrder).OrderBy(use => use, Comparer<Use>.Create(order));
        }

        internal static string Words(Use use, View view)
        {
            var name = NameOf(use, view);
            var parts = new List<string>();
            if (use.Note.Length > 0) { parts.Add(view.Localize(use.Note)); }
            // Buying leaves the count out here because NameOf already appends it to the name as
            // "xN".
            if (view.Makes && use.Makes > 1 && use.Kind != UseKind.Buying) { parts.Add("makes " + use.Makes); }
            if (view.Station && use.Station.Length > 0) { parts.Add(use.Station); }
            if (use.Season.Length > 0) { parts.Add(use.Season); }
            if (view.OtherMods == OtherMods.MarkedWithTheirMod && use.Mod.Length > 0) { parts.Add(use.Mod); }
            var line = name + AmountPart(use, view);
            // Example: "Wood" with amount 10 and station "Workbench" reads "Wood · 10
            // (Workbench)"; with no extra parts the brackets are left off.
            return parts.Count <= 0 ? line : line + " (" + string.Join(", ", parts) + ")";
        }

        internal static string NameOf(Use use, View view)
        {
            var name = view.Localize(use.Token);
            return use.Kind == UseKind.Buying && use.Makes > 1 ? name + " x" + use.Makes : name;
        }

        internal static string AmountPart(Use use, View view)
        {
            if (!view.Amounts) { return string.Empty; }
            switch (use.Kind)
            {
                case UseKind.Upgrading:
                    // Per-level amounts are joined with " / ", so three levels of 2, 4 and 6 read
                    // " · 2 / 4 / 6".
                    if (view.Upgrade == UpgradeNumber.EachLevel && use.Levels != null && use.Levels.Length > 0)
                    {
                        return " · " + string.Join(" / ", use.Levels);
                    }
                    if (use.Amount <= 0) { return string.Empty; }
                    // An amount of zero or less writes nothing; for an upgrader the plain amount
                    // is shown, otherwise it is marked per level.
                    return use.Upgrader ? " · " + use.Amount : " · " + use.Amount + " per level";
                case UseKind.Processing:
                    // The per-product amount is used only when chosen and above zero; otherwise
                    // the total amount is shown.
                    var amount = view.Processing == ProcessingNumber.PerProduct && use.PerProduct > 0 ? use.PerProduct : use.Amount;
                    return amount <= 0 ? string.Empty : " · " + amount;
                default:
                    return use.Amount <= 0 ? string.Empty : " · " + use.Amount;
            }
        }

        // Buildings are kept to the toolbar they appear under, so that the other tools' pieces do not
        // read as things the tool in hand places.
        private static string SectionKey(Use use, View view)
        {
            // The two prefixes keep a tool's name from colliding with a kind's number; buildings
            // with no tool all share one section.
            return view.SplitBuildingByTool && use.Kind == UseKind.Building ? "tool:" + use.Tool : "kind:" + (int)use.Kind;
        }

        private static string HeadingOf(Use use, View view)
        {
            // A building section without a tool name takes the kind's heading instead.
            return view.SplitBuildingByTool && use.Kind == UseKind.Building && use.Tool.Length > 0
                ? view.Localize(use.Tool) : Heading(use.Kind);
        }

        internal static string Heading(UseKind kind)
        {
            // Kinds with several words get spaced headings; every other kind shows its enum name.
            switch (kind)
            {
                case UseKind.LockedDoors: return "Locked Doors";
                case UseKind.FishingBait: return "Fishing Bait";
                case UseKind.GuardianStones: return "Guardian Stones";
                case UseKind.BallistaTargets: return "Ballista Targets";
                default: return kind.ToString();
            }
        }

        private sealed class Section { internal UseKind Kind; internal string Heading; internal int ToolOrder; internal readonly List<Use> Uses = new List<Use>(); }
        /// <summary>
        /// Names compare in the invariant culture, ignoring case, for both A-to-Z order and sorting
        /// uses without a progression value.
        /// </summary>
        private static readonly StringComparer Names = StringComparer.Create(
            System.Globalization.CultureInfo.InvariantCulture, ignoreCase: true);

        internal static string DefaultOrderLine
        {
            get { return string.Join(", ", ((UseKind[])Enum.GetValues(typeof(UseKind))).Select(Heading)); }
        }

        internal static List<UseKind> OrderFrom(string line)
        {
            var kinds = ((UseKind[])Enum.GetValues(typeof(UseKind))).ToList();
            var headings = kinds.Select(Heading).ToList();
            // The British spelling is rewritten first so that it matches the heading text of the
            // refueling kind.
            var typed = Orders.Apply((line ?? string.Empty).Replace("Refuelling", "Refueling").Replace("refuelling", "refueling"), headings, new Dictionary<string, List<string>>()).Item1;
            // Each name returned is mapped back to its kind by its position in the headings list,
            // which runs in the same order as the kinds.
            return typed.Select(name => kinds[headings.IndexOf(name)]).ToList();
        }

        private static int Place(List<UseKind> order, UseKind kind)
        {
            var at = order.IndexOf(kind);
            // 999 places an unlisted kind after every listed one.
            return at >= 0 ? at : 999;
        }
    }
}
