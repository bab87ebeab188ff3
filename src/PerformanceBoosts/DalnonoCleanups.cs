/*
 * Keeps another loaded performance mod's two timed clean-ups from firing while this module is on
 * and the shared setting asks for it, by writing that mod's static fields through reflection. Tick
 * runs every update: on its first call it looks the mod up through the BepInEx chainloader, and
 * after that it applies the wanted state at once when that state flips, and once a second
 * otherwise. Apply either keeps resetting the other mod's last-unload time or, if that field isn't
 * found, switches its GC toggle; separately it switches the memory manager's toggle, with each
 * toggle's changes decided by its Pure.Kept state. PutBack, and any exception caught in Tick,
 * return the toggles to the other mod's own values, and an exception also stops all further work
 * here.
 */
using System;
using System.Reflection;
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using UnityEngine;

namespace PerformanceBoosts
{
    /// <summary>
    /// Dalnono's timed clean-ups (the 5-minute asset unload of its GC Control, and its memory manager's 10-minute
    /// clean-up), held back while the mod and its setting are on. Where the 5-minute timer isn't found, its GC
    /// Control is switched off instead, and the log says so.
    /// </summary>
    internal static class DalnonoCleanups
    {
        /// <summary>
        /// Find accepts any plugin whose GUID starts with this text, compared ordinally.
        /// </summary>
        private const string DalnonoGuidStart = "com.Dalnono.ValheimPerformanceOverhaul";
        /// <summary>
        /// Full type names looked up in that mod's assembly; a type that isn't found leaves its
        /// fields null, and only the part that needs it is skipped.
        /// </summary>
        private const string GcType = "ValheimEngineOptimizer.Modules.GCPatches";
        private const string MemoryType = "ValheimEngineOptimizer.Modules.VPOMemoryManager";
        /// <summary>How often the two GC settings are read: once a second is finer than either takes effect.</summary>
        private const float LookEvery = 1f;
        /// <summary>
        /// Set before Find runs, so the lookup happens on the first Tick only, even if it finds
        /// nothing or throws.
        /// </summary>
        private static bool looked;
        /// <summary>
        /// True once a matching plugin is found, even when none of its fields is usable; PutBack
        /// does nothing while this is false.
        /// </summary>
        private static bool dalnonoLoaded;
        /// <summary>
        /// The other mod's static float holding the time of its last asset unload; when it is
        /// found, Apply uses it and leaves gcEnabled alone.
        /// </summary>
        private static FieldInfo unloadTimer;
        private static FieldInfo gcEnabled;
        private static FieldInfo memoryEnabled;
        private static FieldInfo gcSetting;
        private static Type memoryType;
        private static PropertyInfo memoryInstance;
        /// <summary>
        /// Per-toggle state handed to Pure.Kept.Step; Apply writes a toggle only when Step returns
        /// true, and writes Step's out value.
        /// </summary>
        private static Pure.Kept gcKept;
        private static Pure.Kept memoryKept;
        /// <summary>
        /// The wanted state of the last pass: comparing it with the new one chooses between an
        /// immediate pass and the once-a-second pass, and decides whether to log.
        /// </summary>
        private static bool wantedBefore;
        /// <summary>
        /// Set by the first exception in Tick; from then on Tick returns at once and the other mod
        /// stays as TryPutBack left it.
        /// </summary>
        private static bool failed;

