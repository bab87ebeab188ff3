/*
 * Looks up, by reflection, the game members that tames' paths around defenses patch or read. It
 * checks each member's signature or field type and records which of three features (Marks, Paths,
 * Traps) can't work. Resolve must run before Harmony applies the four patch classes below, because
 * each class's Prepare reads the resolved members and the lost flags to decide whether to patch at
 * all. When applying a patch fails, its Cleanup passes the error to Patching, which marks that
 * feature lost, takes the patch back, warns and returns null so the error goes no further.
 * TileBuildPatch and TileSourcesPatch feed Marks, TamePathPatch hands fresh game paths to
 * TamePaths.After, and TrapNotePatch tells Hazards of each trap.
 */
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using HarmonyLib;
using UnityEngine;
using UnityEngine.AI;

namespace HouseTrained.Paths
{
    /// <summary>The game's members the path work hooks into (BaseAI.FindPath, Pathfinding.BuildTile,
    /// NavMeshBuilder.UpdateNavMeshDataAsync, Trap.Awake) and the fields it reads, all found by lookup. One
    /// that is missing leaves only its own job undone and is reported once.</summary>
    internal static class PathHooks
    {
        private const BindingFlags AnyInstance = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic;

        /// <summary>A creature's path, its last set of waypoints.</summary>
        internal static AccessTools.FieldRef<BaseAI, List<Vector3>> PathOf;
        /// <summary>When the creature last asked the game about a path.</summary>
        internal static AccessTools.FieldRef<BaseAI, float> PathTime;
        /// <summary>The creature a BaseAI is on.</summary>
        internal static AccessTools.FieldRef<BaseAI, Character> AiCharacter;
        /// <summary>The game's own id for a navmesh agent type (Pathfinding.GetAgentID); null if it isn't
        /// where it was.</summary>
        internal static System.Func<Pathfinding, Pathfinding.AgentType, int> AgentId;
        /// <summary>
        /// Set together or nulled together by Resolve, so BuildAgain's check of both is only a
        /// guard.
        /// </summary>
        private static FieldInfo tiles;
        private static FieldInfo buildTime;
        /// <summary>Pathfinding.GetSettings and the fields read from its answer; null if we don't know where
        /// these live today.</summary>
        private static MethodInfo getSettings;
        /// <summary>
        /// Resolve nulls getSettings whenever any of these three is missing or of another type, so
        /// checking getSettings alone is enough.
        /// </summary>
        private static FieldInfo canSwim, swimDepth, areaMask;

        /// <summary>
        /// These four stay null when not found or when their shape differs; the Prepare methods
        /// read them to skip patching.
        /// </summary>
        internal static MethodInfo BuildTile { get; private set; }
        internal static MethodInfo UpdateAsync { get; private set; }
        internal static MethodInfo FindPath { get; private set; }
        internal static MethodInfo TrapAwake { get; private set; }

        /// <summary>
        /// True once the feature has been given up, either by Missing during Resolve or by Patching
        /// after a failed patch; nothing here clears it again.
        /// </summary>
        internal static bool Is(PathFeature feature) { return lost[(int) feature]; }

