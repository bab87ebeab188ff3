using System;
using System.Collections.Generic;

namespace HouseTrained
{
    /// <summary>
    /// The breeding catch-up worked out: the span from <c>from</c> to <c>end</c> played as a list
    /// of events in time order. An adult of a breeding kind that this game runs eats when hungry
    /// (food of its kind within its search range that it can walk to), and at each of its updates
    /// (unless the update is skipped by its chance) gains love while fed, with a partner beside it
    /// and the place not crowded, becomes pregnant at enough love and gives birth once the
    /// pregnancy has run. Young grow up after their time; eggs warm while a fire burns by them
    /// under a roof, and hatch after theirs. Timers count only play, not the skipped spans of sleep.
    /// The same beings, food and draws always give the same result.
    /// </summary>
    internal sealed class BreedSim
    {
        private enum Act { Update, Eat, GrowUp, Warm, Hatch }

        private readonly struct Event
        {
            internal readonly double At;
            internal readonly long Order;
            internal readonly Act Act;
            internal readonly Being Being;

            internal Event(double at, long order, Act act, Being being)
            {
                At = at;
                Order = order;
                Act = act;
                Being = being;
            }
        }

        private sealed class ByTime : IComparer<Event>
        {
            public int Compare(Event a, Event b)
            {
                int time = a.At.CompareTo(b.At);
                return time != 0 ? time : a.Order.CompareTo(b.Order);
            }
        }

        private readonly SortedSet<Event> events = new SortedSet<Event>(new ByTime());
        private readonly double end;
        private readonly List<Being> beings;
        private readonly List<FoodStack> food;
        private readonly Dictionary<string, BreedKind> kinds;
        private readonly Dictionary<string, YoungKind> youngKinds;
        private readonly Dictionary<string, EggKind> eggKinds;
        private readonly IBreedWorld world;
        private readonly int mostNew;
        private readonly BreedOptions options;
        private long order;
        private int made;
        private int nextId;

        /// <summary>What came of it so far, and in full once Step says it is done.</summary>
        internal BreedResult Result { get; } = new BreedResult();

        private BreedSim(double end, List<Being> beings, List<FoodStack> food, Dictionary<string, BreedKind> kinds,
            Dictionary<string, YoungKind> youngKinds, Dictionary<string, EggKind> eggKinds, IBreedWorld world, int mostNew, BreedOptions options)
        {
            this.end = end;
            this.beings = beings;
            this.food = food;
            this.kinds = kinds;
            this.youngKinds = youngKinds;
            this.eggKinds = eggKinds;
            this.world = world;
            this.mostNew = mostNew;
            this.options = options ?? new BreedOptions();
        }

        /// <summary>Sets the catch-up from <paramref name="from"/> to <paramref name="end"/> going: each being's first event.</summary>
        internal static BreedSim Start(double from, double end, List<Being> beings, List<FoodStack> food, Dictionary<string, BreedKind> kinds,
            Dictionary<string, YoungKind> youngKinds, Dictionary<string, EggKind> eggKinds, IBreedWorld world, int mostNew, BreedOptions options)
        {
            BreedSim sim = new BreedSim(end, beings, food, kinds, youngKinds, eggKinds, world, mostNew, options);
            foreach (Being being in beings)
            {
                sim.nextId = Math.Max(sim.nextId, being.Id);
                sim.Result.Beings.Add(being);
            }
            foreach (Being being in new List<Being>(beings)) sim.Arm(being, Math.Max(from, being.PresentFrom));
            return sim;
        }

        /// <summary>Plays up to that many events. True once nothing is left before the end.</summary>
        internal bool Step(int count)
        {
            for (int i = 0; i < count; i++)
            {
                if (events.Count == 0) return true;
                Event next = events.Min;
                if (next.At > end) { events.Clear(); return true; }
                events.Remove(next);
                Result.Events++;
                Play(next);
            }
            return events.Count == 0 || events.Min.At > end;
        }

        // ------------------------------------------------------------------ arming ---

        private void Arm(Being being, double at)
        {
            if (being.Gone || being.Frozen) return;
            switch (being.Form)
            {
                case Form.Adult:
                    if (!being.Acts || !kinds.TryGetValue(being.Prefab, out BreedKind kind)) return;
                    being.EatFirst = at;
                    Add(Later(at, kind.Interval * (0.5 + Draw(being))), Act.Update, being);
                    if (kind.Eats.Count > 0 && food.Count > 0) Add(Math.Max(at, Hungry(being, kind)), Act.Eat, being);
                    return;
                case Form.Young:
                    if (youngKinds.TryGetValue(being.Prefab, out YoungKind young)) Add(Math.Max(at, Later(being.Born, young.GrowTime)), Act.GrowUp, being);
                    return;
                case Form.Egg:
                    if (eggKinds.ContainsKey(being.Prefab) && (being.Stack == 1 || options.EggsStack)) Add(at, Act.Warm, being);
                    return;
            }
        }

