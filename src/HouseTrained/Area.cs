/*
 * Gathers a snapshot of the pen's tamed animals and what surrounds them: other creatures, eggs,
 * edible ground items and heat-giving fires. These become plain records for a breeding
 * calculation, and the class then writes that calculation's results back into the scene. The
 * constructor fixes the pen, the gather reach and a random seed. Gather must run before the
 * calculation, because it fills Beings, Food and the kind tables and remembers which scene object
 * each record came from. While the calculation runs, the class answers its world questions (random
 * draws, paths to food, warmth for eggs) and caches the answers per pair or per point. Afterwards
 * WriteTames and PutIn use the stored source indices to update owned records, trim eaten food,
 * remove vanished young or eggs and spawn new ones.
 */
using System.Collections.Generic;

using UnityEngine;

namespace HouseTrained
{
    /// <summary>What is near the pen: the animals, eggs, food and fires,
    /// gathered before the calculation and written back after it.</summary>
    internal sealed class Area : IBreedWorld
    {
        /// <summary>
        /// Starting feeding, love and pregnancy per pen adult as supplied by the caller; may be
        /// null, and Gather then reads feeding time from the record instead.
        /// </summary>
        private readonly Dictionary<Character, TameStart> penStart;
        private readonly BreedCatchUp.Loaded loaded;
        /// <summary>
        /// Mixes the current UTC ticks with 32 random bits in the upper half; every Random answer
        /// for this area is drawn through it.
        /// </summary>
        private readonly ulong seed;
        /// <summary>
        /// Fixed once at construction, so a crowding range changing later does not widen an area
        /// already being worked on.
        /// </summary>
        private readonly float reach;

        /// <summary>How far past a crowding range anything is still gathered.</summary>
        private const float EXTRA_REACH = 2f;

        /// <summary>The reach of the area being worked on: at least 30,
        /// and as far as the widest crowding range plus
        /// <see cref="EXTRA_REACH"/>.</summary>
        internal static float ReachNow()
        {
            // Example: if the widest crowding range is 40 the reach is 42; if every range is null
            // or under 28 the floor of 30 stays.
            float most = 30f;
            foreach (Crowding.Kind kind in Crowding.Kinds)
                if (kind.Range != null) most = Mathf.Max(most, kind.Range.Value + EXTRA_REACH);
            return most;
        }

        /// <summary>
        /// The pen in caller order with nulls and repeats removed; penSet mirrors it for membership
        /// tests, and both are filled only in the constructor.
        /// </summary>
        private readonly List<Character> pen = new List<Character>();
        private readonly HashSet<Character> penSet = new HashSet<Character>();
        /// <summary>
        /// Pregnancy as read at gather time, kept only for pen adults that had a TameStart, so
        /// PregnanciesAsGathered can later tell whether the world moved on.
        /// </summary>
        private readonly Dictionary<Character, double> gatheredPregnant
            = new Dictionary<Character, double>();

        /// <summary>The scene objects behind the gathered beings, so that the
        /// write back returns to the object it read.</summary>
        private readonly List<Component> sources = new List<Component>();
        /// <summary>
        /// Parallel to Food: a FoodStack's Source indexes this list, letting PutIn find the drop to
        /// shrink.
        /// </summary>
        private readonly List<ItemDrop> foodDrops = new List<ItemDrop>();

        /// <summary>The fires beside the pen, with when each was burning.</summary>
        private readonly List<Fire> fires = new List<Fire>();

        /// <summary>Whether a point is under cover, asked once per distinct point.</summary>
        private readonly Dictionary<long, bool> coverSeen = new Dictionary<long, bool>();

        /// <summary>
        /// Ids start at 1 and run on from creatures into eggs; each Being's Source indexes sources.
        /// </summary>
        internal readonly List<Being> Beings = new List<Being>();
        internal readonly List<FoodStack> Food = new List<FoodStack>();
        /// <summary>
        /// Keyed by prefab name with ordinal comparison; only prefabs whose components pass the
        /// checks in KindOf, YoungOf and EggOf get an entry.
        /// </summary>
        internal readonly Dictionary<string, BreedKind> Kinds = new Dictionary<string, BreedKind>(System.StringComparer.Ordinal);
        internal readonly Dictionary<string, YoungKind> YoungKinds = new Dictionary<string, YoungKind>(System.StringComparer.Ordinal);
        internal readonly Dictionary<string, EggKind> EggKinds = new Dictionary<string, EggKind>(System.StringComparer.Ordinal);

