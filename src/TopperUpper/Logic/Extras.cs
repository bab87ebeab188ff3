using System.Collections.Generic;

namespace TopperUpper.Logic
{
    /// <summary>
    /// The rules for catching stations up, and whether they came from a server.
    /// </summary>
    internal sealed class CatchUpRules
    {
        internal bool On;
        internal double CapSeconds;
        internal WindChoice Wind;
        internal bool Smelters;
        internal bool Fermenter;
        internal bool FromServer;
    }

    /// <summary>
    /// The folding of a server's choice into a client's own rules. "nobody"
    /// turns catching up off, "everyone" turns it on with whatever of the
    /// server's settings can be read; anything else leaves the client's rules
    /// as they are.
    /// </summary>
    internal static class CatchUpChoice
    {
        // A week, in seconds.
        internal const double MostCap = 604800;

        /// <summary>
        /// Falls back to the client's own rules when not following, when no server runs, or when
        /// there is no way to read its settings.
        /// </summary>
        internal static CatchUpRules Decide(CatchUpRules own, bool follow, bool serverRuns,
            System.Func<string, string> server)
        {
            // The same own object is handed back, not a copy, so changes to it show through.
            if (!follow || !serverRuns || server == null)
                return own;
            var mode = server("catchup")?.Trim();
            // With "nobody" only On changes; the client's other settings are carried over, marked
            // as from the server.
            if (string.Equals(mode, "nobody", System.StringComparison.OrdinalIgnoreCase))
                return new CatchUpRules { On = false, CapSeconds = own.CapSeconds, Wind = own.Wind,
                    Smelters = own.Smelters, Fermenter = own.Fermenter, FromServer = true };
            if (!string.Equals(mode, "everyone", System.StringComparison.OrdinalIgnoreCase))
                return own;
            return new CatchUpRules
            {
                On = true,
                CapSeconds = TryCap(server("catchup.cap"), out var cap) ? cap : own.CapSeconds,
                Wind = TryWind(server("catchup.wind"), out var wind) ? wind : own.Wind,
                Smelters = TryFlag(server("catchup.smelters"), out var smelters) ? smelters : own.Smelters,
                Fermenter = TryFlag(server("catchup.fermenter"), out var fermenter) ? fermenter : own.Fermenter,
                FromServer = true
            };
        }

        internal static bool TryWind(string text, out WindChoice wind)
        {
            // Departure is set even when false is returned, so the out value is never left unset.
            wind = WindChoice.DepartureWindSpeed;
            switch (text?.Trim().ToLowerInvariant())
            {
                case "departure":
                case "departurewindspeed":
                    wind = WindChoice.DepartureWindSpeed;
                    return true;
                case "arrival":
                case "arrivalwindspeed":
                    wind = WindChoice.ArrivalWindSpeed;
                    return true;
                case "biomeaverage":
                    wind = WindChoice.BiomeAverage;
                    return true;
                default:
                    return false;
            }
        }

        internal static bool TryFlag(string text, out bool on)
        {
            on = false;
            // Only "1" and "0" count; "true", "yes" or any other text is unreadable and leaves the
            // client's flag.
            switch (text?.Trim())
            {
                case "1": on = true; return true;
                case "0": return true;
                default: return false;
            }
        }

        internal static bool TryCap(string text, out double seconds)
        {
            // A negative number is treated as unreadable and gives back false, not zero.
            if (!PlayClock.TryNumber(text, out seconds) || seconds < 0)
            {
                seconds = 0;
                return false;
            }
            // Never more than a week.
            seconds = System.Math.Min(seconds, MostCap);
            return true;
        }

        internal static string Flag(bool on)
        {
            return on ? "1" : "0";
        }

        /// <summary>A length of time in hours and minutes, never seconds.</summary>
        internal static string Duration(double seconds)
        {
            // Negative time is taken as zero; 3,725 seconds gives 62 minutes, shown as "1 h 2
            // min".
            var minutes = (long)System.Math.Floor(System.Math.Max(0, seconds) / 60);
            if (minutes <= 0)
                return "under a minute";
            var hours = minutes / 60;
            var rest = minutes % 60;
            if (hours == 0)
                return rest + " min";
            return rest != 0 ? hours + " h " + rest + " min" : hours + " h";
        }

