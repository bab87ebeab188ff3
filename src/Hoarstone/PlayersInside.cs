using System;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace Hoarstone
{
    /// <summary>
    /// "Leave players inside alone": the listed creatures don't go for a player standing inside a settlement that keeps
    /// monsters out, one already after him gives up, and their hits do nothing to him there.
    /// </summary>
    internal static class PlayersInside
    {
        private static string listRead;
        private static readonly HashSet<string> listed = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        /// <summary>Takes the feature off for the rest of the session when its parts are missing or it fails; the rest of the mod works on.</summary>
        internal static class Lost
        {
            internal static bool Is { get; private set; }

            internal static void Lose(string what, Exception error)
            {
                if (Is) return;
                Is = true;
                if (error != null)
                    Module.Log.LogWarning("\"Leave players inside alone\" is off until the game is started again: it couldn't " + what + ". " + error);
            }
        }

        internal static bool On => Module.IsOn && !Lost.Is && Settings.LeaveAlone.Value;

        /// <summary>Whether the creature is one of the listed, by its prefab's name; players never are.</summary>
        internal static bool Listed(Character creature)
        {
            if (creature == null || creature.IsPlayer()) return false;
            string line = Settings.LeaveAloneCreatures.Value ?? "";
            if (line != listRead)
            {
                listRead = line;
                listed.Clear();
                foreach (string name in line.Split(',', ';'))
                    if (name.Trim().Length > 0) listed.Add(name.Trim());
            }
            return listed.Contains(Utils.GetPrefabName(creature.gameObject));
        }

        /// <summary>Whether the creature leaves this one alone: a player inside a settlement that keeps monsters out, and a listed creature.</summary>
        internal static bool LeavesAlone(Character creature, Character target)
            => On && target != null && target.IsPlayer() && Listed(creature) && Coverage.Inside(target.transform.position, Settings.KeptLayers);

        /// <summary>Runs a patch's question, taking the feature off should it throw.</summary>
        internal static bool Ask(string what, Func<bool> question)
        {
            try
            {
                return question();
            }
            catch (Exception error)
            {
                Lost.Lose(what, error);
                return false;
            }
        }
    }

    /// <summary>A listed creature holding a player inside as its target lets him go.</summary>
    [HarmonyPatch]
    internal static class LeaveTargetPatch
    {
        private static bool Prepare() => GameHooks.UpdateTarget != null;

        private static MethodBase TargetMethod() => GameHooks.UpdateTarget;

        private static void Postfix(MonsterAI __instance)
        {
            if (PlayersInside.Ask("let a player inside go", () => PlayersInside.LeavesAlone(__instance.GetComponent<Character>(), GameHooks.TargetCreature(__instance))))
                GameHooks.TargetCreature(__instance) = null;
        }
    }

    /// <summary>A listed creature doesn't see a player inside as an enemy to go for.</summary>
    [HarmonyPatch]
    internal static class LeaveEnemyPatch
    {
        private static bool Prepare() => GameHooks.FindEnemy != null;

        private static MethodBase TargetMethod() => GameHooks.FindEnemy;

        private static void Postfix(BaseAI __instance, ref Character __result)
        {
            Character found = __result;
            if (PlayersInside.Ask("look past a player inside", () => PlayersInside.LeavesAlone(__instance.GetComponent<Character>(), found)))
                __result = null;
        }
    }

    /// <summary>A listed creature's hit does nothing to a player inside: as it is sent, and as it lands.</summary>
    [HarmonyPatch]
    internal static class LeaveHitPatch
    {
        private static bool Prepare() => GameHooks.Damage != null;

        private static MethodBase TargetMethod() => GameHooks.Damage;

        private static bool Prefix(Character __instance, HitData hit)
            => !PlayersInside.Ask("keep a hit off a player inside", () => hit != null && PlayersInside.LeavesAlone(hit.GetAttacker(), __instance));
    }

    [HarmonyPatch]
    internal static class LeaveRpcHitPatch
    {
        private static bool Prepare() => GameHooks.RpcDamage != null;

        private static MethodBase TargetMethod() => GameHooks.RpcDamage;

        private static bool Prefix(Character __instance, HitData hit)
            => !PlayersInside.Ask("keep a hit off a player inside", () => hit != null && PlayersInside.LeavesAlone(hit.GetAttacker(), __instance));
    }
}