        /// <summary>
        /// Prefabs already examined, prefixed by role ("k:", "y:", "e:"), so a prefab is inspected
        /// once per role even when it was rejected.
        /// </summary>
        private readonly HashSet<string> looked = new HashSet<string>(System.StringComparer.Ordinal);
        /// <summary>
        /// Keyed by eater id in the high 32 bits and food id in the low 32 bits.
        /// </summary>
        private readonly Dictionary<long, bool> paths = new Dictionary<long, bool>();

        internal Area(List<Character> tames, Dictionary<Character, TameStart> starts, BreedCatchUp.Loaded loaded)
        {
            reach = ReachNow();
            penStart = starts;
            this.loaded = loaded;
            foreach (Character tame in tames)
            {
                // A null entry or a second copy of the same tame is skipped, so the pen never
                // counts an animal twice.
                if (tame == null || !penSet.Add(tame)) continue;
                pen.Add(tame);
            }
            // The random value is cast through uint before shifting, so a negative draw does not
            // sign-extend into the tick bits.
            seed = (ulong)System.DateTime.UtcNow.Ticks ^ ((ulong)(uint)UnityEngine.Random.Range(int.MinValue, int.MaxValue) << 32);
        }

        /// <summary>Reads the adults and young near the pen, then the items
        /// and fires.</summary>
        internal void Gather(double from)
        {
            // Shared with GatherItems by ref, so egg ids continue after the creature ids without
            // overlap.
            int nextId = 1;
            // Guards against a character appearing twice in the global list.
            HashSet<Character> counted = new HashSet<Character>();
            foreach (Character candidate in Character.GetAllCharacters())
            {
                if (candidate == null || candidate.IsPlayer()) continue;
                if (candidate.IsDead() || !Near(candidate.transform.position, reach)) continue;
                if (!counted.Add(candidate)) continue;
                ZNetView net = candidate.GetComponent<ZNetView>();
                ZDO record = net != null && net.IsValid() ? net.GetZDO() : null;
                // A creature without a valid network record is left out, since every later read
                // and write goes through that record.
                if (record == null) continue;
                string prefab = Utils.GetPrefabName(candidate.gameObject);
                // Ownership decides two things below: whether an adult may act, and whether a
                // young one is frozen.
                bool mine = net.IsOwner();
                Being being = new Being
                {
                    Id = nextId++,
                    Prefab = prefab,
                    Spot = BreedCatchUp.SpotOf(candidate.transform.position),
                    Level = candidate.GetLevel(),
                    Tamed = candidate.IsTamed(),
                    PresentFrom = SpawnedAfter(record, from),
                };
                Vector3 facing = candidate.transform.forward;
                being.FacingX = facing.x;
                being.FacingZ = facing.z;
                Procreation procreation = candidate.GetComponent<Procreation>();
                Growup growup = candidate.GetComponent<Growup>();
                if (procreation != null)
                {
                    being.Form = Form.Adult;
                    KindOf(prefab, procreation.gameObject);
                    // Only owned, tamed pen members of a kind that passed KindOf act; other adults
                    // are still listed but do not act.
                    being.Acts = mine && being.Tamed && penSet.Contains(candidate)
                        && Kinds.ContainsKey(prefab);
                    long pregnant = record.GetLong(ZDOVars.s_pregnant, 0L);
                    // The record stores pregnancy as ticks with 0 meaning none; 0 stays 0 rather
                    // than converting to a time.
                    being.Pregnant = pregnant != 0L ? BreedCatchUp.TicksToSeconds(pregnant) : 0d;
                    being.Love = record.GetInt(ZDOVars.s_lovePoints, 0);
                    TameStart start;
                    if (penStart != null && penStart.TryGetValue(candidate, out start))
                    {
                        // Recorded only for adults with a TameStart, so PregnanciesAsGathered
                        // checks exactly these.
                        gatheredPregnant[candidate] = being.Pregnant;
                        being.LastFed = start.Fed;
                        // Start love is restored only while the pregnancy still equals its start
                        // value; otherwise the record's current love is kept.
                        if (being.Pregnant == start.Pregnant) being.Love = start.Love;
                    }
                    else
                    {
                        long fed = record.GetLong(ZDOVars.s_tameLastFeeding, 0L);
                        // No feeding on record becomes negative infinity, which Write later
                        // declines to store.
                        being.LastFed = fed != 0L ? BreedCatchUp.TicksToSeconds(fed) : double.NegativeInfinity;
                    }
                }
                else if (growup != null)
                {
                    being.Form = Form.Young;
                    YoungOf(prefab, growup.gameObject);
                    long spawned = record.GetLong(ZDOVars.s_spawnTime, 0L);
                    // A young one without a spawn time is treated as born at the start of the
                    // span.
                    being.Born = spawned != 0L ? BreedCatchUp.TicksToSeconds(spawned) : from;
                    being.Frozen = !mine;
                }
                else continue;
                // Source is taken as the index before the add, keeping Beings and sources aligned.
                being.Source = sources.Count;
                sources.Add(candidate);
                Beings.Add(being);
            }
            // Follows offspring and growth chains from the kinds just found before the items are
            // read, so eggs and food of later generations are known.
            Chain();
            GatherItems(ref nextId, from);
            GatherFires();
        }

