using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using HarmonyLib;
using UnityEngine;

namespace HouseTrained {

// Sleep skips, as this side saw them. The world's clock jumps at once when everyone sleeps, so breeding's
// catch-up is told which spans of world time were skipped. They are kept, once per nap, on the local
// player's custom data:
//
//   obtetia.housetrained.skips.<world uid>   a ';'-separated list of '<from>:<to>' world times, the
//                                                ends invariant-culture doubles. One list per world,
//                                                dropped past a week and to a fixed count past that.
//
// The server opens a span while the environment reports a time skip and closes it when the skip ends.
// A client sees the skip only as its world clock running ahead of the real time that passed; its span
// closes once no such jump has come for a few seconds.
internal static class Skips {
    /// <summary>
    /// The world uid is appended, so each world keeps its own list on the same player.
    /// </summary>
    internal const string KeyPrefix = "obtetia.housetrained.skips.";

    // A jump of the world clock this far past a frame's real time is a skip, not lag.
    private const double Ahead = 0.5;

    // A client's span closes this long after its last jump.
    private const float CloseAfter = 3f;

    // After a world loads or the player changes the clock can jump once, so nothing is read this long.
    private const float SettleFor = 10f;

    // Kept naps: what ended more than a week before a new one is dropped, and never more than this many.
    private const double KeepFor = 7 * 86400d;
    /// <summary>
    /// With the week limit, the list never grows past this after a trim, however often the player
    /// sleeps.
    /// </summary>
    private const int MostKept = 64;

    /// <summary>
    /// Sorted by start and joined once trimmed; the key is a nap's start and the value its end,
    /// both world seconds.
    /// </summary>
    private static readonly List<KeyValuePair<double, double>> Kept = new List<KeyValuePair<double, double>>();
    private static ZNet world;
    private static string key;

    // Which player the list above was loaded for.
    private static Player loadedFor;
    /// <summary>
    /// Meaningful only while openStart is not NaN.
    /// </summary>
    private static double openEnd;
    private static float lastAhead;
    /// <summary>
    /// NaN means no frame has been seen since the world or player last changed, so the first frame
    /// only records the clock.
    /// </summary>
    private static double lastWorld = double.NaN;
    private static float settledAt = float.NaN;
    private static double openStart = double.NaN;

    internal static void Tick() {
        ZNet net = ZNet.instance;
        Player user = Player.m_localPlayer;
        // A new or gone world drops every cached value, so a list loaded for one world is never
        // saved under another's key.
        if (net != world) {
            world = net; key = null; loadedFor = null; Kept.Clear();
            // A world's frames are nobody's to carry into another's.
            lastWorld = double.NaN; settledAt = float.NaN; openStart = double.NaN;
        }
        // Clearing lastWorld makes the next frame with a player start fresh rather than reading a
        // jump across the gap.
        if (net == null || user == null) { lastWorld = double.NaN; return; }
        if (key == null) {
            // Without the world's uid there is nothing to key the list on yet.
            try { key = KeyPrefix + net.GetWorldUID().ToString(CultureInfo.InvariantCulture); } catch (Exception) { return; }
        }

        // A new player loads the list once, then waits out SettleFor before any jump counts.
        if (user != loadedFor) {
            loadedFor = user;
            if (user.m_customData != null && user.m_customData.TryGetValue(key, out string text)) {
                Kept.AddRange(SkipText.Read(text));
                // Joined and capped before use, whatever wrote it.
                List<KeyValuePair<double, double>> kept = SkipText.Trim(Kept, double.NegativeInfinity, MostKept);
                Kept.Clear(); Kept.AddRange(kept);
            }
            settledAt = Time.unscaledTime;
        }
        double t = net.GetTimeSeconds();
        float real = Time.unscaledDeltaTime;
        // During the settle time the clock is still followed, so the first real frame after it
        // measures a jump against a fresh value.
        if (double.IsNaN(lastWorld) || Time.unscaledTime - settledAt < SettleFor) { lastWorld = t; return; }

        if (net.IsServer()) {
            // The server sees the skip itself: a span runs while the environment says time is skipping.
            bool asleep = EnvMan.instance != null && EnvMan.instance.IsTimeSkipping();
            // The span starts at the last clock seen before the skip, so the first jump frame's
            // time is counted too.
            if (asleep) { if (double.IsNaN(openStart)) openStart = lastWorld; openEnd = t; }
            else if (!double.IsNaN(openStart)) Close(user, t);
            lastWorld = t;
            return;
        }
        // A client sees only its clock: a forward jump beyond the real time that passed is part of a nap.
        double jump = t - lastWorld - real;
        lastWorld = t;
        if (jump > Ahead) {
            // The start is set back by the jump, so it lands near the clock before the skip began.
            if (double.IsNaN(openStart)) openStart = t - jump;
            openEnd = t; lastAhead = Time.unscaledTime;
        } else if (!double.IsNaN(openStart) && Time.unscaledTime - lastAhead > CloseAfter) Close(user, t);
    }

