using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using BepInEx.Configuration;
using DrareVex.Catalogue;
using DrareVex.Kit;
using UnityEngine;

namespace DrareVex.ListPicker
{
    /// <summary>The picker's own window: every setting that asks for a game thing to be named or listed
    /// has a pushbutton that opens this, showing the game's own things to click.</summary>
    /// <remarks>One window at a time. It edits the setting's text as you click, so nothing has to be
    /// Applied; "Put back as it was" restores the list the window opened with, and "Done" leaves what is
    /// there.</remarks>
    internal static class PickerWindow
    {
        private const int WindowId = -70341;

        /// <summary>The name the search field is given.</summary>
        private const string SearchName = "DrareVex_ListPicker_Search";

        /// <summary>A prefix for the name an amount field is given.</summary>
        private const string AmountName = "DrareVex_ListPicker_Amount:";

        private const float Pad = 8f;

        private const float TopY = 24f;
        private const float RowH = 22f;
        private const float BodyY = 92f;
        private const float FooterH = 56f;

        private const float RailW = 200f;

        private const float BarW = 14f;
        private const float RailRowH = 22f;
        private const float HeadingH = 24f;

        private const float ListRowH = 30f;
        private const float Gap = 6f;

        private static ConfigEntryBase entry;
        private static ListSpec spec;

        /// <summary>What the open setting's window is scrolled to, searched and switched to, kept per
        /// setting under its name, so a window closed comes back where it was.</summary>
        private static ViewState view;

        /// <summary>
        /// Views live for the whole session, keyed by setting name.
        /// </summary>
        private static readonly Dictionary<string, ViewState> Views = new Dictionary<string, ViewState>();

        /// <summary>Set when an amount field's focus should be let go of on the next layout.</summary>
        private static bool letGo;

        /// <summary>Everything the open window sees through its filters and draws, and the height its rows
        /// take laid end to end.</summary>
        private static readonly PickerView Model = new PickerView();

        private static readonly List<float> LineTops = new List<float>();
        private static float gridHeight;
        private static float listScroll;

        /// <summary>Each game thing's names it answers to, each name's thing, and which names are on the
        /// list.</summary>
        private static readonly Dictionary<Thing, string[]> KeysByThing = new Dictionary<Thing, string[]>();

        private static readonly Dictionary<string, Thing> ThingByKey = new Dictionary<string, Thing>();
        private static readonly HashSet<string> OnKeys = new HashSet<string>();
        /// <summary>
        /// Each entry's typed amount text, keyed by the entry object itself.
        /// </summary>
        private static readonly Dictionary<ListEntry, string> Typed = new Dictionary<ListEntry, string>();

        /// <summary>The thing each list row stands for, when the game defines it (lined up with the entries).</summary>
        private static readonly List<Thing> EntryThings = new List<Thing>();

        private static List<ListEntry> entries = new List<ListEntry>();

        /// <summary>What the open setting's list was when the picker opened, and what the setting showed
        /// the last time the picker looked.</summary>
        private static string before = string.Empty;

        private static string seen = string.Empty;

        private static string title = string.Empty;

        /// <summary>The rows are laid out again after game things got read, the grouping, sorting or a
        /// filter changed, the window opened, or the list changed.</summary>
        private static bool dirty = true;

        private static int thingsVersion = -1;
        private static int columns = 1;

        /// <summary>A drag while the mouse button is held (the row it started on and the row it is over),
        /// and the text under the pointer this frame.</summary>
        private static int dragFrom = -1;

        private static int dragTo = -1;
        private static string hover = string.Empty;

        /// <summary>The control the window's own mouse drags are kept to.</summary>
        private static int dragControl;

        private static bool closing;
        private static PickerWindow.Popup popup;

        /// <summary>True when the setting this was opened on does not know about this window, so the
        /// setting's own edit window's Apply keeps what is written.</summary>
        private static bool standIn;

        private static UnityEngine.Rect window;

        // The game objects the lists join with exist only in a world; the window closes when it changes.
        private static ObjectDB openedWith;
        private static PickerHost host;

        private static Texture2D white;
        private static GUISkin stylesFor;
        private static GUIStyle bold;
        private static GUIStyle small;
        private static GUIStyle note;
        private static GUIStyle centred;
        private static GUIStyle count;

        /// <summary>Whether a window is drawn.</summary>
        internal static bool IsOpen => entry != null;

        /// <summary>Shows the picker's window on the setting's list.</summary>
        /// <param name="setting">The setting whose list the picker edits.</param>
        /// <param name="with">What the setting names things with, and how to read and write it.</param>
        internal static void Open(ConfigEntryBase setting, ListSpec with)
        {
            if (setting == null || with == null) return;
            if (host == null)
            {
                // The host lives on a hidden object that is kept across scene loads, so it is made
                // once and reused by every window.
                var holder = new GameObject(typeof(PickerWindow).Assembly.GetName().Name + "_ListPicker")
                {
                    hideFlags = HideFlags.HideAndDontSave,
                };
                UnityEngine.Object.DontDestroyOnLoad(holder);
                host = holder.AddComponent<PickerHost>();
            }

            entry = setting;
            spec = with;
            // standIn changes only the hint line: without the window being attached, the setting's
            // own edit window's Apply is what keeps the text.
            standIn = !Lists.IsAttached(setting);
            var now = setting.BoxedValue as string ?? string.Empty;
            seen = now;
            before = now;
            entries = ListText.Read(now, spec.Format);

            // The same window reopens where it was left while remembering is on.
            var settingName = Lists.NameOf(setting);
            // With remembering off a fresh view is made every time, but it is still stored, so
            // turning remembering on later starts from the last one.
            if (!Views.TryGetValue(settingName, out view) || !PickerSettings.RememberOn)
            {
                view = new ViewState();
                if (spec.OpensOn.HasValue)
                {
                    // What the list opens on is picked, and the folder holding it is opened.
                    var name = spec.OpensOn.Value;
                    view.Pick = PickerView.IdOf(name);
                    if (name.Pick == Pick.Member)
                        view.Open.Add(Browse.OpenId(new Selection(Pick.Family, name.Value)));
                    else if (name.Pick == Pick.Category
                        && Array.IndexOf(Taxonomy.BuildingSubs, name.Value) >= 0)
                        view.Open.Add(Browse.OpenId(new Selection(Pick.Category, "Building Structures")));
                    else if (name.Pick == Pick.Material)
                        foreach (var (_, material, folder) in Taxonomy.StructuralMaterials)
                            if (material == name.Value)
                                view.Open.Add(Browse.OpenId(new Selection(Pick.MaterialFamily, folder)));
                }
                Views[settingName] = view;
            }

            // The tab is clamped because a remembered view may come from a spec with a different
            // number of kinds.
            view.Tab = Mathf.Clamp(view.Tab, 0, spec.Kinds.Length - 1);

            // The window is headed with the setting's own name and its section's.
            var settingTitle = ModuleSettingsName(setting);
            title = (setting.Definition.Section ?? spec.Module) + ": " + settingTitle;
            openedWith = ObjectDB.instance;
            thingsVersion = -1;
            popup = Popup.None;
            dragFrom = dragTo = -1;
            listScroll = 0f;
            Typed.Clear();
            hover = string.Empty;
            dirty = true;
            // letGo is set on opening so an amount field focused by an earlier window does not
            // keep the focus.
            letGo = true;
            closing = false;
            window = Placed();
            // Keys stay held while the window is open, and every way of closing it lets them go.
            Manager.HoldKeys(true);
        }

