using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx.Configuration;
using UnityEngine;

namespace HouseTrained.Sounds
{

/// <summary>
/// What the settings' notes list for one kind of tame, as read from the
/// game.
/// </summary>
internal sealed class KindFacts
{
    /// <summary>Each bout the game rolls for its calm calls: its name, its
    /// interval and its chance.</summary>
    internal readonly List<(string Bout, float Interval, float Chance)>
        Idle = new List<(string Bout, float Interval, float Chance)>();
    /// <summary>The farthest the game plays each kind of its sounds, in
    /// m.</summary>
    internal readonly Dictionary<SoundWhy, float> Farthest =
        new Dictionary<SoundWhy, float>();
}

/// <summary>
/// One kind's bound knobs, by why it makes a sound. A reason without a
/// knob plays as the game made it.
/// </summary>
internal sealed class KindKnobs : IKindKnobs
{
    /// <summary>
    /// Per-reason share of calm or content calls heard, by reason. Only Calm and Content ever get
    /// an entry here.
    /// </summary>
    internal readonly Dictionary<SoundWhy, ConfigEntry<int>> Often =
        new Dictionary<SoundWhy, ConfigEntry<int>>();
    internal readonly Dictionary<SoundWhy, ConfigEntry<int>> Loud =
        new Dictionary<SoundWhy, ConfigEntry<int>>();
    internal readonly Dictionary<SoundWhy, ConfigEntry<int>> Far =
        new Dictionary<SoundWhy, ConfigEntry<int>>();

    /// <summary>
    /// A reason missing from a dictionary, or a null entry, reads as Own (100), so an unbound knob
    /// changes nothing.
    /// </summary>
    public Knobs Of(SoundWhy why) =>
        new Knobs(Value(Often, why), Value(Loud, why), Value(Far, why));

    private static int Value(Dictionary<SoundWhy, ConfigEntry<int>> knobs,
        SoundWhy why) =>
        knobs.TryGetValue(why, out var knob) && knob != null
            ? knob.Value : SoundRules.Own;
}

/// <summary>
/// The player's sound settings: Tame sounds.
/// </summary>
internal static class SoundSettings
{
    /// <summary>
    /// The config section for the master switch and the log switch; each kind gets its own section
    /// from SoundKinds.Part.
    /// </summary>
    internal const string Part = "Tame sounds";

    /// <summary>
    /// Entries are bound with a falling order, so the first one bound sorts at the top of the
    /// window.
    /// </summary>
    private const int FirstOrder = 500;

    /// <summary>Whether each kind of tame gets its own sound knobs. On out
    /// of the box.</summary>
    internal static ConfigEntry<bool> On { get; private set; }

    /// <summary>
    /// Write each changed sound to the log, for troubleshooting: the kind,
    /// why it plays and what was done, the same kind and reason again at
    /// most every 10 s. Off out of the box.
    /// </summary>
    internal static ConfigEntry<bool> Log { get; private set; }

    /// <summary>
    /// Counts down across every Bind, including each kind's, so each entry keeps its place under
    /// the ones bound before it.
    /// </summary>
    private static int order = FirstOrder;

    /// <summary>
    /// The module's settings this part binds to.
    /// </summary>
    private static DrareVex.Kit.ModuleSettings bound;

    internal static void Bind(DrareVex.Kit.ModuleSettings settings)
    {
        // Must be set before BindKinds, which returns null for every kind while this is null.
        bound = settings;
        var fold = new List<ConfigEntryBase>();
        // The fold's title entry is bound first, so it sorts above the entries it opens and
        // closes.
        var unfolded = Title(Part, "Tames' sounds", fold);

        On = Add<bool>(Part, "TameSounds", true, "Tames' sounds", fold,
            "On: each kind of tame has its own fold below (\"Sounds: " +
            "Asksvin\" and so on, the young with their grown kind), with " +
            "knobs for how many of its calm calls you hear, and how loud " +
            "and how far its sounds carry, set apart by why it makes " +
            "them: calm calls, eating, petting and love, spotting an " +
            "enemy, attacking, hurt and dying, steps. Every knob starts " +
            "at the game's own (100%), so nothing changes until you set " +
            "one. Only tamed creatures and their young; wild ones sound " +
            "as in the game. It's your own hearing: the game still makes " +
            "and sends every sound as it does, and only how each plays " +
            "for you changes, so a friend hears by his own settings. The " +
            "kinds' folds appear once you're in a world (the game's tames, " +
            "and any creature another mod lets you tame). On out of the " +
            "box.");

        // Bound after On, so it sorts just below it in the fold.
        Log = Add(Part, "TameSoundsLog", false,
            "Write changed sounds to the log", fold,
            "For troubleshooting: each tame's sound this part changed " +
            "(the kind, why, and what it did), in " +
            "BepInEx\\LogOutput.log, the same kind and reason again at " +
            "most every 10 s.");

        // The fold is registered only after both entries are added, so its list is complete when
        // it is drawn.
        Folds.Add(unfolded, fold, bound.SectionOf("General"));
    }

