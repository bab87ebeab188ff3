/*
 * Finds loose items lying near the local player, decides item by item whether each may be put
 * away, and moves groups of them into nearby chests. Begin clears the last pass, copies the
 * settings into the pickup rules, notes players, tame eaters and station outputs, then loads the
 * ground items into a list. Look and Put address items by their index in that list, and both run
 * the same Check, so an item is judged again just before it is moved. Say gathers corner lines
 * while chests are filled, and Finished shows them and drops the chests loaded for the pass.
 * Resolve looks up the game's item list; when it is not found, Begin falls back to a radius
 * search.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using DrareVex.Chests;
using TopperUpper.Logic;
using UnityEngine;

namespace TopperUpper.Loose
{
    /// <summary>
    /// The game side of the loose-item pickup: what lies on the ground near the
    /// player and whether it may be put away (<see cref="Look"/>), and putting a
    /// group of such items into nearby chests (<see cref="Put"/>).
    /// </summary>
    internal sealed class GameWorld : ILooseWorld
    {
        #region bindings
        // The fallback search radius and the instances field resolution.
        internal const float FallbackReach = 64f;
        /// <summary>
        /// Above this many corner lines, Finished shows one total instead. With four puts it shows
        /// one summary line; with three it shows three lines.
        /// </summary>
        internal const int MostCornerLines = 3;
        /// <summary>
        /// Set by Resolve. It stays null when the game's static list is missing or has another
        /// type, and Begin then searches by radius instead.
        /// </summary>
        private static FieldInfo instancesField;
        #endregion

        #region fields
        /// <summary>
        /// The ground items of the current pass. An index handed out by Look is valid only until
        /// the next Begin or Forget refills this list.
        /// </summary>
        private readonly List<ItemDrop> items = new List<ItemDrop>();
        /// <summary>
        /// Positions of all players, refreshed in Begin and again at the start of Put; Check uses
        /// them for the nearest-player distance.
        /// </summary>
        private readonly List<Spot> players = new List<Spot>();
        private readonly List<Eater> eaters = new List<Eater>();
        /// <summary>
        /// The union of every eater's food names, a quick test in Check before Fodder.Near scans
        /// the eaters one by one.
        /// </summary>
        private readonly HashSet<string> eaten = new HashSet<string>(StringComparer.Ordinal);
        /// <summary>
        /// Instance IDs of items lying at a handled station output or left by cooking; Check marks
        /// these as AtHandledOutput.
        /// </summary>
        private readonly HashSet<int> atOutputs = new HashSet<int>();
        private readonly PickupRules rules = new PickupRules();
        /// <summary>
        /// Scratch buffer for the overlap query in Resting, so at most 16 hits are seen per item.
        /// Entries are nulled after each use.
        /// </summary>
        private readonly Collider[] touching = new Collider[16];
        private readonly int[] masks = new int[32];
        /// <summary>
        /// Marks which entries of masks are filled, since a mask of 0 is a valid cached value and
        /// cannot mean "unknown".
        /// </summary>
        private readonly bool[] masksKnown = new bool[32];
        private readonly List<string> cornerLines = new List<string>();
        /// <summary>
        /// Parsed from neverText; ReadNever parses again only when the setting text differs from
        /// neverText.
        /// </summary>
        private NeverList never = new NeverList();
        private string neverText;
        /// <summary>
        /// Loaded lazily by ChestsFor once per pass and dropped by Finished and Forget, so each
        /// pass sees the chests loaded then.
        /// </summary>
        private List<Container> loadedChests;
        private int cornerUnits;
        /// <summary>
        /// The local player's position taken in Begin; it is not updated during Put, so FromYou is
        /// measured from there.
        /// </summary>
        private Spot you;
        private static readonly Dictionary<ItemDrop.ItemData.ItemType, string> TypeNames =
            new Dictionary<ItemDrop.ItemData.ItemType, string>();

        // ItemData does not define equality; items are compared by reference.
        private sealed class SameItem : IEqualityComparer<ItemDrop.ItemData>
        {
            /// <summary>
            /// One shared comparer, used for the where map in Put.
            /// </summary>
            internal static readonly SameItem Instance = new SameItem();
            public bool Equals(ItemDrop.ItemData a, ItemDrop.ItemData b)
            {
                return ReferenceEquals(a, b);
            }
            public int GetHashCode(ItemDrop.ItemData item)
            {
                // An identity hash, which agrees with the ReferenceEquals above.
                return System.Runtime.CompilerServices.RuntimeHelpers.GetHashCode(item);
            }
        }
        #endregion

        #region properties
        /// <summary>
        /// Seconds of game time from Unity; Check uses the same clock when asking whether an item
        /// waits.
        /// </summary>
        public double Now { get { return Time.time; } }

        public Spot You { get { return you; } }
        #endregion

        #region public functions
        // 0 when there is no local player yet (the pass is a safe nothing then).
        public int Begin()
        {
            // Cleared first, so a pass with no local player leaves an empty list and Look reports
            // every index as not ours.
            Forget();
            Player self = Player.m_localPlayer;
            if (self == null) return 0;
            you = SpotOf(self.transform.position);
            // Settings are copied into the rules once per pass; a change made during a pass
            // applies from the next Begin.
            rules.Wait = Settings.LooseWait.Value;
            rules.PlayerDistance = Settings.LoosePlayerDistance.Value;
            rules.Reach = Settings.ChestRange;
            rules.TakeDropped = Settings.LooseDropped.Value;
            rules.Fodder = Settings.LooseFodder.Value;
            rules.Eggs = Settings.LooseEggs.Value;
            rules.EggsIntoChests = Settings.EggsIntoChests.Value;
            rules.EggsOnlyLaid = Settings.EggsOnlyLaid.Value;
            rules.EggsLeaveWarming = Settings.EggsLeaveWarming.Value;
            // Read before any Check, since Check asks the never list.
            ReadNever();
            NotePlayers();
            // Eaters are gathered only with the fodder rule on; Check also requires rules.Fodder
            // before testing NearEater.
            if (rules.Fodder) NoteEaters();
            NoteOutputs();
            // The game's own list is copied into items, so items appearing or vanishing later in
            // the pass do not shift the indexes. Without it, the search radius is capped: a reach
            // of 100 searches 64 m.
            List<ItemDrop> loaded = Instances();
            if (loaded != null) items.AddRange(loaded);
            else items.AddRange(Lying.At(self.transform.position,
                Mathf.Min(rules.Reach, FallbackReach)));
            return items.Count;
        }

        // Whether the i-th found item may be put away; when it may, what was found.
        public Left Look(int index, Waits waits, out Found found)
        {
            found = null;
            // An index outside the list gives a null drop, which Check reports as NotOurs.
            ItemDrop drop = index >= 0 && index < items.Count ? items[index] : null;
            ZNetView view;
            Left left = Check(drop, waits, out view);
            if (left != Left.None) return left;
            // The key is built from the ZDO uid in the same form as the wait key in Check, so
            // waits stored under Found.Key match.
            ZDOID id = view.GetZDO().m_uid;
            found = new Found
            {
                Index = index,
                Name = drop.m_itemData.m_shared.m_name,
                At = SpotOf(drop.transform.position),
                Key = new ItemKey(id.UserID, id.ID)
            };
            return Left.None;
        }

        // Puts a group of the job's items into nearby chests. Each item is checked
        // once more first and must still have the job's name. What did not go is
        // reported as unmoved.
        public PutOutcome Put(Job job, IList<Found> chunk, int chestCap)
        {
            // view, views and spots stay aligned by index: the drop, its Found and its position.
            // The loop at the end relies on this to report unmoved items.
            PutOutcome outcome = new PutOutcome();
            var view = new List<ItemDrop>();
            var views = new List<Found>();
            var spots = new List<Spot>();
            // Where each one is, for the chest filter.
            var where = new Dictionary<ItemDrop.ItemData, Spot>(SameItem.Instance);
            // Refreshed because Put can run frames after Begin and Check measures the nearest
            // player again.
            NotePlayers();
            foreach (Found one in chunk)
            {
                ItemDrop drop = one.Index >= 0 && one.Index < items.Count ? items[one.Index] : null;
                ZNetView unused;
                // Passing null waits means a waiting item is not skipped here. Items dropped by
                // this check or the two below are not reported as unmoved either.
                if (Check(drop, null, out unused) != Left.None) continue;
                if (drop.m_itemData.m_shared.m_name != job.Name) continue;
                // Two Found entries naming the same item, such as one index given twice, are taken
                // once.
                if (where.ContainsKey(drop.m_itemData)) continue;
                Spot at = SpotOf(drop.transform.position);
                view.Add(drop);
                views.Add(one);
                spots.Add(at);
                where[drop.m_itemData] = at;
            }
            if (view.Count == 0) return outcome;
            // The whole group uses the reach of its first item. For a hen egg with its range set
            // to 300, this is min(300, 250) = 250.
            float reach = RangeOf(view[0]);
            bool onlyWhereHeld = Settings.LooseOnlyWhereHeld.Value;
            bool followSetups = Settings.LooseFollowSetups.Value;
            bool leaveOthersMarked = Settings.LooseLeaveOthersMarked.Value;
            ChestRules chestRules = Settings.Rules(reach);
            ItemDrop.ItemData like = view[0].m_itemData;
            long me = ChestClaims.PlayerId();
            // A chest is only usable if it is within reach of at least one item.
            var near = new List<Container>();
            var shown = new List<ChestView>();
            // ChestsFor keeps chests around the job's centre; this narrows them to chests within
            // reach of at least one item of this chunk.
            foreach (Container chest in ChestsFor(job, like, reach, chestRules,
                onlyWhereHeld, followSetups))
            {
                if (chest == null) continue;
                if (!ChestPick.InRangeOfAny(SpotOf(chest.transform.position), spots, reach)) continue;
                near.Add(chest);
                // near and shown stay aligned, so an index chosen by ChestPick maps back through
                // near[index].
                shown.Add(ViewOf(chest, like, chestRules.UseReserved, followSetups, me));
            }
            var indexes = ChestPick.Candidates(shown, spots, Middle(spots), reach,
                onlyWhereHeld, followSetups, leaveOthersMarked, chestCap);
            if (indexes.Count > 0)
            {
                var storages = new List<Container>(indexes.Count);
                foreach (int index in indexes) storages.Add(near[index]);
                // This StackRules is local to the put and hides the field of the same name inside
                // this block.
                StackRules rules = Stow.Rules(chestRules, onlyWhereHeld, followSetups,
                    leaveOthersMarked);
                // A chest takes an item only when the chest lies within reach of that item's own
                // position. With two items 30 m apart and a reach of 20, a chest beside the first
                // item takes only the first.
                rules.Filter = (chest, item) =>
                {
                    Spot spot;
                    return item != null && chest != null
                        && where.TryGetValue(item, out spot)
                        && SpotOf(chest.transform.position).Within(spot, reach);
                };
                var done = Stow.Items(view, storages, rules);
                // Stow reports counts per chest and per item name; each pair becomes one Moved
                // entry.
                foreach (KeyValuePair<Container, Dictionary<string, int>> filled in done.Into)
                    foreach (KeyValuePair<string, int> kind in filled.Value)
                        outcome.Moved.Add(new System.ValueTuple<object, string, int>(filled.Key,
                            kind.Key, kind.Value));
            }
            // Whatever is still ours on the ground with a stack above zero is reported unmoved. A
            // destroyed drop compares equal to null under Unity's rules and is skipped.
            for (int i = 0; i < view.Count; i++)
            {
                ItemDrop drop = view[i];
                if (drop == null) continue;
                if (!GroundPut.Ours(drop, drop.GetComponent<ZNetView>())) continue;
                if (drop.m_itemData.m_stack <= 0) continue;
                outcome.Unmoved.Add(views[i]);
            }
            return outcome;
        }

        // Reports a put into a chest: over the chest when so set and possible,
        // else as a corner line shown when the pass finishes.
        public void Say(object chest, IList<KeyValuePair<string, int>> what)
        {
            LooseSay how = Settings.LooseSayPut.Value;
            Container at = chest as Container;
            // Nothing is shown when reports are off or when the object is not a Container.
            if (how == LooseSay.Off || at == null) return;
            string items = SayText.Of(what, Names.Item);
            Vector3 place = at.transform.position + Vector3.up * 1.2f;
            // OverTheChest returns false when it cannot show the text, and the report falls
            // through to a corner line.
            if (how == LooseSay.OverTheChest && PutText.OverTheChest(place, items)) return;
            // The distance shown is 0 m when there is no local player.
            float away = Player.m_localPlayer != null
                ? Vector3.Distance(Player.m_localPlayer.transform.position, at.transform.position)
                : 0f;
            int units = 0;
            foreach (KeyValuePair<string, int> kind in what) units += kind.Value;
            cornerLines.Add(string.Format("Put away {0} (a chest {1:0} m away)", items, away));
            cornerUnits += units;
        }

        // The end of a pass: the corner lines (or one total when there are many)
        // and, when logging is on, a summary.
        public void Finished(SweepReport report)
        {
            // The line count stands for the chest count. Five lines for 40 units show "Put away 40
            // loose items into 5 chests".
            if (cornerLines.Count > MostCornerLines)
                DrareVex.Kit.Say.TopLeft(string.Format("Put away {0} loose items into {1} chests",
                    cornerUnits, cornerLines.Count), true);
            else
                foreach (string line in cornerLines) DrareVex.Kit.Say.TopLeft(line, true);
            // Cleared here so the next pass starts with no lines or units.
            cornerLines.Clear();
            cornerUnits = 0;
            if (report.Units > 0 && Settings.LogFeeds.Value)
                Module.Log.LogInfo($"Loose items: put away {report.Units} into "
                    + $"{report.Chests} chest(s) over {report.PutFrames} frame(s); "
                    + $"{report.Found} of the {report.Looked} items loaded were found to put away, "
                    + $"{report.Waiting} wait for room.");
            // Dropped so the next pass loads the chests again.
            loadedChests = null;
        }
        #endregion

        #region player
        /// <summary>
        /// Clears per-pass state only. The never list, its text, the layer masks and you carry over
        /// between passes.
        /// </summary>
        internal void Forget()
        {
            items.Clear();
            players.Clear();
            eaters.Clear();
            eaten.Clear();
            atOutputs.Clear();
            loadedChests = null;
            cornerLines.Clear();
            cornerUnits = 0;
        }

        // Gathers the item's facts and asks Qualify; the cheap checks are decided
        // first, the physics ones only when those pass.
        private Left Check(ItemDrop drop, Waits waits, out ZNetView view)
        {
            // view stays null unless there is a drop.
            view = null;
            ItemFacts f = default(ItemFacts);
            if (drop != null)
            {
                view = drop.GetComponent<ZNetView>();
                // The lines below use drop, view and m_shared without checking them again, relying
                // on Ours having passed.
                f.Ours = GroundPut.Ours(drop, view) && drop.m_itemData.m_shared != null;
            }
            if (!f.Ours) return Left.NotOurs;
            var data = drop.m_itemData;
            var zdo = view.GetZDO();
            f.IsPiece = drop.IsPiece();
            f.QuestItem = data.m_shared.m_questItem;
            f.AutoPickup = drop.m_autoPickup;
            // With waits null, as Put passes, an item never counts as waiting.
            f.Waiting = waits != null && waits.Has(new ItemKey(zdo.m_uid.UserID, zdo.m_uid.ID),
                Time.time);
            f.Age = AgeOf(zdo);
            Spot at = SpotOf(drop.transform.position);
            f.FromYou = at.Distance(you);
            f.NearestPlayer = NearestPlayer(at);
            // The never list is asked only when not empty, by prefab name and by item type name.
            f.OnNeverList = !never.IsEmpty && never.Has(PrefabOf(data, drop), TypeName(data.m_shared.m_itemType));
            f.Egg = drop.GetComponent<EggGrow>() != null;
            // A lone egg is a stack of exactly one.
            f.LoneEgg = f.Egg && data.m_stack == 1;
            f.LaidMark = f.Egg && EggMarks.Laid(zdo);
            // Warming holds only for a lone egg with a grow start above zero, and only when eggs
            // go into chests and warming ones are left.
            f.Warming = f.LoneEgg && rules.EggsIntoChests && rules.EggsLeaveWarming
                && zdo.GetFloat(ZDOVars.s_growStart, 0) > 0f;
            Fish fish = drop.GetComponent<Fish>();
            f.FishInWater = fish != null && !fish.IsOutOfWater();
            // Early decides on the cheap facts. The physics facts are still false here, so an
            // early rejection never depends on them.
            Left early = Qualify.Early(in f, rules);
            if (early != Left.None) return early;
            // Touching decides last, being the one check with a cost.
            Rigidbody body = drop.GetComponent<Rigidbody>();
            f.Body = body != null && !body.isKinematic;
            if (f.Body)
            {
                f.Speed = body.linearVelocity.magnitude;
                // Above 0.5 the item counts as moving: Afloat and Resting stay false.
                if (f.Speed <= 0.5f)
                {
                    Floating buoyant = drop.GetComponent<Floating>();
                    // Afloat needs a liquid level and no tar; the touch test runs only for an item
                    // that is not afloat.
                    f.Afloat = buoyant != null && buoyant.HaveLiquidLevel() && !buoyant.IsInTar();
                    f.Resting = !f.Afloat && Resting(drop, body);
                }
            }
            // Tar, output and eater facts are read only for a settled item. Otherwise they stay
            // false when Qualify.Why decides.
            if (f.Body && (f.Resting || f.Afloat))
            {
                f.InTar = drop.InTar();
                f.AtHandledOutput = atOutputs.Contains(drop.GetInstanceID());
                // The name test on eaten skips the scan over eaters for food that no eater takes.
                f.NearEater = rules.Fodder && eaten.Contains(data.m_shared.m_name)
                    && Fodder.Near(eaters, at, data.m_shared.m_name);
            }
            return Qualify.Why(in f, rules);
        }

        // The reach for this item: the loose setting, or for an egg when eggs go
        // into chests, the egg's own reach (EggRules.Reach decides).
        private float RangeOf(ItemDrop drop)
        {
            bool intoChests = rules.EggsIntoChests;
            EggKind kind = intoChests ? EggRules.KindOf(drop.GetComponent<EggGrow>() != null,
                PrefabOf(drop.m_itemData, drop)) : EggKind.None;
            // The 250 is passed as the cap on the hen's and asksvin's ranges.
            return EggRules.Reach(intoChests, kind, Settings.LooseReach, Settings.EggsReach,
                Settings.EggsHenRange.Value, Settings.EggsAsksvinRange.Value,
                250f);
        }

        // Seconds on the ground, by the game's own clock (ZNet.GetTime ticks). A
        // missing or nonsense spawn time counts as old enough.
        private static double AgeOf(ZDO zdo)
        {
            long spawned = zdo.GetLong(ZDOVars.s_spawnTime, 0);
            // A spawn time of zero or below, or one past the DateTime range, gives
            // double.MaxValue, so such an item counts as old enough.
            if (spawned <= 0L || spawned > DateTime.MaxValue.Ticks) return double.MaxValue;
            return (ZNet.instance.GetTime() - new DateTime(spawned)).TotalSeconds;
        }
        #endregion

        #region ground
        private void NotePlayers()
        {
            players.Clear();
            foreach (Player one in Player.GetAllPlayers())
                if (one != null) players.Add(SpotOf(one.transform.position));
        }

        private float NearestPlayer(Spot at)
        {
            // With no players noted, the result is float.MaxValue.
            float nearest = float.MaxValue;
            foreach (Spot spot in players) nearest = Math.Min(nearest, at.Distance(spot));
            return nearest;
        }

        // Resting: a collider that does not belong to the item's own body touches
        // the bottom of the item's collider, using the layers the item collides with.
        private bool Resting(ItemDrop drop, Rigidbody body)
        {
            Collider own = drop.GetComponent<Collider>();
            if (own == null) own = drop.GetComponentInChildren<Collider>();
            if (own == null) return false;
            var bounds = own.bounds;
            // The sphere sits at the bottom centre of the item's bounds.
            Vector3 below = new Vector3(bounds.center.x, bounds.min.y, bounds.center.z);
            // The radius is 0.75 times the larger horizontal half-extent plus 0.1, at most 0.6. A
            // half-extent of 0.2 gives 0.25; one of 1 gives 0.85, capped to 0.6.
            float lift = Mathf.Min(0.6f, Mathf.Max(bounds.extents.x, bounds.extents.z) * 0.75f + 0.1f);
            int found = Physics.OverlapSphereNonAlloc(below, lift, touching,
                MaskFor(drop.gameObject.layer), QueryTriggerInteraction.Ignore);
            bool resting = false;
            for (int i = 0; i < found; i++)
            {
                Collider hit = touching[i];
                // Colliders on the item's own body are ignored. Ground with no rigidbody has a
                // null attachedRigidbody, which differs from body and so counts as support.
                if (hit != null && hit.attachedRigidbody != body) resting = true;
                touching[i] = null; // do not hold what was hit
            }
            return resting;
        }

        // The layers a layer collides with, cached; a layer outside 0-31 gets
        // every layer but layer 2.
        private int MaskFor(int layer)
        {
            if (layer < 0 || layer > 31) return unchecked((int)0xFFFFFFFB);
            if (!masksKnown[layer])
            {
                int mask = 0;
                // A bit is set for each layer that this layer does not ignore.
                for (int other = 0; other < 32; other++)
                    if (!Physics.GetIgnoreLayerCollision(layer, other)) mask |= 1 << other;
                masks[layer] = mask;
                masksKnown[layer] = true;
            }
            return masks[layer];
        }
        #endregion

        #region stations
        // Products lying at the output of a fed station are left to the feeds:
        // notes the items at such outputs (every feedable station when a rival is
        // about, else the ones we feed) and what cooking left on the ground.
        private void NoteOutputs()
        {
            bool rivals = Rivals.Any;
            // Nothing is noted when station feeding is off and no rival is about.
            if (!Settings.FeedStations.Value && !rivals) return;
            foreach (Fed piece in Registry.All)
            {
                if (piece == null || !piece.Alive || piece.IsLight) continue;
                if (!Stations.Feedable(piece)) continue;
                if (!rivals && (!piece.Mine || !Stations.IsFed(piece))) continue; // nothing of ours feeds there
                Transform at = Stations.OutputOf(piece);
                if (at == null) continue;
                var products = Stations.ProductsOf(piece);
                // Only auto-pickup items within 1.5 m of the output count, and only those named
                // among the station's products.
                foreach (ItemDrop drop in Lying.At(at.position, 1.5f))
                {
                    if (drop == null || !drop.m_autoPickup) continue;
                    if (drop.m_itemData?.m_shared == null) continue;
                    if (products.Contains(drop.m_itemData.m_shared.m_name))
                        atOutputs.Add(drop.GetInstanceID());
                }
            }
            // Cooking leftovers are added whatever the station loop found.
            foreach (int id in Cooking.LeftOnTheGround()) atOutputs.Add(id);
        }
        #endregion

        #region fodder
        // Tameable creatures and what they eat, so food lying near them is left
        // for them. Taken once per pass.
        private void NoteEaters()
        {
            foreach (Character living in Character.GetAllCharacters())
            {
                // Only tameable characters whose MonsterAI lists consume items are taken.
                if (living == null || living.GetComponent<Tameable>() == null) continue;
                MonsterAI ai = living.GetBaseAI() as MonsterAI;
                if (ai == null || ai.m_consumeItems == null || ai.m_consumeItems.Count == 0) continue;
                var names = new HashSet<string>(StringComparer.Ordinal);
                foreach (ItemDrop item in ai.m_consumeItems)
                {
                    if (item != null && item.m_itemData?.m_shared != null)
                        names.Add(item.m_itemData.m_shared.m_name);
                }
                if (names.Count == 0) continue;
                eaters.Add(new Eater
                {
                    At = SpotOf(living.transform.position),
                    Reach = Fodder.ReachOf(ai.m_consumeSearchRange),
                    Eats = names
                });
                // Kept as one union for the quick name test in Check.
                eaten.UnionWith(names);
            }
        }
        #endregion

        #region chests
        // The chests within reach of the job's area that would take an item of
        // this kind and that the player may use, nearest first. Cached on the job.
        private List<Container> ChestsFor(Job job, ItemDrop.ItemData like, float range,
            ChestRules chestRules, bool onlyWhereHeld, bool followSetups)
        {
            // The list is cached on job.Tag. Later calls for the same job return it unchanged,
            // whatever reach or settings they pass.
            var cached = job.Tag as List<Container>;
            if (cached != null) return cached;
            if (loadedChests == null) loadedChests = ChestFinder.Loaded();
            long me = ChestClaims.PlayerId();
            // With a reach of 20 and a job radius of 5, chests up to 25 m from the centre pass
            // Within.
            float grid = range + job.Radius; // the items reach that far round the centre
            var usable = new List<Container>();
            var away = new Dictionary<Container, float>();
            foreach (Container chest in loadedChests)
            {
                if (chest == null) continue;
                Spot place = SpotOf(chest.transform.position);
                if (!place.Within(job.Centre, grid)) continue;
                if (Obliterator.Is(chest)) continue;
                Inventory inventory = chest.GetInventory();
                if (inventory == null) continue;
                Func<ItemDrop.ItemData, int> setup = followSetups ? Setups.Reading(chest) : null;
                // A chest with a setup fits when its count for this item is above zero. Without a
                // setup, it fits when onlyWhereHeld is off or the chest already holds the job's
                // item.
                bool fits = setup != null ? setup(like) > 0
                    : !onlyWhereHeld || inventory.ContainsItemByName(job.Name);
                if (!fits) continue;
                if (!ChestFinder.MayUse(chest, chestRules, me)) continue;
                usable.Add(chest);
                away[chest] = place.DistanceSquared(job.Centre);
            }
            // Squared distances sort in the same order as plain distances.
            usable.Sort((a, b) => away[a].CompareTo(away[b]));
            job.Tag = usable;
            return usable;
        }

        // One chest's numbers for ChestPick.
        private static ChestView ViewOf(Container chest, ItemDrop.ItemData like, bool useReserved,
            bool followSetups, long me)
        {
            Inventory inventory = chest != null ? chest.GetInventory() : null;
            // A default view has Usable false, so ChestPick.Class rejects the chest.
            if (inventory == null) return default(ChestView);
            bool destroys = Obliterator.Is(chest);
            // A chest is usable only when ChestUse.WhyNot gives no reason and nobody waits on the
            // chest.
            bool usable = ChestUse.WhyNot(ChestClaims.MayChangeAnyMod(chest),
                destroys, ChestClaims.IsKeptForCraft(chest), ChestReserve.IsReserved(chest),
                useReserved) == null && !ChestClaims.IsWaitedOn(chest);
            Func<ItemDrop.ItemData, int> setup = followSetups ? Setups.Reading(chest) : null;
            // The fit is zero without a setup.
            int fit = setup != null ? setup(like) : 0;
            return new ChestView
            {
                At = SpotOf(chest.transform.position),
                Usable = usable,
                Destroys = destroys,
                Holds = inventory.ContainsItemByName(like.m_shared.m_name),
                HasSetup = setup != null,
                SetupTakes = fit > 0,
                SetupFit = fit,
                OthersMark = ChestMine.MarkedByOther(chest, me),
                Room = usable ? ChestPut.Room(inventory, like, false) : 0
            };
        }

        // Reads the never list when the setting changes, warning once about words
        // that match nothing.
        private void ReadNever()
        {
            string text = Settings.LooseNever.Value ?? string.Empty;
            // A null setting is treated as empty. Identical text returns early, so the warning
            // comes once per change of the setting.
            if (text == neverText) return;
            neverText = text;
            never = NeverList.Parse(text);
            var unknown = new List<string>();
            foreach (string word in never.Words)
            {
                // A word is unknown when it is neither an item the game knows nor an item type
                // name.
                if (RuleLists.Item(word) == null && !IsTypeName(word)) unknown.Add(word);
            }
            // The two parts are joined with "; " only when both are present.
            if (unknown.Count > 0 || never.Bad.Count > 0)
                Module.Warn("Some words in Topper-Upper's \"Never pick up\" match nothing: "
                    + (unknown.Count > 0 ? "not an item type or an item the game knows: "
                        + string.Join(", ", unknown) : string.Empty)
                    + (unknown.Count > 0 && never.Bad.Count > 0 ? "; " : string.Empty)
                    + (never.Bad.Count > 0 ? "not a plain name: " + string.Join(", ", never.Bad) : string.Empty)
                    + ". Name item types as the game does (Trophy, Ammo, Fish) and items by prefab name (BoneFragments).");
        }

        private static bool IsTypeName(string word)
        {
            // Matched without regard to case, so "trophy" counts as Trophy.
            string[] names = Enum.GetNames(typeof(ItemDrop.ItemData.ItemType));
            for (int i = 0; i < names.Length; i++)
                if (string.Equals(names[i], word, StringComparison.OrdinalIgnoreCase)) return true;
            return false;
        }

        // The game's ItemType name, cached; ToString allocates each call and the
        // pass makes one per ground item.
        private static string TypeName(ItemDrop.ItemData.ItemType type)
        {
            string text;
            if (!TypeNames.TryGetValue(type, out text)) TypeNames[type] = text = type.ToString();
            return text;
        }

        /// <summary>
        /// The drop prefab's name when the item has one, otherwise the name the game derives from
        /// the object.
        /// </summary>
        private static string PrefabOf(ItemDrop.ItemData item, ItemDrop drop)
        {
            return item.m_dropPrefab != null ? item.m_dropPrefab.name
                : Utils.GetPrefabName(drop.gameObject);
        }
        #endregion

        #region bootstrap
        internal static void Resolve(List<string> missingOptional)
        {
            // Looks up a static field whether public or not, and accepts it only when its type is
            // List<ItemDrop>.
            FieldInfo field = typeof(ItemDrop).GetField("s_instances",
                BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static);
            instancesField = field != null && field.FieldType == typeof(List<ItemDrop>)
                ? field : null;
            // The note goes into missingOptional, and Begin then uses the radius search.
            if (instancesField == null)
                missingOptional.Add("the loose-item pickup's full list of items on the ground (the game" +
                    $" has changed: ItemDrop.s_instances not found; it looks only within "
                    + $"{FallbackReach:0} m of you, at most 256 items at a time)");
        }

        private static List<ItemDrop> Instances()
        {
            // null when Resolve found no field.
            return instancesField?.GetValue(null) as List<ItemDrop>;
        }

        // The items loaded on the ground now, or null when the list is not available.
        internal static List<ItemDrop> Loaded() { return Instances(); }

        private static Spot SpotOf(Vector3 at) { return new Spot(at.x, at.y, at.z); }

        // The middle of the items.
        private static Spot Middle(List<Spot> spots)
        {
            // A plain average of the positions. Put calls it only after its empty check, so the
            // count is never zero.
            float x = 0f, y = 0f, z = 0f;
            foreach (Spot spot in spots) { x += spot.X; y += spot.Y; z += spot.Z; }
            return new Spot(x / spots.Count, y / spots.Count, z / spots.Count);
        }
        #endregion
    }
}
