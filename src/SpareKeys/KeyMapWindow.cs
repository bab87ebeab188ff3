using System.Collections.Generic;
using System.Linq;
using BepInEx.Configuration;
using Jotunn.Managers;
using DrareVex.Widgets;
using UnityEngine;
using UnityEngine.UI;

namespace SpareKeys;

/// <summary>
/// The key map window: a picture of the keyboard coloured by who uses each key, and
/// lists of the keys and bindings to browse and search.
/// </summary>
internal static class KeyMapWindow
{
    private const float Width = 1240f;
    private const float FullHeight = 790f;
    private const float Left = 20f;
    private const float Top = 60f;
    private const float RailWidth = 232f;
    private const float RowHeight = 26f;
    private const float RailRowHeight = 28f;

    private static GameObject window;
    private static Canvas canvas;
    private static Image background;
    private static bool built;
    private static KeyboardKind builtKeyboard;
    private static bool builtMouse;
    private static ShowWhat builtShow;
    private static float builtRoom = -1f;
    private static float height = FullHeight;
    private static readonly Dictionary<string, Button> modifierButtons = new();
    private static bool blocking;
    private static bool unblockNextFrame;
    private static bool openRequested;
    private static KeyboardView picture;
    private static RectTransform rail;
    private static RectTransform results;
    private static Text infoText;
    private static Text layerText;
    private static Text whereText;
    private static Button onlyChip;
    private static bool listDirty;
    internal static bool IsOpen => window != null && window.activeSelf;

    internal static void RequestOpen()
    {
        openRequested = true;
    }

    internal static void Update()
    {
        // CloseSoon only queues the unblock, so it runs here, one frame after the closing key.
        // That key has then been read and won't also reach the game.
        if (unblockNextFrame)
        {
            unblockNextFrame = false;
            Unblock();
        }

        // If the window was destroyed without Close, input would stay blocked; release it here.
        if (window == null && blocking)
        {
            Unblock();
        }

        if (openRequested)
        {
            openRequested = false;
            if (!IsOpen && InWorld)
            {
                // Close the key manager's window first; the two take input in the same way.
                Reach.CloseManager();
                Open();
            }

            // The open request uses up this frame, so the same frame can't also read Escape or the
            // open key and close the window at once.
            return;
        }

        if (!IsOpen)
        {
            if (KeyPressed() && CanOpen())
            {
                Open();
            }

            return;
        }

        // Dying or teleporting closes the window.
        if (Player.m_localPlayer != null &&
            (Player.m_localPlayer.IsDead() || Player.m_localPlayer.IsTeleporting()))
        {
            Close();
            return;
        }

        // A setting or the screen's room changed while the window was open. Build leaves the new
        // window hidden, so it is shown again here, and resetting drawnVersion forces a full
        // repaint on this frame.
        if (!SameShape())
        {
            Rebuild();
            window.SetActive(true);
            drawnVersion = -1;
        }

        FitCanvas();

        // Escape always closes; the open key only while nobody is typing in the window's box.
        if (ZInput.GetKeyDown(KeyCode.Escape, false) || (!Ui.Typing() && KeyPressed()))
        {
            CloseSoon();
            return;
        }

        Collector.Watch();
        FollowHeldModifiers();

        // This is the search debounce. searchDue is pushed 0.25 s past each keystroke, so the
        // query only changes once typing pauses.
        if (searchDue >= 0f && Time.unscaledTime >= searchDue)
        {
            searchDue = -1f;
            query = typed;
            listDirty = true;
        }

        KeyTable table = Collector.Table;
        // Repaint when the key table is collected again or the colours change, and redraw the
        // lists when the layer changes too.
        bool collected = Collector.Version != drawnVersion || Settings.LookVersion != drawnLook;
        bool usingLayerChanged = !Combo.Same(layer, drawnLayer);
        if (table != null && (collected || usingLayerChanged || listDirty))
        {
            drawnVersion = Collector.Version;
            drawnLook = Settings.LookVersion;
            drawnLayer = layer;
            if (collected || usingLayerChanged)
            {
                Paint(table);
            }

            // The Everything and Free rows depend on the layer, so they are rebuilt on a layer
            // change. The other categories' rows are not.
            bool rowsToo = collected || listDirty || pick.Kind == PickKind.Everything || pick.Kind == PickKind.Free;
            RenderLists(table, rowsToo);
            listDirty = false;
            // The rows under the pointer were just rebuilt, so Hover must look again even if the
            // pointer hasn't moved.
            hovered = -2;
        }

        Hover(table);
        Ui.Wheel(RowHeight, results, rail);
    }