        /// <summary>
        /// Each group of lookups is wrapped on its own, so a throw only nulls that group;
        /// missingOptional may be null, and then nothing is reported.
        /// </summary>
        internal static void Resolve(List<string> missingOptional)
        {
            BuildTile = AccessTools.Method(typeof(Pathfinding), "BuildTile");
            // AccessTools.Method matches by name alone, so a BuildTile with another number of
            // parameters is refused here.
            if (BuildTile != null && BuildTile.GetParameters().Length != 1) BuildTile = null;
            UpdateAsync = typeof(NavMeshBuilder).GetMethod("UpdateNavMeshDataAsync", BindingFlags.Public | BindingFlags.Static, null,
                new[] { typeof(NavMeshData), typeof(NavMeshBuildSettings), typeof(List<NavMeshBuildSource>), typeof(Bounds) }, null);

            // The bool return is required because TamePathPatch.Postfix reads __result as a bool.
            FindPath = typeof(BaseAI).GetMethod("FindPath", AnyInstance, null, new[] { typeof(Vector3) }, null);
            if (FindPath != null && FindPath.ReturnType != typeof(bool)) FindPath = null;
            // DeclaredOnly keeps an Awake inherited from a base class from being patched as the
            // trap's own.
            TrapAwake = typeof(Trap).GetMethod("Awake", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.DeclaredOnly, null,
                System.Type.EmptyTypes, null);

            PathOf = Field<BaseAI, List<Vector3>>(AnyInstance, "m_path");
            PathTime = Field<BaseAI, float>(AnyInstance, "m_lastFindPathTime");
            AiCharacter = Field<BaseAI, Character>(AnyInstance, "m_character");

            try
            {
                var id = typeof(Pathfinding).GetMethod("GetAgentID", AnyInstance, null, new[] { typeof(Pathfinding.AgentType) }, null);
                // With a null target the delegate takes the Pathfinding instance as its first
                // argument; any failure leaves AgentId null, which disables both Marks and Paths
                // below.
                AgentId = id != null && id.ReturnType == typeof(int)
                    ? AccessTools.MethodDelegate<System.Func<Pathfinding, Pathfinding.AgentType, int>>(id, null, true) : null;
            }
            catch (System.Exception) { AgentId = null; }

            try
            {
                getSettings = typeof(Pathfinding).GetMethod("GetSettings", AnyInstance, null, new[] { typeof(Pathfinding.AgentType) }, null);
                var settingsType = getSettings?.ReturnType;
                canSwim = settingsType?.GetField("m_canSwim", AnyInstance);
                swimDepth = settingsType?.GetField("m_swimDepth", AnyInstance);
                areaMask = settingsType?.GetField("m_areaMask", AnyInstance);
                // A mismatch in any one field disables all settings lookups, and AgentSettings
                // then falls back to its guesses.
                if (canSwim?.FieldType != typeof(bool) || swimDepth?.FieldType != typeof(float) || areaMask?.FieldType != typeof(int)) getSettings = null;
            }
            catch (System.Exception) { getSettings = null; }

            try
            {
                tiles = typeof(Pathfinding).GetField("m_tiles", AnyInstance);
                buildTime = typeof(Pathfinding).GetNestedType("NavMeshTile", BindingFlags.Public | BindingFlags.NonPublic)?.GetField("m_buildTime", AnyInstance);
                // BuildAgain enumerates m_tiles as an IDictionary and writes a float into
                // m_buildTime, so both shapes are required here.
                if (!typeof(System.Collections.IDictionary).IsAssignableFrom(tiles?.FieldType) || buildTime?.FieldType != typeof(float))
                {
                    tiles = null;
                    buildTime = null;
                }
            }
            catch (System.Exception) { tiles = null; buildTime = null; }
            // Losing tile access is only reported: no feature is marked lost, so marks still work
            // but aren't cleared at once.
            if (tiles == null) missingOptional?.Add("tames' paths around defenses: taking the marks out at once when switched off (they go at the game's own rebuilds instead)");

            // Missing reports each feature at most once, even if Resolve runs again.
            if (BuildTile == null || UpdateAsync == null || AgentId == null) Missing(PathFeature.Marks, missingOptional, "tames' paths around defenses (the navmesh's marks: tames walk the game's own paths)");
            if (FindPath == null || PathOf == null || PathTime == null || AiCharacter == null || AgentId == null) Missing(PathFeature.Paths, missingOptional, "tames' paths around defenses (tames walk the game's own paths)");
            if (TrapAwake == null) Missing(PathFeature.Traps, missingOptional, "tames' paths around defenses: traps (stakes and fires still count)");
        }

        /// <summary>Whether a navmesh agent of this type may swim, how deep, and which navmesh areas it walks,
        /// from the game's own settings for that agent type. False, with a guess in the outputs, when we don't
        /// know what they are.</summary>
        internal static bool AgentSettings(Pathfinding paths, Pathfinding.AgentType type, out bool swims, out float depth, out int mask)
        {
            // These guesses stay in the outputs whenever the method returns false; a throw partway
            // through leaves any values already read in place.
            swims = type != Pathfinding.AgentType.HumanoidNoSwim && type != Pathfinding.AgentType.HumanoidBigNoSwim;
            depth = 0;
            mask = type == Pathfinding.AgentType.Fish || type == Pathfinding.AgentType.BigFish ? 12 : -1;
            // Without a Pathfinding instance or resolved settings, nothing is invoked and the
            // guesses stand.
            if (getSettings == null || paths == null) return false;
            try
            {
                var settings = getSettings.Invoke(paths, new object[] { type });
                if (settings == null) return false;
                swims = (bool) canSwim.GetValue(settings);
                depth = (float) swimDepth.GetValue(settings);
                mask = (int) areaMask.GetValue(settings);
                return true;
            }
            catch (System.Exception) { return false; }
        }

