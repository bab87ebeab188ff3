using System;
using System.Collections.Generic;
using DrareVex.Catalogue;
using DrareVex.Chests;
using UnityEngine;
using DrareVex;

namespace StoreStash
{
    /// <summary>
    /// Tidies chests set up alike: stacks of a kind are brought together among the chests that
    /// share a setup, on the key, the button, after a quick stack or on a timer. Tidy works like
    /// a quick-stack — only what's already there moves, nothing new comes in.
    /// </summary>
    internal static class Tidy
    {
        /// <summary>
        /// How long the confirmation stands when a big tidy is asked of with the key or the
        /// button: ask again within that long and it goes ahead.
        /// </summary>
        internal const float ConfirmFor = 10.0f;

        private static float pendingSince = -1.0f;
        private static float askedAt = -1.0f;

        /// <summary>How long an asked tidy keeps trying while the chests nearby are busy.</summary>
        internal const float WaitFor = 5.0f;

        /// <summary>
        /// How often it asks again while the chests nearby are busy. Not every frame: an ask
        /// that finds them busy walks the area again.
        /// </summary>
        internal const float AskEvery = 0.25f;

        /// <summary>
        /// The longest a tidy is counted as running while it waits for the chests' owners'
        /// answers.
        /// </summary>
        internal const float GiveUpAfter = 45.0f;

        /// <summary>
        /// How long it waits after a quick stack before it tidies what that quick stack
        /// changed, so the quick stack's moves are written first.
        /// </summary>
        internal const float AfterQuickStackDelay = 0.5f;

        /// <summary>What a tidy is said to be doing, in the log.</summary>
        internal const string Task = "tidying chests set up alike (Stack Overflow)";

        /// <summary>A tidy that's waiting for the chests' owners' answers.</summary>
        private static Request pending;

        /// <summary>
        /// A tidy after a quick stack, waiting out the delay; quick stacks in the meantime add
        /// the chests they changed to it.
        /// </summary>
        private static Request waitingAuto;

        /// <summary>When the waiting tidy may go ahead.</summary>
        private static float autoAfter = -1.0f;

        /// <summary>When the timer last counted.</summary>
        private static float lastTimer = -1.0f;

        /// <summary>The tidy that's been asked about once already and is waiting for asking again.</summary>
        private static string confirming;

        /// <summary>When the confirmation stops standing.</summary>
        private static float confirmUntil = -1.0f;

        /// <summary>When the tidy that's got past asking is taking effect, if it has.</summary>
        private static float runningSince = -1.0f;

        private static int started;

        /// <summary>Whether one is, close enough to believe: from asking to written onto the chests.</summary>
        internal static bool Running
        {
            get
            {
                // A tidy whose answers never arrive stops counting as running after GiveUpAfter
                // seconds, so it can't block new tidies for good.
                return runningSince >= 0f && Clock() - runningSince < GiveUpAfter;
            }
        }

        /// <summary>What this does, from the pack's frame. Does nothing while the feature's off.</summary>
        internal static void Update()
        {
            // Switching the feature off drops waiting work and resets the timer. A confirmation
            // that was standing and runningSince are left as they are.
            if (!OverflowSettings.Active)
            {
                pending = null;
                waitingAuto = null;
                lastTimer = -1.0f;
                return;
            }

            // While a request is pending, it blocks quick-stack tidies and the timer. It asks
            // again at most every AskEvery seconds so that busy chests don't trigger a full search
            // every frame.
            if (pending != null)
            {
                if (Clock() - askedAt < AskEvery)
                {
                    return;
                }

                // While the chests are busy and WaitFor hasn't passed, only the time of the ask is
                // moved on. After WaitFor, TryStart runs once more and reports Busy if it still
                // fails.
                if (ChestClaims.Busy && Clock() - pendingSince <= WaitFor)
                {
                    askedAt = Clock();
                    return;
                }

                TryStart(pending);
                return;
            }

            // A tidy after a quick stack waits out its delay and also waits for a running tidy to
            // finish. Taking it off waitingAuto before Ask means a refused Ask drops it instead of
            // retrying every frame.
            if (waitingAuto != null && Clock() >= autoAfter && !Running)
            {
                Request tidy = waitingAuto;
                waitingAuto = null;
                Ask(tidy);
                return;
            }

            Timer();
        }

        /// <summary>Drops what's waiting and stops counting one as running.</summary>
        internal static void Cancel()
        {
            pending = null;
            runningSince = -1.0f;
            waitingAuto = null;
            confirming = null;
        }

        /// <summary>The key: tidies the chest that's open, else the one the player's pointing at.</summary>
        internal static void KeyPressed()
        {
            InventoryGui instance = InventoryGui.instance;
            // Only a chest open in a visible inventory counts as open.
            Container open = instance != null && InventoryGui.IsVisible() ? GameHooks.OpenChest(instance) : null;
            if (open != null && instance.m_splitDialog != null && instance.m_splitDialog.IsActive)
            {
                // The split dialog is up, and the key is its own there.
                return;
            }

            Player player = Player.m_localPlayer;
            Container pointed = open != null ? open : Pointed(player);
            // With no chest to act on, only the every-group setting still has work to do.
            if (pointed == null && OverflowSettings.Covers.Value != TidyCovers.EveryGroupInRange)
            {
                return;
            }

            Ask(new Request { Source = From.Key, Chest = pointed });
        }

        /// <summary>The button: tidies the given chest's group.</summary>
        internal static void ButtonClicked(Container chest)
        {
            if (chest != null)
            {
                Ask(new Request { Source = From.Button, Chest = chest });
            }
        }

