using System.Linq;

namespace AddToCart
{
    /// The Undiscovered feature: optional switches of its own, one indicator row, one thumbnail mark and
    /// the Discover All lesson. Whatever is in the chests and not yet known is listed.
    internal static class Discovery
    {
        /// Items taught per Update frame during a Discover All.
        internal const int PerFrame = 4;

        /// A Discover All is running right now.
        internal static bool Teaching;

        /// The lesson in flight, or null.
        internal static Lesson Current;

        // ---- Settings ----

        internal static BepInEx.Configuration.ConfigEntry<bool> Row { get; private set; }
        internal static BepInEx.Configuration.ConfigEntry<UndiscoveredLook> Mark { get; private set; }
        internal static BepInEx.Configuration.ConfigEntry<UnityEngine.Color> MarkColor { get; private set; }
        internal static BepInEx.Configuration.ConfigEntry<bool> Untakeable { get; private set; }
        internal static BepInEx.Configuration.ConfigEntry<bool> Button { get; private set; }
        internal static BepInEx.Configuration.ConfigEntry<bool> Asks { get; private set; }

        /// The default color of the Undiscovered mark.
        internal static readonly UnityEngine.Color DefaultColor = new UnityEngine.Color(0.92f, 0.22f, 0.16f, 1f);


        internal static void Bind(DrareVex.Kit.ModuleSettings settings)
        {
            Row = settings.Bind("General", "UndiscoveredRow", true,
                "Undiscovered on the Take tab",
                900, "On (the default): while a chest near you holds something your character hasn't " +
                "discovered yet, the Take tab's list on the left has a row, Undiscovered, under All: " +
                "click it to see just those items. Off: no row.");
            Mark = settings.Bind("General", "UndiscoveredMark", UndiscoveredLook.Dot,
                "Undiscovered mark",
                899, "How a Take thumbnail shows an item your character hasn't discovered yet, on every " +
                     "view of the Take tab. Dot (the default): a small dot at the top of the thumbnail. " +
                     "Ring: a thin frame around it. DotAndRing: both. Off: no mark.");
            MarkColor = settings.Bind("General", "UndiscoveredMarkColor", DefaultColor,
                "Undiscovered mark color",
                898, "The color of the Undiscovered mark, and of \"New to you\" when you point at such a thumbnail.");
            Untakeable = settings.Bind("General", "UndiscoveredUntakeable", true,
                "Undiscovered: what the cart can't take too",
                897, "On (the default): Undiscovered also lists, and Discover All also teaches, what the " +
                     "cart leaves in the chests: the last one \"Leave one of each item in chests\" keeps back " +
                     "in a chest, and what lies in reserved chests. Learning an item takes nothing from a " +
                     "chest. Off: only what the Take tab lists.");
            Button = settings.Bind("General", "DiscoverAllButton", true,
                "Discover All button",
                896, "On (the default): the Undiscovered view has a Discover All button: your character " +
                     "learns every item it shows as if you had picked each up (the game's own messages, and " +
                     "the recipes and building pieces they open up), and nothing is taken from any chest. " +
                     "Off: no button; picking an item up still teaches it.");
            Asks = settings.Bind("General", "DiscoverAllAsks", true,
                "Discover All asks first",
                895, "On (the default): Discover All asks before your character learns them, since it can't " +
                     "be undone. Off: it teaches them at once.");
            RaidItems = settings.Bind("General", "DiscoverAllRaidItems", false,
                "Discover All: items that make raids possible",
                894, "Off (the default): Discover All leaves out any item whose learning would make new " +
                     "raids possible for you (as the game decides it at that moment, in a world whose raids " +
                     "follow what each player has done); such items stay listed and marked, and picking one " +
                     "up is still your choice. On: it teaches them too.");
            Messages = settings.Bind("General", "DiscoverAllMessages", DiscoverMessages.Summary,
                "Discover All shows",
                893, "Summary (the default): one line when it's done (\"Discovered 12 items; 5 new recipes " +
                     "and pieces\"), and the game's own message for each item, recipe and piece is left out, " +
                     "for Discover All only; your message log keeps its lines. Each: the game's own message " +
                     "for every one, as when you pick things up.");
        }

        /// Off (the default): items whose learning would make new raids possible are left out of
        /// Discover All. On: all of them are taught.
        internal static BepInEx.Configuration.ConfigEntry<bool> RaidItems { get; private set; }

        /// What Discover All shows when it's done, and while it runs.
        internal static BepInEx.Configuration.ConfigEntry<DiscoverMessages> Messages { get; private set; }


        // ---- What is undiscovered (pure) ----