        /// <summary>
        /// Run while the mod is on or not, whatever its last call was.
        /// </summary>
        internal static void Tick(bool on)
        {
            if (failed) return;
            try
            {
                if (!looked)
                {
                    looked = true;
                    Find();
                }
                if (!dalnonoLoaded) return;
                // The mod was found but none of the three fields is usable, so there is nothing to
                // change; Find has already logged this.
                if (unloadTimer == null && gcEnabled == null && memoryEnabled == null) return;

                // The module off, or the setting missing or false, all mean the clean-ups are left
                // as the other mod has them.
                bool want = on && Settings.DalnonoNoTimedCleanups != null && Settings.DalnonoNoTimedCleanups.Value;
                float now = Time.realtimeSinceStartup;
                // lookedAt starts at negative infinity, so the first pass always runs. Example:
                // want stays true and the last pass was at 12.0 s; at 12.4 s, 0.4 < 1 and Tick
                // returns; at 13.1 s it applies again.
                if (want == wantedBefore && now - lookedAt < LookEvery) return;
                lookedAt = now;
                bool changed = want != wantedBefore;
                wantedBefore = want;
                // Applied again every second even when nothing changed, because holding the unload
                // back means writing its timer over and over.
                Apply(want);

                if (changed) Tell(want);
            }
            catch (Exception ex)
            {
                // Any reflection error turns the whole class off; the warning is followed by a
                // best-effort restore whose own errors are swallowed.
                failed = true;
                Module.Log.LogWarning("Dalnono's timed clean-ups couldn't be changed, and are left as that mod "
                                      + "has them: " + ex.GetType().Name + ": " + ex.Message);
                TryPutBack();
            }
        }

        /// <summary>
        /// The timer and the toggles put back as Dalnono's mod has them, from anywhere (the mod turned off, or its
        /// undo path). Best effort: by then his mod may be gone.
        /// </summary>
        internal static void PutBack()
        {
            // Safe to call before Find or after a failure; with no Dalnono loaded there is nothing
            // to restore.
            if (!dalnonoLoaded) return;
            // wantedBefore is cleared so that a later Tick wanting the hold sees a change, applies
            // it at once and logs it; the restore is logged only if a hold was in effect.
            bool was = wantedBefore;
            wantedBefore = false;
            Apply(false);
            if (was) Tell(false);
        }

        private static void TryPutBack()
        {
            try { PutBack(); }
            catch (Exception) { }
        }

        private static void Apply(bool want)
        {
            if (unloadTimer != null)
            {
                // Writes the current unscaled time as the last unload time on every pass, so by
                // that field the last unload is never more than about a second old. With want
                // false nothing is written, and the timer runs on from the last value.
                if (want) unloadTimer.SetValue(null, Time.unscaledTime);
            }
            else if (gcEnabled != null)
            {
                // Reached only when the timer field is missing: the whole GC toggle is switched
                // instead, and the other mod's own GcControlEnabled value goes to Step (null if
                // that setting wasn't found).
                bool now = (bool)gcEnabled.GetValue(null);
                if (gcKept.Step(want, now, false, GcSettingNow(), out bool next)) gcEnabled.SetValue(null, next);
            }
            if (memoryEnabled != null)
            {
                bool now = (bool)memoryEnabled.GetValue(null);
                if (memoryKept.Step(want, now, false, null, out bool next))
                {
                    memoryEnabled.SetValue(null, next);
                    // Setting the flag back on doesn't start a manager by itself; Revive makes one
                    // if none is alive.
                    if (next) Revive();
                }
            }
        }

        /// <summary>
        /// When the memory manager is switched back on while a player is in the world and none is running, a new
        /// one is made.
        /// </summary>
        private static void Revive()
        {
            // Needs the MonoBehaviour type, a usable Instance property and a local player in the
            // world; otherwise nothing is made.
            if (memoryType == null || memoryInstance == null || Player.m_localPlayer == null) return;
            // Unity's overloaded != treats a destroyed object as null, so a destroyed instance
            // also leads to a new one.
            if (memoryInstance.GetValue(null, null) is UnityEngine.Object already && already != null) return;
            new GameObject("_VPO_MemoryManager").AddComponent(memoryType);
        }

        private static bool? GcSettingNow()
        {
            // Read at call time, so a change made in the other mod's menu is seen on the next
            // pass; null when the field wasn't found or holds no entry.
            return gcSetting?.GetValue(null) is ConfigEntry<bool> entry ? entry.Value : (bool?)null;
        }

