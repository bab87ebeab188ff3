using System;
using System.Collections.Generic;
using System.Text;
using UnityEngine;

namespace HouseTrained.Sounds
{
    /// <summary>
    /// Shared state for tames' sounds. It is rescanned from the scene's builds and read by the
    /// hooks each time a sound is made, footsteps included.
    /// </summary>
    internal static class TameSounds
    {
        private const float LogEvery = 10f;
        internal static bool On;
        private static ZNetScene scanned;
        private static int scannedSize;
        private static float nextLook;
        private const float LookEvery = 5f;
        private static bool failed;

        /// <summary>
        /// Runs a step of this feature. After the first exception every later call does nothing and
        /// On stays false, so a repeating error is logged only once and the game keeps its own
        /// sounds.
        /// </summary>
        internal static void Guard(string task, Action work)
        {
            if (failed) return;
            try { work(); }
            catch (Exception error)
            {
                failed = true;
                On = false;
                Module.Warn("House Trained's tames' sounds stopped after an error while " + task
                            + ": tames sound as in the game "
                            + string.Format("until the game is started again. The rest of House Trained is not affected.\n{0}", error));
            }
        }
        internal static void Off() { On = false; }

        // Each round, before anything plays: whether the mod and this choice are on, and where each kind gets
        // its sounds from (rescanned only when the world's builds change).
        internal static void Tick()
        {
            // On is worked out again each round, so it follows the settings, but once failed is
            // set it stays false.
            On = !failed && Module.IsOn && SoundSettings.On != null && SoundSettings.On.Value;
            ZNetScene scene = ZNetScene.instance;
            // With no scene the scan is forgotten, so the next scene is always scanned.
            if (scene == null) { scanned = null; return; }
            // The size check runs at most once every LookEvery (5) seconds per scene and waits for
            // a local player, since prefabs can still be registering before then.
            if (Player.m_localPlayer == null || (scene == scanned && Time.time < nextLook)) return;
            nextLook = Time.time + LookEvery;
            int size = ListSize(scene);
            // The total count of prefabs, items and status effects stands in for "the builds
            // changed". The same scene with an unchanged total is not rescanned.
            if (scene == scanned && size == scannedSize) return;
            scanned = scene;
            scannedSize = size;
            Guard("finding the kinds of tame and their sounds", () => Scan(scene));
        }