        /// <summary>The name a setting's own control is headed with: its display name, or the key when it
        /// has none.</summary>
        private static string ModuleSettingsName(ConfigEntryBase setting)
        {
            return ModuleSettings.HintsOf(setting)?.DispName ?? setting.Definition.Key;
        }

        /// <summary>Lays the window down.</summary>
        internal static void Close()
        {
            entry = null;
            spec = null;
            view = null;
            entries = new List<ListEntry>();
            Typed.Clear();
            popup = Popup.None;
            dragFrom = dragTo = -1;
            Manager.HoldKeys(false);
        }

        /// <summary>Carries on every frame while a window is drawn, and lays the window down when it is
        /// closing, the manager's window is gone, or the game's object database changed.</summary>
        internal static void Tick()
        {
            if (!IsOpen) return;
            // The rows join with objects from the current world's ObjectDB, so a new or missing
            // database closes the window rather than showing stale things.
            if (closing || !Manager.WindowShows() || ObjectDB.instance != openedWith) Close();
        }

        /// <summary>Draws the one window this mod has open, at the manager's scale.</summary>
        internal static void OnGUI()
        {
            // Between Done or Escape and the next Tick the window is closing but still open; it is
            // not drawn in that gap.
            if (!IsOpen || closing) return;
            var matrix = GUI.matrix;
            var depth = GUI.depth;
            var color = GUI.color;
            try
            {
                var scale = Manager.Scale();
                GUI.matrix = Matrix4x4.TRS(Vector3.zero, Quaternion.identity, new Vector3(scale, scale, 1f));
                GUI.depth = -3000;
                window = GUI.ModalWindow(WindowId, window, DrawWindow, string.Empty);
            }
            catch (ExitGUIException)
            {
                // ExitGUIException is how Unity's IMGUI aborts the rest of a GUI pass, so it has
                // to pass through; catching it as a failure would close the window on ordinary GUI
                // use.
                throw;
            }
            catch (Exception error)
            {
                // A broken window closes and lets go of the keys; what was written is kept.
                Fail(error);
            }
            finally
            {
                // The matrix, depth and colour are put back even after a throw, or every IMGUI
                // window drawn after this one would inherit this window's scale and tint.
                GUI.matrix = matrix;
                GUI.depth = depth;
                GUI.color = color;
            }
        }

        /// <summary>Closes the window after it broke, with what happened said out loud.</summary>
        private static void Fail(Exception error)
        {
            var failed = spec;
            var owner = entry;
            // Fail only marks the window as closing and lets go of the keys; Tick does the full
            // Close on the next frame, outside the GUI pass.
            closing = true;
            Manager.HoldKeys(false);
            if (failed == null) return;
            failed.Warn?.Invoke("The picker window for \"" + owner?.Definition.Key + "\" failed (" +
                error.GetType().Name + ": " + error.Message + ") and closed; the setting keeps what was " +
                "written, and its typed box works as before.");
        }

        /// <summary>Where the window lies, centred on the screen.</summary>
        /// <remarks>The size is a fraction of the screen chosen by the size setting, with a fixed floor,
        /// and never larger than the screen less a margin.</remarks>
        private static UnityEngine.Rect Placed()
        {
            var scale = Manager.Scale();
            var width = Screen.width / scale;
            var height = Screen.height / scale;
            var fraction = PickerSettings.Size switch
            {
                PickerSize.Small => 0.62f,
                PickerSize.Medium => 0.74f,
                _ => 0.86f,
            };
            // Worked size: on a 1920 by 1080 screen at scale 1 with Medium (0.74), w = min(1900,
            // max(900, 1420.8)) = 1420.8 and h = min(1060, max(480, 1080 * 0.78)) = 842.4. The
            // floors give way to the screen less 20 points on small screens.
            var w = Mathf.Min(width - 20f, Mathf.Max(900f, width * fraction));
            var h = Mathf.Min(height - 20f, Mathf.Max(480f, height * Mathf.Min(0.9f, fraction + 0.04f)));
            return new UnityEngine.Rect((width - w) / 2f, (height - h) / 2f, w, h);
        }

        /// <summary>The window's own drawing.</summary>
        /// <remarks>Everything here is laid out with absolute coordinates, not a layout. Every mouse use is
        /// checked against the real rects, so nothing else gets the click.</remarks>
        private static void DrawWindow(int id)
        {
            if (!IsOpen || closing) return;
            // The window function runs in its own pass, so it needs the same guard:
            // ExitGUIException passes on, anything else closes the window.
            try { Draw(); } catch (ExitGUIException) { throw; } catch (Exception error) { Fail(error); }
        }

        private static void Draw()
        {
            var ev = Event.current;
            var kind = ev.type;
            Styles();

            var w = window.width;
            var h = window.height;
            var rightPane = spec.Format.Amounts ? 330f : 280f;
            var rail = new Rect(Pad, BodyY, RailW, h - BodyY - FooterH);
            // The grid takes what is left between the rail and its scrollbar and the list pane,
            // but never less than 60 points.
            var grid = new Rect(rail.xMax + BarW + Pad, 114f, Mathf.Max(60f, w - RailW - rightPane - 32f - 42f), h - BodyY - FooterH - RowH);
            var list = new Rect(w - rightPane - Pad - BarW, 114f, rightPane, h - BodyY - FooterH - RowH);

            if (kind == EventType.Layout) Refresh(grid.width);

            if (kind == EventType.KeyDown && ev.keyCode == KeyCode.Escape)
            {
                // Escape shuts an open pop-up first, and the window otherwise.
                if (popup != Popup.None) popup = Popup.None;
                else
                {
                    closing = true;
                    Manager.HoldKeys(false);
                }
                ev.Use();
                return;
            }

            Fill(new Rect(0f, 0f, w, h), new Color(0.11f, 0.11f, 0.12f, 0.97f));
            Frame(new Rect(0f, 0f, w, h), new Color(0.45f, 0.38f, 0.2f, 1f), 1f);
            GUI.Label(new Rect(Pad, 2f, w - 2f * Pad, RowH), title, bold);

            var popupRect = PopupRect(w);
            // Any click while a pop-up is open shuts it (picking a choice when it is on one), so nothing
            // under the pop-up is clicked through.
            if (popup != Popup.None && kind == EventType.MouseDown)
            {
                if (popupRect.Contains(ev.mousePosition))
                {
                    var options = popup == Popup.Group ? Model.Groups : Model.Sorts;
                    // The choice is the row under the click: for example, a click 50 points below
                    // the pop-up's top is row floor(50 / 22) = 2.
                    var index = Mathf.FloorToInt((ev.mousePosition.y - popupRect.y) / RowH);
                    if (index >= 0 && index < options.Count)
                    {
                        if (popup == Popup.Group) view.Group = options[index].Id;
                        else view.Sort = options[index].Id;
                        view.GridScroll = 0f;
                        dirty = true;
                    }
                }
                popup = Popup.None;
                ev.Use();
            }

            // The control id is taken on every event at the same point in the drawing order, so
            // the id the drag holds stays the same from MouseDown to MouseUp.
            dragControl = GUIUtility.GetControlID(FocusType.Passive);
            DrawTop(w);
            DrawRail(rail);
            DrawGrid(grid);
            DrawList(list);
            DrawFooter(w, h);
            DrawAmounts(list);
            DrawPopup(popupRect);

            // An amount field keeping the focus after its row moved or the list changed lets go of it.
            if (kind == EventType.Layout && letGo && popup == Popup.None)
            {
                // Only an amount field's focus is let go; the search field keeps its focus.
                if (GUI.GetNameOfFocusedControl().StartsWith(AmountName, StringComparison.Ordinal))
                    GUIUtility.keyboardControl = 0;
                letGo = false;
            }
            // Mouse and key events inside the window are the window's own.
            if (ev.type == EventType.MouseDown || ev.type == EventType.MouseUp
                || ev.type == EventType.ScrollWheel || ev.type == EventType.KeyDown
                || ev.type == EventType.KeyUp || ev.type == EventType.MouseDrag) ev.Use();
        }