        /// <summary>The record's spawn time when it lies after
        /// <paramref name="from"/>, otherwise negative infinity.</summary>
        private static double SpawnedAfter(ZDO record, double from)
        {
            long spawned = record.GetLong(ZDOVars.s_spawnTime, 0L);
            double at = spawned != 0L ? BreedCatchUp.TicksToSeconds(spawned) : double.NegativeInfinity;
            return at > from ? at : double.NegativeInfinity;
        }

        /// <summary>What is lying about: eggs and what the animals eat.</summary>
        private void GatherItems(ref int id, double from)
        {
            // Items are first filtered and loaded into a list, then passed over twice, once for
            // eggs and once for food.
            List<ItemDrop> near = new List<ItemDrop>();
            foreach (ItemDrop item in loaded.Items)
            {
                ZNetView net = item != null ? item.GetComponent<ZNetView>() : null;
                if (net == null || !net.IsValid()) continue;
                // Build pieces, items without shared data and anything out of reach are ignored.
                if (item.m_itemData?.m_shared == null || item.IsPiece()
                    || !Near(item.transform.position, reach)) continue;
                // Loaded before stack, quality and name are read in the passes below.
                item.Load();
                near.Add(item);
            }
            foreach (ItemDrop item in near)
            {
                EggGrow egg = item.GetComponent<EggGrow>();
                if (egg != null)
                {
                    ZNetView net = item.GetComponent<ZNetView>();
                    ZDO record = net.GetZDO();
                    string prefab = Utils.GetPrefabName(item.gameObject);
                    EggOf(prefab, item.gameObject);
                    // A grow start noted earlier for this record wins over the float stored on the
                    // record, which defaults to 0.
                    double growStart = BreedCatchUp.NotedEgg(record.m_uid, out double notedAt)
                        ? notedAt : record.GetFloat(ZDOVars.s_growStart, 0f);
                    Vector3 facing = item.transform.forward;
                    Beings.Add(new Being
                    {
                        Id = id++,
                        Source = sources.Count,
                        Prefab = prefab,
                        Form = Form.Egg,
                        Spot = BreedCatchUp.SpotOf(item.transform.position),
                        FacingX = facing.x,
                        FacingZ = facing.z,
                        Level = item.m_itemData.m_quality,
                        Stack = item.m_itemData.m_stack,
                        GrowStart = growStart,
                        Tamed = egg.m_tamed,
                        Frozen = !net.IsOwner(),
                        PresentFrom = SpawnedAfter(record, from),
                    });
                    // Added after the initializer read sources.Count, so this egg's Source points
                    // at this slot.
                    sources.Add(item);
                }
            }
            // Chained again so that egg kinds found on the ground lead to their hatchlings and
            // grown kinds, whose food then joins the eaten set.
            Chain();
            HashSet<string> eaten = new HashSet<string>(System.StringComparer.Ordinal);
            // The union of every known kind's foods, matched by shared item name.
            foreach (BreedKind kind in Kinds.Values) eaten.UnionWith(kind.Eats);
            int nextStack = 1;
            foreach (ItemDrop item in near)
            {
                ZNetView net = item.GetComponent<ZNetView>();
                string shared = item.m_itemData.m_shared.m_name;
                // Eggs are never food; only owned stacks outside tar are taken, since only owned
                // stacks can be reduced later.
                if (item.GetComponent<EggGrow>() != null || !eaten.Contains(shared)
                    || !net.IsOwner() || item.InTar()) continue;
                Food.Add(new FoodStack
                {
                    Id = nextStack++,
                    Source = foodDrops.Count,
                    Name = shared,
                    Spot = BreedCatchUp.SpotOf(item.transform.position),
                    Count = item.m_itemData.m_stack,
                });
                foodDrops.Add(item);
            }
        }