        /// <summary>
        /// What a quick stack did earlier: the setup's chests it moved stacks into come back
        /// in line with the others. With the rule off, or nothing such moved, or the feature
        /// off, it does nothing.
        /// </summary>
        internal static void AfterQuickStack(StackResult result)
        {
            if (!OverflowSettings.Active || !OverflowSettings.AfterQuickStack.Value || result == null || result.Moved <= 0)
            {
                return;
            }

            List<Container> changed = new List<Container>();
            foreach (Container chest in result.ChestsUsed)
            {
                if (chest != null && AlikeKey(chest) != null)
                {
                    changed.Add(chest);
                }
            }

            if (changed.Count == 0)
            {
                return;
            }

            // Quick stacks made during the delay join one request, and each one pushes the delay
            // back by AfterQuickStackDelay.
            if (waitingAuto != null && waitingAuto.Source == From.AfterQuickStack)
            {
                foreach (Container chest in changed)
                {
                    if (!waitingAuto.Chests.Contains(chest))
                    {
                        waitingAuto.Chests.Add(chest);
                    }
                }
            }
            else
            {
                waitingAuto = new Request { Source = From.AfterQuickStack, Chests = changed };
            }

            autoAfter = Clock() + AfterQuickStackDelay;
        }

        /// <summary>
        /// Every how-many minutes it tidies on its own, while the player's there.
        /// </summary>
        private static void Timer()
        {
            int minutes = OverflowSettings.EveryMinutes.Value;
            if (minutes <= 0)
            {
                lastTimer = -1.0f;
                return;
            }

            // Also covers the first run after the timer is enabled, which only starts counting
            // from then.
            if (lastTimer < 0.0f || Clock() < lastTimer)
            {
                // Time steps backwards on the boundary between games, and would keep a timer
                // measured from the old one waiting for its minutes to come round again: the
                // first reading of the time in a fresh game counts as now instead.
                lastTimer = Clock();
                return;
            }

            // The minutes setting becomes seconds for comparison with Clock, so 5 minutes means
            // 300 seconds.
            if (Clock() - lastTimer < minutes * 60f
                // Something's already being tidied, and tidying again now would question every
                // chest's owner nearby twice over for an answer that works out the same as the
                // one already going.
                || Running
                || !Present())
            {
                return;
            }

            lastTimer = Clock();
            Ask(new Request { Source = From.Timer });
        }

        /// <summary>The chest that can have a setup the player's pointing at, or nothing.</summary>
        internal static Container Pointed(Player player)
        {
            GameObject hover = player != null ? player.GetHoverObject() : null;
            Container chest = hover != null ? hover.GetComponentInParent<Container>() : null;
            if (!Setups.Settable(chest))
            {
                return null;
            }

            return chest;
        }

        /// <summary>Asks of one tidy. One in flight at a time, the others left alone.</summary>
        private static void Ask(Request request)
        {
            // One tidy at a time. An ask made while another is running or pending is dropped
            // rather than queued.
            if (!OverflowSettings.Active || Running || pending != null)
            {
                return;
            }

            pending = request;
            pendingSince = Clock();
            TryStart(request);
        }

        /// <summary>How the chests to tidy are looked for, from the rules the pack's own settings give.</summary>
        internal static ChestRules FindRules()
        {
            return new ChestRules
            {
                Range = OverflowSettings.Range.Value > 0f && !ChestSettings.ForEveryModOn
                    ? OverflowSettings.Range.Value
                    : ChestSettings.RangeOf(Settings.Range),
                OnlyBuiltByMe = Settings.Chests.Value == WhichChests.OnlyChestsIBuilt,
                Skip = chest => WhyLeftAlone(chest) != null,
            };
        }

        /// <summary>Why a chest is left out of tidies, or nothing.</summary>
        internal static string WhyLeftAlone(Container chest)
        {
            if (!OverflowSettings.Carts.Value && IsCart(chest))
            {
                return "a cart's (\"Carts' chests take part\" is off)";
            }

            if (!OverflowSettings.Ships.Value && IsShip(chest))
            {
                return "a ship's (\"Ships' chests take part\" is off)";
            }

            long playerId = ChestClaims.PlayerId();

            if (OverflowSettings.OthersMarked.Value && ChestMine.MarkedByOther(chest, playerId))
            {
                return "marked as someone else's";
            }

            if (!Settings.PersonalChests.Value && Personal.LeftToPersonalKey(chest, playerId))
            {
                return "one of your personal chests (\"Use my personal chests\" is off)";
            }

            if (ChestClaims.IsKeptForCraft(chest))
            {
                return "kept for a craft that's under way";
            }

            return null;
        }

        /// <summary>
        /// The key chests set up alike share — the setup's text, with or without biomes as
        /// alike is read — or nothing, when the chest's setup can't be read. Kept by the
        /// chest's stored setup.
        /// </summary>
        internal static string AlikeKey(Container chest)
        {
            ItemPicks picks = Setups.Of(chest);
            if (picks == null || !picks.Readable)
            {
                return null;
            }

            // The prefix keeps the cached keys for the two readings of alike apart, because the
            // same stored setup gives a different key for each.
            bool together = OverflowSettings.Alike.Value == AlikeMeans.IgnoringBiomes;
            string now = ChestSetup.Read(chest);
            string cacheKey = (together ? "b\n" : "=\n") + now;
            string where;
            if (!AlikeTexts.TryGetValue(cacheKey, out where))
            {
                // The cache is cleared whole at 512 entries so it can't grow without bound. Later
                // lookups just rebuild their entries.
                if (AlikeTexts.Count >= 512)
                {
                    AlikeTexts.Clear();
                }

                AlikeTexts[cacheKey] = where = KeyOf(picks, together);
            }

            return where;
        }

        /// <summary>The part of a chest's setup two chests need in common to tidy together: all of it, or all of it but the biomes, depending on how alike is read.</summary>
        internal static string KeyOf(ItemPicks picks, bool ignoringBiomes)
        {
            return ignoringBiomes ? picks.TextWithoutBiomes() : picks.Text();
        }