        /// <summary>Marks every tile already built that <paramref name="pick"/> chooses to be built again on the
        /// game's own next pass over the tiles.</summary>
        internal static int BuildAgain(Pathfinding paths, System.Func<Vector3Int, bool> pick)
        {
            // Returns 0 and changes nothing when tile access wasn't resolved.
            if (tiles == null || buildTime == null || paths == null) return 0;
            var dict = tiles.GetValue(paths) as System.Collections.IDictionary;
            if (dict == null) return 0;
            var count = 0;
            foreach (System.Collections.DictionaryEntry entry in dict)
            {
                // Null tiles and keys that aren't Vector3Int are skipped before pick is asked.
                if (entry.Value == null || !(entry.Key is Vector3Int key) || !pick(key)) continue;
                buildTime.SetValue(entry.Value, -1000f);
                count++;
            }
            // The count of tiles marked: for example, 3 picked out of 10 built tiles returns 3.
            return count;
        }

        /// <summary>
        /// Null when the field is absent, of another type, or FieldRefAccess throws, so callers
        /// only need a null check.
        /// </summary>
        private static AccessTools.FieldRef<T, F> Field<T, F>(BindingFlags flags, string name)
        {
            var field = typeof(T).GetField(name, flags);
            if (field == null || field.FieldType != typeof(F)) return null;
            try { return AccessTools.FieldRefAccess<T, F>(field); }
            catch (System.Exception) { return null; }
        }

        internal static System.Exception Patching(PathFeature feature, System.Type patchClass, MethodBase original, System.Exception error, Harmony harmony)
        {
            // Harmony calls Cleanup after success too, with no error, and then nothing changes.
            if (error == null) return null;
            // The feature is marked lost before the take-back, so the other patch class for Marks
            // sees Is true in its Prepare and is skipped.
            lost[(int) feature] = true;
            Broken.TakeBack(patchClass, original, harmony);
            // The warning is wrapped so a failing log can't turn this cleanup into a new error.
            try
            {
                Module.Warn("House Trained couldn't change " + What(feature) + " (another mod's patch on the same method may have failed first): " +
                    string.Format("{0} until the game is started again. The rest of House Trained is not affected.\n{1}", Consequence(feature), error));
            }
            catch (System.Exception) { }
            // Returning null from Cleanup keeps the patch error from going further.
            return null;
        }

        private static void Missing(PathFeature feature, List<string> missingOptional, string what)
        {
            // Only the first report for a feature is added to missingOptional.
            if (lost[(int) feature]) return;
            lost[(int) feature] = true;
            missingOptional?.Add(what);
        }

        private static string What(PathFeature feature)
        {
            switch (feature)
            {
                case PathFeature.Marks: return "the navmesh being built (Pathfinding.BuildTile, NavMeshBuilder.UpdateNavMeshDataAsync)";
                case PathFeature.Paths: return "a creature's path (BaseAI.FindPath)";
                // Any feature but Marks or Paths gets the trap wording, in this method and in
                // Consequence.
                default: return "traps loading (Trap.Awake)";
            }
        }

        private static string Consequence(PathFeature feature)
        {
            switch (feature)
            {
                case PathFeature.Marks: return "tames walk the game's own paths, past your defenses,";
                case PathFeature.Paths: return "tames walk the game's own paths, past your defenses,";
                default: return "tames path around your stakes and fires, but not your traps,";
            }
        }

        /// <summary>
        /// Indexed by (int) feature, so each PathFeature value must be a position in this array.
        /// </summary>
        private static readonly bool[] lost = new bool[System.Enum.GetValues(typeof(PathFeature)).Length];
    }

    /// <summary>Tells Marks when Pathfinding.BuildTile is running: on before it, off after it, also when it
    /// throws.</summary>
    [HarmonyPatch]
    internal static class TileBuildPatch
    {
        private static bool Prepare()
        {
            // Both Marks patches check the same two members and flag, so they are patched together
            // or not at all.
            return PathHooks.BuildTile != null && PathHooks.UpdateAsync != null && !PathHooks.Is(PathFeature.Marks);
        }

        private static MethodBase TargetMethod()
        {
            return PathHooks.BuildTile;
        }

        private static System.Exception Cleanup(MethodBase original, System.Exception ex, Harmony harmony)
        {
            return PathHooks.Patching(PathFeature.Marks, typeof(TileBuildPatch), original, ex, harmony);
        }

        private static void Prefix()
        {
            Marks.Building(true);
        }

        /// <summary>
        /// A finalizer runs whether or not BuildTile threw, so the flag is always turned back off.
        /// Returning the exception unchanged lets the game still see its own error.
        /// </summary>
        private static System.Exception Finalizer(System.Exception __exception)
        {
            Marks.Building(false);
            return __exception;
        }
    }