        /// The keys of what the chests hold that `known` doesn't yet know: the Undiscovered page's
        /// contents. `whole` picks whole items (WholeOf) over the module's own count (StockOf).
        /// `untakeableToo` adds what the cart leaves in the chests (the Untakeable switch). Sorted
        /// ordinally.
        internal static System.Collections.Generic.List<string> Keys(
            DrareVex.Chests.ChestSurvey survey, System.Func<string, bool> known, bool whole, bool untakeableToo)
        {
            var keys = new System.Collections.Generic.List<string>();
            // A null survey or a null `known` gives an empty list, never null.
            if (survey == null || known == null) return keys;
            foreach (var slot in survey.Samples)
            {
                // Null samples are skipped. Knowledge is tested by the item's shared name, while
                // the list itself is keyed by the survey's slot key.
                if (slot.Value == null || known(slot.Value.m_shared.m_name)) continue;
                // A key counts as untakeable when any whole count or any reserved count is
                // positive. It is added only when the Untakeable switch is passed in.
                var untakeable = survey.WholeOf(slot.Key) > 0 || survey.ReservedOf(slot.Key) > 0;
                if (Listed(survey, slot.Key, whole) || (untakeableToo && untakeable)) keys.Add(slot.Key);
            }
            // An ordinal sort keeps the page order independent of the culture.
            keys.Sort(System.StringComparer.Ordinal);
            return keys;
        }

        /// Whether the Undiscovered list counts `key`: by whole items or by stock, per `whole`.
        internal static bool Listed(DrareVex.Chests.ChestSurvey survey, string key, bool whole) =>
            (whole ? survey.WholeOf(key) : survey.StockOf(key)) > 0;

        /// Teaches every item at once through `learn`, each name once, and returns the names that
        /// `known` sees learned afterwards.
        internal static System.Collections.Generic.List<string> Teach(
            System.Collections.Generic.IEnumerable<ItemDrop.ItemData> items,
            System.Func<string, bool> known, System.Action<ItemDrop.ItemData> learn)
        {
            var lesson = new Lesson(items);
            // An int.MaxValue budget finishes the whole walk in one call. A null `leaveOut` and no
            // `gone` mean every unknown name is taught.
            lesson.Step(int.MaxValue, known, null, learn);
            return lesson.Learned;
        }

        /// One lesson in the open: the items it started from, how far it has got, and what it learned or
        /// left out. Step advances it.
        internal sealed class Lesson
        {
            internal readonly System.Collections.Generic.List<ItemDrop.ItemData> Items;

            /// How far the walk through Items has got.
            int next;

            /// Recipe, piece and dish discoveries the learning opened up.
            internal int Unlocked;
            internal readonly System.Collections.Generic.List<string> Learned = new System.Collections.Generic.List<string>();
            internal readonly System.Collections.Generic.List<string> LeftOut = new System.Collections.Generic.List<string>();

            /// Every name the lesson answered, learned, left out or found known already, so each name
            /// is asked once.
            readonly System.Collections.Generic.HashSet<string> asked = new System.Collections.Generic.HashSet<string>();

            internal Lesson(System.Collections.Generic.IEnumerable<ItemDrop.ItemData> items)
            {
                // The items are copied, so changes to the source while the lesson runs in steps
                // don't shift `next`. Null gives an empty lesson that is Done from the start.
                Items = items?.ToList() ?? new System.Collections.Generic.List<ItemDrop.ItemData>();
            }

            /// Every item has been asked, taught or left alone: the walk is over.
            internal bool Done => next >= Items.Count;

            /// Advance by `budget`: take the next items not already known as long as the budget lasts,
            /// asking each new name once: names `gone` answers are skipped, names `leaveOut` sorts out
            /// are recorded as left out, the rest are learned through `learn` and recorded only when
            /// `known` sees them learned. Returns how many it taught this call.
            internal int Step(int budget, System.Func<string, bool> known,
                              System.Func<string, bool> leaveOut, System.Action<ItemDrop.ItemData> learn,
                              System.Func<string, bool> gone = null)
            {
                int taught = 0;
                // The budget counts only items actually taught. Known, repeated, gone and left-out
                // items cost nothing, so one call may walk far past `budget` entries while
                // learning at most `budget` of them.
                while (next < Items.Count && taught < budget)
                {
                    var item = Items[next++];
                    var name = item == null ? null : item.m_shared.m_name;
                    // The name is claimed in `asked` before `known` is checked, so a later item
                    // with the same name is skipped even when this one was already known, left out
                    // or skipped by `gone`. Null items are dropped first, so a null name never
                    // reaches the set.
                    if (item == null || !asked.Add(name) || known(name)) continue;
                    // Gone names are recorded nowhere: not in Learned, not in LeftOut. Since they
                    // are already in `asked`, they cannot come back later in the walk.
                    if (gone != null && gone(name)) continue;
                    // LeftOut keeps one entry per name, because `asked` already filtered out
                    // repeats.
                    if (leaveOut != null && leaveOut(name)) { LeftOut.Add(name); continue; }
                    learn(item);
                    taught++;
                    // `learn` is not trusted to succeed: a name goes into Learned only if `known`
                    // reports it afterwards. `taught` still counts the attempt against the budget.
                    if (known(name)) Learned.Add(name);
                }
                return taught;
            }
        }