        /// <summary>
        /// What a station says when it is caught up: how long it caught up and
        /// what it made. Under a minute it only says it finished what was in it.
        /// </summary>
        internal static string Line(string station, int playedSeconds, string made)
        {
            // Below sixty seconds Duration would only say "under a minute", so the wording changes
            // instead.
            if (playedSeconds < 60)
                return station + " finished what was in it: " + made;
            return station + " caught up " + Duration(playedSeconds) + ": " + made;
        }

        /// <summary>
        /// Results joined as "Bronze x12, Bronze Nails x5": biggest pile first,
        /// ties ordered by key, each named by <paramref name="nameOf"/> when
        /// given - at most four named, then how many more.
        /// </summary>
        internal static string Made(IDictionary<string, int> made,
            System.Func<string, string> nameOf)
        {
            var piles = new List<KeyValuePair<string, int>>();
            if (made != null)
                foreach (var pile in made)
                    if (pile.Value > 0)
                        piles.Add(pile);
            if (piles.Count == 0)
                return "nothing made";
            // Larger counts come first; equal counts go by ordinal key so the text is the same
            // from run to run.
            piles.Sort((a, b) => a.Value == b.Value
                ? string.CompareOrdinal(a.Key, b.Key) : b.Value.CompareTo(a.Value));
            var list = new List<string>();
            for (var index = 0; index < piles.Count && index < 4; index++)
                list.Add(string.Format("{0} x{1}", nameOf != null ? nameOf(piles[index].Key) : piles[index].Key,
                    piles[index].Value));
            var named = string.Join(", ", list);
            // With six piles the first four are named followed by "and 2 more".
            return piles.Count <= 4 ? named : string.Format("{0} and {1} more", named, piles.Count - 4);
        }

        /// <summary>An amount split into full stacks and a rest; a stack holds
        /// at least one item.</summary>
        internal static List<int> Stacks(int amount, int maxStack)
        {
            var stacks = new List<int>();
            // A stack size of zero or less becomes one, so the loop always ends; 7 at size 3 gives
            // 3, 3, 1.
            var cap = System.Math.Max(1, maxStack);
            while (amount > 0)
            {
                var stack = System.Math.Min(amount, cap);
                stacks.Add(stack);
                amount -= stack;
            }
            return stacks;
        }
    }

    /// <summary>What kind of smelter a station is: its limits, its speed, and
    /// what an input becomes and how large its product stacks.</summary>
    internal sealed class SmelterKind
    {
        internal int MaxOre;
        internal int MaxFuel;
        internal float SecPerProduct = 10f;
        internal int FuelPerProduct = 1;
        internal bool SpawnStack;
        internal bool Sourceless;
        internal bool RequiresRoof;
        internal System.Func<string, string> ProductOf = input => null;   // null = unsmeltable
        internal System.Func<string, int> MaxStackOf = product => 1;

        /// <summary>
        /// Takes the conversions as input, product and stack size. The first
        /// conversion with no input makes the kind sourceless, and its product
        /// stands for every input not listed.
        /// </summary>
        internal SmelterKind WithConversions(IEnumerable<(string input, string product, int stack)> conversions)
        {
            var byInput = new System.Collections.Generic.Dictionary<string, string>(System.StringComparer.Ordinal);
            var stacks = new System.Collections.Generic.Dictionary<string, int>(System.StringComparer.Ordinal);
            var noInput = false;
            string noInputProduct = null;
            foreach (var (input, product, stack) in conversions)
            {
                // The first stack size given for a product is kept; later ones for the same
                // product are ignored.
                if (product != null && !stacks.ContainsKey(product))
                    stacks[product] = stack;
                // Once a conversion without an input is seen, any later inputs are left out of the
                // table, but their stack sizes are still recorded.
                if (noInput)
                    continue;
                if (input == null)
                {
                    noInput = true;
                    noInputProduct = product;
                }
                else if (!byInput.ContainsKey(input))
                    byInput[input] = product;
            }
            Sourceless = noInput;
            // A listed input wins; otherwise a sourceless kind maps every input, even null, to its
            // one product.
            ProductOf = input => input != null && byInput.TryGetValue(input, out var product) ? product
                : noInput ? noInputProduct : null;
            MaxStackOf = product => product != null && stacks.TryGetValue(product, out var stack) ? stack : 1;
            return this;
        }
    }