    /// <summary>
    /// Section name to the grown kind that holds it, kept across calls, so a later BindKinds never
    /// binds the same kind twice or lets two kinds share a section.
    /// </summary>
    private static readonly Dictionary<string, string> boundParts =
        new Dictionary<string, string>(StringComparer.Ordinal);

    /// <summary>
    /// Bind each kind's section: one fold per kind, with its knobs by why
    /// it makes sounds.
    /// </summary>
    /// <returns>The bound knobs by the kind's grown form.</returns>
    internal static Dictionary<string, KindKnobs> BindKinds(
        List<(TameKind Kind, KindFacts Facts)> kinds)
    {
        var knobs = new Dictionary<string, KindKnobs>(StringComparer.Ordinal);
        // Null before Bind has run; then the file's save setting is left as it is.
        var file = On?.ConfigFile;
        // Every new Bind would save the file on its own; hold that and
        // save the file once, when the last one is in.
        var saveOnSet = file != null && file.SaveOnConfigSet;
        // Without this, each new entry would write the whole file again, once per knob of every
        // kind.
        if (file != null) file.SaveOnConfigSet = false;
        try
        {
            foreach (var (kind, facts) in kinds)
            {
                var section = BindKind(kind, facts);
                if (section != null) knobs[kind.Adult] = section;
            }
        }
        finally
        {
            if (file != null)
            {
                // Restored in finally, so a throwing kind never leaves the file with saving
                // switched off.
                file.SaveOnConfigSet = saveOnSet;
                // Saved only if it was on and at least one kind was bound; nothing new means
                // nothing to write.
                if (saveOnSet && knobs.Count > 0) file.Save();
            }
        }
        return knobs;
    }