        /// What one enabled random event is waiting on.
        internal sealed class RaidFacts
        {
            internal string Name;

            /// PlayerIsReadyForEvent right now.
            internal bool ReadyNow;

            /// The player holds one of the event's alternative not-required keys.
            internal bool KeyKeepsOut;

            /// The names of the event's alternative required known items, and required not-known items.
            internal readonly System.Collections.Generic.HashSet<string> KnownItems = new System.Collections.Generic.HashSet<string>();
            internal readonly System.Collections.Generic.HashSet<string> NotKnownItems = new System.Collections.Generic.HashSet<string>();
        }

        /// The names of the raids that learning `name` would make possible: raids the character is not
        /// ready for now, that require `name` known, are not kept out by a key, and whose not-known
        /// items are all still unknown.
        internal static System.Collections.Generic.List<string> RaidsStartedBy(string name, System.Collections.Generic.IEnumerable<RaidFacts> raids, System.Func<string, bool> known) =>
            (raids ?? System.Linq.Enumerable.Empty<RaidFacts>()).Where(e =>
                !e.ReadyNow && e.KnownItems.Contains(name) && !e.KeyKeepsOut
                && !e.NotKnownItems.Contains(name) && !e.NotKnownItems.Any(known)).Select(e => e.Name).ToList();

        /// What Discover All leaves out for `player`: null when RaidItems is on, otherwise whether
        /// learning a name would make new raids possible.
        internal static System.Func<string, bool> RaidRule(Player player)
        {
            // RaidItems on means no rule at all: Step is given a null `leaveOut` and leaves
            // nothing out.
            if (RaidItems.Value) return null;
            // The events are read again for every name asked. A raid opened by a name learned
            // earlier in the same lesson is therefore seen by later names. Each question costs one
            // pass over the enabled events.
            return name => RaidsStartedBy(name, RaidsNow(player), player.IsMaterialKnown).Count > 0;
        }

        /// Everything RaidsStartedBy needs, read right now off RandEventSystem's enabled events.
        internal static System.Collections.Generic.List<RaidFacts> RaidsNow(Player player) =>
            RaidsNowIn(player);

        static System.Collections.Generic.List<RaidFacts> RaidsNowIn(Player player)
        {
            var now = new System.Collections.Generic.List<RaidFacts>();
            var system = RandEventSystem.instance;
            // With player-based raids off, or no event system, the list is empty. RaidsStartedBy
            // then finds nothing, so no item is ever left out.
            if (system == null || player == null || system.m_events == null || !PlayerRaidsOn()) return now;
            foreach (var e in system.m_events)
                if (e != null && e.m_enabled)
                {
                    now.Add(new RaidFacts
                    {
                        Name = e.m_name,
                        ReadyNow = system.PlayerIsReadyForEvent(player, e),
                        KeyKeepsOut = e.m_altNotRequiredPlayerKeys != null
                            && e.m_altNotRequiredPlayerKeys.Any(player.HaveUniqueKey),
                    });
                    // The facts just added sit at the end of `now`. The item sets are filled after
                    // the initializer, because they are readonly and created with the object.
                    Names(e.m_altRequiredKnownItems, now[now.Count - 1].KnownItems);
                    Names(e.m_altRequiredNotKnownItems, now[now.Count - 1].NotKnownItems);
                }
            return now;
        }

        static void Names(System.Collections.Generic.List<ItemDrop> items,
                          System.Collections.Generic.HashSet<string> into)
        {
            foreach (var d in items ?? new System.Collections.Generic.List<ItemDrop>())
                if (d != null && d.m_itemData?.m_shared != null) into.Add(d.m_itemData.m_shared.m_name);
        }


        // ---- The Discover All message ledger ----

        /// A Discover All is running and its per-item messages are held back for the Summary line.
        internal static bool Holding =>
            Teaching && Messages.Value == DiscoverMessages.Summary;

