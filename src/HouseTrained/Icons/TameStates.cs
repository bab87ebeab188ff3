using System;
using System.Collections.Generic;
using HouseTrained.Fight;
using UnityEngine;

namespace HouseTrained.Icons
{
    // What the icons read of each tame: whom it follows, whether it stays or patrols, walks home,
    // fights, is in an Attack or is ridden. Read off the tame's record where another game may run
    // it, and off its mind where this one does; the Attack words are read once a frame per player.
    internal static class TameStates
    {
        /// <summary>Whether a tame is kept; set when the module resolves its parts.</summary>
        internal static Func<Character, bool> Kept;

        private static readonly Dictionary<Player, SicCommand> Commands = new Dictionary<Player, SicCommand>();

        /// <summary>A new frame: the Attack words are read again.</summary>
        internal static void NewFrame() => Commands.Clear();

        /// <summary>The player's last Attack word, read once a frame.</summary>
        internal static SicCommand CommandOf(Player player)
        {
            if (player == null) return new SicCommand(0L, ZDOID.None);
            if (!Commands.TryGetValue(player, out SicCommand command))
            {
                command = SicHeel.CommandOf(player);
                Commands[player] = command;
            }
            return command;
        }

        /// <summary>Every player in this world.</summary>
        internal static IEnumerable<Player> Players => Player.GetAllPlayers();

        /// <summary>What is known of the tame for its icons; false for one with no record to read.</summary>
        internal static bool Read(Character tame, Player me, string myName, out TameFacts facts)
        {
            facts = default;
            ZNetView view = tame != null ? tame.GetComponent<ZNetView>() : null;
            ZDO zdo = view != null && view.IsValid() ? view.GetZDO() : null;
            if (zdo == null) return false;

            string follows = zdo.GetString(ZDOVars.s_follow, "");
            facts.FollowsYou = follows.Length > 0 && follows == myName;
            facts.FollowsOther = follows.Length > 0 && follows != myName;
            facts.Stays = follows.Length == 0 && zdo.GetBool(ZDOVars.s_patrol, false);
            facts.PatrolMark = IconRules.PatrolShown(Parts.PatrolOn, zdo.GetBool(Patrols.MarkHash, false));
            facts.GoingHome = zdo.GetVec3(Ground.HomeHash, Vector3.zero) != Vector3.zero;

            MonsterAI ai = tame.GetComponent<MonsterAI>();
            facts.HasTarget = ai != null && (ai.GetTargetCreature() != null || ai.GetStaticTarget() != null);

            Player leader = follows.Length > 0 ? Leader(follows) : null;
            SicCommand command = CommandOf(leader);
            facts.InAttack = IconRules.InAttack(leader != null, command.Active, command.Seq,
                zdo.GetLong(SicHeel.HeardHash, 0L), zdo.GetLong(SicHeel.LetGoHash, 0L));

            Tameable tameable = tame.GetComponent<Tameable>();
            facts.Ridden = tameable != null && tameable.HaveRider();
            facts.RiddenByYou = me != null && me.IsRiding() && me.GetDoodadController().GetControlledComponent() == tame;
            return true;
        }

        private static Player Leader(string name)
        {
            foreach (Player player in Player.GetAllPlayers())
                if (player != null && player.GetPlayerName() == name) return player;
            return null;
        }

        /// <summary>Whether the tame is kept, as the keep part says.</summary>
        internal static bool IsKept(Character tame) => Kept != null && tame != null && Kept(tame);

        internal static void Forget() => Commands.Clear();
    }
}