    private static void Close(Player player, double now) {
        // A span with no length is thrown away, but the open span is still cleared below.
        if (openEnd > openStart) {
            Kept.Add(new KeyValuePair<double, double>(openStart, openEnd));
            // The week is counted back from now; a nap ending before now minus KeepFor is dropped.
            List<KeyValuePair<double, double>> kept = SkipText.Trim(Kept, now - KeepFor, MostKept);
            Kept.Clear(); Kept.AddRange(kept);
            // Saved only on a close, so a nap still open when the session ends is never written.
            if (player.m_customData != null) player.m_customData[key] = SkipText.Write(Kept);
            if (Settings.CatchUpLog.Value)
                Module.Log.LogInfo("House Trained: a sleep skipped " + BreedTimes.Duration(openEnd - openStart) + " of the world's time; breeding's catch-up holds still through it.");
        }
        openStart = double.NaN;
    }

    // The naps, kept or still open, that overlap the span between two world times.
    internal static SkipClock Between(double from, double to) {
        List<KeyValuePair<double, double>> spans = new List<KeyValuePair<double, double>>();
        // Strict comparisons: a nap that only touches the span's edge does not overlap it.
        foreach (KeyValuePair<double, double> n in Kept) if (n.Value > from && n.Key < to) spans.Add(n);
        // The nap still open is included, so catch-up holds still even before the span closes.
        if (!double.IsNaN(openStart) && openEnd > from && openStart < to) spans.Add(new KeyValuePair<double, double>(openStart, openEnd));
        return spans.Count > 0 ? new SkipClock(spans) : SkipClock.None;
    }

    // The world ended the session: what this player knew of its clock and its naps ends with it.
    internal static void Forget() { Kept.Clear(); loadedFor = null; lastWorld = double.NaN; openStart = double.NaN; }
}

// The naps as the save records them.
internal static class SkipText {
    // What one player's data holds. A malformed entry is no nap; nothing throws on this read.
    internal static List<KeyValuePair<double, double>> Read(string text) {
        List<KeyValuePair<double, double>> parsed = new List<KeyValuePair<double, double>>();
        if (string.IsNullOrWhiteSpace(text)) return parsed;
        foreach (string entry in text.Split(';')) {
            int colon = entry.IndexOf(':');
            // A colon at index 0 means no start, so the entry is skipped; an entry whose end does
            // not come after its start is skipped as well.
            if (colon > 0 && double.TryParse(entry.Substring(0, colon), NumberStyles.Float, CultureInfo.InvariantCulture, out double from) &&
                double.TryParse(entry.Substring(colon + 1), NumberStyles.Float, CultureInfo.InvariantCulture, out double to) &&
                !double.IsNaN(from) && !double.IsInfinity(from) && !double.IsNaN(to) && !double.IsInfinity(to) && to > from)
                parsed.Add(new KeyValuePair<double, double>(from, to));
        }
        return parsed;
    }

    // Spans with three-decimal, invariant-culture endpoints.
    internal static string Write(IEnumerable<KeyValuePair<double, double>> spans) {
        StringBuilder text = new StringBuilder();
        foreach (KeyValuePair<double, double> n in spans) {
            if (text.Length > 0) text.Append(';');
            // Three decimals can round a short span's ends together; Read then drops that entry
            // because its end is not after its start.
            text.Append(n.Key.ToString("0.###", CultureInfo.InvariantCulture)).Append(':').Append(n.Value.ToString("0.###", CultureInfo.InvariantCulture));
        }
        return text.ToString();
    }