        /// <summary>Which chests of those found nearby take part, grouped by what's fit to be tidied as one.</summary>
        internal static List<Group> GroupsOf(IList<Container> found)
        {
            List<Group> groups = new List<Group>();
            Dictionary<string, Group> byKey = new Dictionary<string, Group>(StringComparer.Ordinal);
            foreach (Container chest in found)
            {
                string key = chest != null ? AlikeKey(chest) : null;
                if (key == null)
                {
                    continue;
                }

                if (!byKey.TryGetValue(key, out Group group))
                {
                    byKey[key] = group = new Group { Key = key };
                    groups.Add(group);
                }

                // A chest open elsewhere still creates its group, so its key exists, but it is
                // only counted, never planned.
                if (OpenElsewhere(chest))
                {
                    group.InUse++;
                }
                else
                {
                    group.Chests.Add(chest);
                }
            }

            return groups;
        }

        /// <summary>Which groups one asking tidies: the chest's own, the ones a quick stack changed, or every one of two or more, depending on the setting.</summary>
        private static List<Group> GroupsFor(Request request, out string why)
        {
            why = null;

            ChestRules rules = FindRules();
            List<Group> groups = GroupsOf(ChestFinder.Find(Centre(), rules, false));
            List<Group> chosen = new List<Group>();

            if (request.EveryGroup)
            {
                foreach (Group group in groups)
                {
                    // A group with fewer than two free chests has nothing to bring together.
                    if (group.Chests.Count >= 2)
                    {
                        chosen.Add(group);
                    }
                }

                if (chosen.Count == 0)
                {
                    why = "Tidy: no two chests nearby are set up alike";
                }

                return chosen.Count > 0 ? chosen : null;
            }

            if (request.Source == From.AfterQuickStack)
            {
                // Every setup the quick stack moved stacks into, and no other.
                HashSet<string> setups = new HashSet<string>(StringComparer.Ordinal);
                foreach (Container chest in request.Chests)
                {
                    string key = chest != null ? AlikeKey(chest) : null;
                    if (key != null)
                    {
                        setups.Add(key);
                    }
                }

                foreach (Group group in groups)
                {
                    if (setups.Contains(group.Key) && group.Chests.Count >= 2)
                    {
                        chosen.Add(group);
                    }
                }

                return chosen.Count > 0 ? chosen : null;
            }

            Container target = request.Chest;
            why = WhyNotThis(target, rules);
            if (why != null)
            {
                return null;
            }

            string ownKey = AlikeKey(target);
            foreach (Group group in groups)
            {
                // The ordinal == comparison of the key matches the dictionary's ordinal comparer
                // used in GroupsOf.
                if (group.Key == ownKey)
                {
                    if (group.Chests.Count < 2)
                    {
                        why = Tidy.Words.Alone(group.InUse);
                        return null;
                    }

                    chosen.Add(group);
                    return chosen;
                }
            }

            // The chest passed its checks but found no group. This can happen when it was left out
            // of the chests found.
            why = Tidy.Words.Alone(0);

            return null;
        }

        /// <summary>Why the chest it was asked of won't tidy, or nothing — one that passes may still find nothing else alike to it.</summary>
        private static string WhyNotThis(Container chest, ChestRules rules)
        {
            if (chest == null)
            {
                return Words.NoChest;
            }

            if (!Setups.Settable(chest))
            {
                return "Tidy: this chest can't have a setup, so it isn't tidied";
            }

            ItemPicks picks = Setups.Of(chest);
            if (picks == null)
            {
                string setupKey = (SetupSettings.Key.Value.MainKey != KeyCode.None)
                    ? Settings.KeyText(SetupSettings.Key.Value) : null;
                return Words.NoSetup(setupKey);
            }

            if (!picks.Readable)
            {
                return "Tidy: this chest's setup is from a newer version of the pack (or too long to follow), so it isn't tidied";
            }

            if (ChestReserve.IsReserved(chest))
            {
                return Words.LeftAlone("reserved (Reserve Stock)");
            }

            string why = WhyLeftAlone(chest);
            if (why == null)
            {
                why = ChestFinder.Judge(chest, rules, ChestClaims.PlayerId());
            }

            return why != null ? Words.LeftAlone(why) : null;
        }

        /// <summary>One chest as the tidy works on it: what's in it, the grid, and whether a stack could be of the kind at all.</summary>
        internal static TidyPlan.Chest Model(Container chest)
        {
            Inventory inventory = chest.GetInventory();
            ItemPicks picks = Setups.Of(chest);
            TidyPlan.Chest model = new TidyPlan.Chest
            {
                Width = inventory.GetWidth(),
                Height = inventory.GetHeight(),
                Takes = picks != null && picks.Readable ? new Func<string, bool>(name => picks.Fit(name) > 0) : null,
            };

            foreach (ItemDrop.ItemData item in inventory.GetAllItems())
            {
                model.Stacks.Add(new TidyPlan.Stack
                {
                    Name = item.m_shared.m_name,
                    Quality = item.m_quality,
                    WorldLevel = item.m_worldLevel,
                    Amount = item.m_stack,
                    MaxStack = item.m_shared.m_maxStackSize,
                    X = item.m_gridPos.x,
                    Y = item.m_gridPos.y,
                    TopFirst = TopFirst(item),
                    Pinned = ChestHooks.InHisHand(item) || item.m_equipped,
                });
            }

            return model;
        }

        /// <summary>
        /// Whether a stack is one kept toward the top of a chest's grid: weapons, tools,
        /// shields, utility items, trinkets and miscellaneous items.
        /// </summary>
        internal static bool TopFirst(ItemDrop.ItemData item)
        {
            if (item.IsWeapon())
            {
                return true;
            }

            var type = item.m_shared.m_itemType;
            return type == ItemDrop.ItemData.ItemType.Tool
                   || type == ItemDrop.ItemData.ItemType.Shield
                   || type == ItemDrop.ItemData.ItemType.Utility
                   || type == ItemDrop.ItemData.ItemType.Misc
                   || type == ItemDrop.ItemData.ItemType.Trinket;
        }