        private void Add(double at, Act act, Being being)
        {
            if (double.IsNaN(at) || at > end) return;
            events.Add(new Event(at, order++, act, being));
        }

        /// <summary>That much play after a moment, the skipped spans left out.</summary>
        private double Later(double at, double delay) => options.Skips.Advance(at, delay);

        /// <summary>The being's next draw, in [0, 1).</summary>
        private double Draw(Being being) => world.Random(being.Id, being.Updates++);

        // ------------------------------------------------------------------ playing ---

        private void Play(Event e)
        {
            Being being = e.Being;
            if (being.Gone) return;
            switch (e.Act)
            {
                case Act.Update: Update(being, e.At); break;
                case Act.Eat: Eat(being, e.At); break;
                case Act.GrowUp: GrowUp(being, e.At); break;
                case Act.Warm: Warm(being, e.At); break;
                case Act.Hatch: Hatch(being, e.At); break;
            }
        }

        /// <summary>When an adult is hungry again: its fed time run out.</summary>
        private double Hungry(Being being, BreedKind kind)
            => double.IsNegativeInfinity(being.LastFed) ? double.NegativeInfinity : Later(being.LastFed, kind.FedDuration);

        private bool Fed(Being being, BreedKind kind, double at) => !double.IsNegativeInfinity(being.LastFed) && at < Hungry(being, kind);

        /// <summary>A hungry adult eats the nearest food of its kind it can reach; then it looks again once hungry, or after its search interval.</summary>
        private void Eat(Being being, double at)
        {
            BreedKind kind = kinds[being.Prefab];
            if (Fed(being, kind, at))
            {
                Add(Hungry(being, kind), Act.Eat, being);
                return;
            }
            FoodStack best = null;
            double bestDistance = double.MaxValue;
            being.Blocked = false;
            foreach (FoodStack stack in food)
            {
                if (stack.Count - stack.Eaten <= 0 || !kind.Eats.Contains(stack.Name)) continue;
                double distance = being.Spot.To(stack.Spot);
                if (distance > kind.SearchRange || distance >= bestDistance) continue;
                if (!world.Pathable(being, stack))
                {
                    being.Blocked = true;
                    being.BlockedAt = at;
                    continue;
                }
                best = stack;
                bestDistance = distance;
            }
            if (best == null)
            {
                being.Eating = false;
                Add(Later(at, kind.EatInterval), Act.Eat, being);
                return;
            }
            being.Eating = true;
            best.Eaten++;
            being.LastFed = at;
            Count(Result.Meals, best.Name);
            Add(Hungry(being, kind), Act.Eat, being);
        }

        /// <summary>One of an adult's updates: a birth when its pregnancy has run, else love beside a partner while fed and not crowded.</summary>
        private void Update(Being being, double at)
        {
            BreedKind kind = kinds[being.Prefab];
            Add(Later(at, kind.Interval), Act.Update, being);
            if (being.Pregnant > 0d)
            {
                if (options.Skips.Action(at) - options.Skips.Action(being.Pregnant) >= kind.Pregnancy) Birth(being, kind, at);
                return;
            }
            if (Draw(being) < kind.SkipChance) return;
            if (!Fed(being, kind, at)) return;
            if (Crowded(being, kind, at) || !HasPartner(being, kind, at)) return;
            being.Love++;
            if (being.Love < kind.LovePoints) return;
            being.Love = 0;
            being.Pregnant = at;
        }

        /// <summary>Whether as many as the kind allows, of it and its young and eggs, are around the adult already.</summary>
        private bool Crowded(Being adult, BreedKind kind, double at)
        {
            int around = 0;
            foreach (Being other in Result.Beings)
            {
                if (other.Gone || other.PresentFrom > at || adult.Spot.To(other.Spot) > kind.Range) continue;
                if (other.Prefab == kind.Prefab || (other.Prefab == kind.Offspring && !(other.Form == Form.Egg && kind.EggsLeftOut))) around += other.Form == Form.Egg ? other.Stack : 1;
            }
            return around >= kind.Most;
        }

        private bool HasPartner(Being adult, BreedKind kind, double at)
        {
            foreach (Being other in Result.Beings)
                if (other != adult && !other.Gone && other.Form == Form.Adult && other.Prefab == adult.Prefab
                    && other.PresentFrom <= at && adult.Spot.To(other.Spot) <= kind.PartnerRange) return true;
            return false;
        }