        private void GatherFires()
        {
            // Fires use a fixed 40 reach of their own, independent of the crowding reach.
            const float REACH = 40f;
            foreach (Fireplace fire in loaded.Fires)
            {
                if (fire == null || !Near(fire.transform.position, REACH)) continue;
                ZNetView net = fire.GetComponent<ZNetView>();
                ZDO record = net != null && net.IsValid() ? net.GetZDO() : null;
                if (record == null) continue;
                Fire lit = new Fire();
                foreach (EffectArea area in fire.GetComponentsInChildren<EffectArea>(true))
                {
                    Collider body = area.GetComponent<Collider>();
                    // Only effect areas flagged as heat that carry a collider count; the collider
                    // is what Heats tests points against.
                    if ((area.m_type & EffectArea.Type.Heat) != 0 && body != null) lit.Heat.Add(body);
                }
                // A fire with no heat area cannot warm an egg, so it is dropped.
                if (lit.Heat.Count == 0) continue;
                double since;
                float fuel;
                int state;
                // A noted fire state wins; otherwise the record supplies it, with last time
                // defaulting to now and state defaulting to 1.
                if (!BreedCatchUp.NotedFire(record.m_uid, out since, out fuel, out state))
                {
                    since = BreedCatchUp.TicksToSeconds(
                        record.GetLong(ZDOVars.s_lastTime, ZNet.instance.GetTime().Ticks));
                    fuel = record.GetFloat(ZDOVars.s_fuel, 0f);
                    state = record.GetInt(ZDOVars.s_state, 1);
                }
                lit.Since = since;
                // The burning flag passed in is state equal to 1.
                lit.Until = FireRules.BurnsUntil(state == 1,
                    fire.m_infiniteFuel, since, fuel, fire.m_secPerFuel);
                fires.Add(lit);
            }
        }

        /// <summary>Near any animal of the pen.</summary>
        private bool Near(Vector3 at, float within)
        {
            // True when within range of any pen animal; an empty pen makes nothing near, so
            // nothing is gathered.
            foreach (Character tame in pen)
                if (tame != null && Vector3.Distance(tame.transform.position, at) <= within) return true;
            return false;
        }