    // With Bindrune loaded, a bare Insert is left to it.
    internal static bool LeftToBindrune => Reach.BindruneThere &&
                                           Settings.OpenKey.Value is { MainKey: KeyCode.Insert } shortcut &&
                                           !shortcut.Modifiers.Any();

    private static bool KeyPressed()
    {
        var shortcut = Settings.OpenKey.Value;
        if (shortcut.MainKey == KeyCode.None)
        {
            return false;
        }

        if (LeftToBindrune)
        {
            return false;
        }

        // Say so, once, when the game can't read the key.
        if (KeyCatalog.IdOf(shortcut.MainKey) < 0 || shortcut.Modifiers.Any(modifier => KeyCatalog.IdOf(modifier) < 0))
        {
            if (!keyWarned)
            {
                keyWarned = true;
                Module.Log?.LogWarning($"\"Key to open the key map\" is {shortcut}, which the game can't " +
                                       "read: the key does nothing. Pick another key, or use the button in F1.");
            }

            return false;
        }

        // Reset so that picking another unreadable key later warns again.
        keyWarned = false;

        if (!ZInput.GetKeyDown(shortcut.MainKey, false))
        {
            return false;
        }

        // Only the listed modifiers are checked. Holding extra ones as well doesn't stop the key.
        return shortcut.Modifiers.All(modifier => ZInput.GetKey(modifier, false));
    }

    internal static bool InWorld => Player.m_localPlayer != null && GUIManager.CustomGUIFront != null;

    private static bool CanOpen()
    {
        if (!InWorld || ZInput.s_IsRebindActive)
        {
            return false;
        }

        // The key manager's window takes input the same way; one at a time.
        if (Reach.AnyManagerOpen)
        {
            return false;
        }

        // Not while someone is typing, or while another screen, the free camera or the
        // build menu has the keys.
        if (Ui.Typing())
        {
            return false;
        }

        var player = Player.m_localPlayer;
        return !player.IsDead() && !player.InCutscene() && !player.IsTeleporting() &&
               (Chat.instance == null || !Chat.instance.HasFocus()) && !Console.IsVisible() &&
               !TextInput.IsVisible() && !StoreGui.IsVisible() && !InventoryGui.IsVisible() &&
               !Menu.IsVisible() && (TextViewer.instance == null || !TextViewer.instance.IsVisible()) &&
               !Minimap.IsOpen() && !GameCamera.InFreeFly() && !Hud.IsPieceSelectionVisible();
    }

    private static void Open()
    {
        if (GUIManager.CustomGUIFront == null)
        {
            return;
        }

        if (window == null || !SameShape())
        {
            Rebuild();
        }

        // Any other OpensOn value keeps the category picked last time.
        switch (Settings.Opens.Value)
        {
            case OpensOn.Everything:
                pick = new Pick(PickKind.Everything);
                break;
            case OpensOn.FreeKeys:
                pick = new Pick(PickKind.Free);
                break;
        }

        // Collect afresh and redraw on every open, so bindings changed while the window was shut
        // show up.
        Collector.MarkDirty();
        drawnVersion = -1;
        window.SetActive(true);
        FitCanvas();
        // While the window is open, the game doesn't read input; Esc still closes it.
        if (!blocking)
        {
            blocking = true;
            GUIManager.BlockInput(true);
        }

        // CloseSoon() may have left one queued from a key just before; the window is up now,
        // so it would come straight back down.
        unblockNextFrame = false;
    }