    /// <summary>Adds our marks to the source list of each navmesh update (NavMeshBuilder.UpdateNavMeshDataAsync)
    /// while the feature is on.</summary>
    [HarmonyPatch]
    internal static class TileSourcesPatch
    {
        // Set by the Prefix for Work to read.
        private static NavMeshData data;
        /// <summary>
        /// These statics hold the update's arguments only while Prefix runs Work.
        /// </summary>
        private static NavMeshBuildSettings settings;
        private static List<NavMeshBuildSource> sources;
        private static Bounds bounds;

        private static bool Prepare()
        {
            return PathHooks.BuildTile != null && PathHooks.UpdateAsync != null && !PathHooks.Is(PathFeature.Marks);
        }

        private static MethodBase TargetMethod()
        {
            return PathHooks.UpdateAsync;
        }

        private static System.Exception Cleanup(MethodBase original, System.Exception ex, Harmony harmony)
        {
            return PathHooks.Patching(PathFeature.Marks, typeof(TileSourcesPatch), original, ex, harmony);
        }

        private static void Prefix(NavMeshData __0, NavMeshBuildSettings __1, List<NavMeshBuildSource> __2, Bounds __3)
        {
            // The marks are added into the source list, so without one there is nothing to do.
            if (!TamePaths.On || PathHooks.Is(PathFeature.Marks) || __2 == null) return;
            data = __0;
            settings = __1;
            sources = __2;
            bounds = __3;
            // The arguments go through statics rather than a capturing lambda, so each update
            // reuses the one cached delegate.
            TamePaths.Guard("marking defenses in the navmesh", work);
            // Only the reference fields are cleared, dropping the game's objects; settings and
            // bounds are structs.
            data = null;
            sources = null;
        }

        private static void Work() { Marks.AddTo(data, settings, sources, bounds); }

        private static readonly System.Action work = Work;
    }

    /// <summary>After the game has found a creature a new path (BaseAI.FindPath), lets TamePaths.After look
    /// for a way around the defenses instead.</summary>
    [HarmonyPatch]
    internal static class TamePathPatch
    {
        /// <summary>
        /// Like TileSourcesPatch, these hold the arguments only while Postfix runs Work.
        /// </summary>
        private static BaseAI ai;
        private static Vector3 target;

        private static bool Prepare()
        {
            return PathHooks.FindPath != null && PathHooks.PathOf != null && PathHooks.PathTime != null && PathHooks.AiCharacter != null && PathHooks.AgentId != null && !PathHooks.Is(PathFeature.Paths);
        }

        private static MethodBase TargetMethod()
        {
            return PathHooks.FindPath;
        }

        private static System.Exception Cleanup(MethodBase original, System.Exception ex, Harmony harmony)
        {
            return PathHooks.Patching(PathFeature.Paths, typeof(TamePathPatch), original, ex, harmony);
        }

        private static void Postfix(BaseAI __instance, Vector3 __0, bool __result, bool __runOriginal)
        {
            // The game's path is skipped when the original was skipped or found none. It is also
            // skipped unless PathTime was stamped at this very Time.time: 12.5 and 12.5 go on,
            // 12.0 at 12.5 returns.
            if (!__runOriginal || !__result || !TamePaths.On || __instance == null || PathHooks.Is(PathFeature.Paths) || PathHooks.PathTime(__instance) != Time.time) return;
            ai = __instance;
            target = __0;
            TamePaths.Guard("finding a tame's way around your defenses", work);
            // Clears the creature reference; target is a struct and is left as it was.
            ai = null;
        }

        private static void Work() { TamePaths.After(ai, target); }

        private static readonly System.Action work = Work;
    }

    /// <summary>Tells Hazards about each trap as it loads (the Awake declared on Trap itself). A postfix, so
    /// the trap has set itself up by the time we're called.</summary>
    [HarmonyPatch]
    internal static class TrapNotePatch
    {
        private static bool Prepare()
        {
            // Patching needs only Trap.Awake and the Traps flag.
            return PathHooks.TrapAwake != null && !PathHooks.Is(PathFeature.Traps);
        }

        private static MethodBase TargetMethod()
        {
            return PathHooks.TrapAwake;
        }

        private static System.Exception Cleanup(MethodBase original, System.Exception ex, Harmony harmony)
        {
            return PathHooks.Patching(PathFeature.Traps, typeof(TrapNotePatch), original, ex, harmony);
        }

        private static void Postfix(Trap __instance)
        {
            // Any error from Hazards is swallowed, so it never reaches the trap's Awake.
            try { Hazards.NoteTrap(__instance); }
            catch (System.Exception) { }
        }
    }
}