        /// <summary>Looks at the list for anything that changed since the window was last drawn, and lays
        /// the rows out again when something did (the list's, or the game's things').</summary>
        private static void Refresh(float gridWidth)
        {
            var now = entry.BoxedValue as string ?? string.Empty;
            if (now != seen)
            {
                // The setting was changed elsewhere: the list is read again, the view is kept.
                seen = now;
                entries = ListText.Read(now, spec.Format);
                Typed.Clear();
                letGo = true;
                dirty = true;
            }
            if (GameThings.Version != thingsVersion)
            {
                thingsVersion = GameThings.Version;
                dirty = true;
            }
            var cellWidth = CellSize();
            // Columns are counted with one gap fewer than cells: a grid 500 points wide with
            // 40-point cells and a 6-point gap gives floor(506 / 46) = 11 columns.
            var wide = Mathf.Max(1, Mathf.FloorToInt((gridWidth + Gap) / (cellWidth + Gap)));
            // A change in column count re-lays the rows, because Build cuts the lines by columns.
            if (wide != columns)
            {
                columns = wide;
                dirty = true;
            }
            if (!dirty) return;
            dirty = false;
            Rebuild();
        }

        private static void Rebuild()
        {
            KeysByThing.Clear();
            ThingByKey.Clear();
            foreach (var kind in spec.Kinds)
            {
                var all = GameThings.Of(kind);
                GameThings.Refresh(all);
                foreach (var thing in all)
                    foreach (var key in KeysOf(thing))
                        if (!ThingByKey.ContainsKey(key)) ThingByKey[key] = thing;
            }

            OnKeys.Clear();
            EntryThings.Clear();
            foreach (var each in entries)
            {
                OnKeys.Add(ListText.Key(each.Name, spec.Format));
                var thing = ThingFor(each);
                EntryThings.Add(thing);
            }

            var shown = spec.Kinds[Mathf.Clamp(view.Tab, 0, spec.Kinds.Length - 1)];
            var things = new List<Thing>();
            var seen = new HashSet<Thing>();
            foreach (var thing in GameThings.Of(shown))
                if ((OnList(thing) || (spec.Holds == null || Holds(thing)) && (PickerSettings.UnfoundOn || thing.Found))
                    && seen.Add(thing))
                    things.Add(thing);
            // Entries matched to things outside the kind's normal set (found through Extra) are
            // added after it, and the seen set keeps any thing from showing twice.
            foreach (var thing in EntryThings)
                if (thing != null && thing.Kind == shown && seen.Add(thing)) things.Add(thing);

            // The game's own favourite stars and lists, for pieces and items.
            var piece = shown == ThingKind.Pieces || shown == ThingKind.Items ? GameLists.Store : null;
            Func<Thing, bool> isStarred = piece == null
                ? null
                : thing => GameLists.IsStarred(piece, thing.Listing?.FavoriteKey);
            Func<Thing, int, bool> inList = piece == null
                ? null
                : (thing, list) => GameLists.InList(piece, thing.Listing?.FavoriteKey, list);

            Model.Build(
                shown, things, thing => OnList(thing), view.Search, view.Pick, view.Group, view.Sort, view.Open, columns,
                isStarred, GameLists.ListCount(piece), list => GameLists.ListName(piece, list), inList);

            LineTops.Clear();
            var y = 0f;
            var step = CellHeight();
            foreach (var line in Model.Lines)
            {
                LineTops.Add(y);
                // LineTops holds each line's top as a running sum: a heading takes 24; a picture
                // row takes the cell height plus the gap, for example 40 + 28 + 6 = 74 with names
                // shown.
                y += line.Heading != null ? HeadingH : step + Gap;
            }
            gridHeight = y;
        }

        /// <summary>Whether the list's own rule keeps a thing (a rule that throws keeps it).</summary>
        private static bool Holds(Thing thing)
        {
            // A rule that throws keeps the thing, so a faulty rule hides nothing from the grid.
            try { return spec.Holds(thing); } catch (Exception) { return true; }
        }

        /// <summary>The names a game thing is called by in a setting's text.</summary>
        private static string[] KeysOf(Thing thing)
        {
            // Keys are cached per thing, and the cache is cleared on every Rebuild so a change to
            // ShownNames or the format takes effect.
            if (KeysByThing.TryGetValue(thing, out var known)) return known;
            var names = new HashSet<string> { ListText.Key(thing.Name, spec.Format) };
            if (spec.ShownNames && thing.Kind != ThingKind.ItemTypes)
            {
                names.Add(ListText.Key(thing.Shown, spec.Format));
                if (!string.IsNullOrEmpty(thing.Token)) names.Add(ListText.Key(thing.Token, spec.Format));
            }
            // An empty name, such as a blank shown name or token, is dropped so it cannot match an
            // empty entry.
            names.Remove(string.Empty);
            return KeysByThing[thing] = names.ToArray();
        }

        private static bool OnList(Thing thing)
        {
            foreach (var key in KeysOf(thing)) if (OnKeys.Contains(key)) return true;
            return false;
        }

        /// <summary>The game thing a list entry stands for, if it does, in any of the list's kinds.</summary>
        private static Thing ThingFor(ListEntry each)
        {
            if (ThingByKey.TryGetValue(ListText.Key(each.Name, spec.Format), out var thing)) return thing;
            foreach (var kind in spec.Kinds)
            {
                var extra = GameThings.Extra(kind, each.Name);
                if (extra == null) continue;
                // Computing the keys here caches them, so OnList and Mark recognise this extra
                // thing like any other.
                KeysOf(extra);
                return extra;
            }
            return null;
        }