    /// <summary>What a smelter holds: its fuel, its queue, its timers and the
    /// stack it is building up.</summary>
    internal sealed class SmelterState
    {
        internal float Fuel;
        internal List<string> Queue = new List<string>();
        internal float BakeTimer;
        internal float Accumulator;
        internal string SpawnOre = string.Empty;
        internal int SpawnAmount;

        internal SmelterState Copy()
        {
            return new SmelterState
            {
                Fuel = Fuel, Queue = new List<string>(Queue), BakeTimer = BakeTimer,
                Accumulator = Accumulator, SpawnOre = SpawnOre ?? string.Empty, SpawnAmount = SpawnAmount
            };
        }
    }

    /// <summary>A smelter run second by second from its books, with nothing
    /// given in. Counts what it finishes as it goes, and keeps what it makes.</summary>
    internal sealed class SmelterRun
    {
        private readonly SmelterKind kind;
        internal readonly SmelterState State;
        internal readonly Dictionary<string, int> Made = new Dictionary<string, int>(System.StringComparer.Ordinal);   // products made, cumulative
        internal int Finished;                // every ore it processed
        internal int OriginalsFinished;       // only the ones that were there before
        private int originalsLeft;
        internal bool HaveRoof = true;        // what a roofless smelter is told
        internal bool BlockedSmoke;           // what it is told, for a dark or closed room
        internal System.Action<string, int> ProductOut;    // each batch as it leaves, with its product

        internal SmelterRun(SmelterKind kind, SmelterState start)
        {
            this.kind = kind;
            // The start state is copied, so running never alters the caller's state, and several
            // runs can share one start.
            State = start.Copy();
            // Only the ore queued at the start counts toward OriginalsFinished; ore added later is
            // not counted.
            originalsLeft = State.Queue.Count;
        }

        /// <summary>
        /// Gives the same test as in Second; the two have to be kept the same or the loops stop in
        /// the wrong place.
        /// </summary>
        internal bool Working =>
            !(kind.MaxFuel != 0 && !(State.Fuel > 0) || kind.MaxOre != 0 && State.Queue.Count == 0
              || !(kind.SecPerProduct > 0) || kind.RequiresRoof && !HaveRoof || BlockedSmoke);

        internal void Second(float power)
        {
            var fuel = State.Fuel;
            var ore = State.Queue.Count > 0 ? State.Queue[0] : string.Empty;
            // An empty ore string stands for an empty queue, so an ore named with the empty string
            // could not be smelted.
            if (!(kind.MaxFuel != 0 && !(fuel > 0) || kind.MaxOre != 0 && ore == string.Empty
                  || !(kind.SecPerProduct > 0) || kind.RequiresRoof && !HaveRoof || BlockedSmoke))
            {
                var worked = 1f * power;
                if (kind.MaxFuel > 0)
                {
                    // Fuel is used at FuelPerProduct per SecPerProduct; with 30 s and 2 fuel that
                    // is 15 s per unit, so power 1 takes 1/15 of a unit each second.
                    var unitsPerSecond = kind.SecPerProduct / kind.FuelPerProduct;
                    fuel -= worked / unitsPerSecond;
                    // Tiny remainders from float rounding are snapped to zero so that the Fuel ==
                    // 0 test below can come true.
                    if (fuel < 0.0001f) fuel = 0f;
                    State.Fuel = fuel;
                }
                var timer = State.BakeTimer;
                timer += worked;
                State.BakeTimer = timer;
                if (timer >= kind.SecPerProduct)
                {
                    // Time past SecPerProduct is thrown away, not carried into the next ore.
                    State.BakeTimer = 0f;
                    RemoveOneOre();
                    QueueProcessed(ore);
                }
            }
            // A stack being built is let out when the station runs dry or out of fuel, so nothing
            // is held back when it stops.
            if (State.Queue.Count == 0 || kind.MaxFuel > 0 && State.Fuel == 0)
                SpawnProcessed();
        }