        /// <summary>One group after another, each planned against what's left of one cap on stacks moved across them all. Once the moves run out, the later groups are counted but not planned.</summary>
        internal static Plans PlanAll(IList<Group> groups, TidyPlan.Rules rules)
        {
            Plans all = new Plans();
            int overall = rules.MostStacks;
            foreach (Group group in groups)
            {
                all.Chests.AddRange(group.Chests);
                all.InUse += group.InUse;
                // Once moves run out, later groups still add their chests and in-use counts. That
                // keeps the message's totals whole, but those groups are not planned.
                if (all.OutOfMoves)
                {
                    continue;
                }

                List<TidyPlan.Chest> chests = new List<TidyPlan.Chest>();
                foreach (Container chest in group.Chests)
                {
                    chests.Add(Model(chest));
                }

                // Each group gets what is left of the overall cap. For example, with a cap of 30
                // where the first group used 22 stacks, the second group may move at most 8. Max
                // keeps the value from going negative.
                rules.MostStacks = Math.Max(0, overall - all.Stacks);
                TidyPlan.Outcome plan = TidyPlan.Plan(chests, rules);

                foreach (TidyPlan.Order order in plan.Orders)
                {
                    all.Orders.Add(new MoveOrder
                    {
                        From = group.Chests[order.From],
                        To = group.Chests[order.To],
                        Key = KeyFor(order.Name),
                        Amount = order.Amount,
                        TopUpOnly = order.TopUpOnly,
                    });
                }

                foreach (int index in plan.Touched)
                {
                    if (!all.Touched.Contains(group.Chests[index]))
                    {
                        all.Touched.Add(group.Chests[index]);
                    }
                }

                all.Stacks += plan.Stacks;
                all.Items += plan.Items;
                all.StillSpread += plan.StillSpread;
                all.Misplaced += plan.Misplaced;
                all.OutOfMoves |= plan.OutOfMoves;
            }

            // The rules object belongs to the caller, so its cap is put back after being lowered
            // per group.
            rules.MostStacks = overall;
            return all;
        }

        /// <summary>The key a move order names a kind by: a name ending in a level gets "@-1" after it, any other is kept as it is.</summary>
        internal static string KeyFor(string name)
        {
            // A name with an '@' followed by a number gets "@-1". For example, "x@3" becomes
            // "x@3@-1", while "x@a" and "@3" are kept as they are, since at <= 0 excludes a
            // leading '@'.
            int at = name.LastIndexOf('@');
            int level;
            return at <= 0 || !int.TryParse(name.Substring(at + 1), out level) ? name : name + "@-1";
        }

        private static void TryStart(Request request)
        {
            askedAt = Clock();
            if (!Present())
            {
                pending = null;
                return;
            }

            List<Group> groups = GroupsFor(request, out string why);
            if (groups == null)
            {
                pending = null;
                if (!request.Silent && why != null)
                {
                    Say(why);
                }

                return;
            }

            TidyPlan.Rules rules = RulesFor(request);
            Plans all = PlanAll(groups, rules);
            if (all.Orders.Count == 0)
            {
                pending = null;
                if (!request.Silent)
                {
                    SayAfter(Words.Nothing(groups, all.StillSpread, rules.MakeRoom, all.InUse, 0, all.Misplaced));
                }

                return;
            }

            string confirmKey = ConfirmKey(request, groups);
            int cap = OverflowSettings.AskOver.Value;
            // Only tidies started by the key or the button ask first. Silent tidies are capped in
            // RulesFor instead, because nobody is there to answer.
            if (!request.Silent && cap > 0 && all.Stacks > cap && !request.Confirmed)
            {
                // A second ask counts as a yes only if it covers the same groups, so a press aimed
                // at different chests asks again. For example, a cap of 20 and a plan of 35 stacks
                // asks first, and a press within 10 seconds goes ahead.
                if (confirming == confirmKey && Clock() <= confirmUntil)
                {
                    request.Confirmed = true;
                }
                else
                {
                    // Dropping the pending request lets the next press come through Ask as a new
                    // request. That press is then matched against confirming.
                    pending = null;
                    confirming = confirmKey;
                    confirmUntil = Clock() + ConfirmFor;
                    Say(Words.AskFirst(all.Stacks, all.Touched.Count, ConfirmFor));
                    return;
                }
            }

            runningSince = Clock();
            // The number lets Claimed tell whether it belongs to the most recent start. Only that
            // one is allowed to clear runningSince.
            int number = ++started;

            // When this player may change every chest to be touched, no owner has to answer. The
            // claim is built locally and the tidy goes straight on under the guard.
            if (all.Touched.TrueForAll(chest => Mine(chest)))
            {
                pending = null;
                confirming = null;
                ClaimResult held = new ClaimResult();
                held.Held.AddRange(all.Touched);
                // A snapshot is kept only when every chest in the groups is this player's. Without
                // one, StillHeld always fails and Claimed plans again.
                Plans first = groups.TrueForAll(group => group.Chests.TrueForAll(chest => Mine(chest))) ? all : null;
                if (first != null)
                {
                    first.Seen = new Dictionary<Container, List<KeyValuePair<ItemDrop.ItemData, int>>>();
                    foreach (Container chest in first.Chests)
                    {
                        first.Seen[chest] = Held(chest);
                    }
                }

                Module.Guard(Tidy.Task, () => Claimed(number, request, groups, held, first));
                return;
            }

            // When the claim starts, the tidy stays counted as running until Claimed's finally
            // clears it. When it can't start, the request stays pending and Update tries again
            // every AskEvery seconds until WaitFor has passed.
            if (ChestClaims.Start(Module.Chests, all.Touched, null, null, held => Claimed(number, request, groups, held), Task, false))
            {
                pending = null;
                confirming = null;
                return;
            }

            // The claim didn't start, so nothing is running. Without clearing this, Running would
            // block every ask for up to GiveUpAfter seconds.
            runningSince = -1.0f;
            if (Clock() - pendingSince > WaitFor)
            {
                pending = null;
                if (!request.Silent)
                {
                    Say(Tidy.Words.Busy);
                }
            }
        }