    private static KindKnobs BindKind(TameKind kind, KindFacts facts)
    {
        if (bound == null || kind == null || kind.Reasons.Count == 0)
            return null;
        // Two kinds whose names give the same section get "Name 2", "Name 3" and so on. A kind
        // already seen under a name stops the loop at its own section.
        var part = SoundKinds.Part(kind.Adult);
        for (var suffix = 2;
            boundParts.TryGetValue(part, out var other) && other != kind.Adult;
            suffix++) part = SoundKinds.Part(kind.Adult) + " " + suffix;
        // Reached when the loop stopped at this kind's own earlier section: it is bound already,
        // so it is skipped and gets no knobs in the result.
        if (boundParts.ContainsKey(part)) return null;
        boundParts[part] = kind.Adult;

        var knobs = new KindKnobs();
        var fold = new List<ConfigEntryBase>();
        var unfolded = Title(part, "Sounds: " + kind.Title, fold);

        // A knob is bound only for the reasons this kind has, so no empty knobs are shown. Only
        // Calm and Content get an Often knob.
        if (kind.Reasons.Contains(SoundWhy.Calm))
        {
            knobs.Often[SoundWhy.Calm] = Percent(part, "CalmOften",
                "Calm calls: how many you hear, %", fold, 0, SoundRules.MostOften,
                "The share of its calm calls (while it stands about) that " +
                "you hear. The game: " + IdleText(facts) + ". " +
                "Every player's game near it tries these calls by itself " +
                "and sends them to the players near, so with two of you " +
                "there you each hear about twice as many; this counts for " +
                "every call you hear, your game's and a friend's, and " +
                "changes nothing for anyone else. 0: none of them.");
            knobs.Loud[SoundWhy.Calm] = Loud(part, "CalmLoud",
                "Calm calls", fold, "its calm calls (and falling asleep)");
            knobs.Far[SoundWhy.Calm] = Far(part, "CalmFar",
                "Calm calls", fold, "its calm calls", Farthest(facts, SoundWhy.Calm));
        }
        if (kind.Reasons.Contains(SoundWhy.Content))
        {
            knobs.Often[SoundWhy.Content] = Percent(part, "ContentOften",
                "Eating, petting and love: how many you hear, %", fold, 0, SoundRules.MostOften,
                "The share of its sounds as it eats, is petted, is tamed " +
                "and breeds (each try with a partner near, each birth or " +
                "egg laid) that you hear. What you see with them (hearts, " +
                "crumbs) stays. 0: none of them.");
            knobs.Loud[SoundWhy.Content] = Loud(part, "ContentLoud",
                "Eating, petting and love", fold,
                "its sounds as it eats, is petted and breeds");
            knobs.Far[SoundWhy.Content] = Far(part, "ContentFar",
                "Eating, petting and love", fold,
                "its sounds as it eats, is petted and breeds",
                Farthest(facts, SoundWhy.Content));
        }
        if (kind.Reasons.Contains(SoundWhy.Alert))
        {
            knobs.Loud[SoundWhy.Alert] = Loud(part, "AlertLoud",
                "Spotting an enemy", fold,
                "the call it makes as it notices an enemy (or wakes to one): its warning");
            knobs.Far[SoundWhy.Alert] = Far(part, "AlertFar",
                "Spotting an enemy", fold, "its warning call",
                Farthest(facts, SoundWhy.Alert));
        }
        if (kind.Reasons.Contains(SoundWhy.Fight))
        {
            knobs.Loud[SoundWhy.Fight] = Loud(part, "FightLoud",
                "Attacking", fold, "its attacks (a charge, a bite, a stomp)");
            knobs.Far[SoundWhy.Fight] = Far(part, "FightFar",
                "Attacking", fold, "its attacks", Farthest(facts, SoundWhy.Fight));
        }
        if (kind.Reasons.Contains(SoundWhy.Hurt))
        {
            knobs.Loud[SoundWhy.Hurt] = Loud(part, "HurtLoud",
                "Hurt and dying", fold, "its cries when it's hurt, and as it dies");
            knobs.Far[SoundWhy.Hurt] = Far(part, "HurtFar",
                "Hurt and dying", fold, "its cries when it's hurt or dies",
                Farthest(facts, SoundWhy.Hurt));
        }
        if (kind.Reasons.Contains(SoundWhy.Moving))
        {
            knobs.Loud[SoundWhy.Moving] = Loud(part, "MovingLoud",
                "Steps and jumps", fold,
                "its steps, jumps, landings and splashes");
            knobs.Far[SoundWhy.Moving] = Far(part, "MovingFar",
                "Steps and jumps", fold, "its steps and splashes",
                Farthest(facts, SoundWhy.Moving));
        }

        // Registered after all the kind's knobs, so the fold lists every one of them.
        Folds.Add(unfolded, fold, bound.SectionOf("General"));
        return knobs;
    }

    /// <summary>
    /// 0..200, default 100. At 200 the volume is multiplied by 2.
    /// </summary>
    private static ConfigEntry<int> Loud(string part, string key, string what,
        List<ConfigEntryBase> fold, string sounds) => Percent(part, key,
        what + ": how loud, %", fold, 0, SoundRules.MostLoud,
        "How loud " + sounds + " sound, as a share of the game's volume. " +
        "0: silent. Above 100: louder, up to full volume.");

    /// <summary>
    /// 10..300. The floor of 10 matches SoundRules.LeastFar. The game's distance is shown only when
    /// known (above 0), rounded to whole metres in invariant culture, e.g. 32.6 gives "33 m".
    /// </summary>
    private static ConfigEntry<int> Far(string part, string key, string what,
        List<ConfigEntryBase> fold, string sounds, float farthest) =>
        Percent(part, key,
            what + ": how far, %", fold, SoundRules.LeastFar, SoundRules.MostFar,
            "How far " + sounds + " carry, as a share of the game's" +
            (farthest > 0f ? " (heard up to " +
                farthest.ToString("0",
                    System.Globalization.CultureInfo.InvariantCulture) + " m)"
                : string.Empty) +
            ": at 50 they fade out within half the distance, at 200 they " +
            "carry twice as far. 10 at the least.");

