/*
 * Shows a helper panel beside the window where a key is being chosen: one while a key setting is
 * picked in the configuration manager, one while a game control is rebound. Each Update either
 * hides a panel or shows it. The title text and marked key are rebuilt only when the picked
 * setting, the bound action or the collector's version changes, and they are cached in the static
 * fields between frames. PickPanel builds its panel on first use and rebuilds it when the panel
 * kind, keyboard or mouse setting changes. Each frame it places the panel clear of the given rects
 * and follows the held modifiers, but repaints the keys only when something they depend on has
 * changed.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using DrareVex.Widgets;
using UnityEngine;
using UnityEngine.UI;

namespace SpareKeys;

// The small panels that stand next to another window: one while a key is picked in the F1 configuration manager, one while a control is bound in the game's settings.
//
// Each sits on its own canvas under Jotunn's GUIFront, sorted above the other windows, and has no raycaster, so it only shows and never takes clicks.
internal static class PickPanels
{
    private static readonly PickPanel f1 = new("SpareKeys_F1Panel");
    private static readonly PickPanel controls = new("SpareKeys_ControlsPanel");
    /// <summary>
    /// Rects the panel must not cover, refilled before each Show; both panels share the list
    /// because they are updated one after the other.
    /// </summary>
    private static readonly List<Rect> clear = new();
    /// <summary>
    /// The game's keyboard settings object, looked up once when a rebind starts and kept until it
    /// ends.
    /// </summary>
    private static Valheim.SettingsGui.KeyboardMouseSettings bindingIn;
    /// <summary>
    /// The rebind flag from the last update, used to catch the moment a rebind begins.
    /// </summary>
    private static bool rebindSeen;
    private static ConfigEntryLike titledFor;
    private static string f1Title;
    /// <summary>
    /// The key to highlight; -1 means there is none.
    /// </summary>
    private static int f1Mark = -1;
    private static Use f1Self;
    private static int f1Version = -1;
    private static string boundFor;
    private static string controlsTitle;
    private static int controlsMark = -1;
    private static Use controlsSelf;

    internal static void Update()
    {
        UpdateF1();
        UpdateControls();
    }

    internal static void HideAll()
    {
        f1.Hide();
        controls.Hide();
    }

    private static void UpdateF1()
    {
        var kind = Settings.F1Panel.Value;
        // The panel is hidden when it is turned off, cannot be shown, the key map window is open,
        // or nothing is being picked.
        if (kind == PanelKind.Off || !Reach.F1PanelPossible || KeyMapWindow.IsOpen || !Reach.PickingInManager(out var config, out var reset)) { f1.Hide(); return; }

        if (config != titledFor || f1Version != Collector.Version)
        {
            titledFor = config;
            // Table is read before Version is stored, so the stored version is the one after that
            // read.
            _ = Collector.Table; f1Version = Collector.Version;
            f1Self = Collector.SelfFor(config);
            // Settings that take a single key code are shown as one key, and the others as a
            // shortcut.
            var current = config.KeyCodeOnly ? KeyText.Single(config.Value, out _) : KeyText.Shortcut(config.Value, out _);
            // Plugin "P" with setting "N" gives "P: N". With an empty plugin only "N" is shown,
            // and with an empty name the text is "a key setting".
            var plugin = config.Name.Length > 0 ? config.Plugin.Length > 0 ? config.Plugin + ": " + config.Name : config.Name : "a key setting";
            f1Title = "Picking a key for " + plugin + WhenWords(f1Self) + (current.IsNone ? "." : ", now " + current.Text + ".")
                + (f1Self != null && f1Self.Known && Settings.SharedKeys.Value == SharedRule.ShownAsShared ? " Green is free; the shared color is used, but only where this never works, so free for it; gray is taken where this works." : " Green is free.")
                + (Browse.BlueFiresToo(config.KeyCodeOnly, config.PluginId) ? " Blue isn't safe for this key: it also fires with that modifier held." : " Blue is free alone, taken with a modifier.");
            f1Mark = current.IsNone ? -1 : current.Main;
        }

        clear.Clear();
        var window = Reach.ManagerRect();
        clear.Add(window);
        var box = Reach.EditRect();
        if (box != null) clear.Add(box.Value);
        // While resetting, and if the edit box is found, the panel is placed beside the edit box
        // instead of the whole window. Only shortcut settings follow the held modifiers.
        f1.Show(kind, f1Title, !config.KeyCodeOnly, f1Mark, reset && box != null ? box.Value : window, clear, true, f1Self);
    }

    private static void UpdateControls()
    {
        var kind = Settings.ControlsPanel.Value;
        var rebind = ZInput.s_IsRebindActive;
        // The lookup runs only on the frame the rebind starts, not on every frame of it.
        if (rebind && !rebindSeen) bindingIn = UnityEngine.Object.FindFirstObjectByType<Valheim.SettingsGui.KeyboardMouseSettings>();
        rebindSeen = rebind;
        if (kind == PanelKind.Off || !rebind || bindingIn == null || !Reach.Binding(bindingIn, out var row, out var actionName))
        {
            controls.Hide();
            // The cached object and action are dropped only once the rebind ends. Hiding for any
            // other reason keeps them.
            if (!rebind) { bindingIn = null; boundFor = null; }
            return;
        }

        // The null title forces a build the first time, even if the action name equals the
        // starting boundFor of null.
        if (actionName != boundFor || controlsTitle == null)
        {
            boundFor = actionName;
            string getting = null;
            controlsMark = -1;
            if (!string.IsNullOrEmpty(actionName) && ZInput.instance != null)
            {
                // Any exception from the lookup is ignored, and getting stays null.
                try { getting = ZInput.instance.GetButtonDef(actionName)?.GetActionPath(true); }
                catch (Exception) { }
                controlsMark = KeyCatalog.IdOfPath(getting);
                // A path not in the catalog (id below 0) gives no marked key and no "now" text.
                getting = controlsMark < 0 ? null : KeyCatalog.NameOf(controlsMark);
            }
            controlsSelf = GameKeys.Template(actionName);
            controlsTitle = "Binding " + (GameKeys.ActionName(actionName) ?? "a control") + WhenWords(controlsSelf) + (getting != null ? ", now " + getting + "." : ".")
                + " Green: free of the game and every mod" + (controlsSelf != null && controlsSelf.Known && Settings.SharedKeys.Value == SharedRule.ShownAsShared ? "; the shared color: used, but only where this never works, so free for it" : "") + ". Blue: used with a modifier, which would fire this too.";
        }
        // The row being bound is both the anchor and the only rect to keep clear, and this panel
        // is never placed to the sides.
        var rect = ScreenRect(row);
        clear.Clear();
        clear.Add(rect);
        controls.Show(kind, controlsTitle, false, controlsMark, rect, clear, false, controlsSelf);
    }

    // Where the key being picked works, in brackets, when that is known.
    private static string WhenWords(Use self)
    {
        if (self == null || !self.Known) return "";
        // The When text is used if there is one, and the place's words otherwise.
        return " (" + (!string.IsNullOrEmpty(self.When) ? self.When : self.Place.Words) + ")";
    }

    // The screen rect of a UI object in GUI coordinates (origin at the top left), taken from its world corners so the canvas it is on is accounted for.
    private static readonly Vector3[] corners = new Vector3[4];

    private static Rect ScreenRect(GameObject thing)
    {
        // Without a RectTransform there is nothing to measure, so a zero-size rect at the screen
        // centre is returned.
        if (thing.transform is not RectTransform rect) return new(Screen.width / 2f, Screen.height / 2f, 0, 0);
        rect.GetWorldCorners(corners);
        var root = thing.GetComponentInParent<Canvas>()?.rootCanvas;
        // Overlay canvases convert with a null camera, and other canvases with their own world
        // camera.
        var camera = root != null && root.renderMode != RenderMode.ScreenSpaceOverlay ? root.worldCamera : null;
        var left = float.MaxValue; var bottom = float.MaxValue; var right = float.MinValue; var top = float.MinValue;
        foreach (var corner in corners)
        {
            var point = RectTransformUtility.WorldToScreenPoint(camera, corner);
            left = Mathf.Min(left, point.x); bottom = Mathf.Min(bottom, point.y); right = Mathf.Max(right, point.x); top = Mathf.Max(top, point.y);
        }
        // Screen points have y going up, but GUI rects have y going down. With a screen 1080 high,
        // top 800 and bottom 600, the result has y 280 and height 200.
        return new(left, Screen.height - top, right - left, top - bottom);
    }
}

// One helper panel: a wooden panel on a canvas of its own that only shows and takes no clicks.
internal sealed class PickPanel
{
    /// <summary>
    /// The pixel size of one key unit in the picture, before canvas scaling.
    /// </summary>
    private const float Unit = 26f;
    private const float Pad = 12f;

    private readonly string name;
    private Canvas canvas;
    private GameObject panel;
    private PanelKind builtKind;
    private KeyboardKind builtKeyboard;
    private bool builtMouse;
    private KeyboardView picture;
    private Text titleText; private Text layerText; private Text listText; private Text infoText;
    private float width; private float height;
    private bool wasShown;
    private Use drawnSelf;
    /// <summary>
    /// The drawn* fields hold what the last paint used; -1 forces a repaint.
    /// </summary>
    private int drawnVersion = -1;
    private int[] drawnLayer = Combo.NoMods;
    private int drawnLook = -1;
    /// <summary>
    /// -2 marks the hover text as stale, so it is rewritten whether the pointer then reports no key
    /// (negative) or a key.
    /// </summary>
    private int hovered = -2;
    private readonly List<int> held = new();
    private int[] layer = Combo.NoMods;

    internal PickPanel(string name) => this.name = name;

    internal void Hide()
    {
        if (panel != null && panel.activeSelf) panel.SetActive(false);
        wasShown = false;
    }

    internal void Show(PanelKind kind, string title, bool followModifiers, int mark, Rect beside, IList<Rect> clear, bool sides, Use self = null)
    {
        // Without GUIFront no canvas can be made, so nothing is shown.
        if (Jotunn.Managers.GUIManager.CustomGUIFront == null) return;
        // Destroying the old canvas also removes the old panel before Build makes new ones.
        if (panel == null || builtKind != kind || builtKeyboard != Settings.Keyboard.Value || builtMouse != Settings.ShowMouse.Value) { if (canvas != null) UnityEngine.Object.Destroy(canvas.gameObject); Build(kind); drawnVersion = -1; }

        // On the first Show after a Hide, the collector is marked dirty and the paint and hover
        // state are reset.
        if (!wasShown) { wasShown = true; Collector.MarkDirty(); drawnVersion = -1; hovered = -2; }
        if (!panel.activeSelf) panel.SetActive(true);
        Collector.Watch();

        var game = Ui.GameCanvas();
        var factor = game != null ? game.scaleFactor : 1f;
        if (!Mathf.Approximately(canvas.scaleFactor, factor)) canvas.scaleFactor = factor;

        // PanelPlace works in screen pixels, so the panel size is scaled up. The result is scaled
        // back into canvas units, with y negated for the top-left anchor: factor 1.5 and spot
        // (300,150) give (200,-100).
        var spot = PanelPlace.Choose(new(width * factor, height * factor), beside, clear, sides, new(Screen.width, Screen.height));
        var corner = panel.transform as RectTransform;
        corner.anchoredPosition = new(spot.x / factor, -spot.y / factor);

        FollowModifiers(followModifiers);
        var table = Collector.Table;
        if (titleText.text != title) titleText.text = title;
        // Repaints only when the table version, look, modifier layer or self use has changed.
        if (Collector.Version != drawnVersion || Settings.LookVersion != drawnLook || !Combo.Same(layer, drawnLayer) || self != drawnSelf)
        {
            drawnVersion = Collector.Version; drawnLook = Settings.LookVersion; drawnLayer = layer; drawnSelf = self;
            // The layer is copied to a local so the paint callback reads the value this paint
            // used.
            var shown = layer;
            layerText.text = "Keys with " + Combo.LayerText(shown) + (followModifiers ? " (hold Shift, Ctrl or Alt to see them with it)" : "");
            picture?.Paint(key => table.StateFor(key, shown, self), Settings.Letters.Value);
            if (listText != null) listText.text = FreeList(table, shown, self);
            hovered = -2;
        }
        if (picture != null)
        {
            var over = picture.KeyAt(ZInput.pointerPosition);
            // The hover text is redone only when the pointed key changes. The mark shows the
            // hovered key, or the current key when no key is hovered.
            if (over != hovered) { hovered = over; picture.Mark(over >= 0 ? over : mark); infoText.text = over >= 0 ? Browse.DescribeFor(table.StateFor(over, layer, self), self, table, Layout.Of(Settings.Keyboard.Value), Settings.Suggest.Value, Settings.ShowWhen.Value) : "Point at a key to see who uses it. This panel only shows: press the key you want."; }
        }
    }

    // Which modifiers to show the keys with: the ones held now, when following is on.
    private void FollowModifiers(bool follow)
    {
        held.Clear();
        if (follow) foreach (var code in KeyCatalog.LayerModifiers) if (ZInput.GetKey(code, false)) held.Add((int)code);
        // The layer is replaced only when the held set differs, so unchanged modifiers keep the
        // same array and cause no repaint.
        if (held.Count != layer.Length || held.Any(id => Array.IndexOf(layer, id) < 0)) layer = Combo.Sorted(held);
    }

    // The free keys with these modifiers held, as text grouped by region, for the panel without a keyboard picture.
    private static string FreeList(KeyTable table, int[] layer, Use self)
    {
        // Gamepad keys are left out. Number pad keys are named by Name, and other keys by their
        // Cap when it is not empty.
        var lines = Browse.ListedKeys(table).Where(key => key.Region != Region.Gamepad && KeyTable.IsFreeFor(table.StateFor(key.Id, layer, self).Status)).GroupBy(key => key.Region).OrderBy(group => group.Key).Select(group => Browse.RegionHeading(group.Key) + ": " + string.Join(", ", group.Select(key => key.Cap.Length > 0 && key.Region != Region.NumberPad ? key.Cap : key.Name)));
        var text = string.Join("\n", lines);
        // An empty list gives a sentence instead of an empty heading.
        return text.Length > 0 ? "Free: \n" + text : "No key is free with these modifiers held.";
    }

    private void Build(PanelKind kind)
    {
        builtKind = kind; builtKeyboard = Settings.Keyboard.Value; builtMouse = Settings.ShowMouse.Value;
        // Sorting order 2003 with no raycaster, so the panel draws above the other windows but
        // never takes clicks.
        canvas = Ui.RootCanvas(name + "_Canvas", 2003, false);
        var shape = Layout.Of(builtKeyboard);
        // Room for the mouse adds 4.35 units. A 15-unit layout with the mouse gives 19.35 × 26 =
        // 503.1, and 527.1 once padding is added.
        var pictureWidth = (shape.Width + (builtMouse ? 4.35f : 0)) * Unit;
        var pictureHeight = Mathf.Max(shape.Height, builtMouse ? 5.85f : 0) * Unit;
        var isPicture = kind == PanelKind.KeyboardPicture;
        width = isPicture ? pictureWidth + Pad * 2 : 520f;
        var list = isPicture ? pictureHeight : 190f;
        // The 78 covers the header, 6 is the gap and 48 is the info line. The list panel comes to
        // 78 + 190 + 6 + 48 + 12 = 334.
        height = 78f + list + 6f + 48f + Pad;

        var gui = Jotunn.Managers.GUIManager.Instance;
        // Anchor and pivot are top-left, so the anchoredPosition set in Show is the panel's
        // top-left corner.
        panel = gui.CreateWoodpanel(canvas.transform, new(0f, 1f), new(0f, 1f), new(0f, 0f), width, height, false);
        panel.name = name;
        (panel.transform as RectTransform).pivot = new(0f, 1f);
        var view = panel.transform;

        Ui.Label(view, "Spare Keys", Pad, Pad - 2f, 120, 22, 16, TextAnchor.MiddleLeft, Ui.Orange, true);
        titleText = Ui.Label(view, "", 122, Pad - 2f, width - Pad * 2 - 110, 42, 13, TextAnchor.UpperLeft, Ui.Plain);
        layerText = Ui.Label(view, "", Pad, 52, width - Pad * 2, 20, 13, TextAnchor.MiddleLeft, Ui.Quiet);

        var top = 78f;
        picture = isPicture ? KeyboardView.Build(view, Pad, top, Unit, builtKeyboard, builtMouse) : null;
        listText = isPicture ? null : Ui.Label(view, "", Pad, top, width - Pad * 2, list, 14, TextAnchor.UpperLeft, Ui.Plain);
        infoText = Ui.Label(view, "", Pad, top + list + 6, width - Pad * 2, 48, 13, TextAnchor.UpperLeft, Ui.Plain);
        infoText.resizeTextForBestFit = true; infoText.resizeTextMinSize = 9; infoText.resizeTextMaxSize = 13;
        titleText.resizeTextForBestFit = true; titleText.resizeTextMinSize = 9; titleText.resizeTextMaxSize = 13;

        // Every graphic and control inside is made inert, including inactive ones, and the panel
        // starts hidden until Show turns it on.
        foreach (var graphic in panel.GetComponentsInChildren<Graphic>(true)) graphic.raycastTarget = false;
        foreach (var selectable in panel.GetComponentsInChildren<Selectable>(true)) selectable.interactable = false;
        var group = panel.AddComponent<CanvasGroup>();
        group.blocksRaycasts = false;
        group.interactable = false;
        panel.SetActive(false);
    }
}