    /// <summary>
    /// True if the window on screen is the shape the settings ask for, so reopening
    /// doesn't throw it away. The screen's room is part of the shape.
    /// </summary>
    private static bool SameShape()
    {
        // Room is a float and is compared approximately, so tiny differences don't force a
        // rebuild.
        return built && builtKeyboard == Settings.Keyboard.Value && builtMouse == Settings.ShowMouse.Value &&
               builtShow == Settings.Show.Value && Mathf.Approximately(builtRoom, Ui.Room);
    }

    /// <summary>
    /// Build again, because a setting or the screen changed its shape.
    /// </summary>
    private static void Rebuild()
    {
        if (window != null)
        {
            // The canvas owns the window, so destroying it takes both. Destroy the window alone
            // only if the canvas is already gone.
            Object.Destroy(canvas != null ? canvas.gameObject : window);
            window = null;
            canvas = null;
        }

        builtKeyboard = Settings.Keyboard.Value;
        builtMouse = Settings.ShowMouse.Value;
        builtShow = Settings.Show.Value;
        builtRoom = Ui.Room;
        Build();
        // Set only after Build returns, so a failed build doesn't count as the current shape.
        built = true;
    }

    internal static void Close()
    {
        if (window != null && window.activeSelf)
        {
            window.SetActive(false);
        }

        // Closing for good cancels a pending open and a pending deferred unblock, then releases
        // input now.
        openRequested = false;
        unblockNextFrame = false;
        Unblock();
    }

    /// <summary>
    /// Close, but keep the game's input blocked until the next frame, so the key that
    /// closed the window doesn't also reach the game.
    /// </summary>
    private static void CloseSoon()
    {
        if (window != null)
        {
            window.SetActive(false);
        }

        unblockNextFrame = true;
    }

    private static void Unblock()
    {
        if (!blocking)
        {
            return;
        }

        blocking = false;
        GUIManager.BlockInput(false);
    }

    /// <summary>
    /// Scale the window to the game's canvas and the size the player picked, and set the
    /// background's opacity.
    /// </summary>
    private static void FitCanvas()
    {
        if (canvas == null)
        {
            return;
        }

        var source = Ui.GameCanvas();
        float factor = source != null ? source.scaleFactor : 1f;
        float wanted = factor * Ui.SizeFactor(Settings.Size.Value, factor, Screen.width, Screen.height, Width, height);
        if (!Mathf.Approximately(canvas.scaleFactor, wanted))
        {
            canvas.scaleFactor = wanted;
            // Back to the centre when the scale changes.
            ((RectTransform)window.transform).anchoredPosition = Vector2.zero;
        }

        if (background != null)
        {
            // Opacity is held between 0.2 and 1. A setting of 0 still gives 0.2, so the window
            // never turns invisible.
            float opacity = Mathf.Clamp(Settings.Opacity.Value, 0.2f, 1f);
            if (!Mathf.Approximately(background.color.a, opacity))
            {
                background.color = new Color(background.color.r, background.color.g, background.color.b, opacity);
            }
        }
    }

    /// <summary>Tell the windows which modifiers are held now, so the picture and lists follow.</summary>
    private static void FollowHeldModifiers()
    {
        heldNow.Clear();
        // While typing, held modifiers such as Shift for capitals don't switch the layer.
        if (!Ui.Typing())
        {
            foreach (KeyCode modifier in KeyCatalog.LayerModifiers)
            {
                if (ZInput.GetKey(modifier, false))
                {
                    heldNow.Add((int)modifier);
                }
            }
        }

        // With nothing held, the clicked layer applies. If the held set is the same as the layer
        // in any order, the same array is kept, so nothing looks changed and no repaint follows.
        // Otherwise the held set is sorted into a new layer.
        var wanted = heldNow.Count == 0
            ? (layer == pickedLayer || Combo.Same(layer, pickedLayer) ? layer : pickedLayer)
            : (heldNow.Count == layer.Length && heldNow.TrueForAll(id => System.Array.IndexOf(layer, id) >= 0)
                ? layer
                : Combo.Sorted(heldNow));
        if (layer != wanted && !Combo.Same(layer, wanted))
        {
            layer = wanted;
            ShowLayer(heldNow.Count > 0);
        }
    }

