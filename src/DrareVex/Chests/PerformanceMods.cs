/*
 * While the shared setting asks for it, switches off one static bool field of another loaded
 * plugin through reflection, and puts it back when the setting is turned off. The first Tick
 * searches for the field. Later Ticks read it at once when the setting changes, and otherwise at
 * most every LookAgainEvery seconds of real time, so the other plugin turning it back on is undone
 * within that time. The first exception sets failed and ends all further work for the session.
 */
using System;
using System.Reflection;
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Logging;
using DrareVex.Kit;
using UnityEngine;

namespace DrareVex.Chests
{
    internal static class PerformanceMods
    {
        internal const string Section = "Performance mods (every mod)";

        private const string DalnonoGuidStart = "com.Dalnono.ValheimPerformanceOverhaul";
        private const string DalnonoSorterType = "ValheimEngineOptimizer.Modules.NetworkOptimizer";
        private const string DalnonoSorterField = "PriorityZDOSorting";
        private const float LookAgainEvery = 2f;

        /// <summary>
        /// Cached after the first search and null when nothing matching was found; lookedForDalnono
        /// keeps the search from running again.
        /// </summary>
        private static FieldInfo dalnonoSorting;
        private static bool lookedForDalnono;
        /// <summary>
        /// True while this class has set the field false and not put it back. It limits the log
        /// line to once and ensures only a change made here is undone.
        /// </summary>
        private static bool switchedOffHere;
        /// <summary>
        /// Negative infinity makes the first check after the search always pass the time test.
        /// </summary>
        private static float lookedAt = float.NegativeInfinity;
        private static bool wantedBefore;
        private static bool failed;

        internal static BepInEx.Configuration.ConfigEntry<bool> DalnonoSendOrder { get; private set; }

        internal static void Bind(ModuleSettings settings)
        {
            DalnonoSendOrder = settings.BindShared(Section, "DalnonoSendOrder", true, "Dalnono's mod: send in the game's own order", 10,
                "Only matters while Dalnono's Valheim Performance Overhaul is installed. That mod makes your game "
                + "send its updates to the server nearest first, every time (it has no setting for this). In a "
                + "busy base something nearer always has an update waiting, so the news that your game handed a "
                + "chest to the server, or took from it, can wait for minutes: your game and the server each think "
                + "the other has the chest, nobody can use it, and building, crafting and fetching from chests a "
                + "few dozen meters away fail on a server. On: the pack switches off just that part of Dalnono's "
                + "mod while the game runs, so your game sends in the game's own order again (and, when you host, "
                + "what your game sends your friends); the rest of Dalnono's mod is untouched. Off: Dalnono's mod "
                + "as it comes. One setting for every mod: it changes Dalnono's mod for the whole game, so no mod "
                + "has one of its own.");
        }

        internal static void Tick()
        {
            if (failed) return;
            try
            {
                if (!lookedForDalnono)
                {
                    lookedForDalnono = true;
                    dalnonoSorting = FindDalnonoSwitch();
                }
                if (dalnonoSorting == null) return;
                // A null entry counts as leaving Dalnono's order alone.
                bool off = DalnonoSendOrder != null && DalnonoSendOrder.Value;
                float now = Time.realtimeSinceStartup;
                // With the setting unchanged and 1.5 s since the last look, this returns at once.
                // At 2 s or more, or right after the setting flips, the field is read again.
                if (off == wantedBefore && now - lookedAt < LookAgainEvery) return;
                lookedAt = now;
                wantedBefore = off;
                // FindDalnonoSwitch only returns a bool field, so the cast holds.
                bool switchedOn = (bool)dalnonoSorting.GetValue(null);
                if (off && switchedOn)
                {
                    dalnonoSorting.SetValue(null, false);
                    if (!switchedOffHere)
                    {
                        switchedOffHere = true;
                        ZLog.Log("[QoL Mods chest service] Dalnono's Valheim Performance Overhaul is loaded: its \"nearest "
                            + "first\" order for what your game sends the server is switched off, so chests handed "
                            + "over and taken from reach the server in their turn (\"Dalnono's mod: send in the game's own order"
                            + "\", under \"" + Section + "\"). The rest of it is untouched.");
                    }
                }
                else if (!off && switchedOffHere)
                {
                    // Restores only what this class switched off, and writes true only when the
                    // field isn't already on.
                    switchedOffHere = false;
                    if (!switchedOn) dalnonoSorting.SetValue(null, true);
                    ZLog.Log("[QoL Mods chest service] \"Dalnono's mod: send in the game's own order\" is off: this mod no longer "
                        + "switches Dalnono's \"nearest first\" order off.");
                }
            }
            catch (Exception exception)
            {
                // A failure stops every later Tick, so the warning is logged once and the field is
                // left as it then is.
                failed = true;
                ZLog.LogWarning("[QoL Mods chest service] Dalnono's mod's sending order couldn't be changed, "
                    + "and is left as it is: " + exception.Message);
            }
        }

        /// <summary>
        /// Only the first plugin whose GUID starts with the prefix is examined, since both outcomes
        /// return. The field must be public, static, bool and writable (neither readonly nor
        /// const); otherwise a warning is logged and null is cached.
        /// </summary>
        private static FieldInfo FindDalnonoSwitch()
        {
            foreach (PluginInfo info in Chainloader.PluginInfos.Values)
            {
                if (info?.Metadata == null || info.Instance == null
                    || !info.Metadata.GUID.StartsWith(DalnonoGuidStart, StringComparison.Ordinal)) continue;
                FieldInfo hit = info.Instance.GetType().Assembly.GetType(DalnonoSorterType)
                    ?.GetField(DalnonoSorterField, BindingFlags.Static | BindingFlags.Public);
                if (hit != null && hit.FieldType == typeof(bool) && !hit.IsInitOnly && !hit.IsLiteral) return hit;
                ZLog.LogWarning("[QoL Mods chest service] Dalnono's Valheim Performance Overhaul is loaded, but its "
                    + "switch for the \"nearest first\" sending order isn't where version 8.2.4 had it, so it's "
                    + "left on. On a server, chests a few dozen meters away may then fail to come for minutes at "
                    + "a time; switching Dalnono's mod off cures it.");
                return null;
            }
            return null;
        }
    }
}