    // Joined first, then only the spans ending after the given time, and at most the latest 'most' of them.
    internal static List<KeyValuePair<double, double>> Trim(IEnumerable<KeyValuePair<double, double>> spans, double after, int most) {
        List<KeyValuePair<double, double>> kept = new List<KeyValuePair<double, double>>();
        // Joining comes before the cutoff, so a merged span is kept whole when its later part ends
        // after the cutoff.
        foreach (KeyValuePair<double, double> n in Join(spans)) if (n.Value > after) kept.Add(n);
        // Taken from the front, so the earliest spans go first and the latest 'most' stay.
        if (kept.Count > most) kept.RemoveRange(0, kept.Count - most);
        return kept;
    }

    // Spans sorted by start, merged where they touch or overlap.
    internal static List<KeyValuePair<double, double>> Join(IEnumerable<KeyValuePair<double, double>> spans) {
        List<KeyValuePair<double, double>> sorted = new List<KeyValuePair<double, double>>(spans);
        sorted.Sort((a, b) => a.Key.CompareTo(b.Key));
        List<KeyValuePair<double, double>> joined = new List<KeyValuePair<double, double>>();
        foreach (KeyValuePair<double, double> n in sorted) {
            int last = joined.Count - 1;
            // Spans that just touch, with start equal to the previous end, are merged into one.
            if (last >= 0 && n.Key <= joined[last].Value) {
                if (n.Value > joined[last].Value) joined[last] = new KeyValuePair<double, double>(joined[last].Key, n.Value);
            } else joined.Add(n);
        }
        return joined;
    }
}

// Spares pieces and crops a tame's hit: Send before the hit goes out, Land where it lands on the owner.
internal static class Spare {
    internal static bool Send(WearNTear piece, HitData hit) => Send(hit, PieceOf(piece), piece);

    // A destructible counts only when it is a crop.
    internal static bool Send(Destructible crop, HitData hit) => !IsCrop(crop) || Send(hit, SpareTarget.Crop, crop);

    internal static bool Land(WearNTear piece, ZNetView view, HitData hit) => Land(hit, PieceOf(piece), piece, view);

    internal static bool Land(Destructible crop, ZNetView view, HitData hit) =>
        !IsCrop(crop) || Land(hit, SpareTarget.Crop, crop, view);

    // With no share to let through, a spared hit is stopped before it is sent.
    private static bool Send(HitData hit, SpareTarget target, UnityEngine.Component where) {
        // With a share above zero the hit goes out and Land scales it; only a zero share stops it
        // here.
        if (Settings.SpareShare.Value > 0 || !Spares(hit, target, out Character attacker)) return true;
        Tell("stopped", attacker, where, 0);
        return false;
    }

    // On the owner a spared hit is dropped, or its damage scaled to the share.
    private static bool Land(HitData hit, SpareTarget target, UnityEngine.Component where, ZNetView view) {
        // Only the owner of a valid view decides, so each hit is judged in one place only.
        if (view == null || !view.IsValid() || !view.IsOwner() || !Spares(hit, target, out Character attacker)) return true;
        int share = Settings.SpareShare.Value;
        Tell("dropped", attacker, where, share);
        if (share <= 0) return false;
        hit.m_damage.Modify(SpareRules.Factor(share));
        return true;
    }

    // Whether this hit is one a tame is to spare this target from, by the choices in the settings.
    private static bool Spares(HitData hit, SpareTarget target, out Character attacker) {
        attacker = hit?.GetAttacker();
        if (attacker == null || target == SpareTarget.NotOurs) return false;
        bool tamed = attacker.IsTamed();
        TameInfo tame = Tames.Of(attacker);
        Character.Faction faction = attacker.GetFaction();
        SpareAttacker who = SpareRules.AttackerOf(attacker.IsPlayer(), tamed, tame.Spared, faction == Character.Faction.Players || faction == Character.Faction.PlayerSpawned);
        // Only ranged hits from a tame that has trample count as trample.
        bool rangedHit = hit.m_ranged && tame.HasTrample;
        SpareChoices choices = new SpareChoices { PlayerBuilt = Settings.SparePlayerBuilt.Value, Ships = Settings.SpareShips.Value, World = Settings.SpareWorld.Value, Crops = Settings.SpareCrops.Value, Summons = Settings.SpareSummons.Value, Trample = Settings.SpareTrample.Value, SharePercent = Settings.SpareShare.Value };
        return SpareRules.Spares(who, rangedHit, target, choices);
    }