        private static void Scan(ZNetScene scene)
        {
            var records = new List<CreatureRecord>();
            var listed = new List<GameObject>(scene.m_prefabs);
            listed.AddRange(scene.m_nonNetViewPrefabs);
            foreach (GameObject candidate in listed)
            {
                var npc = candidate != null ? candidate.GetComponent<Character>() : null;
                // Players are never a tame kind, even though they are Characters.
                if (npc == null || npc is Player) continue;
                var tameable = candidate.GetComponent<Tameable>();
                records.Add(new CreatureRecord { Name = candidate.name,
                    Tameable = SoundKinds.PlayerCanTame(tameable != null, tameable != null ? tameable.m_unsummonDistance : 0f),
                    GrowsInto = GrowsInto(candidate.GetComponent<Growup>()),
                    Shown = Localization.instance != null ? Localization.instance.Localize(npc.m_name) : npc.m_name });
            }
            // kindOf maps each creature's prefab name, young ones included, to the name of its
            // kind.
            List<TameKind> kinds = SoundKinds.Group(records, out var kindOf);

            // Every built thing that uses a sound: a tame kind's own sounds by their reason, everything else's
            // (and the status effects') as other uses.
            var users = new Dictionary<int, List<(string, SoundWhy)>>();
            // The user names of other uses are prefixed "other:" or "status:". This keeps them
            // from ever matching a kind in kindOf, so they can't make a sound markable.
            foreach (GameObject user in listed)
            {
                if (user == null) continue;
                string name = user.name, other = "other:" + name;
                // The lists already counted as a kind's own sounds. The catch-all pass below skips
                // them so the same list isn't recorded again with no reason.
                var classified = new HashSet<EffectList>();
                var npc = user.GetComponent<Character>();
                if (npc != null && kindOf.ContainsKey(name))
                {
                    SoundLists.Own(npc, (list, why) =>
                    {
                        if (list == null) return;
                        classified.Add(list);
                        Use(users, list, name, why);
                    });
                    if (npc is Humanoid roving)
                        SoundLists.Attacks(roving, list => Use(users, list, name, SoundWhy.Fight));
                }
                SoundUses.OfPrefab(user, list =>
                {
                    if (!classified.Contains(list)) Use(users, list, other, SoundWhy.None);
                }, go => UseObject(users, go, other));
            }
            if (ObjectDB.instance != null)
                foreach (StatusEffect deed in ObjectDB.instance.m_StatusEffects)
                {
                    if (deed == null) continue;
                    string other = "status:" + deed.name;
                    SoundUses.OfObject(deed, list => Use(users, list, other, SoundWhy.None),
                                       go => UseObject(users, go, other));
                }

            // Only sounds some tame kind uses can be marked; for those, the kind and reasons a guess would pick.
            var markable = new HashSet<int>();
            // A sound hash appears here only when SoundCopies.Guessable finds a single kind and
            // its reasons. Other markable sounds are tweaked only when they come marked.
            var guessed = new Dictionary<int, (string Kind, List<SoundWhy> Reasons)>();
            Func<string, string> kindOfName = name => kindOf.TryGetValue(name, out string kind) ? kind : null;
            foreach (KeyValuePair<int, List<(string, SoundWhy)>> sound in users)
            {
                bool ownedByATameKind = false;
                foreach ((string user, SoundWhy _) in sound.Value)
                    ownedByATameKind |= kindOfName(user) != null;
                // A sound that only non-tame users play is never marked or tweaked.
                if (!ownedByATameKind) continue;
                markable.Add(sound.Key);
                if (SoundCopies.Guessable(sound.Value, kindOfName, out string kind, out List<SoundWhy> reasons))
                    guessed[sound.Key] = (kind, reasons);
            }

            var reads = new StringBuilder();
            var fresh = new List<(TameKind, KindFacts)>();
            foreach (TameKind kind in kinds)
            {
                KindFacts facts = Read(scene, kind);
                // Knobs are bound once per adult kind name and kept across rescans. Only kinds
                // seen for the first time are handed to BindKinds, so existing settings are never
                // bound twice.
                if (!knobsOf.ContainsKey(kind.Adult)) fresh.Add((kind, facts));
                reads.Append(reads.Length > 0 ? ", " : string.Empty).Append(kind.Title);
                if (kind.Young.Count > 0) reads.Append(" (and ").Append(string.Join(", ", kind.Young)).Append(')');
                if (kind.Reasons.Count == 0) reads.Append(" (no sounds)");
            }
            // Only kinds that have no knobs yet are bound to the settings.
            foreach (KeyValuePair<string, KindKnobs> bound in SoundSettings.BindKinds(fresh))
                knobsOf[bound.Key] = bound.Value;

            var dials = new Dictionary<string, IKindKnobs>(StringComparer.Ordinal);
            foreach (KeyValuePair<string, KindKnobs> knobs in knobsOf)
                dials[knobs.Key] = knobs.Value;
            var kindByHash = new Dictionary<int, string>();
            var hashOfKind = new Dictionary<string, int>(StringComparer.Ordinal);
            foreach (TameKind kind in kinds)
            {
                int hash = kind.Adult.GetStableHashCode();
                // A hash of 0 means "no kind" in the marks that Handle writes and Copied reads, so
                // a kind whose name hashes to 0 is left out and its tames' sounds go unmarked.
                if (hash == 0) continue;
                kindByHash[hash] = kind.Adult;
                hashOfKind[kind.Adult] = hash;
            }
            // All the new tables are built first and only then swapped in. Hooks running between
            // scans always see one complete set.
            table = new SoundTable(kindOf, dials);
            TameSounds.kindByHash = kindByHash;
            TameSounds.hashOfKind = hashOfKind;
            TameSounds.markable = markable;
            TameSounds.guessed = guessed;

            Module.Log.LogInfo(string.Format("Tames' sounds: {0} kinds of tame in this world: {1}.", kinds.Count, reads));
        }