        /// <summary>Puts a game thing onto the list or takes it off.</summary>
        private static void Toggle(Thing thing)
        {
            ListText.Toggle(entries, KeysOf(thing), thing.Name, spec.Format);
            Changed(true);
        }

        /// <summary>Writes what the rows now say into the setting as one text, in the form the setting has.</summary>
        private static void Changed(bool rowsMoved)
        {
            // The text is written in the form the setting already uses: the current text when it
            // has join separators of its own, otherwise the text the window opened with, so the
            // way entries are joined survives a round of clicks.
            var form = ListText.HasJoin(seen, spec.Format) ? seen : before;
            var now = ListText.Write(entries, spec.Format, form);
            // The setting is only assigned when the text really differs, so a click that changes
            // nothing raises no change on the setting.
            if (now != (entry.BoxedValue as string ?? string.Empty)) entry.BoxedValue = now;
            // The setting is read back rather than trusting what was written, because assigning
            // BoxedValue can store something other than the text handed to it.
            seen = entry.BoxedValue as string ?? string.Empty;
            // When the stored text differs from what was written, the rows are read again from it,
            // so the list shows what the setting really holds.
            if (seen != now) entries = ListText.Read(seen, spec.Format);
            // Only a change that moved, added or removed rows drops the typed amounts and the
            // amount field's focus; an amount edit keeps both, so the field being typed in is not
            // wiped.
            if (rowsMoved)
            {
                Typed.Clear();
                letGo = true;
            }
            dirty = true;
        }

        /// <summary>The band at the top: the tabs (when there is more than one kind of thing), the search,
        /// and the sort and group pop-ups.</summary>
        private static void DrawTop(float w)
        {
            var ev = Event.current;
            var left = Pad;
            if (spec.Kinds.Length > 1)
            {
                for (var i = 0; i < spec.Kinds.Length; i++)
                {
                    var label = TabLabel(spec.Kinds[i]);
                    var width = Mathf.Max(70f, GUI.skin.button.CalcSize(new GUIContent(label)).x + 12f);
                    var rect = new Rect(left, TopY, width, RowH);
                    var wanted = i == view.Tab;
                    Fill(rect, wanted ? new Color(0.35f, 0.3f, 0.18f, 1f) : new Color(0.2f, 0.2f, 0.22f, 1f));
                    GUI.Label(rect, label, centred);
                    if (ev.type == EventType.MouseDown && ev.button == 0 && rect.Contains(ev.mousePosition))
                    {
                        if (!wanted)
                        {
                            // A new tab drops the picked filter, because rail rows belong to one
                            // kind of thing.
                            view.Tab = i;
                            view.Pick = null;
                            view.GridScroll = view.RailScroll = 0f;
                            dirty = true;
                        }
                        ev.Use();
                    }
                    left += width + 4f;
                }
                left += 8f;
            }
            GUI.Label(new Rect(left, TopY, 50f, RowH), "Search");
            left += 52f;

            var groupWidth = 170f;
            var sortWidth = 210f;
            var sortRect = new Rect(w - Pad - groupWidth, TopY, groupWidth, RowH);
            var groupRect = new Rect(sortRect.x - 6f - sortWidth, TopY, sortWidth, RowH);
            // The search field is kept between 80 points and the larger of 140 points or a quarter
            // of the window, within the room left before the pop-up buttons.
            var searchWidth = Mathf.Clamp(groupRect.x - 8f - 28f - left, 80f, Mathf.Max(140f, w * 0.25f));
            GUI.SetNextControlName(SearchName);
            // The search is limited to 60 characters.
            var typed = GUI.TextField(new Rect(left, TopY, searchWidth, RowH), view.Search ?? string.Empty, 60);
            if (typed != view.Search)
            {
                view.Search = typed;
                view.GridScroll = 0f;
                dirty = true;
            }
            left += searchWidth + 4f;
            if (GUI.Button(new Rect(left, TopY, 24f, RowH), new GUIContent("X", "Clear the search")))
            {
                view.Search = string.Empty;
                // Taking the keyboard focus away makes a focused search field show the cleared
                // text, since IMGUI keeps editing its own copy while focused.
                GUIUtility.keyboardControl = 0;
                dirty = true;
            }

            if (GUI.Button(groupRect, "Group: " + (Model.Group?.Label ?? "Auto")))
                popup = popup == Popup.Group ? Popup.None : Popup.Group;
            if (GUI.Button(sortRect, "Sort: " + (Model.Sort?.Label ?? "Progression")))
                popup = popup == Popup.Sort ? Popup.None : Popup.Sort;

            var line = string.IsNullOrEmpty(spec.Says) ? string.Empty : spec.Says + " ";
            line += standIn
                ? "Click a picture to put it on the list or take it off; the edit window's Apply keeps it."
                : "Click a picture to put it on the list or take it off; every change is saved at once.";
            GUI.Label(new Rect(Pad, 48f, w - 2f * Pad, 42f), line, note);
        }

        /// <summary>The tab's own heading.</summary>
        private static string TabLabel(ThingKind kind)
        {
            return kind switch
            {
                ThingKind.Pieces => "Pieces",
                ThingKind.Items => "Items",
                ThingKind.Creatures => "Creatures",
                _ => "Kinds of Item",
            };
        }

        /// <summary>Where an open pop-up's choices lie (under whichever button opened it).</summary>
        private static UnityEngine.Rect PopupRect(float w)
        {
            var options = popup == Popup.Group ? Model.Groups : popup == Popup.Sort ? Model.Sorts : null;
            if (options == null) return new Rect();
            var width = popup == Popup.Group ? 210f : 170f;
            // The pop-up's x lines up with the button that opened it: the one further left takes
            // 210 points, the right one 170.
            var left = popup == Popup.Group ? w - Pad - 170f - 6f - 210f : w - Pad - 170f;
            return new Rect(left, TopY + RowH, width, RowH * options.Count);
        }

        /// <summary>An open pop-up's choices, drawn over whatever is below it.</summary>
        private static void DrawPopup(UnityEngine.Rect rect)
        {
            if (popup == Popup.None || Event.current.type != EventType.Repaint) return;

            var choices = popup == Popup.Group ? Model.Groups : Model.Sorts;
            var chosen = popup == Popup.Group ? Model.Group?.Id : Model.Sort?.Id;
            Fill(rect, new Color(0.16f, 0.16f, 0.18f, 1f));
            for (var i = 0; i < choices.Count; i++)
            {
                var row = new Rect(rect.x, rect.y + i * RowH, rect.width, RowH);
                if (row.Contains(Event.current.mousePosition)) Fill(row, new Color(0.3f, 0.3f, 0.34f, 1f));
                GUI.Label(new Rect(row.x + 6f, row.y, row.width - 6f, row.height),
                    (choices[i].Id == chosen ? "* " : "  ") + choices[i].Label);
            }
        }