        /// <summary>The planning rules, capped at <see cref="OverflowSettings.AskOver"/> stacks when the tidy runs by itself, where there's nobody to ask.</summary>
        internal static TidyPlan.Rules RulesFor(bool byItself)
        {
            TidyPlan.Rules rules = OverflowSettings.PlanRules();
            int cap = OverflowSettings.AskOver.Value;
            if (byItself && cap > 0)
            {
                rules.MostStacks = Math.Min(rules.MostStacks, cap);
            }

            return rules;
        }

        private static TidyPlan.Rules RulesFor(Request request)
        {
            return RulesFor(request.Silent);
        }

        /// <summary>What's asked again to tidy as a yes at a big tidy, until what's there to it changes — the groups' keys side by side, and whether it's the one group or every one of two or more.</summary>
        private static string ConfirmKey(Request request, List<Group> groups)
        {
            List<string> keys = new List<string>();
            foreach (Group group in groups)
            {
                keys.Add(group.Key);
            }

            return (request.EveryGroup ? "every\n" : "group\n") + string.Join("\n", keys);
        }

        /// <summary>What the claim against the owners' answers came to: what's been claimed, and what to tidy now — <paramref name="first"/> is the plan made before the claim, used as it is when nothing changed meanwhile.</summary>
        private static void Claimed(int number, Request request, List<Group> groups, ClaimResult held, Plans first = null)
        {
            try
            {
                if (!OverflowSettings.Active)
                {
                    return;
                }

                HashSet<Container> mine = new HashSet<Container>(held.Held);
                List<Group> again = new List<Group>();
                ChestRules rules = FindRules();
                long playerId = ChestClaims.PlayerId();
                int gone = 0;
                foreach (Group group in groups)
                {
                    Group remaining = new Group { Key = group.Key, InUse = group.InUse };
                    foreach (Container chest in group.Chests)
                    {
                        // A chest is kept if the claim gave it to this player or the player may
                        // change it anyway.
                        if (chest == null || !(mine.Contains(chest) || Mine(chest)))
                        {
                            // Gone, or not this player's to change.
                            continue;
                        }

                        // The contents are reloaded before checking again, because owners may have
                        // changed a chest while the claim waited.
                        ChestHooks.Reload(chest);
                        // A chest that became reserved, changed its setup, or is now left alone or
                        // outside the rules is dropped and counted as changed meanwhile.
                        if (ChestReserve.IsReserved(chest) || AlikeKey(chest) != group.Key
                            || WhyLeftAlone(chest) != null
                            || ChestFinder.Judge(chest, rules, playerId) != null)
                        {
                            gone++;
                        }
                        else
                        {
                            remaining.Chests.Add(chest);
                        }
                    }

                    // A group needs two chests still standing to be tidied at all.
                    if (remaining.Chests.Count >= 2)
                    {
                        again.Add(remaining);
                    }
                }

                TidyPlan.Rules planRules = RulesFor(request);

                // The first plan is reused only when it was made with every chest already
                // changeable, no chest dropped out on the recheck, the groups hold the same chests
                // in the same order, and every stack is the same object with the same amount. If
                // any of these fails, the tidy plans again from the remaining groups, because move
                // orders index chests by position in the group.
                Plans all = first != null && gone == 0 && Unchanged(again, groups) && StillHeld(first) ? first : PlanAll(again, planRules);
                Dictionary<Container, Dictionary<string, int>> before = new Dictionary<Container, Dictionary<string, int>>();
                foreach (Container chest in all.Chests)
                {
                    before[chest] = Contents(chest);
                }

                int inUse = held.InUse;
                foreach (Group group in groups)
                {
                    inUse += group.InUse;
                }

                if (all.Orders.Count == 0)
                {
                    if (request.Silent)
                    {
                        return;
                    }

                    // When something was skipped or changed, that is the reason given. Otherwise
                    // the reason comes from the plan.
                    if (held.InUse + held.NoAnswer + held.Gone + gone > 0)
                    {
                        Say(Words.NoneMoved(inUse, held.NoAnswer, 0, held.Gone + gone));
                    }
                    else
                    {
                        SayAfter(Words.Nothing(again.Count > 0 ? again : groups, all.StillSpread, planRules.MakeRoom, inUse, held.NoAnswer, all.Misplaced));
                    }

                    return;
                }

                if (!ChestMove.Start(Module.Chests, all.Orders, false, result => Moved(request, all, before, result, inUse, held.NoAnswer, planRules.MakeRoom)) && !request.Silent)
                {
                    Say(Words.Busy);
                }
            }
            finally
            {
                // Only the latest tidy started may clear the running mark. A late answer for an
                // earlier tidy leaves a newer tidy counted as running.
                if (number == started)
                {
                    runningSince = -1.0f;
                }
            }
        }

        /// <summary>What's in a chest now: each stack and its amount.</summary>
        private static List<KeyValuePair<ItemDrop.ItemData, int>> Held(Container chest)
        {
            List<KeyValuePair<ItemDrop.ItemData, int>> now = new List<KeyValuePair<ItemDrop.ItemData, int>>();
            foreach (ItemDrop.ItemData item in chest.GetInventory().GetAllItems())
            {
                now.Add(new KeyValuePair<ItemDrop.ItemData, int>(item, item.m_stack));
            }
            return now;
        }

        /// <summary>Whether what the plan was made of is still the stacks of them, unmoved and not yet split from one another.</summary>
        private static bool StillHeld(Plans plans)
        {
            if (plans.Seen == null)
            {
                return false;
            }

            foreach (Container chest in plans.Chests)
            {
                if (chest == null || !plans.Seen.TryGetValue(chest, out List<KeyValuePair<ItemDrop.ItemData, int>> before))
                {
                    return false;
                }

                List<KeyValuePair<ItemDrop.ItemData, int>> now = Held(chest);
                if (now.Count != before.Count)
                {
                    return false;
                }

                for (int i = 0; i < now.Count; i++)
                {
                    if (!ReferenceEquals(now[i].Key, before[i].Key) || now[i].Value != before[i].Value)
                    {
                        return false;
                    }
                }
            }

            return true;
        }