        private static int ListSize(ZNetScene scene)
        {
            // This is the change signal that Tick compares. It must count the same lists that a
            // scan depends on.
            int size = scene.m_prefabs.Count + scene.m_nonNetViewPrefabs.Count;
            if (ObjectDB.instance != null)
                size += ObjectDB.instance.m_items.Count + ObjectDB.instance.m_StatusEffects.Count;
            return size;
        }

        private static string[] GrowsInto(Growup growup)
        {
            var grownInto = new List<string>();
            if (growup != null)
            {
                if (growup.m_grownPrefab != null) grownInto.Add(growup.m_grownPrefab.name);
                if (growup.m_altGrownPrefabs != null)
                    foreach (Growup.GrownEntry alternative in growup.m_altGrownPrefabs)
                        if (alternative?.m_prefab != null) grownInto.Add(alternative.m_prefab.name);
            }
            return grownInto.ToArray();
        }

        // A networked object that plays a sound counts as a use of that sound by the user.
        private static void UseObject(Dictionary<int, List<(string, SoundWhy)>> users, GameObject sound, string user)
        {
            if (sound != null && sound.GetComponent<ZNetView>() != null && SoundApply.HasSound(sound))
                Add(users, Utils.GetPrefabName(sound).GetStableHashCode(), user, SoundWhy.None);
        }

        private static void Add(Dictionary<int, List<(string Name, SoundWhy Why)>> users, int hash, string user, SoundWhy why)
        {
            if (!users.TryGetValue(hash, out var names)) { names = new List<(string, SoundWhy)>(); users[hash] = names; }
            // The same user and reason is kept once per sound, even when several lists name it.
            if (!names.Contains((user, why))) names.Add((user, why));
        }

        private static void Use(Dictionary<int, List<(string Name, SoundWhy Why)>> users, EffectList list, string user, SoundWhy why)
        {
            SoundLists.Prefabs(list, sound =>
            {
                // Only networked prefabs that carry an audio source are kept. Only these can
                // arrive at other players' games and carry a mark.
                if (sound.GetComponent<ZNetView>() == null || !SoundApply.HasSound(sound)) return;
                Add(users, Utils.GetPrefabName(sound).GetStableHashCode(), user, why);
            });
        }

        // What a kind and its young sound like: the reasons they make sounds for, how far each carries, and
        // their idle calls.
        private static KindFacts Read(ZNetScene scene, TameKind kind)
        {
            var facts = new KindFacts();
            var inKind = new List<string> { kind.Adult };
            inKind.AddRange(kind.Young);
            foreach (string name in inKind)
            {
                GameObject prefab = scene.GetPrefab(name);
                var npc = prefab != null ? prefab.GetComponent<Character>() : null;
                if (npc == null) continue;
                SoundLists.Own(npc, (list, why) => SoundLists.Prefabs(list, sound => Note(sound, why, kind, facts)));
                if (npc is Humanoid roving)
                    SoundLists.Attacks(roving, list => SoundLists.Prefabs(list, sound => Note(sound, SoundWhy.Fight, kind, facts)));
                SoundLists.Steps(npc, step => Note(step, SoundWhy.Moving, kind, facts));
                var ai = prefab.GetComponent<BaseAI>();
                bool calls = false;
                // A kind counts as calling only if its idle list has a prefab that makes a sound.
                // In that case ai is not null, because a null list yields no prefabs.
                SoundLists.Prefabs(ai != null ? ai.m_idleSound : null, sound => calls |= SoundApply.HasSound(sound));
                if (calls)
                {
                    string who = name == kind.Adult ? "it tries" : kind.Young.Count > 1 ? "its young " + name + " try" : "its young try";
                    facts.Idle.Add((who, ai.m_idleSoundInterval, ai.m_idleSoundChance));
                }
            }
            return facts;
        }

        private static void Note(GameObject sound, SoundWhy why, TameKind kind, KindFacts facts)
        {
            if (!SoundApply.HasSound(sound)) return;
            kind.Reasons.Add(why);
            float reach = SoundApply.Farthest(sound);
            // The longest reach seen is kept for each reason across the adult and its young.
            if (!facts.Farthest.TryGetValue(why, out float before) || reach > before) facts.Farthest[why] = reach;
        }