        /// <summary>Looks up what the gathered kinds turn into, and what
        /// that turns into, until nothing new is found or six passes
        /// have run.</summary>
        private void Chain()
        {
            // Stops early once a pass adds no kind; six passes at most. Example: adult to egg to
            // hatchling to grown adult finishes in a pass or two, and the next pass finds nothing
            // new.
            for (int pass = 0; pass < 6; pass++)
            {
                int before = Kinds.Count + YoungKinds.Count + EggKinds.Count;
                // The tables are copied before walking because the lookups add to them.
                foreach (BreedKind kind in new List<BreedKind>(Kinds.Values))
                {
                    if (string.IsNullOrEmpty(kind.Offspring)) continue;
                    GameObject makes = Prefab(kind.Offspring);
                    // OffspringIsItem, set in KindOf from the offspring lacking BaseAI, decides
                    // whether the offspring is looked up as an egg or as a young one.
                    if (kind.OffspringIsItem) EggOf(kind.Offspring, makes);
                    else YoungOf(kind.Offspring, makes);
                }
                foreach (YoungKind young in new List<YoungKind>(YoungKinds.Values))
                    if (!string.IsNullOrEmpty(young.Grown)) KindOf(young.Grown, Prefab(young.Grown));
                foreach (EggKind egg in new List<EggKind>(EggKinds.Values))
                    if (!string.IsNullOrEmpty(egg.Hatch)) YoungOf(egg.Hatch, Prefab(egg.Hatch));
                if (Kinds.Count + YoungKinds.Count + EggKinds.Count == before) break;
            }
        }

        private static GameObject Prefab(string name)
            => ZNetScene.instance != null ? ZNetScene.instance.GetPrefab(name) : null;

        private void KindOf(string prefab, GameObject from)
        {
            // A null prefab returns before marking, so the name stays open for a later lookup that
            // finds the prefab.
            if (from == null || !looked.Add("k:" + prefab)) return;
            Procreation p = from.GetComponent<Procreation>();
            Tameable tame = from.GetComponent<Tameable>();
            // Prefabs with separate partners, partnerless offspring, no offspring or a
            // non-positive interval get no kind, so their adults never act.
            if (p == null || tame == null || p.m_offspring == null
                || p.m_seperatePartner != null || p.m_noPartnerOffspring != null
                || p.m_updateInterval <= 0f) return;
            // May be null, in which case 0 is handed to the crowding rules in place of a
            // configured range and limit.
            Crowding.Kind crowding = Crowding.Of(prefab);
            BreedKind kind = new BreedKind
            {
                Prefab = prefab,
                Interval = p.m_updateInterval,
                Range = CrowdRules.Range(
                    crowding != null ? crowding.Range.Value : 0f, p.m_totalCheckRange),
                Most = CrowdRules.Most(
                    crowding != null ? crowding.Most.Value : 0, p.m_maxCreatures),
                PartnerRange = p.m_partnerCheckRange,
                SkipChance = p.m_pregnancyChance,
                Pregnancy = p.m_pregnancyDuration,
                LovePoints = p.m_requiredLovePoints,
                Offspring = Utils.GetPrefabName(p.m_offspring),
                OffspringIsItem = p.m_offspring.GetComponent<BaseAI>() == null,
                SpawnOffset = p.m_spawnOffsetMax > 0f
                    ? (p.m_spawnOffset + p.m_spawnOffsetMax) / 2f : p.m_spawnOffset,
                MinOffspringLevel = p.m_minOffspringLevel,
                FedDuration = tame.m_fedDuration,
            };
            kind.EggsLeftOut = kind.OffspringIsItem && Parts.EggsOn;
            MonsterAI ai = from.GetComponent<MonsterAI>();
            // Only creatures with a consume list get eating data; their foods are stored by shared
            // name to match food stacks.
            if (ai != null && ai.m_consumeItems != null)
            {
                kind.SearchRange = ai.m_consumeSearchRange;
                kind.EatInterval = ai.m_consumeSearchInterval;
                foreach (ItemDrop item in ai.m_consumeItems)
                    if (item != null && item.m_itemData?.m_shared != null)
                        kind.Eats.Add(item.m_itemData.m_shared.m_name);
            }
            Kinds[prefab] = kind;
        }