    /// <summary>
    /// Every knob starts at 100, the game's own, so binding one changes nothing until it is set.
    /// </summary>
    private static ConfigEntry<int> Percent(string part, string key,
        string name, List<ConfigEntryBase> fold, int least, int most,
        string description) => Add(part, key, SoundRules.Own, name, fold, description,
        new AcceptableValueRange<int>(least, most));

    /// <summary>
    /// The game's calm calls for the note: for each bout its interval, the
    /// share of the tries that are a call, and about how often one comes.
    /// </summary>
    private static string IdleText(KindFacts facts)
    {
        // Falls back to generic wording when the kind's bouts were not read.
        if (facts == null || facts.Idle.Count == 0) return "now and then";
        var lines = new List<string>();
        foreach (var row in facts.Idle)
        {
            var every = row.Item2;
            // The chance is capped at 1 for the text, the same way AverageGap caps it. E.g. a
            // chance of 1.5 shows "100%".
            var share = Math.Min(1f, row.Item3);
            // E.g. interval 5 s with chance 0.25 gives about one call every 20 s. A chance or
            // interval of 0 gives infinity, shown as "never".
            var gap = SoundRules.AverageGap(every, row.Item3);
            lines.Add(float.IsInfinity(gap) ? row.Item1 + " never" :
                row.Item1 + " every " + Number(every) + " s, and " +
                Number(share * 100f) + "% of the tries are a call: about " +
                "one every " + Number(gap) + " s");
        }
        return string.Join("; ", lines);
    }

    /// <summary>
    /// Invariant culture, so a decimal separator never turns into a comma, e.g. 12.5 rather than
    /// 12,5.
    /// </summary>
    private static string Number(float f) => f.ToString("0.#",
        System.Globalization.CultureInfo.InvariantCulture);

    private static float Farthest(KindFacts facts, SoundWhy why) =>
        facts != null && facts.Farthest.TryGetValue(why, out var far) ? far : 0f;

    /// <summary>
    /// Each entry both takes the next, lower order and joins the fold it is drawn in.
    /// </summary>
    private static ConfigEntry<T> Add<T>(string part, string key, T value,
        string name, List<ConfigEntryBase> fold, string description,
        AcceptableValueBase range = null)
    {
        var entry = bound.Bind(part, key, value, name, order--, description, range);
        fold.Add(entry);
        return entry;
    }

    /// <summary>
    /// Every section has its own "Unfolded" key, so one key name serves each fold.
    /// </summary>
    private static ConfigEntry<bool> Title(string part, string title,
        List<ConfigEntryBase> fold) => bound.Bind(part, "Unfolded", false, title,
            order--,
            "Opens and closes this part of the settings in the window. It " +
            "changes nothing else.",
            drawer: FoldDrawer.For(title, fold));
}

/// <summary>
/// One kind's knobs for one reason of its sounds, in %.
/// </summary>
internal struct Knobs
{
    /// <summary>The kind's share of its calm calls the player hears, %.
    /// Calm calls only.</summary>
    internal int Often;
    /// <summary>Its share of the game's volume for the kinds of sounds it
    /// makes, %: 0 silent, 200 double.</summary>
    internal int Loud;
    /// <summary>Its share of the game's reach for them, %: 10 at the
    /// least, 100 the game's.</summary>
    internal int Far;

    internal Knobs(int often, int loud, int far)
    {
        Often = often;
        Loud = loud;
        Far = far;
    }

    /// <summary>The game's own: every sound as it is.</summary>
    internal static Knobs Game => new Knobs(cap, cap, cap);

    /// <summary>
    /// Every knob at the game's own.
    /// </summary>
    internal bool ChangesNothing => Often == cap && Loud == cap && Far == cap;

    /// <summary>
    /// The game's own, 100, for all three knobs.
    /// </summary>
    private const int cap = SoundRules.Own;
}

/// <summary>
/// What becomes of one sound, by the knobs.
/// </summary>
internal struct SoundPlan
{
    /// <summary>Whether it plays at all.</summary>
    internal bool Sounds;
    /// <summary>The volume for it, the game's multiplied by this: 2 at
    /// Loud 200, 0 at Loud 0.</summary>
    internal float Volume;
    /// <summary>The multiplier for how far it carries: 1 the game's,
    /// floored at SoundRules.LeastFar %.</summary>
    internal float Reach;

