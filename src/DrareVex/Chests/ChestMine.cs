using System;
using System.Collections.Generic;

namespace DrareVex.Chests
{
    /// <summary>Which kinds of marked chests count as personal.</summary>
    [Flags]
    internal enum PersonalKinds
    {
        None = 0,
        /// <summary>Chests the player marked as his.</summary>
        Mine = 1,
        /// <summary>Chests other players marked as theirs.</summary>
        Others = 2
    }

    /// <summary>
    /// Chests marked as a player's own: the mark, the player's name and what others may do, kept in the
    /// chest's record.
    /// </summary>
    internal static class ChestMine
    {
        internal const string MarkKey = "obtetia.drarevex.mine";
        internal const string NameKey = "obtetia.drarevex.minename";
        internal const string AccessKey = "obtetia.drarevex.mineaccess";
        /// <summary>The longest name a mark keeps.</summary>
        internal const int LongestName = 40;

        /// <summary>Where the kinds of personal chests are read from; set by the module that marks chests.</summary>
        internal static Func<PersonalKinds> KindsFrom;

        internal static PersonalKinds Kinds => KindsFrom != null ? KindsFrom() : PersonalKinds.Mine;

        /// <summary>The id of the player who marked the chest, 0 where nobody did.</summary>
        internal static long MarkOf(Container chest)
        {
            ZNetView view = chest != null ? ChestHooks.NetView(chest) : null;
            return view != null && view.IsValid() ? view.GetZDO().GetLong(MarkKey, 0L) : 0L;
        }

        internal static bool IsMine(Container chest, long playerId) => playerId != 0L && MarkOf(chest) == playerId;

        /// <summary>Whether a player other than <paramref name="playerId"/> marked the chest.</summary>
        internal static bool MarkedByOther(Container chest, long playerId)
        {
            long mark = MarkOf(chest);
            return mark != 0L && mark != playerId;
        }

        /// <summary>Whether the chest is personal for the kinds asked, or by <paramref name="also"/>.</summary>
        internal static bool IsPersonal(Container chest, long playerId, PersonalKinds kinds, Func<Container, bool> also)
        {
            if ((kinds & PersonalKinds.Mine) != 0 && IsMine(chest, playerId)) return true;
            if ((kinds & PersonalKinds.Others) != 0 && MarkedByOther(chest, playerId)) return true;
            return also != null && also(chest);
        }

        /// <summary>The chests with the personal ones first, each part in the order given.</summary>
        internal static List<Container> PersonalFirst(IEnumerable<Container> chests, Func<Container, bool> personal)
        {
            List<Container> first = new List<Container>(), rest = new List<Container>();
            foreach (Container chest in chests) (personal != null && personal(chest) ? first : rest).Add(chest);
            first.AddRange(rest);
            return first;
        }

        /// <summary>Whose the chest is, as a message names it: "Your", "Your" in lower case, or the marker's name with 's.</summary>
        internal static string Whose(Container chest, bool capital = true)
        {
            long mark = MarkOf(chest);
            if (mark == 0L || mark == ChestClaims.PlayerId()) return capital ? "Your" : "your";
            ZNetView view = ChestHooks.NetView(chest);
            string name = view.GetZDO().GetString(NameKey, string.Empty);
            if (name.Length == 0) return capital ? "Another player's" : "another player's";
            return ChestSettings.Possessive(name);
        }

        /// <summary>A name as a mark keeps it: on one line, trimmed, and no longer than <see cref="LongestName"/>.</summary>
        internal static string Plain(string name)
        {
            string plain = (name ?? string.Empty).Replace('\n', ' ').Replace('\r', ' ').Trim();
            return plain.Length > LongestName ? plain.Substring(0, LongestName) : plain;
        }
    }
}