        /// <summary>Whether the groups' chests are the same ones, in the same order, the plan was made of — what a claim's wait can change between a recount and its answer.</summary>
        private static bool Unchanged(List<Group> left, List<Group> right)
        {
            if (left.Count != right.Count)
            {
                return false;
            }

            for (int group = 0; group < right.Count; group++)
            {
                if (left[group].Chests.Count != right[group].Chests.Count)
                {
                    return false;
                }

                for (int chest = 0; chest < right[group].Chests.Count; chest++)
                {
                    if (left[group].Chests[chest] != right[group].Chests[chest])
                    {
                        return false;
                    }
                }
            }

            return true;
        }

        /// <summary>What a chest holds — quantities by kind, and the cells taken, keyed apart — for setting after a tidy back against what it moved.</summary>
        private static Dictionary<string, int> Contents(Container chest)
        {
            Dictionary<string, int> contents = new Dictionary<string, int>(StringComparer.Ordinal);
            List<ItemDrop.ItemData> items = chest.GetInventory().GetAllItems();
            // "#cells" can't clash with an item name only if no name is "#cells". It counts the
            // stacks, so a merge with unchanged totals still counts as moved.
            contents["#cells"] = items.Count;
            foreach (ItemDrop.ItemData item in items)
            {
                contents.TryGetValue(item.m_shared.m_name, out int had);
                contents[item.m_shared.m_name] = had + item.m_stack;
            }
            return contents;
        }

        private static void Moved(Request request, Plans plans, Dictionary<Container, Dictionary<string, int>> before, MoveResult result, int inUse, int noAnswer, bool makeRoom)
        {
            List<Container> changed = new List<Container>();
            Dictionary<Container, Dictionary<string, int>> into = new Dictionary<Container, Dictionary<string, int>>();
            foreach (KeyValuePair<Container, Dictionary<string, int>> pair in before)
            {
                Container chest = pair.Key;
                if (chest == null)
                {
                    continue;
                }

                Dictionary<string, int> now = Contents(chest);
                Dictionary<string, int> gained = new Dictionary<string, int>(StringComparer.Ordinal);
                // A change in the number of kinds, or in any total or cell count, marks the chest
                // as changed.
                bool moved = now.Count != pair.Value.Count;
                foreach (KeyValuePair<string, int> kind in now)
                {
                    pair.Value.TryGetValue(kind.Key, out int had);
                    moved |= had != kind.Value;
                    if (kind.Key != "#cells" && kind.Value > had)
                    {
                        gained[kind.Key] = kind.Value - had;
                    }
                }

                if (moved)
                {
                    changed.Add(chest);
                }

                if (gained.Count > 0)
                {
                    into[chest] = gained;
                }
            }

            SortChanged(changed);

            if (result.Moved > 0)
            {
                if (OverflowSettings.Sound.Value)
                {
                    Sorting.Sound();
                }

                if (OverflowSettings.LightUp.Value)
                {
                    foreach (Container chest in changed)
                    {
                        LightUp.Glow(chest);
                    }
                }
            }

            if (request.Silent && result.Moved <= 0)
            {
                return;
            }

            TidySay say = OverflowSettings.Say.Value;
            if (result.Moved > 0 && say == TidySay.Nothing)
            {
                return;
            }

            if (result.Moved <= 0)
            {
                Say(Words.NoneMoved(inUse + result.ChestsInUse, noAnswer + result.ChestsNoAnswer, result.ChestsReserved));
                return;
            }

            // The stack count is shown only when every planned item moved. Otherwise the message
            // falls back to the count of items actually moved.
            int stacks = result.Moved == plans.Items ? plans.Stacks : 0;
            string text = Words.Tidied(changed.Count, stacks, result, plans.OutOfMoves, plans.StillSpread, inUse, noAnswer, makeRoom, plans.Misplaced);
            if (say == TidySay.Detailed)
            {
                string where = Words.Where(changed, into, chest => Messages.Label(chest, Setups.Of(chest)), kind => Setups.ItemName(kind));
                if (where.Length > 0)
                {
                    text += "\n" + where;
                }
            }

            Say(text);
        }

        /// <summary>The chests the tidy changed are sorted, when that's on — at most one sorting per chest (see
        /// Sorting.SortForTidy).</summary>
        private static void SortChanged(List<Container> changed)
        {
            TidySort sorting = OverflowSettings.Sort.Value;
            if (sorting == TidySort.Never || !SortSettings.On.Value)
            {
                return;
            }

            foreach (Container chest in changed)
            {
                // LikeOpening sorts only chests that sorting would reach on opening them anyway.
                if (sorting == TidySort.LikeOpening && !SortsAsItOpens(chest))
                {
                    continue;
                }

                if (Sorting.SortForTidy(chest))
                {
                    // Held and sent at once, so the other clients get the sorted chest.
                    try
                    {
                        ChestClaims.Hold(chest);
                        ZDOMan.instance.ForceSendZDO(ChestHooks.NetView(chest).GetZDO().m_uid);
                    }
                    catch (Exception e)
                    {
                        Module.Log.LogWarning($"A chest sorted after a tidy couldn't be sent or held: {e}");
                    }
                }
            }
        }

        /// <summary>Whether a tidied chest would be sorted as it opens — sorting on open is on, for this chest's builder, and it's not one marked as someone else's unless those are sorted too.</summary>
        private static bool SortsAsItOpens(Container chest)
        {
            switch (SortSettings.OnOpen.Value)
            {
                case SortOnOpenChoice.ChestsIBuilt when !Sorting.BuiltByMe(chest): return false;
                case SortOnOpenChoice.Off: return false;
            }

            return SortSettings.OthersMarked.Value || !Sorting.MarkedByOther(chest);
        }