    private static SpareTarget PieceOf(WearNTear wear) {
        // A cart counts with ships, so SpareShips decides for both.
        bool floating = wear.GetComponent<Ship>() != null || wear.GetComponent<Vagon>() != null;
        Piece piece = wear.GetComponent<Piece>();
        // A WearNTear without a Piece has creator 0 and so counts as the world's own.
        return SpareRules.PieceOf(floating, piece != null ? piece.GetCreator() : 0L);
    }

    // The prefab hashes of what every plant in the scene grows into.
    private static readonly System.Collections.Generic.HashSet<int> GrownCrops = new System.Collections.Generic.HashSet<int>();

    private static ZNetScene cropsOf;

    // A crop is a plant itself, or what any plant grows into.
    private static bool IsCrop(Destructible destructible) {
        if (destructible.GetComponent<Plant>() != null) return true;
        ZNetView view = GameHooks.DestructibleView?.Invoke(destructible);
        ZDO zdo = view != null && view.IsValid() ? view.GetZDO() : null;
        if (zdo == null) return false;
        // Built once per scene and rebuilt when the scene changes, since the prefab list belongs
        // to one scene.
        Learn();
        return GrownCrops.Contains(zdo.GetPrefab());
    }

    private static void Learn() {
        ZNetScene scene = ZNetScene.instance;
        if (scene == null || scene == cropsOf) return;
        cropsOf = scene;
        GrownCrops.Clear();
        foreach (GameObject prefab in scene.m_prefabs) {
            Plant plant = prefab != null ? prefab.GetComponent<Plant>() : null;
            if (plant != null && plant.m_grownPrefabs != null)
                foreach (GameObject grown in plant.m_grownPrefabs)
                    if (grown != null) GrownCrops.Add(grown.name.GetStableHashCode());
        }
    }

    // Logged when asked for; a share above zero says how much of the hit still lands.
    private static void Tell(string what, Character attacker, UnityEngine.Component where, int share) {
        if (!Settings.SpareLog.Value) return;
        string whose = where != null ? Utils.GetPrefabName(where.gameObject) : "?";
        string name = Utils.GetPrefabName(attacker.gameObject);
        Module.Log.LogInfo(share > 0 ? $"A hit of {name} on {whose} lands at {share}% (tames spare buildings)." : $"A hit of {name} on {whose} was {what} (tames spare buildings).");
    }
}

// E on a tame: the ground rules may skip the game's use, and the follow commands may open the tame to
// commands for this one use.
[HarmonyPatch]
internal static class InteractPatch {
    private static Tameable tameable;
    private static Humanoid user;
    private static bool skip, command;
    private static readonly Action work = Work;

    private static bool Prepare() => GameHooks.TameableInteract != null && !Broken.Is(Feature.TameInteract);

    private static System.Reflection.MethodBase TargetMethod() => GameHooks.TameableInteract;

    private static Exception Cleanup(System.Reflection.MethodBase original, Exception ex, Harmony harmony) =>
        Broken.Patching(Feature.TameInteract, typeof(InteractPatch), original, ex, harmony);

    /// <summary>
    /// __1 and __2 are the hold and alt flags; __state tells the finalizer to close commands again.
    /// </summary>
    private static bool Prefix(Tameable __instance, Humanoid __0, bool __1, bool __2, ref bool __result, out bool __state) {
        __state = false;
        if (!Parts.ModuleOn || __instance == null) return true;
        tameable = __instance; user = __0; skip = false; command = false;
        Module.Guard("E on a tame", work);
        tameable = null; user = null;
        // A skipped use reports false and the game's use never runs.
        if (skip) { __result = false; return false; }
        // Only a plain use, and only on a tame not already commandable; the finalizer closes it again.
        if (command && !__1 && !__2 && !__instance.m_commandable) {
            // Opened just for this call; the finalizer closes it even when the game's use throws.
            __instance.m_commandable = true;
            Following.Opened = __instance;
            __state = true;
        }
        return true;
    }

    private static void Work() { skip = Ground.SkipGameUse(tameable, user); command = !skip && Following.CommandsHere(tameable); }