        /// <summary>The rail of filters: every family and slot in the catalogue's own folder order,
        /// nested under their category.</summary>
        private static void DrawRail(UnityEngine.Rect rail)
        {
            var ev = Event.current;
            var rows = Model.Rail;
            var total = rows.Count * RailRowH;
            // The scroll is clamped on every event because the rail's row count changes with the
            // tab and with open folders.
            view.RailScroll = Mathf.Clamp(view.RailScroll, 0f, Mathf.Max(0f, total - rail.height));
            if (ev.type == EventType.ScrollWheel && rail.Contains(ev.mousePosition))
            {
                view.RailScroll = Mathf.Clamp(view.RailScroll + ev.delta.y * 20f, 0f, Mathf.Max(0f, total - rail.height));
                ev.Use();
            }
            var bar = new Rect(rail.xMax, rail.y, BarW, rail.height);
            view.RailScroll = GUI.VerticalScrollbar(bar, view.RailScroll, rail.height, 0f, Mathf.Max(total, rail.height));

            if (ev.type == EventType.MouseDown && ev.button == 0 && rail.Contains(ev.mousePosition))
            {
                // The row under the click counts the scroll in: 30 points down with 22 scrolled is
                // row floor(52 / 22) = 2.
                var at = Mathf.FloorToInt((ev.mousePosition.y - rail.y + view.RailScroll) / RailRowH);
                if (at >= 0 && at < rows.Count && !rows[at].Title)
                {
                    var row = rows[at];
                    // A folder row opens or shuts when its +/- column is clicked, or when it is
                    // already the picked row; a first click elsewhere on it only opens it.
                    if (row.OpenId != null && (ev.mousePosition.x < rail.x + RailRowH || view.Pick == row.Id || ReferenceEquals(Model.Picked, row)))
                    {
                        if (!view.Open.Remove(row.OpenId)) view.Open.Add(row.OpenId);
                    }
                    else if (row.OpenId != null) view.Open.Add(row.OpenId);
                    view.Pick = row.Id;
                    view.GridScroll = 0f;
                    dirty = true;
                }
                ev.Use();
            }
            if (ev.type != EventType.Repaint) return;
            Fill(rail, new Color(0.15f, 0.15f, 0.16f, 1f));
            GUI.BeginGroup(rail);
            try
            {
                // Drawing starts at the first row the scroll leaves in view and stops past the
                // rail's bottom.
                for (var i = Mathf.Max(0, Mathf.FloorToInt(view.RailScroll / RailRowH)); i < rows.Count; i++)
                {
                    var y = i * RailRowH - view.RailScroll;
                    if (y > rail.height) break;
                    var row = rows[i];
                    var cell = new Rect(0f, y, rail.width, RailRowH);
                    if (row.Title) GUI.Label(new Rect(6f, y + 2f, rail.width - 6f, RailRowH), row.Label, bold);
                    else
                    {
                        if (ReferenceEquals(row, Model.Picked)) Fill(cell, new Color(0.38f, 0.32f, 0.16f, 1f));
                        else if (cell.Contains(Event.current.mousePosition)) Fill(cell, new Color(0.25f, 0.25f, 0.28f, 1f));
                        var left = row.Member ? 24f : 8f;
                        if (row.OpenId != null)
                        {
                            GUI.Label(new Rect(4f, y, 18f, RailRowH), row.Open ? "-" : "+", centred);
                            left = RailRowH;
                        }
                        GUI.Label(new Rect(left, y, rail.width - left - 40f, RailRowH), row.Label);
                        GUI.Label(new Rect(rail.width - 44f, y, 40f, RailRowH), row.Count.ToString(CultureInfo.InvariantCulture), count);
                    }
                }
            }
            finally { GUI.EndGroup(); }
        }

        /// <summary>The picture's size in this window (in gui points).</summary>
        private static float CellSize() => PickerSettings.LargePictures ? FooterH : 40f;

        /// <summary>The height one row of pictures takes (picture and, when names are asked for, the name
        /// under it).</summary>
        private static float CellHeight() => CellSize() + (PickerSettings.NamesOn ? 28f : 0f);

        /// <summary>The grid: every heading and row, drawing only what is showing.</summary>
        private static void DrawGrid(UnityEngine.Rect grid)
        {
            var ev = Event.current;
            // The line shows what grouping is in force: "auto" names the dimension it chose unless
            // it fell back to one heading.
            var what = Model.Group == null || Model.Group.Id == "none" ? "not grouped"
                : Model.Group.Id == "auto" ? (Model.Group.Label == "Auto" ? "one heading" : "by " + Model.Group.Dimension.Label.ToLowerInvariant())
                : "by " + Model.Group.Label.ToLowerInvariant();
            var line = (Model.Picked?.Label ?? "All") + " · " + what + " · " + Model.Shown.ToString(CultureInfo.InvariantCulture) + " shown";
            if (!string.IsNullOrWhiteSpace(view.Search)) line += " · searching \"" + view.Search.Trim() + "\"";
            GUI.Label(new Rect(grid.x, grid.y - RowH, grid.width, RowH), line, small);

            var total = gridHeight;
            view.GridScroll = Mathf.Clamp(view.GridScroll, 0f, Mathf.Max(0f, total - grid.height));
            if (ev.type == EventType.ScrollWheel && grid.Contains(ev.mousePosition))
            {
                view.GridScroll = Mathf.Clamp(view.GridScroll + ev.delta.y * 20f, 0f, Mathf.Max(0f, total - grid.height));
                ev.Use();
            }
            var bar = new Rect(grid.xMax, grid.y, BarW, grid.height);
            view.GridScroll = GUI.VerticalScrollbar(bar, view.GridScroll, grid.height, 0f, Mathf.Max(total, grid.height));

            var cell = CellSize();
            var cellH = CellHeight();
            if (ev.type == EventType.MouseDown && ev.button == 0 && grid.Contains(ev.mousePosition))
            {
                var hit = ThingAt(grid, ev.mousePosition, cell, cellH);
                if (hit != null) Toggle(hit);
                ev.Use();
            }
            if (ev.type != EventType.Repaint) return;

            var hovered = grid.Contains(ev.mousePosition) ? ThingAt(grid, ev.mousePosition, cell, cellH) : null;
            if (hovered != null) hover = Describe(hovered);

            GUI.BeginGroup(grid);
            try
            {
                if (Model.Lines.Count == 0)
                {
                    var tab = spec.Kinds[Mathf.Clamp(view.Tab, 0, spec.Kinds.Length - 1)];
                    var say = GameThings.Ready(tab, out var why)
                        ? (string.IsNullOrWhiteSpace(view.Search) ? "Nothing here." : "Nothing matches the search here.")
                        : "The game's " + TabLabel(tab).ToLowerInvariant() + " can be read " + why + ".";
                    GUI.Label(new Rect(4f, 4f, grid.width - 8f, 44f), say, note);
                }
                for (var index = 0; index < Model.Lines.Count; index++)
                {
                    var y = LineTops[index] - view.GridScroll;
                    var piece = Model.Lines[index];
                    var height = piece.Heading != null ? HeadingH : cellH + Gap;
                    // Lines wholly above or below the view are skipped; LineTops lets the loop
                    // stop at the first line below it.
                    if (y + height < 0f) continue;
                    if (y > grid.height) break;
                    if (piece.Heading != null)
                        GUI.Label(new Rect(2f, y + 3f, grid.width - 4f, HeadingH - 3f), piece.Heading + "  (" + piece.Count.ToString(CultureInfo.InvariantCulture) + ")", bold);
                    else
                        for (var column = 0; column < piece.Cells.Count; column++)
                            DrawCell(new Rect(column * (cell + Gap), y, cell, cellH), piece.Cells[column], cell);
                }
            }
            finally { GUI.EndGroup(); }
        }

