/*
 * Wires the performance module into the shared kit. GameHooks finds the game members the patches
 * need by reflection; Module runs three parts every update and undoes them in a fixed order;
 * Settings binds their options; and the Harmony patches pass game events on to WearRound,
 * FarShadows and Changes. Every patch's Prepare checks a GameHooks member, so a game lacking one
 * only drops that patch, and a patch whose Prepare runs before Resolve has filled GameHooks finds
 * null and is skipped. The wear patches act only while WearRound.Running and Module.IsOn hold, and
 * hand their work to Module.Guard with its arguments kept in static fields.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using DrareVex.Kit;
using UnityEngine;

namespace PerformanceBoosts
{
    /// <summary>
    /// Where the patches find what to stand on. These are the game's list of pieces, Pickable.Awake, and the game's
    /// building wear method with four of its fields, all looked up by reflection. A game that lacks one of them only
    /// loses the part that needs it, and the loss is reported.
    /// </summary>
    internal static class GameHooks
    {
        /// <summary>
        /// Public or not, so the game's private members are found too.
        /// </summary>
        private const BindingFlags AnyInstance = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic;
        private const BindingFlags AnyStatic = BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic;

        /// <summary>
        /// The list object the static field held when Resolve ran, not a copy, so pieces the game
        /// later adds to or removes from it show up here.
        /// </summary>
        internal static List<Piece> AllPieces { get; private set; }
        internal static MethodInfo PickableAwake { get; private set; }

        internal static MethodInfo UpdateWear { get; private set; }
        internal static MethodInfo Destroy { get; private set; }
        internal static MethodInfo HealthChanged { get; private set; }
        internal static MethodInfo ClearSupport { get; private set; }
        internal static MethodInfo RpcClearSupport { get; private set; }
        internal static MethodInfo ZdoDestroyed { get; private set; }
        internal static AccessTools.FieldRef<WearNTear, ZNetView> WearView { get; private set; }
        internal static AccessTools.FieldRef<WearNTear, Heightmap.Biome> WearBiome { get; private set; }
        internal static AccessTools.FieldRef<WearNTear, float> WearSupport { get; private set; }
        internal static AccessTools.FieldRef<WearNTear, float> RainTimer { get; private set; }
        internal static AccessTools.FieldRef<WearNTear, float> CreateTime { get; private set; }
        internal static AccessTools.FieldRef<WearNTear, bool> AddPreSnow { get; private set; }
        /// <summary>
        /// Wear patching needs the method and these four fields; CreateTime and AddPreSnow are
        /// optional extras.
        /// </summary>
        internal static bool WearReady =>
            UpdateWear != null && WearView != null && WearBiome != null && WearSupport != null && RainTimer != null;
        internal static bool ShadowsReady => AllPieces != null;

        internal static void Resolve(List<string> missing, List<string> missingOptional)
        {
            try
            {
                FieldInfo field = typeof(Piece).GetField("s_allPieces", AnyStatic);
                // Needs both the exact field type and a non-null value; any exception from the
                // lookup counts as missing.
                AllPieces = field != null && field.FieldType == typeof(List<Piece>)
                    ? field.GetValue(null) as List<Piece>
                    : null;
            }
            catch (Exception) { AllPieces = null; }
            if (AllPieces == null) missingOptional.Add("the game's list of pieces (Piece.s_allPieces), so far pieces' shadows stay as the game has them");

            // The crops and vines in the world: without it a far crop or vine keeps its own shadow.
            PickableAwake = typeof(Pickable).GetMethod("Awake", AnyInstance, null, Type.EmptyTypes, null);
            if (PickableAwake == null) missingOptional.Add("Pickable.Awake, so grown crops and vines keep their shadows");

            // The game's building wear: a game with no method of this name, or of another shape, leaves the wear
            // round unused, and every piece keeps the game's own round.
            UpdateWear = typeof(WearNTear).GetMethod("UpdateWear", AnyInstance, null,
                                                     new Type[] { typeof(float) }, null);
            // Besides the float parameter, the return type and the parameter's name are checked,
            // since Harmony gives UpdateWearPatch its time argument by that name.
            ParameterInfo[] signature = UpdateWear?.GetParameters();
            if (UpdateWear == null || UpdateWear.ReturnType != typeof(void)
                || signature == null || signature.Length != 1 || signature[0].Name != "time")
            {
                UpdateWear = null;
            }
            // Field gives null when a field has another name or another type.
            WearView = Field<ZNetView>("m_nview");
            WearBiome = Field<Heightmap.Biome>("m_biome");
            WearSupport = Field<float>("m_support");
            RainTimer = Field<float>("m_rainTimer");
            if (!WearReady)
            {
                List<string> lost = new List<string>();
                if (UpdateWear == null) lost.Add("WearNTear.UpdateWear");
                if (WearView == null) lost.Add("m_nview");
                if (WearBiome == null) lost.Add("m_biome");
                if (WearSupport == null) lost.Add("m_support");
                if (RainTimer == null) lost.Add("m_rainTimer");
                missingOptional.Add("the game's building wear (" + string.Join(", ", lost)
                                    + "), so every piece keeps the game's own wear round");
                // Nulling UpdateWear turns off every wear patch at once, because each of their
                // Prepare methods requires it.
                UpdateWear = null;
            }

            // Matched by exact parameter types; a game whose methods differ only leaves the
            // matching patch off.
            Destroy = typeof(WearNTear).GetMethod("Destroy",
                                                  AnyInstance, null, new Type[] { typeof(HitData), typeof(bool) }, null);
            HealthChanged = typeof(WearNTear).GetMethod("RPC_HealthChanged", AnyInstance, null,
                                                        new Type[] { typeof(long), typeof(float) }, null);
            ClearSupport = typeof(WearNTear).GetMethod("ClearCachedSupport", AnyInstance, null, Type.EmptyTypes, null);
            RpcClearSupport = typeof(WearNTear).GetMethod("RPC_ClearCachedSupport", AnyInstance, null,
                                                          new Type[] { typeof(long) }, null);
            ZdoDestroyed = typeof(ZNetScene).GetMethod("OnZDODestroyed", AnyInstance, null,
                                                       new Type[] { typeof(ZDO) }, null);
            ParameterInfo[] removed = ZdoDestroyed?.GetParameters();
            // ZdoDestroyedPatch's Prefix takes its argument by the name zdo, so a renamed
            // parameter drops the method.
            if (removed == null || removed.Length != 1 || removed[0].Name != "zdo") ZdoDestroyed = null;
            // Reported only when wear patching can run; without it these patches are off anyway.
            if (WearReady)
            {
                if (Destroy == null || HealthChanged == null || ClearSupport == null
                    || RpcClearSupport == null || ZdoDestroyed == null)
                {
                    missingOptional.Add("some of the game's building changes (a piece breaking here or in another "
                                        + "player's game, its health or support changing), so a far piece may notice "
                                        + "those up to one wear round late");
                }
            }

            CreateTime = Field<float>("m_createTime");
            AddPreSnow = Field<bool>("m_addPreSnow");
            // Kept only as a pair: if either is missing, both are cleared so that no code sees one
            // without the other. This is reported only when wear patching can run.
            if (WearReady && (CreateTime == null || AddPreSnow == null))
            {
                CreateTime = null;
                AddPreSnow = null;
                missingOptional.Add("the game's first 30 s of a piece (m_createTime), so a far piece's first check "
                                    + "after loading may come one wear round later");
            }
        }

        private static AccessTools.FieldRef<WearNTear, T> Field<T>(string name)
        {
            FieldInfo field = typeof(WearNTear).GetField(name, AnyInstance);
            // Exact type match: a field of another type gives null rather than a FieldRef that
            // would misread it.
            if (field == null || field.FieldType != typeof(T)) return null;
            // FieldRefAccess can throw for a field it can't handle; that counts as missing.
            try { return AccessTools.FieldRefAccess<WearNTear, T>(field); }
            catch (Exception) { return null; }
        }
    }

    internal sealed class Module : QoLModule
    {
        internal const string Guid = "modprojects.performanceboosts";
        internal const string Name = "Performance Boosts";
        internal const string Version = "0.1.2";

        /// <summary>
        /// Stores this instance so that the static Log, Active, IsOn and Guard can reach its Host.
        /// </summary>
        internal Module() { current = this; }

        internal override string Id => "PerformanceBoosts";
        internal override string DisplayName => Name;
        internal override string ModuleVersion => Version;
        internal override string SingleGuid => Guid;
        internal override string EnabledDescription =>
            "Turns the mod on or off. On, it does what its settings ask: out of the box far pieces' wear is checked "
            + "every 5 seconds and Dalnono's timed clean-ups are stopped (under \"Performance mods (every mod)\"), "
            + "neither of which you'll see, and far pieces' shadows are as in the game until you set a distance. Off "
            + "puts every piece's shadows and Dalnono's switches back as they were, at once, and every piece's wear is "
            + "checked at the game's own pace.";
        internal override string SwitchedOffNote => "Shadows, wear and Dalnono's clean-ups are as the game and that "
            + "mod have them.";
        internal override string UpdateTask => "keeping far pieces' shadows and wear, and Dalnono's clean-ups, as set";

        private static Module current;
        internal static BepInEx.Logging.ManualLogSource Log => current.Host.Log;
        /// <summary>
        /// Before the module or its host exists, these give false rather than an error.
        /// </summary>
        internal static bool Active => current != null && current.Host != null && current.Host.Active;
        internal static bool IsOn => current != null && current.Host != null && current.Host.IsOn;
        /// <summary>
        /// Every patch in this file hands its work and a task label to the host's Guard through
        /// this method.
        /// </summary>
        internal static void Guard(string task, Action work) => current.Host.Guard(task, work);

        internal override void BindSettings(ModuleSettings settings) => Settings.Bind(settings);
        internal override void Resolve(List<string> missing, List<string> missingOptional)
            => GameHooks.Resolve(missing, missingOptional);

        internal override void Update()
        {
            // IsOn is read once per update, so all three parts act on the same value in that
            // update.
            bool on = IsOn;
            DalnonoCleanups.Tick(on);
            FarShadows.Tick(on);
            WearRound.Tick(on);
        }

        /// <summary>
        /// Undo runs in this order: the wear round stops first, so no far piece is held back while
        /// shadows and Dalnono's switches are restored.
        /// </summary>
        internal override IEnumerable<Action> UndoSteps
        {
            get
            {
                yield return WearRound.Stop;
                yield return FarShadows.PutBackAll;
                yield return DalnonoCleanups.PutBack;
            }
        }
    }

    internal static class Settings
    {
        internal const string ShadowsPart = "Far shadows";
        internal const string WearPart = "Building wear";
        internal const string PerformanceModsSection = "Performance mods (every mod)";

        /// <summary>
        /// Taken from the module's own settings rather than bound here.
        /// </summary>
        internal static ConfigEntry<bool> Enabled { get; private set; }
        internal static ConfigEntry<int> FarShadowsBeyond { get; private set; }
        internal static ConfigEntry<int> SmallShadowsEndAt { get; private set; }
        internal static ConfigEntry<float> SmallMeansUnder { get; private set; }
        internal static ConfigEntry<bool> PlantingsToo { get; private set; }
        internal static ConfigEntry<bool> RoundDistances { get; private set; }
        internal static ConfigEntry<int> FarWearRound { get; private set; }
        internal static ConfigEntry<int> NearWithin { get; private set; }
        internal static ConfigEntry<bool> DalnonoNoTimedCleanups { get; private set; }

        internal static void Bind(ModuleSettings settings)
        {
            Enabled = settings.Enabled;
            // AcceptableValueRange has BepInEx keep each entry in its range, here 0 to 300 m.
            FarShadowsBeyond = settings.Bind(ShadowsPart, "FarShadowsBeyond", 0,
                "Far pieces cast no shadows beyond (m)",
                50,
                "Built pieces farther than this from the camera stop casting the sun's (and the moon's) shadows, "
                + "which saves your game some work every frame in a big base (about a millisecond in a town of "
                + "thousands of pieces). Nearer pieces keep theirs, and far pieces still show the shadows of "
                + "anything nearer that falls on them. A piece casts again as soon as it comes nearer; every piece "
                + "is put back as it was within a moment when this is set to 0, and at once when the mod is "
                + "switched off. 0: every piece casts its shadows, as in the game. The nearer the line, the more it "
                + "saves and the more you'll see it: set it by eye.",
                new AcceptableValueRange<int>(0, 300));
            SmallShadowsEndAt = settings.Bind(ShadowsPart, "SmallShadowsEndAt", 0,
                "Small pieces' shadows end at (m)",
                49,
                "Small pieces (see \"Small means under\") stop casting shadows beyond this distance instead, so "
                + "poles, torches, chests and decorations can lose theirs sooner than walls and roofs. Works on "
                + "its own too, with \"Far pieces cast no shadows beyond\" at 0. 0: small pieces follow that line.",
                new AcceptableValueRange<int>(0, 300));
            // A float range: a piece counts as small from 0.25 m up to 5 m.
            SmallMeansUnder = settings.Bind(ShadowsPart, "SmallMeansUnder", 1.5f,
                "Small means under (m)",
                48,
                "A piece counts as small when its longest side is shorter than this.",
                new AcceptableValueRange<float>(0.25f, 5f));
            PlantingsToo = settings.Bind(ShadowsPart, "PlantingsToo", false,
                "Crops' and saplings' shadows too",
                47,
                "On: crops, vines and saplings that were planted follow the same lines as pieces (small ones the "
                + "small line). Off: they keep their shadows at every distance.");
            RoundDistances = settings.Bind(ShadowsPart, "RoundDistances", true,
                "Distances are round, not flat",
                46,
                "On: a piece's distance is measured straight from the camera, so the line where shadows end stays "
                + "put as you turn. Off: only the distance straight ahead counts, so a piece at the side of the "
                + "screen keeps its shadows a little farther out, and can switch as you turn.");

            // 0 gives every piece the game's pace; the range caps the far round at 30 s.
            FarWearRound = settings.Bind(WearPart, "FarWearRound", 5,
                "Far pieces' wear round (s)",
                40,
                "Your game checks every built piece in turn for wear, rain damage and support, up to a hundred "
                + "pieces every frame, which in a big base costs time in every frame. Above 0, pieces farther than "
                + "\"Near means within\" from the camera are checked only once every this many seconds; near "
                + "pieces keep the game's own pace. When a piece breaks (in your game or another player's) or loses "
                + "support, the pieces around it get the game's own pace again for a while, so a collapse spreads "
                + "as the game spreads it; a piece that is damaged or repaired, or whose ground changes, is checked "
                + "at its next turn; and when the rain starts or stops, every far piece is checked at its next turn, "
                + "so it turns wet or dry (which also decides whether fire can catch on it) as in the game. Pieces "
                + "in the Ashlands and the Deep North, and those that need an event or a biome, always keep the "
                + "game's pace. Rain wears far pieces about as fast as before: over time never more than the game "
                + "gives, and now and then a far piece misses or gains one 5% step near the start or end of a "
                + "shower. What can come later, by up to this many seconds: a far piece turning dry under a new "
                + "roof or a shield, and a far piece giving way when a piece under it that another player's game "
                + "looks after loses support. 0: the game's own pace for every piece.",
                new AcceptableValueRange<int>(0, 30));
            NearWithin = settings.Bind(WearPart, "NearWithin", 40,
                "Near means within (m)",
                39,
                "Pieces within this distance of the camera keep the game's own pace of wear checks.",
                new AcceptableValueRange<int>(10, 300));

            // Bound in the section shared by every mod, since the other mod's switches are
            // game-wide; the clean-up part reads this entry on each pass.
            DalnonoNoTimedCleanups = settings.BindShared(PerformanceModsSection, "DalnonoNoTimedCleanups", true,
                "Dalnono's mod: no timed clean-ups",
                9,
                "Only matters while Dalnono's Valheim Performance Overhaul is installed. Once 5 minutes have passed "
                + "since its last one, that mod unloads every unused asset at the first moment you aren't moving "
                + "or fighting (part of its \"GC Control\"), and every 10 minutes its memory manager does the same "
                + "and collects garbage. In a big base each of those freezes the game for a third of a second or "
                + "more. On: the pack stops those two timed clean-ups while the game runs; the rest of its GC "
                + "Control stays as you set it in its own menu (it still holds clean-ups back while you move or "
                + "fight), and the game's own clean-ups still happen. (Should a later version of that mod have "
                + "moved its 5-minute timer, the pack switches its GC Control off instead, and says so in the "
                + "log.) Off: Dalnono's mod as it comes, at once. One setting for every mod: it changes Dalnono's "
                + "mod for the whole game, so no mod has one of its own.");
        }
    }

    [HarmonyPatch]
    internal static class PickableAwakePatch
    {
        /// <summary>
        /// Harmony skips the patch when Prepare returns false; this one needs Pickable.Awake and
        /// the piece list.
        /// </summary>
        private static bool Prepare() => GameHooks.PickableAwake != null && GameHooks.ShadowsReady;
        private static MethodBase TargetMethod() => GameHooks.PickableAwake;
        private static void Postfix(Pickable __instance)
        {
            // Gated on Active rather than IsOn, unlike the wear patches.
            if (!Module.Active) return;
            // Copied to a local so the lambda captures this crop.
            Pickable planted = __instance;
            Module.Guard("noting a planted crop for far shadows", () => FarShadows.NotePickable(planted));
        }
    }

    [HarmonyPatch]
    internal static class UpdateWearPatch
    {
        /// <summary>
        /// Arguments handed to the cached before and after delegates through these fields, so no
        /// closure is made per call; piece is cleared after each use so no piece stays referenced.
        /// </summary>
        private static WearNTear piece;
        private static float at;
        private static bool run;

        private static bool Prepare() => GameHooks.UpdateWear != null;
        private static MethodBase TargetMethod() => GameHooks.UpdateWear;

        private static bool Prefix(WearNTear __instance, float time)
        {
            // Returning true lets the game's UpdateWear run unchanged.
            if (!WearRound.Running || !Module.IsOn) return true;
            piece = __instance;
            at = time;
            // Preset to true: if WearRound.Before doesn't finish, run keeps this value and the
            // game's own check still runs.
            run = true;
            Module.Guard("spacing out far pieces' wear checks", before);
            piece = null;
            // False makes Harmony skip the game's UpdateWear for this piece on this call.
            return run;
        }

        /// <summary>
        /// Harmony runs a postfix even when the prefix skipped the original, so After sees every
        /// call, whether the piece was checked or not.
        /// </summary>
        private static void Postfix(WearNTear __instance, float time)
        {
            if (!WearRound.Running || !Module.IsOn) return;
            piece = __instance;
            at = time;
            Module.Guard("keeping far pieces' rain wear at the game's pace", after);
            piece = null;
        }

        /// <summary>
        /// Made once and reused on every call; they read piece, at and run from the fields above.
        /// </summary>
        private static readonly Action before = () => { run = WearRound.Before(piece, at); };
        private static readonly Action after = () => { WearRound.After(piece, at); };
    }

    /// <summary>
    /// The game destroying a piece: the pieces around it are woken by the wear round.
    /// </summary>
    [HarmonyPatch]
    internal static class DestroyPatch
    {
        private static WearNTear piece;

        /// <summary>
        /// Also needs UpdateWear, so the patch is off whenever the wear round can't run.
        /// </summary>
        private static bool Prepare() => GameHooks.UpdateWear != null && GameHooks.Destroy != null;
        private static MethodBase TargetMethod() => GameHooks.Destroy;

        private static void Postfix(WearNTear __instance)
        {
            if (!WearRound.Running || !Module.IsOn) return;
            piece = __instance;
            Module.Guard("waking the pieces around a broken one", broke);
            piece = null;
        }

        private static readonly Action broke = () => { WearRound.Broke(piece); };
    }

    /// <summary>
    /// Another player's game destroying a piece (its ZDO going away here): the pieces around it are woken too.
    /// </summary>
    [HarmonyPatch]
    internal static class ZdoDestroyedPatch
    {
        private static ZNetScene scene;
        private static ZDO destroyed;

        private static bool Prepare() => GameHooks.UpdateWear != null && GameHooks.ZdoDestroyed != null;
        private static MethodBase TargetMethod() => GameHooks.ZdoDestroyed;

        /// <summary>
        /// Priority.First puts this prefix ahead of other prefixes on the same method, and as a
        /// prefix it runs before the game's own handling of the removed ZDO.
        /// </summary>
        [HarmonyPriority(Priority.First)]
        private static void Prefix(ZNetScene __instance, ZDO zdo)
        {
            if (!WearRound.Running || !Module.IsOn) return;
            scene = __instance;
            // Held in fields for the cached wake delegate, and cleared after it runs.
            destroyed = zdo;
            Module.Guard("waking the pieces around one broken in another player's game", wake);
            scene = null;
            destroyed = null;
        }

        private static readonly Action wake = () => { WearRound.DestroyedElsewhere(scene, destroyed); };
    }

    /// <summary>
    /// One piece of building just changed (its health changed, or its cached support was cleared): the wear round
    /// is told, so a far piece notices it at its next turn.
    /// </summary>
    [HarmonyPatch]
    internal static class HealthChangedPatch
    {
        private static bool Prepare() => GameHooks.UpdateWear != null && GameHooks.HealthChanged != null;
        private static MethodBase TargetMethod() => GameHooks.HealthChanged;
        /// <summary>
        /// Harmony lets a patch take only the parameters it needs; the piece alone is enough here.
        /// </summary>
        private static void Postfix(WearNTear __instance) => Changes.Note(__instance);
    }

    [HarmonyPatch]
    internal static class ClearSupportPatch
    {
        private static bool Prepare() => GameHooks.UpdateWear != null && GameHooks.ClearSupport != null;
        private static MethodBase TargetMethod() => GameHooks.ClearSupport;
        private static void Postfix(WearNTear __instance) => Changes.Note(__instance);
    }

    [HarmonyPatch]
    internal static class RpcClearSupportPatch
    {
        private static bool Prepare() => GameHooks.UpdateWear != null && GameHooks.RpcClearSupport != null;
        private static MethodBase TargetMethod() => GameHooks.RpcClearSupport;
        private static void Postfix(WearNTear __instance) => Changes.Note(__instance);
    }

    /// <summary>
    /// Shared by the three change patches, with the same gate and the same static-field handoff as
    /// the other wear patches.
    /// </summary>
    internal static class Changes
    {
        private static WearNTear piece;

        /// <summary>
        /// The parameter keeps Harmony's __instance name, but it is called directly by the
        /// postfixes that forward to it.
        /// </summary>
        internal static void Note(WearNTear __instance)
        {
            if (!WearRound.Running || !Module.IsOn) return;
            piece = __instance;
            Module.Guard("noting a change to a far piece", changed);
            piece = null;
        }

        private static readonly Action changed = () => { WearRound.Changed(piece); };
    }
}