        /// Is this MessageHud topic one the game reports a recipe, piece or food discovery with.
        internal static bool IsUnlock(string topic) =>
            topic == "$msg_newrecipe" || topic == "$msg_newpiece" || topic == "$msg_newdish";

        /// The Summary line, from what the pass learned, what it left out, the unlocks among what it
        /// learned, and whether Discover All shows that count.
        internal static string Summary(int learned, int unlocked, int leftOut, bool summary)
        {
            // Examples: (12, 5, 2, true) gives "Discovered 12 items; 5 new recipes and pieces. 2
            // left out: they would make new raids possible." (0, 0, 3, true) gives "Nothing
            // learned. 3 left out: …".
            var words = learned == 0 ? "Nothing learned."
                      : $"Discovered {learned} {(learned == 1 ? "item" : "items")}";
            // The unlock count appears only when `summary` is true and it is positive. Otherwise
            // the item clause just ends with a period.
            if (learned > 0) words += summary && unlocked > 0
                ? $"; {unlocked} new {(unlocked == 1 ? "recipe or piece" : "recipes and pieces")}."
                : ".";
            if (leftOut > 0) words += $" {leftOut} left out: {(leftOut == 1 ? "it" : "they")} would make new raids possible.";
            return words;
        }


        // ---- The indicator row under All ----

        /// The mark on the indicator row: a thin frame, a disc, or both, in the mark color.
        internal static void RowMark(UnityEngine.Transform parent, float x, float y, float size)
        {
            var look = Mark.Value;
            var color = MarkColor.Value;
            if (look == UndiscoveredLook.Ring || look == UndiscoveredLook.DotAndRing)
            {
                var ring = Ui.Box("AddToCart_NewRing", parent, x, y, size, size);
                var t = 1.5f;
                // Top and bottom bars span the full width. The side bars are shortened by 2t so
                // the corners are not painted twice. For size 20 the sides are 17 tall, starting
                // at 1.5.
                foreach (var (bx, by, w, h) in new[] { (0f, 0f, size, t), (0f, size - t, size, t),
                                                       (0f, t, t, size - 2 * t), (size - t, t, t, size - 2 * t) })
                {
                    var bar = Ui.Box("Bar", ring.transform, bx, by, w, h, color).GetComponent<UnityEngine.UI.Image>();
                    bar.raycastTarget = false;   // the row's hover works through the ring
                }
            }
            if (look == UndiscoveredLook.Dot || look == UndiscoveredLook.DotAndRing)
            {
                // Alone, the dot fills three quarters of the square. Inside a ring it shrinks to
                // half, so it stays clear of the frame.
                var d = look == UndiscoveredLook.Dot ? size * 0.75f : size * 0.5f;
                var dot = Ui.Icon(parent, Disc(), x + (size - d) / 2f, y + (size - d) / 2f, d);
                dot.preserveAspect = false;
                dot.color = color;
            }
        }


        // ---- The marks on item cells ----

        /// The Take tab thumbnail mark: shows or hides the dot and the ring on `cell` per the Mark
        /// setting.
        internal static void ShowMark(UnityEngine.Transform cell, bool on, float size)
        {
            if (cell == null) return;
            var look = Mark.Value;
            var color = MarkColor.Value;
            Dot(cell, on && (look == UndiscoveredLook.Dot || look == UndiscoveredLook.DotAndRing), color, size);
            Ring(cell, on && (look == UndiscoveredLook.Ring || look == UndiscoveredLook.DotAndRing), color, size);
        }

        /// The dot at the top of the thumbnail: a colored disc on a dark plate, created once per cell
        /// and moved to the end of the siblings so it paints last.
        static void Dot(UnityEngine.Transform cell, bool on, UnityEngine.Color color, float size)
        {
            // Find searches direct children only. DotName has to be unique among the cell's
            // children.
            var mark = cell.Find(DotName);
            if (!on) { if (mark != null) mark.gameObject.SetActive(false); return; }
            // The dot constants are in 64ths of the cell. For size 48: px 0.75, dot 11.25, edge
            // 1.5, fill 8.25.
            var px = size / 64f;
            var d = DotSize * px;
            // The dot is built only once per cell, so its size comes from the first call. Later
            // calls only show it, reorder it and recolor it.
            if (mark == null)
            {
                // The dark plate gives the dot its edge on every thumbnail colour.
                var plate = Ui.Box(DotName, cell, (size - d) / 2f + DotRight * px, 0f, d, d);
                var img = plate.AddComponent<UnityEngine.UI.Image>();
                img.sprite = Disc();
                img.color = new UnityEngine.Color(0.05f, 0.03f, 0.02f, 0.9f);
                // The plate must not catch the pointer, or it would block the thumbnail's hover
                // beneath it.
                img.raycastTarget = false;
                var fill = d - 2 * DotEdge * px;
                var fillIcon = Ui.Icon(plate.transform, Disc(), DotEdge * px, DotEdge * px, fill);
                fillIcon.preserveAspect = false;
                fillIcon.gameObject.name = "Fill";
                mark = plate.transform;
            }
            mark.gameObject.SetActive(true);
            // This runs on every call, not only on creation, so the dot paints above children
            // added to the cell after it was made.
            mark.SetAsLastSibling();
            // Only the inner Fill takes the mark color. The plate keeps its own dark color.
            var fillImage = mark.Find("Fill")?.GetComponent<UnityEngine.UI.Image>();
            if (fillImage != null && fillImage.color != color) fillImage.color = color;
        }