        private void RemoveOneOre()
        {
            if (State.Queue.Count > 0)
                State.Queue.RemoveAt(0);
        }

        private void QueueProcessed(string ore)
        {
            Finished++;
            // On a sourceless or queueless kind, each finish counts as one of the originals.
            if (kind.Sourceless || kind.MaxOre == 0)
                OriginalsFinished++;
            else if (originalsLeft > 0)
            {
                originalsLeft--;
                OriginalsFinished++;
            }
            if (!kind.SpawnStack)
            {
                Spawn(ore, 1);
                return;
            }
            var stackingOre = State.SpawnOre ?? string.Empty;
            var count = State.SpawnAmount;
            // A sourceless kind goes into this branch even when nothing is being stacked, since
            // its stacking ore starts out empty.
            if (stackingOre.Length > 0 || kind.Sourceless)
            {
                // A different ore sends out the pile so far and starts a new pile at one.
                if (stackingOre != ore)
                {
                    SpawnProcessed();
                    State.SpawnOre = ore;
                    State.SpawnAmount = 1;
                    return;
                }
                count++;
                var product = kind.ProductOf(ore);
                // An unsmeltable ore cannot stack, so it is sent out at once; Spawn then counts
                // nothing for it.
                if (product == null || count >= kind.MaxStackOf(product))
                {
                    Spawn(ore, count);
                    State.SpawnOre = string.Empty;
                    State.SpawnAmount = 0;
                }
                else
                    State.SpawnAmount = count;
            }
            else
            {
                State.SpawnOre = ore;
                State.SpawnAmount = 1;
            }
        }

        private void SpawnProcessed()
        {
            if (State.SpawnAmount > 0)
            {
                Spawn(State.SpawnOre, State.SpawnAmount);
                State.SpawnOre = string.Empty;
                State.SpawnAmount = 0;
            }
        }

        private void Spawn(string ore, int stack)
        {
            var product = kind.ProductOf(ore);
            if (product == null || stack <= 0)
                return;
            // TryGetValue leaves already at zero for a new product, so the first batch just sets
            // the count.
            Made.TryGetValue(product, out var already);
            Made[product] = already + stack;
            ProductOut?.Invoke(product, stack);
        }
    }

    /// <summary>
    /// The books for refilling a station from its links: what was there at
    /// the start, what may be given, and what has been taken, queued and put
    /// out since.
    /// </summary>
    internal sealed class FeedBook
    {
        internal IList<Lane> OreLanes = new List<Lane>();
        internal Lane FuelLane;
        internal StationTopUp TopUpAt = StationTopUp.HalfEmpty;
        internal bool FuelOnlyWhileWorking = true;
        internal bool Uncounted;
        internal bool OutputsBack;
        internal readonly Dictionary<string, int> HeldAtStart = new Dictionary<string, int>(System.StringComparer.Ordinal);
        internal readonly Dictionary<string, int> Reserves = new Dictionary<string, int>(System.StringComparer.Ordinal);
        internal readonly Dictionary<string, int> CanGiveAtStart = new Dictionary<string, int>(System.StringComparer.Ordinal);
        internal readonly Dictionary<string, int> CountedAtStart = new Dictionary<string, int>(System.StringComparer.Ordinal);
        internal readonly Dictionary<string, int> Maximums = new Dictionary<string, int>(System.StringComparer.Ordinal);
        internal System.Func<string, bool> Never = key => false;

        internal Dictionary<string, int> LinkedRoomAtStart;    // product -> room left in the output links at the start; null = no limit
        internal int Feeds;               // how much feeding was done
        internal readonly Dictionary<string, int> Taken = new Dictionary<string, int>(System.StringComparer.Ordinal);
        internal readonly Dictionary<string, int> Queued = new Dictionary<string, int>(System.StringComparer.Ordinal);
        internal readonly Dictionary<string, int> Out = new Dictionary<string, int>(System.StringComparer.Ordinal);