        /// <summary>A birth behind the mother, at her level or the kind's least; past the most new ones the pregnancy waits.</summary>
        private void Birth(Being mother, BreedKind kind, double at)
        {
            if (made >= mostNew)
            {
                Result.HeldBack++;
                return;
            }
            mother.Pregnant = 0d;
            double length = Math.Sqrt(mother.FacingX * mother.FacingX + mother.FacingZ * mother.FacingZ);
            double bx = length > 1e-6 ? -mother.FacingX / length : 0d, bz = length > 1e-6 ? -mother.FacingZ / length : -1d;
            Being born = New(kind.Offspring, kind.OffspringIsItem ? Form.Egg : Form.Young, mother,
                new Spot(mother.Spot.X + bx * kind.SpawnOffset, mother.Spot.Y, mother.Spot.Z + bz * kind.SpawnOffset), at);
            born.Level = Math.Max(kind.MinOffspringLevel, mother.Level);
            born.Tamed = kind.OffspringIsItem ? !eggKinds.TryGetValue(kind.Offspring, out EggKind egg) || egg.Tamed : mother.Tamed;
            born.FacingX = bx;
            born.FacingZ = bz;
            made++;
            Result.Births++;
            Count(Result.Born, kind.Offspring);
            Arm(born, at);
        }

        /// <summary>A young one grown: the grown kind takes its place.</summary>
        private void GrowUp(Being young, double at)
        {
            YoungKind kind = youngKinds[young.Prefab];
            Being adult = New(kind.Grown, Form.Adult, young, young.Spot, at);
            adult.Level = young.Level;
            adult.Tamed = kind.InheritTame ? young.Tamed : kind.GrownStartsTamed;
            adult.Grew = true;
            adult.Acts = adult.Tamed && kinds.ContainsKey(kind.Grown);
            Gone(young, adult);
            Result.GrewUp++;
            Arm(adult, at);
        }

        /// <summary>An egg warms while a fire heats it under a roof: it hatches once warm for its time, else it cools again.</summary>
        private void Warm(Being egg, double at)
        {
            EggKind kind = eggKinds[egg.Prefab];
            double warmUntil = world.WarmUntil(egg.Spot, kind, at);
            if (double.IsNaN(warmUntil) || warmUntil <= at)
            {
                egg.Cold = true;
                egg.GrowStart = 0d;
                return;
            }
            egg.Cold = false;
            if (!(egg.GrowStart > 0d) || egg.GrowStart > at) egg.GrowStart = at;
            double hatch = Later(egg.GrowStart, kind.GrowTime);
            if (hatch <= warmUntil) Add(hatch, Act.Hatch, egg);
            else if (!double.IsPositiveInfinity(warmUntil)) Add(warmUntil, Act.Warm, egg);
        }

        private void Hatch(Being egg, double at)
        {
            EggKind kind = eggKinds[egg.Prefab];
            Being young = New(kind.Hatch, Form.Young, egg, egg.Spot, at);
            young.Level = egg.Level;
            young.Tamed = kind.Tamed;
            Gone(egg, young);
            Result.Hatched++;
            Arm(young, at);
        }

        // ------------------------------------------------------------------ beings ---

        private Being New(string prefab, Form form, Being from, Spot at, double when)
        {
            Being being = new Being
            {
                Id = ++nextId,
                Prefab = prefab,
                Form = form,
                Spot = at,
                FacingX = from.FacingX,
                FacingZ = from.FacingZ,
                Born = when,
                Since = when,
                From = from.Spot,
                HasFrom = true,
                PresentFrom = when,
            };
            Result.Beings.Add(being);
            return being;
        }

        /// <summary>A being gone into another: the new one keeps the first of the line it came from.</summary>
        private static void Gone(Being was, Being became)
        {
            was.Gone = true;
            was.Became = became;
            became.Root = was.Root ?? was;
        }

        private static void Count(Dictionary<string, int> counts, string name)
        {
            counts.TryGetValue(name, out int count);
            counts[name] = count + 1;
        }
    }

    /// <summary>What the catch-up's result comes to where it is written in.</summary>
    internal static class BreedPlan
    {
        /// <summary>
        /// The feeding time to write: the later of the one worked out and the one the record holds
        /// now, so a meal given meanwhile is not undone.
        /// </summary>
        internal static double MealToWrite(double worked, double recordNow) => Math.Max(worked, recordNow);

        /// <summary>
        /// The beings to put in the world: the new ones still there at the end, save those come of
        /// one that couldn't be taken out (so nothing stands twice).
        /// </summary>
        internal static IEnumerable<Being> ToPutIn(List<Being> beings, Func<Being, bool> fell)
        {
            foreach (Being being in beings)
            {
                if (being.Source >= 0 || being.Gone) continue;
                Being root = being.Root;
                if (root != null && root.Source >= 0 && !fell(root)) continue;
                yield return being;
            }
        }
    }

    /// <summary>The catch-up's random draws: the same seed, being and draw number always give the same number.</summary>
    internal static class BreedRandom
    {
        /// <summary>A number in [0, 1) mixed from the three.</summary>
        internal static double Of(ulong seed, int being, long draw)
        {
            ulong x = seed ^ ((ulong)(uint)being * 0x9E3779B97F4A7C15UL) ^ ((ulong)draw * 0xBF58476D1CE4E5B9UL);
            x ^= x >> 30;
            x *= 0xBF58476D1CE4E5B9UL;
            x ^= x >> 27;
            x *= 0x94D049BB133111EBUL;
            x ^= x >> 31;
            return (x >> 11) * (1.0 / (1UL << 53));
        }
    }
}