        /// <summary>The message, where there's anything to say, in the place the pack's messages are set to come.</summary>
        private static void Say(string text)
        {
            if (string.IsNullOrEmpty(text))
            {
                return;
            }

            // The message is held so it stays in the place it was shown.
            MessageHud.MessageType type = Settings.Message.Value == MessagePlace.Center
                ? MessageHud.MessageType.Center
                : MessageHud.MessageType.TopLeft;
            if (type == MessageHud.MessageType.Center)
            {
                Messages.Center(text);
            }
            else
            {
                Messages.TopLeft(text);
            }
            MessageHold.Start(type, text);
        }

        /// <summary>Says why nothing moved, except that all was already tidy when tidies are set to say nothing.</summary>
        private static void SayAfter(string text)
        {
            // Only the already-tidy message is silenced. Reasons why nothing could move are still
            // shown.
            if (OverflowSettings.Say.Value == TidySay.Nothing && text != null
                && text.StartsWith(Words.AlreadyTidyStart, StringComparison.Ordinal))
            {
                return;
            }

            Say(text);
        }

        /// <summary>The clock the tidy goes by.</summary>
        internal static Func<float> Clock = () => Time.time;

        /// <summary>Whether a chest may be changed (see ChestClaims.MayChange).</summary>
        internal static Func<Container, bool> Mine = chest => ChestClaims.MayChange(chest, Module.Chests);

        /// <summary>Whether a chest is open elsewhere, and so left out.</summary>
        internal static Func<Container, bool> OpenElsewhere = ChestFinder.OpenElsewhere;

        /// <summary>Whether a chest is a cart's.</summary>
        internal static Func<Container, bool> IsCart = chest => chest.GetComponentInParent<Vagon>() != null;

        /// <summary>Whether a chest is a ship's.</summary>
        internal static Func<Container, bool> IsShip = chest => chest.GetComponentInParent<Ship>() != null;

        /// <summary>Where a tidy looks from.</summary>
        internal static Func<Vector3> Centre = () => ChestFinder.Where(Player.m_localPlayer);

        /// <summary>Whether the local player is there, alive and not teleporting.</summary>
        internal static Func<bool> Present = () =>
        {
            Player player = Player.m_localPlayer;
            return player != null && !player.IsTeleporting() && !player.IsDead();
        };

        /// <summary>Alike keys by stored setup and how alike is read, cleared when it grows large.</summary>
        private static readonly Dictionary<string, string> AlikeTexts = new Dictionary<string, string>(StringComparer.Ordinal);

        /// <summary>Chests set up alike, and how many more of them are in use elsewhere.</summary>
        internal sealed class Group
        {
            internal string Key;
            internal int InUse;
            internal readonly List<Container> Chests = new List<Container>();
        }

        /// <summary>One tidy as asked: where it's from, and what it'll be done with (the chest asked of, or the ones the quick stack moved stacks into).</summary>
        private sealed class Request
        {
            internal From Source;
            internal Container Chest;
            internal List<Container> Chests;
            internal bool Confirmed;

            /// <summary>
            /// Tidies after a quick stack and on the timer run unasked, so they say nothing unless
            /// something moved.
            /// </summary>
            internal bool Silent { get => Source == From.AfterQuickStack || Source == From.Timer; }
            internal bool EveryGroup
            {
                // The timer always covers every group. A quick stack never does, and the key and
                // the button follow the setting.
                get => Source == From.Timer
                    || Source != From.AfterQuickStack
                    && OverflowSettings.Covers.Value == TidyCovers.EveryGroupInRange;
            }
        }

        /// <summary>Where a tidy was asked from.</summary>
        private enum From
        {
            Key,
            Button,
            AfterQuickStack,
            Timer,
        }

        /// <summary>What comes back from a tidy's plans, over all the groups asked of.</summary>
        internal sealed class Plans
        {
            internal int Stacks;
            internal int Items;
            internal int StillSpread;
            internal int Misplaced;
            internal bool OutOfMoves;
            internal int InUse;
            internal Dictionary<Container, List<KeyValuePair<ItemDrop.ItemData, int>>> Seen; // taken before the claim waits on them, for StillHeld
            internal readonly List<MoveOrder> Orders = new List<MoveOrder>();
            internal readonly List<Container> Touched = new List<Container>();
            internal readonly List<Container> Chests = new List<Container>(); // the groups' chests
        }

        /// <summary>The tidy's messages.</summary>
        internal static class Words
        {
            internal const string AlreadyTidyStart = "Tidy: already tidy";
            internal const string NoChest = "Tidy: point at a set-up chest, or open one";
            internal const string CantBeSetUp = "Tidy: this chest can't have a setup, so it isn't tidied";
            internal const string NoGroups = "Tidy: no two chests nearby are set up alike";
            internal const string Unreadable = "Tidy: this chest's setup is from a newer version of the pack (or too long to follow), so it isn't tidied";
            internal const string Busy = "Tidy: the chests nearby are busy, press again in a moment";

            /// <summary>The most chests the detailed message names one by one.</summary>
            internal const int MostChests = 5;

            /// <summary>The most kinds the detailed message names for one chest.</summary>
            internal const int MostKinds = 4;

            internal static string NoSetup(string setupKey)
            {
                return "Tidy: this chest has no setup, so no chest is set up like it"
                    + (setupKey != null ? " (" + setupKey + " sets one up)" : string.Empty);
            }

            internal static string LeftAlone(string why)
            {
                return "Tidy: this chest is " + why + ", so it isn't tidied";
            }

            internal static string Alone(int inUse)
            {
                return "Tidy: no other chest nearby is set up like this one"
                    + (inUse > 0 ? " (" + Count(inUse, "chest set up like it is", "chests set up like it are") + " in use)" : string.Empty);
            }