        private bool queueDone;
        private bool fuelDone;
        private string sourcelessProduct;
        private int pendingNow;
        private int pendingAtStart = -1;      // left in the fuel unit, measured the first time it looks

        /// <summary>
        /// The limits at the start are copied, but lanes, the Never test and LinkedRoomAtStart are
        /// shared; what was taken, queued or put out starts empty.
        /// </summary>
        internal FeedBook Fresh()
        {
            var copy = new FeedBook
            {
                OreLanes = OreLanes, FuelLane = FuelLane, TopUpAt = TopUpAt,
                FuelOnlyWhileWorking = FuelOnlyWhileWorking, Uncounted = Uncounted,
                OutputsBack = OutputsBack, LinkedRoomAtStart = LinkedRoomAtStart, Never = Never
            };
            Copy(HeldAtStart, copy.HeldAtStart); Copy(Reserves, copy.Reserves);
            Copy(CanGiveAtStart, copy.CanGiveAtStart); Copy(CountedAtStart, copy.CountedAtStart);
            Copy(Maximums, copy.Maximums);
            return copy;
        }

        /// <summary>
        /// Taken from the start counts plus what came out, less what was taken; this can go below
        /// zero.
        /// </summary>
        internal int Held(string key) => Get(HeldAtStart, key) + Get(Out, key) - Get(Taken, key);

        internal int AboveReserve(string input)
        {
            var held = Held(input);
            int? reserve = input != null && Reserves.TryGetValue(input, out var keep) ? keep : (int?)null;
            return FeedRule.AboveReserve(held, reserve);
        }

        internal int CanGive(string input) =>
            System.Math.Max(0, Get(CanGiveAtStart, input) + (OutputsBack ? Get(Out, input) : 0) - Get(Taken, input));

        internal int Counted(string product)
        {
            var counted = Get(CountedAtStart, product) - Get(Taken, product);
            // On a sourceless product the count follows how far the fuel now stands from where it
            // stood at the first look, instead of what was queued.
            if (product != null && product == sourcelessProduct && pendingAtStart >= 0)
                return counted + Get(Out, product) + pendingNow - pendingAtStart;
            return counted + Get(Queued, product);
        }

        internal int Wanted(string product)
        {
            // Once the output links have no more room for a product, none of it is wanted, even if
            // it is under its maximum.
            if (LinkedRoomAtStart != null && LinkedRoomAtStart.TryGetValue(product, out var room)
                && room - Get(Out, product) <= 0)
                return 0;
            // A product with no maximum is wanted without limit; an uncounted book wants none of a
            // product that has one.
            return product != null && Maximums.TryGetValue(product, out var need)
                ? (Uncounted ? 0 : FeedRule.Wanted(Counted(product), need))
                : int.MaxValue;
        }

        internal void NoteOut(string product, int count) => Add(Out, product, count);

        internal bool Exhausted(SmelterKind kind) =>
            (queueDone || kind.Sourceless || kind.MaxOre <= 0 || OreLanes.Count == 0)
            && (fuelDone || FuelLane == null || !(kind.MaxFuel > 0));