    /// <summary>Click a modifier button: pick that layer. The same again puts it back to none.</summary>
    private static void PickLayer(KeyCode modifier)
    {
        var wanted = (int)modifier == 0 ? Combo.NoMods : new[] { (int)modifier };
        // Clicking the layer already picked goes back to none. None always gives none.
        pickedLayer = Combo.Same(wanted, pickedLayer) && wanted.Length > 0 ? Combo.NoMods : wanted;
        layer = pickedLayer;
        ShowLayer(false);
    }

    private static void ShowLayer(bool following)
    {
        if (layerText != null)
        {
            layerText.text = "Showing keys with " + Combo.LayerText(layer) +
                             (following ? " (as you hold it)" : string.Empty);
        }

        foreach (var each in modifierButtons)
        {
            string name = each.Key;
            Button button = each.Value;
            // A button is lit when a layer key's name ends with the button's name, so "Left Ctrl"
            // lights "Ctrl".
            bool choose = name == "None" ? layer.Length == 0 : layer.Any(id => KeyCatalog.NameOf(id).EndsWith(name, System.StringComparison.Ordinal));
            Controls.Choose(button, choose);
            var text = button.GetComponentInChildren<Text>();
            if (text != null)
            {
                // The side that's down goes in the button, so you can tell which "Ctrl" is lit.
                text.color = Ui.Orange;
                // Take the word before the first space, "Left" in "Left Ctrl", to label the button
                // "Left Ctrl".
                string held = name == "None" ? string.Empty : layer.Where(id => KeyCatalog.NameOf(id).EndsWith(name, System.StringComparison.Ordinal)).Select(id => KeyCatalog.NameOf(id).Split(' ')[0]).FirstOrDefault() ?? string.Empty;
                text.text = held.Length == 0 ? name : held + " " + name;
            }
        }
    }

    /// <summary>Colour the keyboard afresh: when the keys change, the layer changes, or the picker changes a setting.</summary>
    private static void Paint(KeyTable table)
    {
        if (picture == null)
        {
            return;
        }

        // Copied to a local so the painter reads the layer as it was when this paint began.
        int[] shown = layer;
        picture.Paint(key => table.StateOf(key, shown), Settings.Letters.Value);
    }

    /// <summary>Fill both lists: the categories on the left, the rows they count on the right.</summary>
    private static void RenderLists(KeyTable table, bool rowsToo)
    {
        if (rail == null || results == null)
        {
            return;
        }

        var railRows = Browse.Rail(table, layer, query, onlyKey);
        // The picked category may be gone from the rail, for example filtered out by the search.
        // Fall back to Everything and rebuild the rows, so First below finds the pick, provided
        // the rail lists Everything.
        if (railRows.All(row => !row.Pick.Equals(pick)))
        {
            pick = new Pick(PickKind.Everything);
            rowsToo = true;
        }

        Ui.Clear(rail);
        foreach (var row in railRows)
        {
            RailRowView(row);
        }

        if (!rowsToo)
        {
            return;
        }

        // The rows are about to be destroyed, so the hovered row can't stay.
        hoveredRow = null;
        var rows = Browse.Rows(pick, table, layer, query, onlyKey);
        var railRow = railRows.First(row => row.Pick.Equals(pick));
        if (whereText != null)
        {
            int count = rows.Count(row => !row.IsHeading);
            whereText.text = railRow.Label + ": " + count +
                             (pick.Kind == PickKind.Everything || pick.Kind == PickKind.Free
                                 ? ", with " + Combo.LayerText(layer)
                                 : string.Empty);
        }

        if (onlyChip != null)
        {
            onlyChip.gameObject.SetActive(onlyKey >= 0);
            var text = onlyChip.GetComponentInChildren<Text>();
            if (text != null && onlyKey >= 0)
            {
                text.text = "Only " + KeyCatalog.NameOf(onlyKey) + " ×";
            }
        }

        Ui.Clear(results);
        if (rows.Count == 0)
        {
            var empty = Ui.Row(results, 40f);
            Ui.Label(empty.transform, query.Length > 0 || onlyKey >= 0
                ? "Nothing here matches. Clear the search, or the key picked."
                : "Nothing here.", 8f, 0f, ResultsWidth - 30f, 40f, 15, TextAnchor.MiddleLeft, Ui.Quiet);
            return;
        }

        // At most 400 rows are built, headings included; the count above still shows them all.
        foreach (var row in rows.Take(400))
        {
            if (row.IsHeading)
            {
                var label = Ui.Row(results, 30f);
                Ui.Label(label.transform, row.Heading, 6f, 2f, ResultsWidth - 30f, RailRowHeight, 17,
                    TextAnchor.LowerLeft, Ui.Orange, true);
            }
            else
            {
                ResultRowView(row, table);
            }
        }
    }