    private static Exception Finalizer(Tameable __instance, bool __state, Exception __exception) {
        if (__state && __instance != null) { __instance.m_commandable = false; Following.Opened = null; }
        return __exception;
    }
}

// A tame's hover text, with the follow and return lines.
[HarmonyPatch]
internal static class TameHoverPatch {
    private static Tameable tameable;
    private static string text;
    private static readonly Action work = Work;

    private static bool Prepare() => GameHooks.TameableHover != null && !Broken.Is(Feature.TameHover);

    private static System.Reflection.MethodBase TargetMethod() => GameHooks.TameableHover;

    private static Exception Cleanup(System.Reflection.MethodBase original, Exception ex, Harmony harmony) =>
        Broken.Patching(Feature.TameHover, typeof(TameHoverPatch), original, ex, harmony);

    private static void Postfix(Tameable __instance, ref string __result, bool __runOriginal) {
        // Nothing is added when a prefix skipped the game's text or that text is empty.
        if (!__runOriginal || !Parts.ModuleOn || __instance == null || string.IsNullOrEmpty(__result)) return;
        tameable = __instance; text = __result;
        Module.Guard("a tame's hover text", work);
        __result = text;
        tameable = null; text = null;
    }

    private static void Work() {
        text = Ground.ReturnLine(tameable, Following.Hover(tameable, text));
    }
}

// E on a saddle: the follow and ground rules may skip it, and the riding keys may answer instead of the game.
[HarmonyPatch]
internal static class SaddleInteractPatch {
    private static Sadle saddle;
    private static Humanoid user;
    private static bool hold, alt, skip, instead, insteadResult;
    private static readonly Action work = Work;

    private static bool Prepare() => GameHooks.SadleInteract != null && !Broken.Is(Feature.SaddleInteract);

    private static System.Reflection.MethodBase TargetMethod() => GameHooks.SadleInteract;

    private static Exception Cleanup(System.Reflection.MethodBase original, Exception ex, Harmony harmony) =>
        Broken.Patching(Feature.SaddleInteract, typeof(SaddleInteractPatch), original, ex, harmony);

    private static bool Prefix(Sadle __instance, Humanoid __0, bool __1, bool __2, ref bool __result) {
        if ((!Parts.FollowOn && !Parts.KeepToGroundOn && !Parts.RideKeysOn) || __instance == null) return true;
        saddle = __instance; user = __0; hold = __1; alt = __2; skip = false; instead = false; insteadResult = false;
        Module.Guard("E on a saddle", work);
        saddle = null; user = null;
        // Skip comes before the riding keys, so a skipped saddle never gets their answer.
        if (skip) { __result = false; return false; }
        if (instead) { __result = insteadResult; return false; }
        return true;
    }

    private static void Work() {
        Tameable tame = saddle.GetTameable();
        if (Parts.FollowOn || Parts.KeepToGroundOn)
            skip = Following.SkipSaddle(saddle, user) || (tame != null && Ground.SkipGameUse(tame, user));
        if (!skip) instead = Riding.ESaddle(saddle, user, hold, alt, out insteadResult);
    }
}

// A saddle's hover text, with the follow, return and riding lines.
[HarmonyPatch]
internal static class SaddleHoverPatch {
    private static Sadle saddle;
    private static string text;
    private static readonly Action work = Work;

    private static bool Prepare() => GameHooks.SadleHover != null && !Broken.Is(Feature.SaddleHover);

    private static System.Reflection.MethodBase TargetMethod() => GameHooks.SadleHover;

    private static Exception Cleanup(System.Reflection.MethodBase original, Exception ex, Harmony harmony) =>
        Broken.Patching(Feature.SaddleHover, typeof(SaddleHoverPatch), original, ex, harmony);

    private static void Postfix(Sadle __instance, ref string __result, bool __runOriginal) {
        if (!__runOriginal || (!Parts.FollowOn && !Parts.KeepToGroundOn && !Parts.RideKeysOn) || __instance == null || string.IsNullOrEmpty(__result)) return;
        saddle = __instance; text = __result;
        Module.Guard("a saddle's hover text", work);
        __result = text;
        saddle = null; text = null;
    }

    private static void Work() {
        text = Following.SaddleHover(saddle, text);
        Tameable tame = saddle.GetTameable();
        if (tame != null) text = Ground.ReturnLine(tame, text);
        text = Riding.SaddleHover(saddle, text);
    }
}
}