    /// <summary>Every sound played as the game made it.</summary>
    internal static SoundPlan Game => new SoundPlan
        { Sounds = true, Volume = 1f, Reach = 1f };

    /// <summary>The game's.</summary>
    internal bool ChangesNothing => Sounds && Volume == 1f && Reach == 1f;
}

/// <summary>
/// How a tame's sound plays, by the knobs. No Unity types.
/// </summary>
internal static class SoundRules
{
    /// <summary>The game's share, %.</summary>
    internal const int Own = 100;
    /// <summary>The Often it goes to: every call heard.</summary>
    internal const int MostOften = 100;
    /// <summary>The Loud it goes to: the double.</summary>
    internal const int MostLoud = 200;
    /// <summary>The Far it's raised to at the least.</summary>
    internal const int LeastFar = 10;
    /// <summary>The Far it goes to: three times the game's reach.</summary>
    internal const int MostFar = 300;

    /// <summary>Whether a call is kept, at the kind's Often knob: every
    /// one at 100, none at 0, else the share (the roll in 0..1).</summary>
    internal static bool Kept(int often, float roll) =>
        often >= Own ? true : often <= 0 ? false : roll < often / 100f;

    /// <summary>The share of the game's volume, in multiplier terms: 0
    /// silent, the double at Loud 200.</summary>
    internal static float Volume(int loud) =>
        loud == Own ? 1f : loud > 0 ? loud / 100f : 0f;

    /// <summary>
    /// The multiplier for how far a sound carries: the game's at 100,
    /// floored at LeastFar.
    /// </summary>
    internal static float Reach(int far) =>
        far == Own ? 1f : (far < LeastFar ? LeastFar : far) / 100f;

    /// <summary>
    /// The knobs' act at one sound of one kind: with every knob at 100,
    /// or for other sounds, it plays as the game made it.
    /// </summary>
    internal static SoundPlan Plan(SoundWhy why, Knobs knobs, float roll)
    {
        // Other sounds, and kinds with every knob at 100, skip the roll entirely.
        if (why == SoundWhy.Other || knobs.ChangesNothing) return SoundPlan.Game;
        // Only Calm and Content are thinned by Often. Other reasons always play unless Loud is 0.
        var sounds = !HasOften(why) || Kept(knobs.Often, roll);
        var volume = Volume(knobs.Loud);
        return new SoundPlan
        {
            Sounds = sounds && volume > 0f,
            Volume = volume,
            Reach = Reach(knobs.Far),
        };
    }

    /// <summary>Whether the kinds' Often knobs cover sounds of this
    /// reason.</summary>
    internal static bool HasOften(SoundWhy why) =>
        why == SoundWhy.Calm || why == SoundWhy.Content;

    /// <summary>
    /// The average time between calls: the interval over the share of the
    /// tries that are a call; infinity at no calls.
    /// </summary>
    internal static float AverageGap(float interval, float chance) =>
        chance <= 0f || interval <= 0f ? float.PositiveInfinity :
        interval / Math.Min(1f, chance);

    /// <summary>
    /// A distance at a reach.
    /// </summary>
    internal static float Scaled(float distance, float reach) =>
        distance * reach;

    /// <summary>
    /// A roll in 0..1 from a key and a salt: the same for the same pair.
    /// </summary>
    internal static float RollOf(int key, int salt)
    {
        // Mixes the key with the salt multiplied by a fixed odd constant, then shifts and
        // multiplies to spread the bits. The same pair always gives the same roll.
        var h = unchecked((uint)(key ^ unchecked(salt * (int)0x9E3779B9)));
        h = unchecked((h ^ (h >> 16)) * 0x7FEB352D);
        h = unchecked((h ^ (h >> 15)) * 0x846CA68B);
        h = unchecked(h ^ (h >> 16));
        // The top 24 bits over 2^24 give a roll in [0, 1), never 1, so Often 100 keeps every call
        // even without its own check.
        return (h >> 8) / 16777216f;
    }
}
}