        private void YoungOf(string prefab, GameObject from)
        {
            if (from == null || !looked.Add("y:" + prefab)) return;
            Growup growup = from.GetComponent<Growup>();
            // Young with alternative grown prefabs get no kind.
            if (growup == null || growup.m_grownPrefab == null
                || (growup.m_altGrownPrefabs != null && growup.m_altGrownPrefabs.Count > 0)) return;
            Tameable grownTame = growup.m_grownPrefab.GetComponent<Tameable>();
            YoungKinds[prefab] = new YoungKind
            {
                Prefab = prefab,
                GrowTime = growup.m_growTime,
                Grown = Utils.GetPrefabName(growup.m_grownPrefab),
                InheritTame = growup.m_inheritTame,
                GrownStartsTamed = grownTame != null && grownTame.m_startsTamed,
            };
        }

        private void EggOf(string prefab, GameObject from)
        {
            if (from == null || !looked.Add("e:" + prefab)) return;
            EggGrow growth = from.GetComponent<EggGrow>();
            // An egg without a hatch prefab gets no kind.
            if (growth == null || growth.m_grownPrefab == null) return;
            EggKinds[prefab] = new EggKind
            {
                Prefab = prefab,
                GrowTime = growth.m_growTime,
                Hatch = Utils.GetPrefabName(growth.m_grownPrefab),
                Tamed = growth.m_tamed,
                NeedsFire = growth.m_requireNearbyFire,
                NeedsRoof = growth.m_requireUnderRoof,
                Cover = growth.m_requireCoverPercentige,
            };
        }

        // -------------------------------------------------- IBreedWorld ---

        public double Random(int being, long draw) => BreedRandom.Of(seed, being, draw);

        /// <summary>Whether no fence stands between the eater and the food,
        /// asked once per pair.</summary>
        public bool Pathable(Being eater, FoodStack food)
        {
            // Ids are positive, so the shifted eater id and the food id never overlap in the key.
            long key = ((long)eater.Id << 32) | (uint)food.Id;
            bool pathable;
            if (!paths.TryGetValue(key, out pathable))
            {
                Vector3 a = BreedCatchUp.PointOf(eater.Spot);
                Vector3 b = BreedCatchUp.PointOf(food.Spot);
                // Computed once per eater and food pair and cached, so repeated questions during
                // the calculation reuse it.
                pathable = !Walls.FenceBetween(a, a.y, b, b.y);
                paths[key] = pathable;
            }
            return pathable;
        }

        /// <summary>Until when a point stays warm, off the fires burning at
        /// <paramref name="from"/>; NaN where the egg cannot grow.</summary>
        public double WarmUntil(Spot at, EggKind egg, double from)
        {
            Vector3 point = BreedCatchUp.PointOf(at);
            // Roof is checked first; NaN tells the caller the egg cannot grow here at all.
            if (egg.NeedsRoof && !Covered(point, egg.Cover)) return double.NaN;
            // An egg that needs no fire is warm forever once any roof need is met.
            if (!egg.NeedsFire) return double.PositiveInfinity;
            double until = double.NaN;
            foreach (Fire fire in fires)
            {
                if (!FireRules.Burning(fire.Since, fire.Until, from)) continue;
                if (!Heats(fire, point)) continue;
                // Keeps the latest end among fires burning at from that heat the point. Example:
                // two heating fires ending at 200 and 350 give 350; none gives NaN.
                if (double.IsNaN(until) || fire.Until > until) until = fire.Until;
            }
            return until;
        }

        private bool Covered(Vector3 point, double need)
        {
            // Quantises to quarter units so nearby points share one cover check. Example: (1.1, 0,
            // 2.0) becomes 4, 0 and 8.
            long key = (((long)Mathf.RoundToInt(point.x * 4f)) << 40)
                ^ (((long)Mathf.RoundToInt(point.y * 4f)) << 20)
                ^ (long)Mathf.RoundToInt(point.z * 4f);
            bool under;
            if (!coverSeen.TryGetValue(key, out under))
            {
                Cover.GetCoverForPoint(point, out float percent, out bool has, 0.1f);
                // Under cover only when cover was found and its percentage meets the egg's
                // requirement.
                under = has && percent >= need;
                coverSeen[key] = under;
            }
            return under;
        }