        /// <summary>The thing under a point of the grid, if any (nothing, off the pictures).</summary>
        private static Thing ThingAt(UnityEngine.Rect grid, UnityEngine.Vector2 mouse, float cell, float cellH)
        {
            var top = mouse.y - grid.y + view.GridScroll;
            for (var index = 0; index < Model.Lines.Count; index++)
            {
                var piece = Model.Lines[index];
                var y = LineTops[index];
                var height = piece.Heading != null ? HeadingH : cellH + Gap;
                if (top < y || top >= y + height) continue;
                // A click on a heading, or in the gap under a picture row, hits nothing.
                if (piece.Heading != null || top >= y + cellH) return null;
                var x = mouse.x - grid.x;
                var column = Mathf.FloorToInt(x / (cell + Gap));
                // A click in the gap between two pictures also hits nothing: with 40-point cells
                // and a 6-point gap, x = 44 falls in column 0 but past its picture.
                return column >= 0 && column < piece.Cells.Count && x - column * (cell + Gap) <= cell
                    ? piece.Cells[column] : null;
            }
            return null;
        }

        /// <summary>One picture, its frame and mark when it is on the list, and its name under it when
        /// names are shown.</summary>
        private static void DrawCell(UnityEngine.Rect place, Thing thing, float cell)
        {
            var on = OnList(thing);
            var rect = new Rect(place.x, place.y, cell, cell);
            var wanted = rect.Contains(Event.current.mousePosition);
            Fill(rect, on ? new Color(0.24f, 0.36f, 0.2f, 1f) : wanted ? new Color(0.3f, 0.3f, 0.33f, 1f) : new Color(0.19f, 0.19f, 0.21f, 1f));
            Thumbs.Draw(new Rect(rect.x + 3f, rect.y + 3f, cell - 6f, cell - 6f), thing.Icon, thing.Shown, !thing.Found);
            if (on)
            {
                Frame(rect, new Color(0.55f, 0.85f, 0.35f, 1f), 2f);
                var mark = Mark(thing);
                if (mark.Length > 0)
                {
                    var badge = new Rect(rect.xMax - ListRowH, rect.yMax - 16f, 29f, 15f);
                    Fill(badge, new Color(0f, 0f, 0f, 0.65f));
                    GUI.Label(badge, mark, count);
                }
            }
            if (PickerSettings.NamesOn)
                GUI.Label(new Rect(place.x - 2f, place.y + cell, cell + 4f, 28f), thing.Shown, small);
        }

        /// <summary>What a thing stands for in the list now (its order number, or the total amounted).</summary>
        private static string Mark(Thing thing)
        {
            var keys = KeysOf(thing);
            var first = -1;
            int? counted = null;
            for (var i = 0; i < entries.Count; i++)
            {
                if (Array.IndexOf(keys, ListText.Key(entries[i].Name, spec.Format)) < 0) continue;
                if (first < 0) first = i;
                if (!spec.Format.Amounts) continue;
                var amount = entries[i].Count(spec.Format);
                // When amounts add up, every entry for the thing counts toward one total, capped
                // at MostAmount: amounts 3 and 5 with a cap of 6 show x6. Otherwise the last entry
                // with an amount wins.
                if (amount != null) counted = spec.Format.AmountsAddUp ? Math.Min(spec.Format.MostAmount, (counted ?? 0) + amount.Value) : amount;
            }
            if (first < 0) return string.Empty;
            // "?" is shown when the thing is on the list but none of its entries gives an amount
            // that reads.
            if (spec.Format.Amounts) return counted == null ? "?" : "x" + counted.Value.ToString(CultureInfo.InvariantCulture);
            // Without amounts, the mark is the thing's first place on an ordered list, counted
            // from 1; an unordered list shows no mark.
            return spec.Format.Ordered ? (first + 1).ToString(CultureInfo.InvariantCulture) : string.Empty;
        }

        /// <summary>Names the thing, and says when it is not found yet or its list does not use it.</summary>
        private static string Describe(Thing thing)
        {
            var text = thing.Shown;
            if (thing.Name != thing.Shown) text += "  (" + thing.Name + ")";
            if (!string.IsNullOrEmpty(thing.Where)) text += "  ·  " + thing.Where;
            if (!thing.Found) text += "  ·  not found yet";
            if (spec.Holds != null && !Holds(thing)) text += "  ·  not one this list uses";
            return text;
        }

        /// <summary>Where a row's amount field is drawn, along the row.</summary>
        private static float AmountX(UnityEngine.Rect list)
            => list.width - RailRowH * (spec.Format.Ordered ? 3f : 1f) - Gap - 58f;