        private static void Tell(bool want)
        {
            if (!want)
            {
                Module.Log.LogInfo("Dalnono's Valheim Performance Overhaul: its timed clean-ups are as that "
                                   + "mod has them again (\"Dalnono's mod: no timed clean-ups\", under "
                                   + "\"Performance mods (every mod)\").");
                return;
            }
            // The text follows the route Apply takes: the timer held, the whole GC toggle
            // switched, or nothing found.
            string unload = unloadTimer != null
                ? "its 5-minute asset unload is held back (the rest of its GC Control is as its own setting says)"
                : gcEnabled != null
                    ? "its 5-minute timer isn't where version 8.2.5 had it, so its GC Control is switched off instead"
                    : "its 5-minute asset unload couldn't be found, and is left on";
            string memory = memoryEnabled != null
                ? "its 10-minute memory clean-up is switched off"
                : "its 10-minute memory clean-up couldn't be found, and is left on";
            Module.Log.LogInfo("Dalnono's Valheim Performance Overhaul is loaded: " + unload
                               + "; " + memory
                               + " (\"Dalnono's mod: no timed clean-ups\", under \"Performance mods "
                               + "(every mod)\"). The rest of it is untouched.");
        }

        private static void Find()
        {
            // Only the first plugin whose GUID matches is used; the return at the end of the loop
            // body ends the scan.
            foreach (PluginInfo info in Chainloader.PluginInfos.Values)
            {
                // Entries without metadata or a live instance are skipped, because the instance's
                // type is what leads to the assembly.
                if (info?.Metadata == null || info.Instance == null) continue;
                if (!info.Metadata.GUID.StartsWith(DalnonoGuidStart, StringComparison.Ordinal)) continue;
                dalnonoLoaded = true;
                Type root = info.Instance.GetType();
                Assembly assembly = root.Assembly;
                Type gc = assembly.GetType(GcType);
                Type memory = assembly.GetType(MemoryType);
                // Each field must be static, of exactly the given type and writable; otherwise
                // StaticField gives null.
                unloadTimer = StaticField(gc, "_lastProactiveUnloadTime", typeof(float));
                gcEnabled = StaticField(gc, "Enabled", typeof(bool));
                memoryEnabled = StaticField(memory, "Enabled", typeof(bool));
                // The type is kept only if it can be added as a component, which Revive needs.
                if (memory != null && typeof(MonoBehaviour).IsAssignableFrom(memory))
                {
                    memoryType = memory;
                    memoryInstance = memory.GetProperty("Instance",
                                                        BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic);
                    // The Instance property is kept only if it returns the manager type itself and
                    // has a getter, public or not.
                    if (memoryInstance != null && (memoryInstance.PropertyType != memory
                                                   || memoryInstance.GetGetMethod(true) == null)) memoryInstance = null;
                }
                gcSetting = root.GetField("GcControlEnabled", BindingFlags.Static | BindingFlags.Public
                                                              | BindingFlags.NonPublic);
                if (gcSetting != null && gcSetting.FieldType != typeof(ConfigEntry<bool>)) gcSetting = null;
                // Logged once here; from then on Tick stops at its own check for the same three
                // nulls.
                if (unloadTimer == null && gcEnabled == null && memoryEnabled == null)
                {
                    Module.Log.LogWarning("Dalnono's Valheim Performance Overhaul is loaded, but none of its timed "
                                          + "clean-ups is where version 8.2.5 had them, so they are left as that "
                                          + "mod has them.");
                }
                return;
            }
        }

        private static FieldInfo StaticField(Type type, string name, Type fieldType)
        {
            FieldInfo field = type?.GetField(name, BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic);
            // Readonly and const fields are rejected because SetValue can't change them; a null
            // type gives null.
            return field != null && field.FieldType == fieldType && !field.IsInitOnly && !field.IsLiteral
                ? field : null;
        }

        /// <summary>
        /// Time of the last Apply pass in Tick, measured by realtimeSinceStartup.
        /// </summary>
        private static float lookedAt = float.NegativeInfinity;
    }
}