        private static bool Heats(Fire fire, Vector3 point)
        {
            foreach (Collider area in fire.Heat)
                if (area != null && FireRules.Inside(area, point, 0.5f)) return true;
            return false;
        }

        /// <summary>Whether the pregnancies gathered are what the world says now.</summary>
        internal bool PregnanciesAsGathered()
        {
            // Builds parallel lists of gathered and current pregnancy, skipping characters whose
            // record is no longer valid, and lets CatchUpHold judge them.
            List<double> gathered = new List<double>();
            List<double> now = new List<double>();
            foreach (KeyValuePair<Character, double> mine in gatheredPregnant)
            {
                ZNetView net = mine.Key != null ? mine.Key.GetComponent<ZNetView>() : null;
                if (net == null || !net.IsValid()) continue;
                long pregnant = net.GetZDO().GetLong(ZDOVars.s_pregnant, 0L);
                gathered.Add(mine.Value);
                now.Add(pregnant != 0L ? BreedCatchUp.TicksToSeconds(pregnant) : 0d);
            }
            return CatchUpHold.StillAsGathered(gathered, now);
        }

        // --------------------------------------------------- write back ---

        /// <summary>Writes the feeding, love and pregnancy of the adults this
        /// side owns back to their records.</summary>
        internal void WriteTames(BreedResult result, long nowTicks)
        {
            foreach (Being being in result.Beings)
            {
                // Only adults that acted, still exist and have a source are written.
                if (being.Source < 0 || being.Gone || being.Form != Form.Adult || !being.Acts) continue;
                ZNetView net = sources[being.Source] != null ? sources[being.Source].GetComponent<ZNetView>() : null;
                // Ownership is checked again, as it may have changed since Gather.
                if (net == null || !net.IsValid() || !net.IsOwner()) continue;
                ZDO record = net.GetZDO();
                long was = record.GetLong(ZDOVars.s_tameLastFeeding, 0L);
                // Reconciles the computed meal time with what the record holds now before writing.
                being.LastFed = BreedPlan.MealToWrite(being.LastFed,
                    was != 0L ? BreedCatchUp.TicksToSeconds(was) : double.NegativeInfinity);
                Write(record, being, nowTicks);
            }
        }

        internal void PutIn(BreedResult result)
        {
            // Takes what was eaten off the food stacks.
            foreach (FoodStack stack in Food)
            {
                if (stack.Eaten <= 0) continue;
                ItemDrop held = foodDrops[stack.Source];
                ZNetView net = held != null ? held.GetComponent<ZNetView>() : null;
                if (net == null || !net.IsValid() || !net.IsOwner()) continue;
                held.Load();
                // Example: a stack of 5 with 2 eaten becomes 3; with 5 or more eaten it is
                // destroyed.
                int remaining = held.m_itemData.m_stack - stack.Eaten;
                if (remaining <= 0) net.Destroy();
                else held.SetStack(remaining);
            }

            // Removes the young and eggs that are gone, then places what
            // the calculation made.
            HashSet<Being> fell = new HashSet<Being>();
            foreach (Being being in result.Beings)
            {
                // Gone beings without a source were never in the scene and need no removal.
                if (being.Source < 0 || !being.Gone) continue;
                if (TakeAway(being)) fell.Add(being);
            }
            // Falls back to 0 ticks when no network instance exists.
            long now = ZNet.instance != null ? ZNet.instance.GetTime().Ticks : 0L;
            // The beings actually removed are handed to ToPutIn so it can take them into account
            // when choosing what to place.
            foreach (Being being in BreedPlan.ToPutIn(result.Beings, fell.Contains))
                New(being, now);
        }

        /// <summary>Destroys a young animal or a single egg that is gone,
        /// where this side owns it.</summary>
        private bool TakeAway(Being being)
        {
            Component scene = sources[being.Source];
            ZNetView net = scene != null ? scene.GetComponent<ZNetView>() : null;
            if (net == null || !net.IsValid() || !net.IsOwner()) return false;
            // A young one goes only if it still grows; an egg only if it is a single item, so a
            // stack of several eggs is never destroyed whole.
            bool goes = being.Form == Form.Young
                ? scene.GetComponent<Growup>() != null
                : scene.GetComponent<EggGrow>() != null && EggOfOne(scene);
            if (!goes) return false;
            net.Destroy();
            return true;
        }

