using System;
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace HouseTrained.Saddle
{
    /// <summary>
    ///     Saddled tamed animals on the minimap and the Valheim default map.
    /// </summary>
    /// <remarks>
    ///     <para>
    ///         A mark sits where the animal is now: the live animal while it is loaded, else the
    ///         last position saved on its ZDO.
    ///     </para>
    ///     <para>
    ///         Marks live on their own layers, placed just after the game's pin layers, and are
    ///         drawn at the game's pin size for that map. <see cref="LateTick"/> places them each
    ///         frame, after the game's own update has placed its pins.
    ///     </para>
    /// </remarks>
    internal static class MapMarks
    {
        /// <summary>One mark. The icon is built once and reused; the position is set every frame.</summary>
        private sealed class Mark
        {
            internal ZDOID Id;
            // The animal itself while it is loaded, for its current position.
            internal Character Live;
            internal Tameable Kind;
            internal RectTransform Small;
            internal RectTransform Large;
            internal Image SmallIcon;
            internal Image LargeIcon;
            internal GameObject Name;
            internal TMP_Text NameText;
            // The name on the ZDO, for the naming setting.
            internal string Given = string.Empty;
        }

        private const string LayerName = "HouseTrained_SaddleMarks";
        private const string NamesName = "HouseTrained_SaddleMarkNames";

        // The minimap the layers belong to; a logout replaces it.
        private static Minimap map;
        private static readonly Dictionary<ZDOID, Mark> marks = new Dictionary<ZDOID, Mark>();

        // The map layers: one beside each map's pin root, and one for names just after the large
        // map's name root. The minimap draws no names, so its layer is pins only.
        private static RectTransform smallLayer;
        private static RectTransform largeLayer;
        private static RectTransform largeNames;
        private static Camera largeCamera;
        private static bool largeCameraFound;

        // A mark is kept for as long as its animal exists and is wanted, not for as long as it is
        // loaded. The ids to drop, gathered before they are removed.
        private static readonly List<ZDOID> gone = new List<ZDOID>();

        // Told once if the game's pin name prefab can't be found, and the marks then show no names.
        private static bool toldNoPrefab;

        // Only half a second old, because the animal moves while it is loaded and because what
        // counts as loaded changes.
        private static float nextLoaded;
        private const int SectorsAFrame = 400;

        // Finding the saddled among all the animals reads every ZDO in every loaded sector, and is done
        // a slice at a time. Every five minutes on the server, which owns them; every half minute on a client.
        private static readonly HashSet<int> kindHashes = new HashSet<int>();
        private static readonly List<string> kinds = new List<string>();
        private static readonly List<ZDO> foundByKind = new List<ZDO>();
        private static readonly HashSet<ZDOID> found = new HashSet<ZDOID>();
        private static int kindAt;
        private static int sectorAt;
        private static float nextRecords;
        private static bool lookingUp;

        /// <summary>Each kind's localised name, asked once.</summary>
        private static readonly Dictionary<Tameable, string> kindNames = new Dictionary<Tameable, string>(ByReference<Tameable>.Instance);

        /// <summary>Every frame: keep the mark list to what keeping it asks right now.</summary>
        internal static void Tick(float now)
        {
            Minimap current = Minimap.instance;
            // Minimap.instance is replaced on a new session, so comparing it with the one held is
            // how a new world is noticed before anything else here runs.
            if (current != map)
            {
                // New session: neither the marks nor the layers outlive the world they were put in.
                Forget();

                map = current;
            }

            // With the feature off or no map, world or player, every mark and layer is destroyed;
            // the check on the count and the layer keeps this from running every frame once they
            // are gone.
            if (!SaddleParts.MapOn || current == null || ZDOMan.instance == null || Player.m_localPlayer == null)
            {
                if (marks.Count > 0 || smallLayer != null)
                {
                    Remove();
                }

                return;
            }

            // Loaded animals are looked at twice a second, not every frame, and pruning rides on
            // the same beat so a mark dropped here is never one that was just added.
            if (now >= nextLoaded)
            {
                nextLoaded = now + 0.5f;

                Loaded();
                Prune();
            }

            // The full search runs every frame while it is under way, since each call only does
            // one slice of it.
            Records(now);
        }

        /// <summary>Every animal loaded right now, tamed, with a saddle on, marked to match its data.</summary>
        private static void Loaded()
        {
            foreach (Character animal in Character.GetAllCharacters())
            {
                if (animal == null || !animal.IsTamed())
                {
                    continue;
                }

                Tameable tameable = animal.GetComponent<Tameable>();
                ZNetView view = animal.GetComponent<ZNetView>();
                if (tameable == null || tameable.m_saddle == null || view == null || !view.IsValid())
                {
                    continue;
                }

                ZDO zdo = view.GetZDO();
                if (!Wanted(zdo))
                {
                    continue;
                }

                // The rideable kind the ZDO's prefab names, else the animal's own.
                Tameable kind;
                // The kind comes from the ZDO's prefab when that names a rideable kind, so a
                // loaded animal and the same animal found in its saved data share one kind; MarkOf
                // keeps only the first kind it is given.
                Mark mark = MarkOf(zdo.m_uid, BagRecord.Rideable(zdo.GetPrefab(), out kind) ? kind : tameable);
                mark.Live = animal;
                // A loaded animal's name is read from the live component, so a rename shows
                // without waiting for the next full search.
                mark.Given = Bags.Named(tameable) ?? string.Empty;
            }
        }

        /// <summary>
        ///     Finds every saddled animal in the world, loaded or not. Every five minutes on a
        ///     server, which owns the data; every half minute on a client.
        /// </summary>
        private static void Records(float now)
        {
            // A new search is only started when none is running and its time has come; a search in
            // progress continues regardless of the clock.
            if (!lookingUp)
            {
                if (now < nextRecords)
                {
                    return;
                }

                // The rideable kinds are read fresh at the start of each search, and their stable
                // hashes are what the sector walk compares each ZDO's prefab against.
                kinds.Clear();
                kinds.AddRange(BagRecord.RideableNames());
                kindHashes.Clear();
                foreach (string name in kinds)
                {
                    kindHashes.Add(name.GetStableHashCode());
                }

                kindAt = 0;
                sectorAt = 0;
                found.Clear();
                foundByKind.Clear();
                lookingUp = true;
            }

            // The direct sector list is used when the hook can supply it; otherwise the game's
            // per-prefab lookup is the fallback, and both share sectorAt as their cursor.
            List<ZDO>[] bySector = SaddleHooks.RecordsBySector != null ? SaddleHooks.RecordsBySector(ZDOMan.instance) : null;
            bool done = bySector != null ? WalkSectors(bySector) : WalkByKind();

            if (!done)
            {
                return;
            }

            lookingUp = false;
            // The next search is timed from when this one finishes, not from when it started: 300
            // seconds on the server, 30 on a client.
            nextRecords = now + (ZNet.instance != null && ZNet.instance.IsServer() ? 300f : 30f);

            // Every one that still exists, is wanted, and is of a rideable kind.
            foreach (ZDOID id in found)
            {
                // The ids were gathered over many frames, so each is looked up again; one removed
                // or no longer wanted since it was seen is skipped.
                ZDO zdo = ZDOMan.instance.GetZDO(id);
                if (zdo == null || !Wanted(zdo))
                {
                    continue;
                }

                if (BagRecord.Rideable(zdo.GetPrefab(), out Tameable tameable))
                {
                    MarkOf(id, tameable);
                }
            }

            found.Clear();
        }

        /// <summary>Goes over every sector in ZDOMan, a sliver of a frame at a time. True when it has seen them all.</summary>
        private static bool WalkSectors(List<ZDO>[] sectors)
        {
            int read = 0;

            // At most SectorsAFrame non-empty sectors are read per call; empty sectors are skipped
            // without counting, so a world of mostly empty sectors can pass many more in one
            // frame.
            while (sectorAt < sectors.Length && read < SectorsAFrame)
            {
                List<ZDO> sector = sectors[sectorAt++];
                if (sector == null)
                {
                    continue;
                }

                read++;
                foreach (ZDO zdo in sector)
                {
                    if (zdo != null && kindHashes.Contains(zdo.GetPrefab()))
                    {
                        found.Add(zdo.m_uid);
                    }
                }
            }

            // True only once the cursor has passed the last sector, which ends the search.
            return sectorAt >= sectors.Length;
        }

        /// <summary>The fallback: the game's own iterative lookup, one kind at a time.</summary>
        private static bool WalkByKind()
        {
            if (kindAt >= kinds.Count)
            {
                return true;
            }

            // The game's lookup returns true only when it has finished one prefab; until then it
            // adds to foundByKind and moves sectorAt on, so both are cleared only after a kind is
            // complete.
            if (ZDOMan.instance.GetAllZDOsWithPrefabIterative(kinds[kindAt], foundByKind, ref sectorAt))
            {
                foreach (ZDO zdo in foundByKind)
                {
                    if (zdo != null)
                    {
                        found.Add(zdo.m_uid);
                    }
                }

                foundByKind.Clear();
                kindAt++;
                // Each kind's lookup starts again from the first sector.
                sectorAt = 0;
            }

            return kindAt >= kinds.Count;
        }

        /// <summary>Whether this saved animal has a mark, from its data and the setting.</summary>
        private static bool Wanted(ZDO zdo)
        {
            // A ZDO without a tamed name counts as unnamed, which only matters when the setting
            // asks for named animals only.
            return zdo != null && MapRules.Marks(
                true,
                zdo.GetBool(ZDOVars.s_tamed, false),
                zdo.GetBool(ZDOVars.s_haveSaddleHash, false),
                Settings.MarksWhich.Value,
                !string.IsNullOrEmpty(zdo.GetString(ZDOVars.s_tamedName, "")));
        }

        /// <summary>The mark for this animal, made from its icon, or the one already there.</summary>
        private static Mark MarkOf(ZDOID id, Tameable kind)
        {
            if (!marks.TryGetValue(id, out Mark mark))
            {
                mark = new Mark { Id = id };
                marks[id] = mark;
            }

            // The kind is set the first time and kept after.
            if (mark.Kind == null)
            {
                mark.Kind = kind;
            }

            return mark;
        }

        /// <summary>Drops the mark of every animal that no longer exists or is no longer wanted.</summary>
        private static void Prune()
        {
            gone.Clear();

            // Ids are gathered first and removed afterwards, because removing from a dictionary
            // while iterating it throws.
            foreach (KeyValuePair<ZDOID, Mark> mark in marks)
            {
                ZDO zdo = ZDOMan.instance.GetZDO(mark.Key);
                if (zdo == null || !Wanted(zdo))
                {
                    gone.Add(mark.Key);
                }
            }

            foreach (ZDOID id in gone)
            {
                // The mark's icons and name are destroyed before it leaves the dictionary, or they
                // would stay in the layers with nothing holding them.
                Destroy(marks[id]);
                marks.Remove(id);
            }
        }

        /// <summary>
        ///     Every render frame, late: places the marks over the map, or puts them away.
        /// </summary>
        internal static void LateTick()
        {
            // Nothing to do and nothing out, rather than looking up the minimap every frame for nothing.
            if (!SaddleParts.MapOn || marks.Count == 0)
            {
                Hide();
                return;
            }

            // Runs inside the guard for this feature so an exception while placing is caught there
            // instead of escaping LateTick.
            SaddleGuard.Run(SaddleFeature.MapMarks, "placing the saddle marks on the map", place);
        }

        /// <summary>Made once, so no delegate is made every frame.</summary>
        private static readonly Action place = Place;

        /// <summary>Places the marks over the current map, or puts every pin away.</summary>
        private static void Place()
        {
            Minimap current = Minimap.instance;
            // A minimap other than the held one belongs to a new session that Tick has not yet
            // seen, so nothing is placed on it until then.
            if (current == null || current != map || Player.m_localPlayer == null)
            {
                Hide();
                return;
            }

            // Only one of small and large can be true, since the map has one mode; with neither,
            // or with the layers not ready, everything is hidden.
            bool small = current.m_mode == Minimap.MapMode.Small && Settings.MarksMinimap.Value;
            bool large = current.m_mode == Minimap.MapMode.Large && Settings.MarksLargeMap.Value;

            if ((!small && !large) || !Layers(current))
            {
                Hide();
                return;
            }

            Show(smallLayer, small);
            Show(largeLayer, large);
            Show(largeNames, large);

            // What decides where a point lands on the map: the texture rect the map image shows
            // and the image's own size.
            RawImage image = small ? current.m_mapImageSmall : current.m_mapImageLarge;
            RectTransform mapped = image.rectTransform;
            Rect shown = image.uvRect;
            Rect size = mapped.rect;
            // The game's pin size for this map.
            float pinSize = small ? current.m_pinSizeSmall : current.m_pinSizeLarge;
            MarkLook drawn = Settings.MarksLook.Value;

            MarkName naming = Settings.MarksName.Value;
            bool onHover = Settings.MarksNameOnHover.Value;

            // The pointer, or the middle of the screen when there is no mouse or touch.
            Vector3 pointer = ZInput.IsMouseActive() || ZInput.IsTouchPressedDown()
                ? ZInput.pointerPosition
                : new Vector3(Screen.width / 2f, Screen.height / 2f);

            // The large map's camera, for testing the pointer against a pin.
            Camera camera = large ? LargeCamera(current) : null;

            foreach (Mark mark in marks.Values)
            {
                // A mark whose ZDO has gone stays until the next prune, but is not placed in the
                // meantime.
                ZDO zdo = ZDOMan.instance.GetZDO(mark.Id);
                if (zdo == null)
                {
                    continue;
                }

                // Where it is now: the live animal if it is here, else the last position on its
                // ZDO. Not stored when the mark is made, so there can't be a stale one.
                Vector3 position = mark.Live != null ? mark.Live.transform.position : zdo.GetPosition();
                MapRules.MapPoint(position.x, position.z, current.m_textureSize, current.m_pixelSize, out float mx, out float my);

                bool inView = MapRules.InView(mx, my, shown, out Vector2 inImage);

                // Each map has its own icon per mark, made the first time that map shows it.
                RectTransform icon = small ? Icon(mark, true, current) : Icon(mark, false, current);
                if (icon == null)
                {
                    continue;
                }

                Show(icon, inView);

                // The name is over the pin, on the large map, and nowhere on the minimap.
                if (!large && mark.Name != null && mark.Name.activeSelf)
                {
                    mark.Name.SetActive(false);
                }

                if (!inView)
                {
                    if (large && mark.Name != null && mark.Name.activeSelf)
                    {
                        mark.Name.SetActive(false);
                    }

                    continue;
                }

                // inImage is 0..1 across the image, so it is scaled into the image rect and turned
                // into a world point; for example 0.25 of a rect from -200 to 200 wide lands at
                // -100.
                Vector3 point = mapped.TransformPoint(new Vector3(
                    size.xMin + inImage.x * size.width,
                    size.yMin + inImage.y * size.height,
                    0));

                icon.position = point;

                Image pin = small ? mark.SmallIcon : mark.LargeIcon;
                Sprite look = SaddleIcon.For(mark.Kind, drawn, current);
                // The sprite is compared before it is set, so a frame with nothing changed does
                // not dirty the image.
                if (pin.sprite != look)
                {
                    pin.sprite = look;
                }

                // Kept at the map's pin size.
                if (Math.Abs(icon.rect.width - pinSize) > 0.01f || Math.Abs(icon.rect.height - pinSize) > 0.01f)
                {
                    icon.SetSizeWithCurrentAnchors(RectTransform.Axis.Horizontal, pinSize);
                    icon.SetSizeWithCurrentAnchors(RectTransform.Axis.Vertical, pinSize);
                }

                if (large)
                {
                    PlaceName(current, mark, icon, point, naming, onHover, pointer, camera);
                }
            }
        }

        /// <summary>
        ///     The mark's tamed name, or its type, according to when the setting says, on the
        ///     large map and nowhere else. The minimap has no name layer, and its names would
        ///     sit in the middle of it.
        /// </summary>
        private static void PlaceName(Minimap current, Mark mark, RectTransform icon, Vector3 point, MarkName naming, bool onHover, Vector3 pointer, Camera camera)
        {
            // Names show when zoomed in close enough, as the game's do, or when the pointer is on the pin.
            bool atCount = current.LargeZoom < current.m_showNamesZoom;
            // The hover test is skipped when names already show by zoom.
            bool pointedAt = !atCount && onHover
                && RectTransformUtility.RectangleContainsScreenPoint(icon, pointer, camera);
            string label = naming != MarkName.None && (atCount || pointedAt)
                ? MapRules.Label(naming, mark.Given, KindName(mark.Kind))
                : string.Empty;

            // A name is made only when there is text to show.
            if (!MapRules.NameShows(label, true, current.LargeZoom, current.m_showNamesZoom, pointedAt, onHover))
            {
                if (mark.Name != null && mark.Name.activeSelf)
                {
                    mark.Name.SetActive(false);
                }

                return;
            }

            // A name that can't be made, for want of the prefab or its text, is skipped quietly
            // for this mark.
            if (mark.Name == null && !MakeName(current, mark))
            {
                return;
            }

            // Placed on the pin's own point.
            if (mark.NameText.text != label)
            {
                mark.NameText.text = label;
            }

            mark.Name.transform.position = point;
            if (!mark.Name.activeSelf)
            {
                mark.Name.SetActive(true);
            }
        }

        /// <summary>The mark's icon in this layer's size, made from the game's pin the first time.</summary>
        private static RectTransform Icon(Mark mark, bool small, Minimap current)
        {
            RectTransform made = small ? mark.Small : mark.Large;
            if (made != null)
            {
                return made;
            }

            // Made from the game's own pin prefab so the mark matches the game's pins in shape and
            // size.
            GameObject pin = UnityEngine.Object.Instantiate(current.m_pinPrefab, small ? smallLayer : largeLayer);
            pin.name = "HouseTrained_SaddleMark";
            made = pin.transform as RectTransform;
            Image icon = pin.GetComponent<Image>();
            if (made == null || icon == null)
            {
                UnityEngine.Object.Destroy(pin);
                return null;
            }

            // The mark takes no clicks.
            foreach (Graphic graphic in pin.GetComponentsInChildren<Graphic>(true))
            {
                // Without this the mark would take the pointer over the game's pins beneath it.
                graphic.raycastTarget = false;
            }

            // The game's pin carries a "Checked" child; it is turned off so the mark never shows
            // it.
            Transform ring = pin.transform.Find("Checked");
            if (ring != null)
            {
                ring.gameObject.SetActive(false);
            }

            // Untinted.
            icon.color = Color.white;

            if (small)
            {
                mark.Small = made;
                mark.SmallIcon = icon;
            }
            else
            {
                mark.Large = made;
                mark.LargeIcon = icon;
            }

            return made;
        }

        /// <summary>
        ///     One game pin name per mark, made from the game's pin name prefab.
        /// </summary>
        private static bool MakeName(Minimap current, Mark mark)
        {
            // Without the hook or the prefab no name is made; this is told once, not every frame.
            GameObject prefab = SaddleHooks.PinNamePrefab != null ? SaddleHooks.PinNamePrefab(current) : null;
            if (prefab == null)
            {
                if (!toldNoPrefab)
                {
                    toldNoPrefab = true;
                    Module.Log?.LogInfo("House Trained: the game's pin name wasn't found, so the saddle marks show no names.");
                }

                return false;
            }

            GameObject made = UnityEngine.Object.Instantiate(prefab, largeNames);
            made.name = "HouseTrained_SaddleMarkName";
            TMP_Text text = made.GetComponentInChildren<TMP_Text>(true);
            if (text == null)
            {
                UnityEngine.Object.Destroy(made);
                return false;
            }

            foreach (Graphic graphic in made.GetComponentsInChildren<Graphic>(true))
            {
                graphic.raycastTarget = false;
            }

            // White text.
            text.color = Color.white;

            mark.Name = made;
            mark.NameText = text;
            // Made hidden; PlaceName turns it on once its text and place are set.
            made.SetActive(false);
            return true;
        }

        /// <summary>The animal type, as the tip names it: the localised name, or nothing without a kind.</summary>
        private static string KindName(Tameable kind)
        {
            if (kind == null)
            {
                return string.Empty;
            }

            if (!kindNames.TryGetValue(kind, out string name))
            {
                Character character = kind.GetComponent<Character>();
                // A kind without a Character has no name token, and its name is empty.
                string token = character != null ? character.m_name : string.Empty;
                name = Localization.instance != null && !string.IsNullOrEmpty(token)
                    ? Localization.instance.Localize(token)
                    : token;
                kindNames[kind] = name;
            }

            return name;
        }

        /// <summary>
        ///     The layers, made the first time and kept for the session.
        /// </summary>
        /// <remarks>
        ///     Each one sits directly after the game's own pin layer, so its pins land on top of
        ///     it; the names layer sits directly after the game's name layer.
        /// </remarks>
        private static bool Layers(Minimap current)
        {
            // All three layers are needed; one already made is kept and only the missing ones are
            // made.
            if (smallLayer != null && largeLayer != null && largeNames != null)
            {
                return true;
            }

            if (current.m_pinRootSmall == null || current.m_pinRootLarge == null || current.m_pinNameRootLarge == null || current.m_pinPrefab == null)
            {
                return false;
            }

            smallLayer = smallLayer != null ? smallLayer : Layer(current.m_pinRootSmall, LayerName);
            largeLayer = largeLayer != null ? largeLayer : Layer(current.m_pinRootLarge, LayerName);
            largeNames = largeNames != null ? largeNames : Layer(current.m_pinNameRootLarge, NamesName);

            return smallLayer != null && largeLayer != null && largeNames != null;
        }

        private static RectTransform Layer(RectTransform above, string name)
        {
            Transform parent = above.parent;
            if (parent == null)
            {
                return null;
            }

            GameObject made = new GameObject(name, typeof(RectTransform));
            RectTransform layer = (RectTransform)made.transform;
            // Parented to the pin root's parent and stretched over it, so the layer covers the
            // same area as the game's pins.
            layer.SetParent(parent, false);
            layer.anchorMin = Vector2.zero;
            layer.anchorMax = Vector2.one;
            layer.offsetMin = Vector2.zero;
            layer.offsetMax = Vector2.zero;
            // Placed right after the game's root so it draws on top of it; a later change to
            // sibling order could move it back under.
            layer.SetSiblingIndex(above.GetSiblingIndex() + 1);

            return layer;
        }

        /// <summary>
        ///     The camera of the large map pin layer's root canvas, for where its pin goes on
        ///     screen: null for an overlay canvas, or when no canvas is found.
        /// </summary>
        private static Camera LargeCamera(Minimap current)
        {
            if (!largeCameraFound && current.m_pinRootLarge != null)
            {
                Canvas canvas = current.m_pinRootLarge.GetComponentInParent<Canvas>();
                Canvas root = canvas != null ? canvas.rootCanvas : null;
                // An overlay canvas takes no camera for screen point tests, so null is what it
                // expects there.
                largeCamera = root != null && root.renderMode != RenderMode.ScreenSpaceOverlay ? root.worldCamera : null;

                // Looked for once, and every frame after that doesn't go searching.
                largeCameraFound = root != null;
            }

            return largeCamera;
        }

        private static void Show(Component part, bool shown)
        {
            if (part != null && part.gameObject.activeSelf != shown)
            {
                part.gameObject.SetActive(shown);
            }
        }

        /// <summary>Puts every layer away, and with them all the marks.</summary>
        private static void Hide()
        {
            Show(smallLayer, false);
            Show(largeLayer, false);
            Show(largeNames, false);
        }
        
        /// <summary>Destroys a mark's own pieces: both icons and its name.</summary>
        private static void Destroy(Mark mark)
        {
            if (mark.Small != null)
            {
                UnityEngine.Object.Destroy(mark.Small.gameObject);
            }

            if (mark.Large != null)
            {
                UnityEngine.Object.Destroy(mark.Large.gameObject);
            }

            if (mark.Name != null)
            {
                UnityEngine.Object.Destroy(mark.Name);
            }
        }

        /// <summary>Everything is gone: the feature was turned off, or there is no map, world or player.</summary>
        internal static void Remove()
        {
            foreach (Mark mark in marks.Values)
            {
                Destroy(mark);
            }

            marks.Clear();
            // The layers are destroyed after the marks; destroying the layers would take the
            // marks' objects with them anyway.
            foreach (RectTransform layer in new[] { smallLayer, largeLayer, largeNames })
            {
                if (layer != null)
                {
                    UnityEngine.Object.Destroy(layer.gameObject);
                }
            }

            largeNames = null;
            largeLayer = null;
            smallLayer = null;
            lookingUp = false;
            found.Clear();
            // A zero time starts a new full search on the next tick after the feature comes back.
            nextRecords = 0;
        }

        /// <summary>
        ///     Empty and not looking, without destroying a thing: the objects went with the old map.
        /// </summary>
        private static void Forget()
        {
            // Nothing is destroyed here: the old objects belonged to the old map's hierarchy,
            // which Unity destroys with it.
            marks.Clear();
            largeNames = null;
            largeLayer = null;
            smallLayer = null;
            largeCamera = null;
            largeCameraFound = false;
            lookingUp = false;
            found.Clear();
            nextRecords = 0;

            // The cached kind names belong to the old session too.
            kindNames.Clear();
        }
    }
}