        /// <summary>One look at the station's books: top up the queue and the
        /// fuel where they are due, from what the links can give. Returns
        /// whether anything was added.</summary>
        internal bool Look(SmelterKind kind, SmelterState state)
        {
            if (kind.Sourceless && FuelLane != null)
            {
                // Pending units are measured before any fuel is added, so pendingAtStart is set
                // once, from the untouched fuel.
                sourcelessProduct = FuelLane.Product;
                var perProduct = System.Math.Max(1, FuelLane.UnitsPerProduct);
                pendingNow = FeedRule.Pending(state.Fuel, perProduct);
                if (pendingAtStart < 0)
                    pendingAtStart = pendingNow;
            }
            var startingLowOnSomething = false;
            if (!queueDone && !kind.Sourceless && kind.MaxOre > 0 && OreLanes.Count > 0)
            {
                var room = Rooms.Queue(state.Queue.Count, kind.MaxOre);
                if (Rooms.StationDue(room, kind.MaxOre, TopUpAt))
                {
                    var grants = FeedRule.Plan(room, OreLanes, AboveReserve, Wanted, CanGive, Never);
                    // Stops looking at the queue only when nothing was granted and no lane could
                    // ever give again.
                    if (grants.Count == 0 && Stuck(OreLanes)) queueDone = true;
                    foreach (var grant in grants)
                    {
                        for (var count = 0; count < grant.Amount; count++) state.Queue.Add(grant.Lane.Prefab);
                        Spend(grant, grant.Amount, grant.Products);
                        startingLowOnSomething = true;
                    }
                }
            }
            if (!fuelDone && FuelLane != null && kind.MaxFuel > 0)
            {
                // Fuel goes to a station with an empty queue only when it is sourceless or fuel is
                // allowed while idle.
                var eligible = kind.Sourceless || state.Queue.Count > 0 || !FuelOnlyWhileWorking;
                var room = Rooms.Fuel(state.Fuel, kind.MaxFuel);
                if (eligible && Rooms.StationDue(room, kind.MaxFuel, TopUpAt))
                {
                    // On a sourceless station the fuel lane carries the product and the fuel
                    // already in it, so the amount granted follows the product wanted.
                    var lane = new Lane
                    {
                        Input = FuelLane.Input, Prefab = FuelLane.Prefab,
                        Product = kind.Sourceless ? FuelLane.Product : null,
                        UnitsPerProduct = kind.Sourceless ? System.Math.Max(1, FuelLane.UnitsPerProduct) : 1,
                        PendingUnits = kind.Sourceless ? state.Fuel : 0f,
                    };
                    var lanes = new List<Lane> { lane };
                    var fuelGrants = FeedRule.Plan(room, lanes, AboveReserve, Wanted, CanGive, Never);
                    if (fuelGrants.Count == 0 && Stuck(lanes, kind.Sourceless)) fuelDone = true;
                    foreach (var grant in fuelGrants)
                    {
                        state.Fuel += grant.Amount;
                        Spend(grant, grant.Amount, grant.Products);
                        startingLowOnSomething = true;
                    }
                }
            }
            if (startingLowOnSomething)
                Feeds++;
            return startingLowOnSomething;
        }

        /// <summary>Fermenter only: one batch of its input from the links.
        /// Null when nothing more can be given.</summary>
        internal Lane FillFermenter()
        {
            if (queueDone)
                return null;
            var grants = FeedRule.Plan(1, OreLanes, AboveReserve, Wanted, CanGive, Never);
            if (grants.Count == 0)
            {
                queueDone = true;
                return null;
            }
            // The amount queued is the lane's products per batch, not the products on the grant.
            Spend(grants[0], 1, grants[0].Lane.ProductsPerBatch);
            Feeds++;
            return grants[0].Lane;
        }

        private bool Stuck(IList<Lane> lanes, bool sourceless = false)
        {
            foreach (var lane in lanes)
            {
                if (lane == null || lane.Input == null || Never(lane.Input))
                    continue;
                // A lane whose input is also a product that comes back is still tried even when it
                // cannot give now, since output may refill it.
                if ((!OutputsBack || !IsProduct(lane.Input)) && (CanGive(lane.Input) <= 0 || AboveReserve(lane.Input) <= 0))
                    continue;
                // Any lane with no product to limit it, or one whose product is also an input,
                // counts as still able to give.
                if (lane.Product == null || sourceless || IsInput(lane.Product)
                    || FeedRule.MostUnits(Wanted(lane.Product), lane.UnitsPerProduct, lane.ProductsPerBatch, lane.PendingUnits) > 0)
                    return false;
            }
            return true;
        }

        private bool IsProduct(string key)
        {
            foreach (var lane in OreLanes)
                if (lane?.Product == key) return true;
            return FuelLane?.Product == key;
        }

        private bool IsInput(string key)
        {
            foreach (var lane in OreLanes)
                if (lane?.Input == key) return true;
            return FuelLane?.Input == key;
        }