        private static bool EggOfOne(Component source)
        {
            // The source may already be the drop or may carry it as a component.
            ItemDrop item = source as ItemDrop ?? source.GetComponent<ItemDrop>();
            if (item == null) return false;
            item.Load();
            return item.m_itemData.m_stack == 1;
        }

        private static void Write(ZDO record, Being being, long nowTicks)
        {
            // Negative infinity is never written, leaving the record's feeding time as it was.
            if (!double.IsNegativeInfinity(being.LastFed))
                record.Set(ZDOVars.s_tameLastFeeding, BreedCatchUp.SecondsToTicks(being.LastFed));
            record.Set(ZDOVars.s_lovePoints, being.Love, false);
            // Not pregnant is stored as 0 ticks, matching how Gather reads it.
            record.Set(ZDOVars.s_pregnant, being.Pregnant > 0d ? BreedCatchUp.SecondsToTicks(being.Pregnant) : 0L);
            record.Set(BreedCatchUp.StampHash, nowTicks);
        }

        private static void New(Being being, long nowTicks)
        {
            GameObject kind = Prefab(being.Prefab);
            // An unknown prefab spawns nothing.
            if (kind == null) return;
            Vector3 at = BreedCatchUp.PointOf(being.Spot);
            // Stays where it came from when a wall stands between there and here.
            if (being.HasFrom)
            {
                Vector3 origin = BreedCatchUp.PointOf(being.From);
                // When a wall stands between origin and target, the new object spawns at its
                // origin instead.
                if (Walls.BetweenSpots(origin, at, Mathf.Min(origin.y, at.y), 1.5f)) at = origin;
            }
            Vector3 heading = new Vector3((float)being.FacingX, 0f, (float)being.FacingZ);
            Quaternion turn = heading.sqrMagnitude > 1e-6f
                ? Quaternion.LookRotation(heading.normalized, Vector3.up) : Quaternion.identity;
            GameObject made = Object.Instantiate(kind, at, turn);
            ZNetView net = made.GetComponent<ZNetView>();
            ZDO record = net != null && net.IsValid() ? net.GetZDO() : null;
            // Young get their birth time and adults their Since as spawn time, only when Since is
            // positive; eggs are skipped.
            if (record != null && being.Since > 0d && being.Form != Form.Egg)
                record.Set(ZDOVars.s_spawnTime, BreedCatchUp.SecondsToTicks(
                    being.Form == Form.Young ? being.Born : being.Since));
            if (being.Form == Form.Egg)
            {
                made.GetComponent<ItemDrop>()?.SetQuality(being.Level);
                // Grow start is set only when positive, and stored as a float.
                if (record != null && being.GrowStart > 0d)
                    record.Set(ZDOVars.s_growStart, (float)being.GrowStart);
                return;
            }
            Character character = made.GetComponent<Character>();
            if (character == null) return;
            character.SetTamed(being.Tamed);
            character.SetLevel(being.Level);
            // Only beings marked as having grown are passed to UnstickNew at their spawn point.
            if (being.Grew) Pens.UnstickNew(character, at);
            // New adults carry the computed feeding, love and pregnancy.
            if (record != null && being.Form == Form.Adult) Write(record, being, nowTicks);
        }

        // ...................................................................
        private sealed class Fire
        {
            /// <summary>
            /// When the fire was last seen burning, in seconds; Until is when BurnsUntil says it
            /// stops.
            /// </summary>
            internal double Since;
            internal double Until;
            internal readonly List<Collider> Heat = new List<Collider>();
        }
    }

    /// <summary>An adult's feeding, love and pregnancy as they stood at the start.</summary>
    internal sealed class TameStart
    {
        /// <summary>
        /// Pregnant is compared exactly against the gathered value to decide whether start love
        /// still applies.
        /// </summary>
        internal double Fed;
        internal int Love;
        internal double Pregnant;
    }
}