        /// The ring: a thin frame at thumbnail size, created once per cell.
        static void Ring(UnityEngine.Transform cell, bool on, UnityEngine.Color color, float size)
        {
            var ring = cell.Find(RingName);
            if (!on) { if (ring != null) ring.gameObject.SetActive(false); return; }
            // The ring's thickness and extent are fixed when it is built. A later call with
            // another size does not resize it.
            if (ring == null)
            {
                var r = Ui.Box(RingName, cell, 0f, 0f, size, size);
                var t = RingWidth * size / 64f;
                foreach (var (bx, by, w, h) in new[] { (0f, 0f, size, t), (0f, size - t, size, t),
                                                       (0f, t, t, size - 2 * t), (size - t, t, t, size - 2 * t) })
                {
                    var bar = Ui.Box("Bar", r.transform, bx, by, w, h, color).GetComponent<UnityEngine.UI.Image>();
                    bar.raycastTarget = false;   // the tab's hover works through the ring
                }
                ring = r.transform;
            }
            ring.gameObject.SetActive(true);
            // Inactive bars are included, so a changed MarkColor reaches every bar of an existing
            // ring.
            foreach (var bar in ring.GetComponentsInChildren<UnityEngine.UI.Image>(true))
                if (bar.color != color) bar.color = color;
        }

        /// Lazily made: a white disc sprite with a soft edge.
        internal static UnityEngine.Sprite Disc()
        {
            // One sprite and texture are made once, then shared by every dot and row mark.
            if (disc != null) return disc;
            var tex = new UnityEngine.Texture2D(64, 64, UnityEngine.TextureFormat.RGBA32, false) { name = "AddToCart_Disc" };
            tex.wrapMode = UnityEngine.TextureWrapMode.Clamp;
            tex.filterMode = UnityEngine.FilterMode.Bilinear;
            var px = new UnityEngine.Color32[64 * 64];
            // 31.5 is the middle of a 64-pixel grid. Alpha falls from 255 to 0 over one pixel
            // around radius 31: at distance 30.5 it is 255, at 31 it is 128, and at 31.5 it is 0.
            float cx = 31.5f, radius = 31f;
            for (var y = 0; y < 64; y++) for (var x = 0; x < 64; x++)
            {
                var r = UnityEngine.Mathf.Sqrt((x - cx) * (x - cx) + (y - cx) * (y - cx));
                var a = (byte)UnityEngine.Mathf.RoundToInt(255 * UnityEngine.Mathf.Clamp01(radius - r + .5f));
                px[y * 64 + x] = new UnityEngine.Color32(255, 255, 255, a);
            }
            tex.SetPixels32(px);
            // There are no mipmaps, and the texture is made non-readable, so its pixels can't be
            // read or changed from the CPU afterwards.
            tex.Apply(false, true);
            disc = UnityEngine.Sprite.Create(tex, new UnityEngine.Rect(0, 0, 64, 64), new UnityEngine.Vector2(.5f, .5f), 100f);
            disc.name = "AddToCart_Disc";
            return disc;
        }

        internal const string DotName = "AddToCart_NewMark";
        internal const string RingName = "AddToCart_NewRing";
        const float DotSize = 15f;                      // of 64
        const float DotEdge = 2f;                       // the dark plate around it, of 64
        const float DotRight = 4f;                      // right of the cell's middle, of 64
        const float RingWidth = 2f;                     // of 64

        static UnityEngine.Sprite disc;

        /// The mark color as "rrggbb", for rich text.
        internal static string ColorHex() => UnityEngine.ColorUtility.ToHtmlStringRGB(MarkColor.Value);

        /// Raids in this world follow each player's own progress.
        internal static System.Func<bool> PlayerRaidsOn = () =>
            ZoneSystem.instance != null && ZoneSystem.instance.GetGlobalKey(GlobalKeys.PlayerEvents);

    }
}