        private void Spend(Grant grant, int amount, int products)
        {
            Add(Taken, grant.Input, amount);
            if (grant.Product != null)
                Add(Queued, grant.Product, products);
        }

        private static void Copy(Dictionary<string, int> from, Dictionary<string, int> into)
        {
            foreach (var pair in from) into[pair.Key] = pair.Value;
        }

        private static int Get(Dictionary<string, int> from, string key) =>
            key != null && from.TryGetValue(key, out var value) ? value : 0;

        private static void Add(Dictionary<string, int> into, string key, int amount)
        {
            // A null key or an amount of zero or less leaves the book as it is.
            if (key == null || amount <= 0) return;
            into[key] = Get(into, key) + amount;
        }
    }

    /// <summary>What a run of a smelter over some seconds ended at, and counted:
    /// its books afterwards, what it made in that time only, the books touched,
    /// and how those seconds split between feeding and giving out.</summary>
    internal sealed class SmelterOutcome
    {
        internal SmelterState State;
        internal Dictionary<string, int> Made;
        internal FeedBook Book;
        internal int FedSeconds, GiftSeconds, ExtraSeconds;
        internal int TotalSeconds => FedSeconds + GiftSeconds + ExtraSeconds;
        internal int GameAloneFinished;    // what the game's hour on its own finished
        internal int OriginalsFinished;    // what in the queue then was there then
    }

    /// <summary>
    /// What one station comes back as, computed in full before anything in the
    /// world is touched: the state it resumes from, what it made in that time
    /// only, and what it took from the links.
    /// </summary>
    internal static class CatchUpSim
    {
        // The game's own catch-up reaches back an hour at most.
        internal const double GameCatchUpMost = 3600.0;

        /// <summary>How many seconds a station is fed for - the played time
        /// capped at <paramref name="cap"/> - and how many the game gives it on
        /// its own: the accumulator plus the elapsed time, at most an hour, and
        /// none under one second.</summary>
        internal static void Seconds(double played, double cap, float accumulator,
            double elapsed, out int fed, out int gift)
        {
            fed = (int)System.Math.Floor(System.Math.Max(0.0,
                System.Math.Min(played, System.Math.Max(0.0, cap))));
            // The accumulator and the elapsed time add up to seconds; 3,599.5 plus 10 is capped at
            // 3,600, and 0.6 gives nothing.
            var minutes = accumulator + (float)elapsed;
            if (minutes > GameCatchUpMost) minutes = (float)GameCatchUpMost;
            gift = minutes >= 1f ? (int)System.Math.Floor(minutes) : 0;
        }

        /// <summary>What is to be taken off the links and what is given back to
        /// them. When outputs go back to the links, what appears in both is
        /// set off against each other.</summary>
        internal static void Flows(FeedBook book, IDictionary<string, int> made,
            out Dictionary<string, int> take, out Dictionary<string, int> give)
        {
            take = new Dictionary<string, int>(System.StringComparer.Ordinal);
            give = new Dictionary<string, int>(System.StringComparer.Ordinal);
            if (book != null)
                foreach (var pair in book.Taken)
                    if (pair.Value > 0) take[pair.Key] = pair.Value;
            if (made != null)
                foreach (var pair in made)
                    if (pair.Value > 0) give[pair.Key] = pair.Value;
            if (book == null || !book.OutputsBack)
                return;
            // Goes over a copy of the keys, since keys are removed from take as it runs.
            foreach (var key in new List<string>(take.Keys))
                if (give.TryGetValue(key, out var amount))
                {
                    // On an item both taken and given the smaller amount is cancelled; 5 taken and
                    // 3 given leaves 2 taken and nothing given.
                    var kept = System.Math.Min(take[key], amount);
                    take[key] -= kept;
                    give[key] -= kept;
                    if (take[key] == 0) take.Remove(key);
                    if (give[key] == 0) give.Remove(key);
                }
        }