        /// <summary>The list pane: its own heading, every entry's row, and what dragging is doing.</summary>
        private static void DrawList(UnityEngine.Rect list)
        {
            var ev = Event.current;
            var ordered = spec.Format.Ordered;
            var heading = "On the List: " + entries.Count.ToString(CultureInfo.InvariantCulture)
                + (ordered ? " (in order: the first comes first)" : string.Empty);
            GUI.Label(new Rect(list.x, list.y - RowH, list.width, RowH), heading, bold);

            var total = entries.Count * ListRowH;
            listScroll = Mathf.Clamp(listScroll, 0f, Mathf.Max(0f, total - list.height));
            if (ev.type == EventType.ScrollWheel && list.Contains(ev.mousePosition))
            {
                listScroll = Mathf.Clamp(listScroll + ev.delta.y * 20f, 0f, Mathf.Max(0f, total - list.height));
                // A focused amount field lets go once the rows moved under it.
                letGo = true;
                ev.Use();
            }
            var bar = new Rect(list.xMax, list.y, BarW, list.height);
            var scrolled = GUI.VerticalScrollbar(bar, listScroll, list.height, 0f, Mathf.Max(total, list.height));
            if (Mathf.Abs(scrolled - listScroll) > 0.01f)
            {
                listScroll = scrolled;
                letGo = true;
            }

            // The button column starts three buttons (or one, unordered) from the right edge, less
            // 4 points.
            var buttons = list.width - RailRowH * (ordered ? 3f : 1f) - 4f;
            if (ev.type == EventType.MouseDown && ev.button == 0 && list.Contains(ev.mousePosition) && popup == Popup.None)
            {
                var index = Mathf.FloorToInt((ev.mousePosition.y - list.y + listScroll) / ListRowH);
                var x = ev.mousePosition.x - list.x;
                if (index >= 0 && index < entries.Count)
                {
                    if (ordered && x < 16f)
                    {
                        dragFrom = dragTo = index;
                        // Holding hotControl keeps MouseDrag events coming to this window while
                        // the pointer is outside the row or the window.
                        GUIUtility.hotControl = dragControl;
                        ev.Use();
                    }
                    else if (x >= buttons)
                    {
                        // The buttons are read from the click's offset past the button column, 22
                        // points each: on an ordered list 0 is up, 1 is down and 2 is remove;
                        // otherwise the only button, 0, is remove.
                        var which = Mathf.FloorToInt((x - buttons) / RailRowH);
                        // Move gets up and down past either end as it is; the row's index can be
                        // -1 or the count.
                        if (ordered && which == 0) { ListText.Move(entries, index, index - 1); Changed(true); }
                        else if (ordered && which == 1) { ListText.Move(entries, index, index + 1); Changed(true); }
                        else if (which == (ordered ? 2 : 0)) { entries.RemoveAt(index); Changed(true); }
                        ev.Use();
                    }
                    else if (!spec.Format.Amounts || x < AmountX(list)) { ev.Use(); }
                }
            }
            if (dragFrom >= 0)
            {
                if (ev.type == EventType.MouseDrag && GUIUtility.hotControl == dragControl)
                {
                    // The target row is clamped to the list, so dragging past either end drops the
                    // row first or last.
                    dragTo = Mathf.Clamp(Mathf.FloorToInt((ev.mousePosition.y - list.y + listScroll) / ListRowH), 0, Math.Max(0, entries.Count - 1));
                    ev.Use();
                }
                else if (ev.rawType == EventType.MouseUp)
                {
                    if (GUIUtility.hotControl == dragControl) GUIUtility.hotControl = 0;
                    // dragFrom is checked against the count because the setting can be changed
                    // elsewhere during a drag and leave fewer rows.
                    if (dragTo != dragFrom && dragFrom < entries.Count)
                    {
                        ListText.Move(entries, dragFrom, dragTo);
                        Changed(true);
                    }
                    dragFrom = dragTo = -1;
                    ev.Use();
                }
            }
            if (ev.type != EventType.Repaint) return;

            Fill(list, new Color(0.15f, 0.15f, 0.16f, 1f));
            if (entries.Count == 0)
            {
                var empty = "Nothing on the list yet.";
                if (!string.IsNullOrEmpty(spec.EmptyMeans)) empty += " Empty means: " + spec.EmptyMeans + ".";
                GUI.Label(new Rect(list.x + 6f, list.y + 6f, list.width - 12f, 3f * RowH), empty, note);
                return;
            }
            GUI.BeginGroup(list);
            try
            {
                for (var i = 0; i < entries.Count; i++)
                {
                    var y = i * ListRowH - listScroll;
                    if (y + ListRowH < 0f) continue;
                    if (y > list.height) break;
                    DrawRow(i, y, list.width, buttons);
                }
                if (dragFrom >= 0 && dragTo >= 0)
                {
                    // The drop marker is drawn on the edge where the row will land: dragging down
                    // from row 1 to row 3 puts it under row 3, at 4 * 30 = 120 minus the scroll.
                    var marker = (dragTo > dragFrom ? dragTo + 1 : dragTo) * ListRowH - listScroll;
                    Fill(new Rect(0f, marker - 1f, list.width, 2f), new Color(0.95f, 0.8f, 0.3f, 1f));
                }
            }
            finally { GUI.EndGroup(); }
        }

        /// <summary>One row of the list: its drag handle (when the order is kept), its picture, its name,
        /// and its buttons (left to right: up, down, remove).</summary>
        private static void DrawRow(int i, float y, float width, float buttons)
        {
            var each = entries[i];
            var thing = i < EntryThings.Count ? EntryThings[i] : null;
            var ordered = spec.Format.Ordered;
            var cell = new Rect(0f, y, width, ListRowH);
            var wanted = Event.current.mousePosition;
            if (cell.Contains(wanted))
            {
                Fill(cell, new Color(0.24f, 0.24f, 0.27f, 1f));
                hover = thing != null ? Describe(thing) : "\"" + each.Name + "\": " + Unknown(true) + "; kept on the list.";
            }
            if (dragFrom == i) Fill(cell, new Color(0.32f, 0.28f, 0.16f, 1f));

            var left = 2f;
            if (ordered)
            {
                GUI.Label(new Rect(left, y, BarW, ListRowH), "::", centred);
                left += 16f;
            }
            var image = new Rect(left, y + 2f, ListRowH - 4f, ListRowH - 4f);
            Thumbs.Draw(image, thing?.Icon, thing?.Shown ?? each.Name, thing != null && !thing.Found);
            left += ListRowH;

            var textWidth = (spec.Format.Amounts ? AmountX(new UnityEngine.Rect(0f, 0f, width, 0f)) : buttons) - left - 4f;
            var ruleBroken = thing != null && spec.Holds != null && !Holds(thing);
            var number = ordered ? (i + 1).ToString(CultureInfo.InvariantCulture) + ". " : string.Empty;
            var line = number + (thing?.Shown ?? each.Name);
            var remark = thing == null ? Unknown(false) : ruleBroken ? "not one this list uses" : null;
            if (remark != null)
            {
                GUI.Label(new Rect(left, y, textWidth, 17f), line, small);
                GUI.Label(new Rect(left, y + 15f - 2f, textWidth, 17f), remark, note);
            }
            else GUI.Label(new Rect(left, y + 4f, textWidth, ListRowH - 4f), line);

            var right = buttons;
            if (ordered)
            {
                ButtonFace(new Rect(right, y + 4f, RailRowH - 2f, RailRowH), "Up");
                ButtonFace(new Rect(right + RailRowH, y + 4f, RailRowH - 2f, RailRowH), "Dn");
                right += 2f * RailRowH;
            }
            ButtonFace(new Rect(right, y + 4f, RailRowH - 2f, RailRowH), "X");
        }

        /// <summary>What is said of a list entry the current game cannot answer for.</summary>
        private static string Unknown(bool longer)
        {
            // Pieces and creatures are only read inside a world, so without a ZNetScene an
            // unmatched name is not yet called foreign.
            if (ZNetScene.instance == null && Array.Exists(spec.Kinds, k => k == ThingKind.Pieces || k == ThingKind.Creatures))
                return longer ? "not found among what the game has read so far; the world's own pieces and creatures are read in a world" : "read in a world";
            return longer ? "not a name this game has (another mod's, or a typo)" : "not in this game";
        }

