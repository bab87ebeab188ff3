using System.Collections.Generic;
using UnityEngine;

namespace DrareVex.Chests
{
    /// <summary>Which loaded chests a mod may take from, by its rules, and why one is left out.</summary>
    internal static class ChestFinder
    {
        /// <summary>Every chest this game has loaded, with a valid record.</summary>
        internal static List<Container> Loaded()
        {
            List<Container> chests = new List<Container>();
            foreach (Container chest in Object.FindObjectsOfType<Container>())
            {
                ZNetView view = ChestHooks.NetView(chest);
                if (view != null && view.IsValid()) chests.Add(chest);
            }
            return chests;
        }

        /// <summary>
        /// The chests within the rules' range of <paramref name="centre"/> that the rules allow, nearest first.
        /// Reserved chests are left out unless the rules use them or <paramref name="withReserved"/> asks for them.
        /// </summary>
        internal static List<Container> Find(Vector3 centre, ChestRules rules, bool withReserved = false)
        {
            rules = rules ?? new ChestRules();
            long me = ChestClaims.PlayerId();
            List<Container> found = new List<Container>();
            foreach (Container chest in Loaded())
            {
                if (Vector3.Distance(Where(chest), centre) > rules.Range) continue;
                if (Refused(chest, rules, me) != null) continue;
                if (!withReserved && !rules.UseReserved && ChestReserve.IsReserved(chest)) continue;
                found.Add(chest);
            }
            found.Sort((a, b) => Vector3.Distance(Where(a), centre).CompareTo(Vector3.Distance(Where(b), centre)));
            return found;
        }

        /// <summary>The chests within the rules' range that another player is about to open.</summary>
        internal static List<Container> WaitedOn(Vector3 centre, ChestRules rules)
            => Find(centre, rules, true).FindAll(ChestClaims.IsWaitedOn);

        /// <summary>Where a chest, a player or any other thing stands.</summary>
        internal static Vector3 Where(Component thing) => thing != null ? thing.transform.position : Vector3.zero;

        /// <summary>Whether someone else has the chest open right now: it is in use, and another game holds it.</summary>
        internal static bool OpenElsewhere(Container chest)
        {
            ZNetView view = ChestHooks.NetView(chest);
            return view != null && view.IsValid() && !view.IsOwner() && view.GetZDO().GetInt(ZDOVars.s_inUse, 0) == 1;
        }

        /// <summary>Whether the chest destroys what is put into it.</summary>
        internal static bool IsObliterator(Container chest) => chest != null && chest.GetComponentInParent<Incinerator>() != null;

        /// <summary>Why the rules leave the chest out, or null when they don't; the wait on another player counts too.</summary>
        internal static string WhyNot(Container chest, ChestRules rules, long playerId)
        {
            string why = Judge(chest, rules, playerId);
            if (why != null) return why;
            return ChestClaims.IsWaitedOn(chest) ? "about to be opened by another player" : null;
        }

        /// <summary>Why the rules leave the chest out (gone, an obliterator, not built by you, skipped, reserved), or null.</summary>
        internal static string Judge(Container chest, ChestRules rules, long playerId)
        {
            rules = rules ?? new ChestRules();
            string why = Refused(chest, rules, playerId);
            if (why != null) return why;
            return !rules.UseReserved && ChestReserve.IsReserved(chest) ? "reserved" : null;
        }

        /// <summary>Whether a mod may use the chest by the rules, now.</summary>
        internal static bool MayUse(Container chest, ChestRules rules, long playerId)
            => WhyNot(chest, rules, playerId) == null && !OpenElsewhere(chest);

        private static string Refused(Container chest, ChestRules rules, long playerId)
        {
            ZNetView view = chest != null ? ChestHooks.NetView(chest) : null;
            if (view == null || !view.IsValid()) return "gone";
            if (IsObliterator(chest)) return "an obliterator, not a chest";
            if (rules.OnlyBuiltByMe)
            {
                Piece piece = chest.GetComponent<Piece>();
                if (piece == null || piece.GetCreator() != playerId) return "not built by you";
            }
            if (rules.Skip != null && rules.Skip(chest)) return "left alone by this mod's settings";
            if (rules.Hide != null && rules.Hide(chest)) return "hidden by this mod's settings";
            return null;
        }
    }
}