        // ---- Marking and tweaking the sounds a tame makes ---------------------------------------------

        // Sounds an effect list has just made: a tagged list names its creature; otherwise an attack by a
        // creature of a known kind, other than the local player, counts as a fight sound.
        internal static void Made(EffectList list, GameObject[] made, ZDOID named)
        {
            // A tagged list goes to its owner whatever the owner's kind. An untagged list counts
            // only as an attack by a known kind that is not the local player.
            if (made == null || made.Length == 0) return;
            SoundBook.Tag tag = SoundBook.Find(list);
            if (tag != null) Handle(tag.Owner, tag.Why, made);
            else if (named != ZDOID.None && ZNetScene.instance != null
                     && (Player.m_localPlayer == null || named != Player.m_localPlayer.GetZDOID()))
            {
                GameObject at = ZNetScene.instance.FindInstance(named);
                Character npc = at != null ? at.GetComponent<Character>() : null;
                if (npc == null || table.KindOf(SoundBook.PrefabOf(npc)) == null || !SoundBook.IsAttack(list, npc)) return;
                Handle(npc, SoundWhy.Fight, made);
            }
        }

        // A tame's footstep sounds are the last ones queued; they are tweaked here.
        internal static void Stepped(FootStep foot, FootStep.StepEffect effect)
        {
            var wished = SoundHooks.StepInstances;
            int number = effect?.m_effectPrefabs?.Length ?? 0;
            if (wished == null || number == 0 || wished.Count == 0) return;
            Character npc = SoundBook.StepOwner(foot);
            if (npc == null || !npc.IsTamed()) return;
            string kind = table.KindOf(SoundBook.PrefabOf(npc));
            if (kind == null) return;
            SoundPlan plan = SoundRules.Plan(SoundWhy.Moving, table.ForKind(kind, SoundWhy.Moving), 0f);
            if (plan.ChangesNothing) return;
            // The step's prefabs are taken to be the last number entries of StepInstances. For
            // example, with 5 instances and 2 prefabs, entries 3 and 4 (counting from 0) are
            // tweaked.
            int first = wished.Count - number, taken = 0;
            bool marked = false;
            foreach (GameObject made in wished)
                if (taken++ >= first) marked |= SoundApply.Apply(made, plan);
            if (marked) Tell(kind, SoundWhy.Moving, plan, here: true);
        }

        // A sound that arrives from elsewhere: a marked one is tweaked as its mark says, with the roll it was
        // marked with; an unmarked one by a guess, if a creature of the guessed kind is near.
        internal static void Copied(ZDO zdo, GameObject go)
        {
            if (go == null || zdo == null) return;
            int prefab = zdo.GetPrefab();
            // A cheap filter first. Prefabs that no tame kind uses are never read for a mark.
            if (!markable.Contains(prefab)) return;
            SoundWhy mark = SoundApply.ReadMark(zdo, out int kindHash, out int saved);
            if (mark != SoundWhy.None)
            {
                // A mark whose kind hash is 0 (a sound from an untamed creature) or is unknown
                // here is left alone.
                if (kindHash != 0 && kindByHash.TryGetValue(kindHash, out string kind))
                    Apply(kind, mark, table.ForKind(kind, mark), new[] { go }, SoundRules.RollOf(saved, salt),
                          here: false);
            }
            else if (guessed.TryGetValue(prefab, out var guess) && Nearest(go.transform.position, guess.Kind))
            {
                // Several candidate reasons are merged into one set of knobs and reported as
                // Distance. A single reason is used as it is.
                SoundWhy reason = guess.Reasons[0];
                Knobs knobs = guess.Reasons.Count == 1 ? table.ForKind(guess.Kind, reason)
                            : SoundCopies.Combined(guess.Reasons, why => table.ForKind(guess.Kind, why));
                Apply(guess.Kind, guess.Reasons.Count == 1 ? reason : SoundWhy.Distance, knobs,
                      new[] { go }, (float)roll.NextDouble(), here: false);
            }
        }