        /// <summary>Each visible row's amount field; a field left empty shows, greyed, the amount an entry
        /// without one means.</summary>
        private static void DrawAmounts(UnityEngine.Rect list)
        {
            // With a pop-up open no amount fields are drawn, so none can take a click meant for
            // the pop-up over it.
            if (!spec.Format.Amounts || popup != Popup.None) return;
            var left = list.x + AmountX(list);
            for (var i = 0; i < entries.Count; i++)
            {
                var y = list.y + i * ListRowH - listScroll;
                // Amount fields are drawn in window coordinates outside the list's clipping group,
                // so only rows fully inside the pane get one; a part-scrolled row would draw its
                // field over the header or footer.
                if (y < list.y - 1f || y + ListRowH > list.yMax + 1f) continue;
                var each = entries[i];
                // Typed holds each entry's raw field text, so an amount that does not read yet
                // (half typed, or empty) stays in its field instead of snapping back to the stored
                // amount. It is keyed by the entry object, which is why it is cleared whenever
                // rows are read again or moved.
                var draft = Typed.TryGetValue(each, out var held) ? held : each.Amount ?? string.Empty;
                // Amount fields are named by row index, so after rows move or scroll a focused
                // field's name points at another entry; letGo then drops that focus.
                GUI.SetNextControlName(AmountName + i.ToString(CultureInfo.InvariantCulture));
                var amount = new UnityEngine.Rect(left, y + 4f, FooterH, 22f);
                var typed = GUI.TextField(amount, draft);
                if (typed.Length == 0 && Event.current.type == EventType.Repaint && spec.Format.AmountLeftOut.HasValue)
                    GUI.Label(new UnityEngine.Rect(amount.x + 4f, amount.y, amount.width, amount.height), spec.Format.AmountLeftOut.Value.ToString(CultureInfo.InvariantCulture), note);
                // An unchanged field does nothing, so drawing alone never writes the setting.
                if (typed == draft) continue;
                Typed[each] = typed;
                // The setting is only written when SetAmount accepts the text; text it rejects
                // stays in Typed and the setting keeps its last good amount.
                if (ListText.SetAmount(each, typed, spec.Format))
                {
                    Changed(false);
                }
            }
        }

        /// <summary>The bottom band: what is under the pointer, what the setting is saved as, and the two buttons.</summary>
        private static void DrawFooter(float w, float h)
        {
            var ev = Event.current;
            var note = new UnityEngine.Rect(Pad, h - FooterH + 4f, w - 2f * Pad, RowH);
            // hover is drawn and cleared on Repaint, after the grid and list set it earlier in the
            // same pass, so it only shows while the pointer is still over something.
            if (ev.type == EventType.Repaint) { GUI.Label(note, hover, small); hover = string.Empty; }

            var y = h - RowH - Pad;
            var wasEnabled = GUI.enabled;
            // Put back only works once the setting differs from what it was when the window
            // opened.
            GUI.enabled = wasEnabled && seen != before;
            if (GUI.Button(new Rect(Pad, y, 180f, RowH), new GUIContent("Put back as it was",
                "The list as it was when this window opened.")))
            {
                entries = ListText.Read(before, spec.Format);
                // Put back writes the opening text straight to the setting and reads the setting
                // back, like Changed does.
                entry.BoxedValue = before;
                seen = entry.BoxedValue as string ?? string.Empty;
                Typed.Clear();
                letGo = true;
                dirty = true;
            }
            GUI.enabled = wasEnabled;
            // An empty setting is shown as "(empty)" so the line never ends bare.
            var saved = seen.Length > 0 ? seen : "(empty)";
            GUI.Label(new Rect(Pad + 190f, y, w - 2f * Pad - 190f - 110f, RowH),
                "Saved as: " + saved, small);

            if (GUI.Button(new Rect(w - Pad - 100f, y, 100f, RowH), "Done"))
            {
                closing = true;
                Manager.HoldKeys(false);
            }
        }

        /// <summary>Cuts the drawing's own styles from the skin that is drawn with, and remakes them when
        /// another skin is used.</summary>
        private static void Styles()
        {
            var skin = GUI.skin;
            // The styles are copied from the current skin and made again only when the skin
            // changes, since another window's skin may be set while this one is drawn.
            if (bold != null && stylesFor == skin) return;
            stylesFor = skin;
            bold = new GUIStyle(skin.label) { fontStyle = FontStyle.Bold, clipping = TextClipping.Clip };
            // A skin font size of 0 means the default, so 11 is used; otherwise one point smaller,
            // never below 9.
            small = new GUIStyle(skin.label) { fontSize = skin.label.fontSize > 0 ? Mathf.Max(9, skin.label.fontSize - 1) : 11, clipping = TextClipping.Clip, wordWrap = false };
            note = new GUIStyle(skin.label) { fontStyle = FontStyle.Italic, wordWrap = true };
            note.normal.textColor = new Color(0.75f, 0.75f, 0.75f, 1f);
            centred = new GUIStyle(skin.label) { alignment = TextAnchor.MiddleCenter };
            count = new GUIStyle(skin.label) { alignment = TextAnchor.MiddleRight, fontSize = small.fontSize };
        }

        private static void Fill(UnityEngine.Rect rect, Color colour)
        {
            // Filling only draws on Repaint, so layout and input passes cost nothing.
            if (Event.current.type != EventType.Repaint) return;
            if (white == null)
            {
                // The one-pixel white texture is tinted by GUI.color to fill any colour; it is
                // hidden and not saved.
                white = new Texture2D(1, 1) { hideFlags = HideFlags.HideAndDontSave };
                white.SetPixel(0, 0, Color.white);
                white.Apply();
            }
            var was = GUI.color;
            GUI.color = colour;
            GUI.DrawTexture(rect, white);
            GUI.color = was;
        }

        private static void Frame(UnityEngine.Rect rect, Color colour, float thick)
        {
            Fill(new Rect(rect.x, rect.y, rect.width, thick), colour);
            Fill(new Rect(rect.x, rect.yMax - thick, rect.width, thick), colour);
            Fill(new Rect(rect.x, rect.y, thick, rect.height), colour);
            Fill(new Rect(rect.xMax - thick, rect.y, thick, rect.height), colour);
        }

        private static void ButtonFace(UnityEngine.Rect rect, string text)
        {
            Fill(rect, rect.Contains(Event.current.mousePosition) ? new Color(0.42f, 0.42f, 0.46f, 1f) : new Color(0.3f, 0.3f, 0.33f, 1f));
            GUI.Label(rect, text, centred);
        }

        /// <summary>What one setting's window is showing: its tab, filter, search, grouping, sorting,
        /// open folders and scroll positions.</summary>
        private sealed class ViewState
        {
            internal int Tab;
            internal string Pick;
            internal float GridScroll;
            internal float RailScroll;
            internal string Search = string.Empty;
            internal string Group = "auto";
            internal string Sort = "progression";
            internal readonly HashSet<string> Open = new HashSet<string>();
        }

        private enum Popup
        {
            None = 0,
            Group = 1,
            Sort = 2,
        }
    }
}