    private static void RailRowView(RailRow row)
    {
        bool picked = row.Pick.Equals(pick);
        var on = Ui.ListRow(rail, RailRowHeight, out var back);
        back.color = picked ? Ui.RowPicked : Ui.RowPlain;
        var label = Ui.Label(on.transform, row.Label, 10f, 0f, RailWidth - 70f, RailRowHeight, 15, TextAnchor.MiddleLeft, Ui.Plain);
        label.resizeTextForBestFit = true;
        label.resizeTextMinSize = 11;
        label.resizeTextMaxSize = 15;
        Ui.Label(on.transform, row.Count.ToString(), RailWidth - 62f, 0f, 36f, RailRowHeight, 12, TextAnchor.MiddleRight, picked ? Ui.Plain : Ui.Quiet);
        // picked is fixed when the row is built. That holds because the rail is rebuilt whenever
        // the pick changes.
        on.Enter = () => back.color = picked ? Ui.RowPicked : Ui.RowHover;
        on.Exit = () => back.color = picked ? Ui.RowPicked : Ui.RowPlain;
        // Captured per row, so each click picks its own row's category.
        var target = row.Pick;
        on.Left = () =>
        {
            pick = target;
            listDirty = true;
            ScrollToTop(results);
        };
    }

    /// <summary>The row's width, which isn't the rail's.</summary>
    private static float ResultsWidth => Width - 268f - Left;

    private static void Fit(Text text, int size)
    {
        text.resizeTextForBestFit = true;
        text.resizeTextMinSize = 9;
        text.resizeTextMaxSize = size;
    }

    private static void ResultRowView(Row row, KeyTable table)
    {
        var on = Ui.ListRow(results, RowHeight, out var back);
        var status = row.State != null ? row.State.Status : row.UseStatus;
        Ui.Box("Swatch", on.transform, 6f, 5f, 16f, 16f, Settings.ColourOf(status));
        float width = ResultsWidth - 30f;

        if (row.State != null)
        {
            var keyState = row.State;

            // Only the rows that are about one combination name the modifiers; a key
            // on its own, or its whole row, is about every combination.
            var keyName = keyState.Layer.Length > 0 && (pick.Kind == PickKind.Clashes || pick.Kind == PickKind.Shared)
                ? Combo.Describe(keyState.Key, keyState.Layer)
                : KeyCatalog.NameOf(keyState.Key);
            var keyText = Ui.Label(on.transform, keyName, 30f, 0f, 200f, RowHeight, 15, TextAnchor.MiddleLeft, Ui.Plain);
            Fit(keyText, 15);

            var statusText = Ui.Label(on.transform, Browse.ShortWord(keyState.Status), 234f, 0f, 150f, RowHeight, 13, TextAnchor.MiddleLeft, Ui.Quiet);
            Fit(statusText, 13);
            var users = Ui.Label(on.transform, Browse.Users(keyState, 4, true), 388f, 0f, width - 388f, RowHeight, 14, TextAnchor.MiddleLeft, Ui.Plain);
            users.horizontalOverflow = HorizontalWrapMode.Overflow;
        }
        else
        {
            var use = row.Use;
            var keysText = Ui.Label(on.transform, use.Keys, 30f, 0f, 230f, RowHeight, 15, TextAnchor.MiddleLeft, Ui.Plain);
            Fit(keysText, 15);

            // Within one mod's or the game's own list, show what rather than who.
            var who = pick.Kind == PickKind.Mod || pick.Kind == PickKind.Pack || pick.Kind == PickKind.Game || pick.Kind == PickKind.Console ? use.What : use.Who;
            var whoText = Ui.Label(on.transform, who, 264f, 0f, 380f, RowHeight, 14, TextAnchor.MiddleLeft, Ui.Plain);
            Fit(whoText, 14);
            var how = (string.IsNullOrEmpty(use.When) ? (use.Held ? "held with something else" : Unknown(use)) : use.When) + (table.Options.IsMaybe(use) ? " (maybe)" : string.Empty);
            var what = Ui.Label(on.transform, how, 650f, 0f, width - 650f, RowHeight, 13, TextAnchor.MiddleLeft, Ui.Quiet);
            what.horizontalOverflow = HorizontalWrapMode.Overflow;
        }

        // A row and the key it names are one thing: keep the key on screen while you read it.
        int key = Browse.KeyOf(row);
        on.Enter = () =>
        {
            back.color = Ui.RowHover;
            hoveredRow = row;
            ShowRow(row, table);
        };
        on.Exit = () =>
        {
            back.color = Ui.RowPlain;
            // Clear only if this row is still the hovered one. An Enter on the next row may
            // already have come first. -2 makes Hover read the picture again.
            if (hoveredRow == row)
            {
                hoveredRow = null;
                hovered = -2;
            }
        };
        // The key is worked out once when the row is built. Clicking toggles the one-key filter on
        // it.
        on.Left = () => PickKey(key);
    }