            internal static string AskFirst(int stacks, int chests, float seconds)
            {
                return string.Format("Tidy: {0} would move among {1}. Press again within {2:0} seconds to tidy",
                    Count(stacks, "stack", "stacks"), Count(chests, "chest", "chests"), seconds);
            }

            internal static string Nothing(IList<Group> groups, int stillSpread, bool makeRoom, int inUse = 0, int noAnswer = 0, int misplaced = 0)
            {
                string text;
                if (stillSpread > 0 || misplaced > 0)
                {
                    List<string> reasons = new List<string>();
                    if (stillSpread > 0)
                    {
                        reasons.Add(Count(stillSpread, "kind stays", "kinds stay") + " in more than one chest");
                    }

                    if (misplaced > 0)
                    {
                        reasons.Add(Count(misplaced, "kind stays", "kinds stay") + " in a chest whose setup doesn't take it");
                    }

                    string joined = string.Join("; ", reasons);
                    text = makeRoom
                        ? "Tidy: nothing can move, the chests are too full (" + joined + ")"
                        : "Tidy: nothing can move without moving other things out of the way, which is off (" + joined + ")";
                }
                else
                {
                    text = AlreadyTidyStart + (groups != null ? " (" + Chests(groups) + ")" : string.Empty);
                }

                string skipped = Skipped(inUse, noAnswer);
                return skipped.Length > 0 ? text + "; " + skipped : text;
            }

            internal static string NoneMoved(int inUse, int noAnswer, int reserved, int changed = 0)
            {
                string skipped = Skipped(inUse, noAnswer);
                if (reserved > 0)
                {
                    skipped += (skipped.Length > 0 ? "; " : string.Empty) + Count(reserved, "chest", "chests") + " reserved meanwhile";
                }

                if (changed > 0)
                {
                    skipped += (skipped.Length > 0 ? "; " : string.Empty) + Count(changed, "chest", "chests") + " changed meanwhile";
                }

                return "Tidy: nothing moved" + (skipped.Length > 0 ? " (" + skipped + ")" : string.Empty);
            }

            internal static string Tidied(int chests, int stacks, MoveResult result, bool outOfMoves, int stillSpread, int inUse, int noAnswer, bool makeRoom = true, int misplaced = 0)
            {
                string amount = stacks > 0 ? Count(stacks, "stack", "stacks") : Count(result.Moved, "item", "items");
                string text = "Tidied " + Count(chests, "chest", "chests") + ": " + amount + " moved";
                if (outOfMoves)
                {
                    text += ", press again to go on";
                }
                else if (stillSpread > 0 || misplaced > 0)
                {
                    List<string> reasons = new List<string>();
                    if (stillSpread > 0)
                    {
                        reasons.Add(makeRoom
                            ? Count(stillSpread, "kind", "kinds") + " didn't fit together"
                            : Count(stillSpread, "kind", "kinds") + " couldn't come together without moving other things out of the way, which is off");
                    }

                    if (misplaced > 0)
                    {
                        reasons.Add(Count(misplaced, "kind stays", "kinds stay") + " in a chest whose setup doesn't take it");
                    }

                    text += "; " + string.Join("; ", reasons) + (makeRoom ? " (the chests are full)" : string.Empty);
                }

                string skipped = Skipped(inUse + result.ChestsInUse, noAnswer + result.ChestsNoAnswer);
                if (result.ChestsReserved > 0)
                {
                    skipped += (skipped.Length > 0 ? "; " : string.Empty) + Count(result.ChestsReserved, "chest", "chests") + " reserved meanwhile";
                }

                return skipped.Length > 0 ? text + " (" + skipped + ")" : text;
            }

            /// <summary>A line per changed chest naming what came into it, the largest amounts first.</summary>
            internal static string Where(IList<Container> changed, Dictionary<Container, Dictionary<string, int>> into, Func<Container, string> labelOf, Func<string, string> itemName)
            {
                List<string> lines = new List<string>();
                int more = 0;
                foreach (Container chest in changed)
                {
                    Dictionary<string, int> gained;
                    if (!into.TryGetValue(chest, out gained) || gained.Count == 0)
                    {
                        continue;
                    }

                    if (lines.Count >= MostChests)
                    {
                        more++;
                        continue;
                    }

                    List<string> kinds = new List<string>(gained.Keys);
                    // Larger amounts come first, and equal amounts are ordered by name so the
                    // lines come out the same each time.
                    kinds.Sort((left, right) => gained[left] == gained[right]
                        ? string.CompareOrdinal(left, right)
                        : gained[right].CompareTo(gained[left]));

                    List<string> parts = new List<string>();
                    for (int i = 0; i < kinds.Count && i < MostKinds; i++)
                    {
                        parts.Add($"{gained[kinds[i]]} {itemName(kinds[i])}");
                    }

                    string line = string.Join(", ", parts)
                        + (kinds.Count > MostKinds ? $" and {kinds.Count - MostKinds} more" : string.Empty);
                    lines.Add(line + " → " + labelOf(chest));
                }

                if (more > 0)
                {
                    lines.Add("and " + Count(more, "more chest", "more chests"));
                }

                return string.Join("\n", lines);
            }

            private static string Chests(IList<Group> groups)
            {
                int chests = 0;
                foreach (Group group in groups)
                {
                    chests += group.Chests.Count;
                }

                return groups.Count == 1
                    ? Count(chests, "chest", "chests") + " set up alike"
                    : Count(groups.Count, "group", "groups") + ", " + Count(chests, "chest", "chests");
            }

            private static string Skipped(int inUse, int noAnswer)
            {
                List<string> parts = new List<string>();
                if (inUse > 0)
                {
                    parts.Add(Count(inUse, "chest", "chests") + " in use");
                }

                if (noAnswer > 0)
                {
                    parts.Add(Count(noAnswer, "chest's owner", "chests' owners") + " didn't answer");
                }

                return string.Join("; ", parts);
            }

            internal static string Count(int number, string one, string many)
            {
                return $"{number} {(number == 1 ? one : many)}";
            }
        }
    }
}