        internal static SmelterOutcome Smelter(SmelterKind kind, SmelterState start, FeedBook book,
            CatchUpTimes times, bool haveRoof, bool blockedSmoke)
        {
            // What the unaided game leaves is noted off its own hour at its own
            // speed, not through the book.
            int gameAloneFinished = -1;
            // The game's own run is only worked out when its speed is higher than the fed speed;
            // otherwise gameAloneFinished stays at -1 and no extra seconds follow.
            if (times.FedPower < times.GiftPower)
            {
                var game = new SmelterRun(kind, start) { HaveRoof = haveRoof, BlockedSmoke = blockedSmoke };
                for (var second = 0; second < times.Gift; second++)
                {
                    game.Second(times.GiftPower);
                    if (!game.Working) break;
                }
                gameAloneFinished = game.OriginalsFinished;
            }

            var run = new SmelterRun(kind, start) { HaveRoof = haveRoof, BlockedSmoke = blockedSmoke };
            // Only a smelter that may run is refilled; a roofless one that needs a roof gets
            // nothing from the links.
            var refresh = book != null && (!kind.RequiresRoof || haveRoof);
            if (book != null) run.ProductOut = book.NoteOut;
            var every = System.Math.Max(1, times.LookEvery);
            for (var second = 0; second < times.Fed; second++)
            {
                if (refresh && second % every == 0) book.Look(kind, run.State);
                run.Second(times.FedPower);
                // A stopped smelter is kept going while the book may still refill it on a later
                // look.
                if (!run.Working && (!refresh || book.Exhausted(kind))) break;
            }
            // The seconds the game would give beyond the fed time are run at the game's speed,
            // without refilling.
            var spare = System.Math.Max(0, times.Gift - times.Fed);
            for (var second = 0; second < spare; second++)
            {
                run.Second(times.GiftPower);
                if (!run.Working) break;
            }

            // Keep going until it has finished as many of what was in it before
            // as the game alone would have.
            var extra = 0;
            // At most Gift more seconds are run, so a station that can never catch up still ends.
            while (run.OriginalsFinished < gameAloneFinished && extra < times.Gift
                && run.Working)
            {
                run.Second(times.GiftPower);
                extra++;
            }

            // The accumulator is cleared because its time has been used up here.
            run.State.Accumulator = 0;
            return new SmelterOutcome
            {
                State = run.State, Made = run.Made, Book = book,
                FedSeconds = times.Fed, GiftSeconds = spare, ExtraSeconds = extra,
                GameAloneFinished = gameAloneFinished, OriginalsFinished = run.OriginalsFinished
            };
        }

        /// <summary>
        /// The fermenter's clock, walked batch by batch: the content already in
        /// it is tapped, each batch filled that finishes within the played time
        /// is tapped too, and the last one filled stays in, part way along.
        /// </summary>
        internal static FermentOutcome Fermenter(string readyContent,
            double played, double duration, FeedBook book)
        {
            var outcome = new FermentOutcome();
            // The content already there is always counted as tapped, even when nothing else can be
            // run.
            outcome.Tapped.Add(readyContent);        // the recipe already in it
            if (book == null || duration <= 0 || played < 0)
                return outcome;
            var clock = 0d;
            // The guard stops the loop after 100,000 batches if the links never run dry.
            for (var guard = 0; guard < 100000; guard++)
            {
                var fill = book.FillFermenter();
                if (fill == null)
                    return outcome;                  // holding what there was
                // A batch that ends exactly at the played time stays in instead of being tapped.
                if (clock + duration < played)       // finished before the clock ran out
                {
                    outcome.Tapped.Add(fill.Prefab);
                    outcome.Fills.Add(fill);
                    clock += duration;
                }
                else                                 // in and part way along
                {
                    outcome.Fills.Add(fill);
                    outcome.Content = fill;
                    outcome.Fermented = System.Math.Max(0, played - clock);
                    return outcome;
                }
            }
            return outcome;
        }
    }

    /// <summary>What the fermenter holds once its clock is walked through:
    /// what was tapped on the way, what was filled, and the batch still in it
    /// with how far along it is.</summary>
    internal sealed class FermentOutcome
    {
        internal Lane Content;
        internal double Fermented;
        internal readonly List<string> Tapped = new List<string>();   // the prefabs poured out on the way
        internal readonly List<Lane> Fills = new List<Lane>();
    }
}