        // Whether a creature of this kind is close enough to the place to have made the sound.
        private static bool Nearest(Vector3 at, string kind)
        {
            near.Clear();
            foreach (Character body in Character.GetAllCharacters())
                if (body != null && !(body is Player) && table.KindOf(SoundBook.PrefabOf(body)) == kind)
                {
                    float distance = SoundCopies.FromBody(Vector3.Distance(body.GetCenterPoint(), at), body.GetRadius());
                    // Only bodies within 4 units of their surface count, after FromBody takes
                    // their radius into account.
                    if (distance <= 4f) near.Add((distance, body.IsTamed()));
                }
            bool found = SoundCopies.Pick(near) >= 0;
            near.Clear();
            return found;
        }

        // Marks the sounds a creature made with their reason, its kind (tames only) and a roll, and tweaks
        // them here if it is tamed.
        private static void Handle(Character creature, SoundWhy why, GameObject[] made)
        {
            if (creature == null || why == SoundWhy.None || made == null) return;
            string kind = table.KindOf(SoundBook.PrefabOf(creature));
            if (kind == null) return;
            bool tamed = creature.IsTamed();
            // Untamed creatures' sounds are still marked, with kind hash 0. Other games then know
            // these sounds are not to be guessed at.
            int kindHash = tamed && hashOfKind.TryGetValue(kind, out int hash) ? hash : 0;
            // A single seed is shared by every sound this call makes, so remote games roll them
            // alike.
            int seed = roll.Next();
            foreach (GameObject sound in made)
                if (SoundApply.HasSound(sound)) SoundApply.Mark(sound, why, kindHash, seed);
            if (tamed) Apply(kind, why, table.ForKind(kind, why), made, (float)roll.NextDouble(), here: true);
        }

        private static void Apply(string kind, SoundWhy why, Knobs knobs, GameObject[] made, float rolled, bool here)
        {
            SoundPlan plan = SoundRules.Plan(why, knobs, rolled);
            if (plan.ChangesNothing) return;
            bool changed = false;
            foreach (GameObject sound in made)
                changed |= SoundApply.Apply(sound, plan);
            if (changed) Tell(kind, why, plan, here);
        }

        private static void Tell(string kind, SoundWhy why, SoundPlan plan, bool here)
        {
            if (SoundSettings.Log == null || !SoundSettings.Log.Value) return;
            string key = kind + "/" + why + "/" + here;
            float now = Time.time;
            // Logged at most once per LogEvery (10) seconds for each kind, reason and origin.
            if (lastLog.TryGetValue(key, out float last) && now - last < LogEvery) return;
            lastLog[key] = now;
            string how = !plan.Sounds ? "not played here"
                       : string.Format("at {0:0}% volume, carrying {1:0}% as far", plan.Volume * 100f, plan.Reach * 100f);
            Module.Log.LogInfo(string.Format("Tames' sounds: a tamed {0}'s {1} sound ({2}) {3}.", kind, why,
                                             here ? "made by this game" : "sent by another player's game", how));
        }

        // The knobs bound for each kind, and the table the sounds are looked up in.
        private static readonly Dictionary<string, KindKnobs> knobsOf = new Dictionary<string, KindKnobs>(StringComparer.Ordinal);
        private static SoundTable table = SoundTable.Empty;

        private static Dictionary<int, string> kindByHash = new Dictionary<int, string>();

        // The other way round: each kind's name hash, written into the marks of its tames' sounds.
        private static Dictionary<string, int> hashOfKind = new Dictionary<string, int>(StringComparer.Ordinal);

        // The sounds a tame kind uses, and for those the kind and the reasons a guess would pick from. Both
        // are rebuilt with each scan.
        private static HashSet<int> markable = new HashSet<int>();

        private static Dictionary<int, (string Kind, List<SoundWhy> Reasons)> guessed
            = new Dictionary<int, (string Kind, List<SoundWhy> Reasons)>();

        // When each kind of message was last logged, so the log isn't flooded.
        private static readonly Dictionary<string, float> lastLog = new Dictionary<string, float>(StringComparer.Ordinal);

        // The scratch for Nearest, and the rolls: a fresh seed once a session, and a salt of its own for rolls
        // read back from marks.
        private static readonly List<(float Distance, bool Tamed)> near = new List<(float, bool)>();
        private static readonly System.Random roll = new System.Random();
        private static readonly int salt = new System.Random().Next();
    }
}
