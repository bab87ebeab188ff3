using System.Collections.Generic;
using Outfitter.Loadouts;

namespace Outfitter.Stands
{
    /// <summary>
    /// The mark a loadout stand carries on its record: which loadout, its name, who saved it, and a copy of the
    /// loadout, so a player who may put another's loadout on has it to put on.
    /// </summary>
    internal sealed class StandMark
    {
        /// <summary>The keys the mark is kept under on the stand.</summary>
        internal const string IdKey = "modprojects.outfitter.standmark";
        internal const string NameKey = "modprojects.outfitter.standmark.name";
        internal const string ByKey = "modprojects.outfitter.standmark.by";
        internal const string ByNameKey = "modprojects.outfitter.standmark.byname";
        internal const string CopyKey = "modprojects.outfitter.standmark.loadout";

        internal bool Marked;
        internal string Id = string.Empty;
        internal string Name = string.Empty;
        internal long By;
        internal string ByName = string.Empty;
        /// <summary>The loadout as it was when marked, in the loadout file's words; empty when none was kept.</summary>
        internal string Copy = string.Empty;

        /// <summary>Whether it is the same mark: the same loadout, by the same player.</summary>
        internal bool SameAs(StandMark other)
            => other != null && Marked == other.Marked && (!Marked || Id == other.Id && By == other.By);

        /// <summary>The mark a stand carries now; an unmarked one for a stand without one.</summary>
        internal static StandMark Read(IStand stand)
        {
            if (stand == null || !stand.Valid) return new StandMark();
            string id = stand.GetString(IdKey) ?? string.Empty;
            if (!Loadout.IsId(id)) return new StandMark();
            return new StandMark
            {
                Marked = true,
                Id = id,
                Name = Text.Plain(stand.GetString(NameKey) ?? string.Empty, 40),
                By = stand.GetLong(ByKey),
                ByName = Text.Plain(stand.GetString(ByNameKey) ?? string.Empty, 40),
                Copy = stand.GetString(CopyKey) ?? string.Empty,
            };
        }

        /// <summary>The mark of a loadout saved by this player.</summary>
        internal static StandMark For(Loadout loadout, long me, string myName) => new StandMark
        {
            Marked = true,
            Id = loadout.Id,
            Name = loadout.Name ?? string.Empty,
            By = me,
            ByName = myName ?? string.Empty,
            Copy = LoadoutText.Write(new List<Loadout> { loadout }),
        };

        internal static void Write(IStand stand, StandMark mark)
        {
            stand.SetString(IdKey, mark.Id);
            stand.SetString(NameKey, mark.Name);
            stand.SetLong(ByKey, mark.By);
            stand.SetString(ByNameKey, mark.ByName);
            stand.SetString(CopyKey, mark.Copy);
        }

        /// <summary>Takes the mark off: the stand is an ordinary one again.</summary>
        internal static void Clear(IStand stand) => Write(stand, new StandMark());
    }

    /// <summary>The loadout a stand's mark names, for this player.</summary>
    internal static class StandLoadouts
    {
        private static readonly Dictionary<string, Loadout> Copies = new Dictionary<string, Loadout>();

        /// <summary>
        /// This player's own mark names a loadout of his list (null when it is gone from it); another's mark names
        /// the copy it carries (null when it carries none).
        /// </summary>
        internal static Loadout Of(StandMark mark, long me, out bool mine)
        {
            mine = mark != null && mark.Marked && me != 0 && mark.By == me;
            if (mark == null || !mark.Marked) return null;
            if (mine) return Store.Find(mark.Id);
            if (string.IsNullOrEmpty(mark.Copy)) return null;
            if (!Copies.TryGetValue(mark.Copy, out Loadout copy))
            {
                // The copy is kept while the mark stays the same, so each look at the stand doesn't read it again.
                if (Copies.Count > 64) Copies.Clear();
                List<Loadout> read = LoadoutText.Read(mark.Copy).Loadouts;
                copy = read.Count > 0 && read[0].Id == mark.Id ? read[0] : null;
                Copies[mark.Copy] = copy;
            }
            return copy?.Clone();
        }

        internal static void Forget() => Copies.Clear();
    }

    /// <summary>
    /// A player's personal stand: marked with his id and name on the stand's record, so other players' Outfitter
    /// keys and buttons leave it alone.
    /// </summary>
    internal static class StandPersonal
    {
        internal const string ByKey = "modprojects.outfitter.standpersonal";
        internal const string NameKey = "modprojects.outfitter.standpersonal.name";

        /// <summary>Whose personal stand it is (0: nobody's) and his name.</summary>
        internal static (long, string) Read(IStand stand)
        {
            if (stand == null || !stand.Valid) return (0L, string.Empty);
            return (stand.GetLong(ByKey), Text.Plain(stand.GetString(NameKey) ?? string.Empty, 40));
        }

        internal static void Write(IStand stand, long id, string name)
        {
            stand.SetLong(ByKey, id);
            stand.SetString(NameKey, name ?? string.Empty);
        }

        internal static void Clear(IStand stand) => Write(stand, 0L, string.Empty);

        /// <summary>Whether it is someone else's personal stand.</summary>
        internal static bool Blocks(IStand stand)
        {
            long owner = Read(stand).Item1;
            return owner != 0L && owner != Stands.Me();
        }

        internal static bool Mine(IStand stand)
        {
            long me = Stands.Me();
            return me != 0L && Read(stand).Item1 == me;
        }

        /// <summary>What is said when someone else's personal stand refuses.</summary>
        internal static string Refusal(IStand stand)
        {
            string whose = Read(stand).Item2;
            return "This is " + (whose.Length > 0 ? whose + "'s" : "another player's") + " personal stand: your Outfitter keys and buttons leave it alone.";
        }

        /// <summary>Whether someone else's personal stand refuses; says so when it does.</summary>
        internal static bool Refused(IStand stand)
        {
            if (!Blocks(stand)) return false;
            StandJob.Said(Refusal(stand), isError: true);
            return true;
        }

        /// <summary>Makes the stand this player's personal one when the setting says so, unless it is someone else's.</summary>
        internal static void Become(IStand stand)
        {
            if (StandSettings.BecomePersonal == null || !StandSettings.BecomePersonal.Value || Read(stand).Item1 != 0L) return;
            long me = Stands.Me();
            if (me != 0L) Write(stand, me, Stands.MyName());
        }

        internal static bool MayToggle(IStand stand) => WhyNotToggle(stand) == null;

        /// <summary>Why this player can't make the stand his personal one or ordinary again, or null when he can.</summary>
        internal static string WhyNotToggle(IStand stand)
        {
            if (stand == null || !stand.Valid) return "The stand is gone.";
            if (Blocks(stand))
            {
                string whose = Read(stand).Item2;
                return "It's " + (whose.Length > 0 ? whose + "'s" : "another player's") + " personal stand: only they can make it an ordinary stand again.";
            }
            if (!stand.MayUse(StandSettings.Which.Value == WhichStands.OnlyOnesIBuilt, false))
                return "You may not use this stand, so it can't be your personal stand.";
            return null;
        }
    }
}