    /// <summary>Why a used binding isn't named, when it isn't.</summary>
    private static string Unknown(Use use)
    {
        return use.Known || use.Maybe ? string.Empty : "when not known";
    }

    private static void ShowRow(Row row, KeyTable table)
    {
        if (infoText == null)
        {
            return;
        }

        if (row.State != null)
        {
            infoText.text = Browse.Describe(row.State, table, Layout.Of(Settings.Keyboard.Value),
                Settings.Suggest.Value, Settings.ShowWhen.Value);
            picture?.Mark(row.State.Key);
            return;
        }

        var use = row.Use;
        var state = table.StateOf(use.Main, use.Mods);
        infoText.text = use.Keys + ": " + Browse.UseText(use, Settings.ShowWhen.Value) +
                        (string.IsNullOrEmpty(use.Section) ? string.Empty : ", in \"" + use.Section + "\"") +
                        (string.IsNullOrEmpty(use.Detail) ? string.Empty : " (" + use.Detail + ")") + ". " +
                        Browse.Describe(state, table, Layout.Of(Settings.Keyboard.Value), Settings.Suggest.Value,
                            Settings.ShowWhen.Value);
        picture?.Mark(use.Main);
    }

    /// <summary>
    /// Where the pointer was when last looked at, and the key under it (-2: look again).
    /// </summary>
    private static Vector3 lastPointer;
    /// <summary>
    /// -1 means no key; -2 means look again.
    /// </summary>
    private static int hovered = -1;
    private static Row hoveredRow;
    private static bool keyWarned;

    private static void Hover(KeyTable table)
    {
        if (picture == null || infoText == null || table == null || hoveredRow != null)
        {
            return;
        }

        var pointer = ZInput.pointerPosition;
        // The pointer hasn't moved and nothing asked for a fresh look, so skip the hit test.
        if (pointer == lastPointer && hovered != -2)
        {
            return;
        }

        lastPointer = pointer;
        int key = picture.KeyAt(pointer);
        if (key == hovered)
        {
            return;
        }

        hovered = key;
        // Off the keys, keep the one-key filter's key marked.
        picture.Mark(key >= 0 ? key : onlyKey);
        infoText.text = key >= 0
            ? Browse.Describe(table.StateOf(key, layer), table, Layout.Of(Settings.Keyboard.Value),
                Settings.Suggest.Value, Settings.ShowWhen.Value)
            : "Point at a key to see who uses it; click it to list only its rows. Hold Shift, Ctrl or Alt to see the keys with it held.";
    }

    private static void PickKey(int key)
    {
        // Picking the filtered key again clears the filter. The chip relies on this by passing
        // onlyKey.
        onlyKey = onlyKey == key ? -1 : key;
        listDirty = true;
        ScrollToTop(results);
    }

    private static void ScrollToTop(RectTransform content)
    {
        var scroll = content != null ? content.GetComponentInParent<ScrollRect>() : null;
        if (scroll != null)
        {
            scroll.verticalNormalizedPosition = 1f;
        }
    }

    /// <summary>
    /// The search box is typed into all the time, but the list shouldn't be drawn
    /// over each letter; wait until the player stops for a moment.
    /// </summary>
    private static float searchDue = -1f;
    private static string query = string.Empty;
    private static string typed = string.Empty;
    private static Pick pick = new(PickKind.Everything);
    private static int onlyKey = -1;
    private static int[] pickedLayer = Combo.NoMods;
    private static int[] layer = Combo.NoMods;

    private static int drawnVersion = -1;
    private static int[] drawnLayer = Combo.NoMods;
    private static int drawnLook = -1;
    /// <summary>The layer modifiers held this frame.</summary>
    private static readonly List<int> heldNow = [];

    /// <summary>X of everything on the right.</summary>
    private const float ResultsX = 268f;

    private static void Build()
    {
        // Sort order 2002 puts this canvas over the game's own UI.
        canvas = Ui.RootCanvas("SpareKeys_Canvas", 2002, clickable: true);
        var show = Settings.Show.Value;
        bool keyboard = show != ShowWhat.List;
        bool lists = show != ShowWhat.Picture;
        var which = Settings.Keyboard.Value;
        bool mouse = Settings.ShowMouse.Value;
        var geometry = Layout.Of(which);

        // As wide as the keyboard will go in the room beside the lists, or in the whole
        // window without them.
        float keysWide = geometry.Width + (mouse ? 4.35f : 0f);
        float left = lists ? ResultsX : Left;
        float available = Width - left - Left;
        float unit = Mathf.Min(lists ? 36f : 44f, available / keysWide);
        float keysHigh = keyboard ? Mathf.Max(geometry.Height, mouse ? 5.85f : 0f) * unit : 0f;
        // The picture starts at y = 100 and is followed by 8 of gap.
        float lower = 100f + (keyboard ? keysHigh + 8f : 0f);
        // Picture alone: the window ends below the 52-high info text, plus margins (56 + 16). With
        // lists the height is always 790.
        height = lists ? FullHeight : lower + 56f + 16f;

        window = GUIManager.Instance.CreateWoodpanel(canvas.transform, new Vector2(0.5f, 0.5f), new Vector2(0.5f, 0.5f),
            Vector2.zero, Width, height, draggable: true);
        window.name = "SpareKeys_Window";
        background = window.GetComponent<Image>();

        var root = window.transform;
        Ui.Label(root, "Spare Keys", Left, 12f, 200f, 36f, 26, TextAnchor.MiddleLeft, Ui.Orange, true);
        Legend(root, 250f, 22f);
        float close = Controls.ClusterWidth(Ui.Room, ["Close"], 16, 110f);
        // 1240 is Width; the button sits 20 in from the right edge.
        Ui.Button(root, "Close", 1240f - close - 20f, 14f, close, 32f, CloseSoon);

        // The modifier buttons: a left click picks the left key's layer, a right click
        // the right key's.
        float layerX = left;
        float layerWidth = Controls.ClusterWidth(Ui.Room, ["None", "Left Ctrl", "Right Ctrl", "Left Alt", "Right Alt", "Left Shift", "Right Shift"], 16, 104f);
        modifierButtons.Clear();
        foreach (var (name, (leftKey, rightKey)) in new[]
                 {
                     ("None", (KeyCode.None, KeyCode.None)), ("Ctrl", (KeyCode.LeftControl, KeyCode.RightControl)),
                     ("Alt", (KeyCode.LeftAlt, KeyCode.RightAlt)), ("Shift", (KeyCode.LeftShift, KeyCode.RightShift))
                 })
        {
            var button = Ui.Button(root, name, layerX, Top, layerWidth, 30f, () => PickLayer(leftKey));
            // Right click picks the right-hand key. For None both are None, so both clicks give
            // none.
            button.gameObject.AddComponent<Clicks>().Right = () => PickLayer(rightKey);
            modifierButtons[name] = button;
            layerX += layerWidth + 4f;
        }

        layerText = Ui.Label(root, string.Empty, layerX + 6f, Top, Width - Left - layerX - 6f, 30f, 14,
            TextAnchor.MiddleLeft, Ui.Quiet);

        // The keyboard picture; clicking a key lists only its rows.
        picture = keyboard ? KeyboardView.Build(root, left, 100f, unit, which, mouse, PickKey) : null;

        // The key under the cursor, and who uses it.
        infoText = Ui.Label(root, string.Empty, left, lower, Width - left - Left, 52f, 14, TextAnchor.UpperLeft, Ui.Plain);
        infoText.resizeTextForBestFit = true;
        infoText.resizeTextMinSize = 10;
        infoText.resizeTextMaxSize = 14;

        // The lists: the categories to browse, and what's in the one picked, with the
        // search between them and what's picked.
        rail = null;
        results = null;
        searchBox = null;
        whereText = null;
        onlyChip = null;
        if (lists)
        {
            float searchY = lower + 58f;
            rail = Ui.Scroll("SpareKeys_Rail", root, Left, Top, RailWidth, height - Top - Left);
            var searchObject = GUIManager.Instance.CreateInputField(root, new Vector2(0f, 1f), new Vector2(0f, 1f), Vector2.zero,
                InputField.ContentType.Standard, "Search keys, mods, settings", 15, 300f, 30f);
            Ui.Place(searchObject, ResultsX, searchY, 300f, 30f);
            searchBox = searchObject.GetComponent<InputField>();
            // The search text typed before a rebuild carries over, without firing the listener.
            searchBox.SetTextWithoutNotify(typed);
            searchBox.onValueChanged.AddListener(text => Module.Guard("searching the key map", () =>
            {
                typed = text ?? string.Empty;
                searchDue = Time.unscaledTime + 0.25f;
            }));

            // What's being listed, and how many there are.
            whereText = Ui.Label(root, string.Empty, 580f, searchY, 380f, 30f, 15, TextAnchor.MiddleLeft, Ui.Quiet);

            // Clears the one-key filter; shown only while there is one.
            float only = Controls.ClusterWidth(Ui.Room, ["Only Mouse Wheel Down ×"], 16, 230f);
            onlyChip = Ui.Button(root, string.Empty, ResultsX + ResultsWidth - only, searchY, only, 30f,
                () => PickKey(onlyKey));
            onlyChip.gameObject.SetActive(false);

            results = Ui.Scroll("SpareKeys_Results", root, ResultsX, searchY + 36f, ResultsWidth, height - searchY - 36f - Left);
        }

        ShowLayer(false);
        hovered = -2;

        // Build leaves the window hidden; callers show it.
        window.SetActive(false);
    }

    /// <summary>Input fields we read as they're typed; null when the lists aren't there.</summary>
    private static InputField searchBox;

    /// <summary>Each status's colour, with its name, along the top of the window.</summary>
    private static void Legend(Transform root, float x, float y)
    {
        foreach (var (status, name) in new[]
                 {
                     (Status.Free, "Free"), (Status.WithModifier, "With a modifier"), (Status.Used, "Used"),
                     (Status.Shared, "Shared"), (Status.Clash, "Clash"), (Status.Maybe, "Maybe")
                 })
        {
            var box = Ui.Box("SpareKeys_Swatch", root, x, y, 16f, 16f, Settings.ColourOf(status));
            box.AddComponent<LegendSwatch>().Status = status;
            // Wider labels fit the longer names.
            float width = status == Status.WithModifier ? 120f : status == Status.Shared ? 58f : 50f;
            Ui.Label(root, name, x + Left, y - 4f, width, 24f, 13, TextAnchor.MiddleLeft, Ui.Quiet);
            x += Left + width + 8f;
        }
    }
}
