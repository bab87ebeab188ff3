using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace SpareKeys;

/// <summary>
/// A keyboard drawn on one parent, optionally with a mouse beside it: one cap per key, coloured and
/// lettered together from one state per key.
/// </summary>
internal sealed class KeyboardView
{
    /// <summary>The gap between caps, in units, on each side of a cap.</summary>
    private const float Inset = 0.03f;

    /// <summary>The edge of a cap normally: a dark ring, so a pale key and a void one are told apart.</summary>
    private static readonly Color EdgeColour = new(0f, 0f, 0f, 0.6f);

    /// <summary>The edge of the key the mouse is on.</summary>
    private static readonly Color MarkedEdge = new(1f, 0.9f, 0.4f, 1f);

    /// <summary>
    /// What each key is printed as on this keyboard, asked once and kept, so that an AZERTY keyboard
    /// shows <c>Q</c> where a QWERTY one shows <c>A</c>.
    /// </summary>
    private static readonly Dictionary<int, string> printed = new();

    /// <summary>The rect the whole keyboard is built on.</summary>
    internal RectTransform Root { get; private set; }

    /// <summary>Width in pixels and height in pixels of the built whole; the parent is sized from these.</summary>
    internal float Width { get; private set; }
    internal float Height { get; private set; }

    /// <summary>One placed cap: which key it is, and the widgets that show its state.</summary>
    private sealed class Cap
    {
        internal int Id;
        internal RectTransform Rect;
        internal Image Back;
        internal Outline Edge;
        internal Text Label;
        internal Text Corner;
        internal Text Letter;
    }

    private readonly List<Cap> caps = new();

    /// <summary>The id the mouse is on; -1 nothing.</summary>
    private int marked = -1;

    /// <summary>
    /// The whole keyboard, built on parent at (x, y), with unit pixels to a key unit. With mouse, a mouse
    /// is drawn at its own offset to the right of the keyboard.
    /// </summary>
    internal static KeyboardView Build(Transform parent, float x, float y, float unit, KeyboardKind kind,
                                       bool mouse, System.Action<int> onClick = null)
    {
        KeyboardView view = new();
        Layout layout = Layout.Of(kind);
        // The mouse adds 4.35 units of width and needs 5.85 units of height; e.g. a 15-unit board
        // at 40 px with a mouse is (15 + 4.35) × 40 = 774 px wide.
        view.Width = (layout.Width + (mouse ? 4.35f : 0f)) * unit;
        view.Height = Mathf.Max(layout.Height, mouse ? 5.85f : 0f) * unit;
        GameObject board = Ui.Box("SpareKeys_Keyboard", parent, x, y, view.Width, view.Height);
        view.Root = (RectTransform)board.transform;
        foreach (KeySpot spot in layout.Keys) view.AddCap(spot, 0f, 0f, unit, onClick);
        //The mouse at its own offset to the right of the keyboard. Its body is drawn first so that the
        //buttons are on it.
        if (mouse)
        {
            // The mouse starts 0.75 units past the keyboard's right edge and 1.25 units down.
            float ox = (layout.Width + Layout.MouseGap) * unit;
            float oy = 1.25f * unit;
            Rect body = Layout.MouseBody;
            GameObject frame = Ui.Box("SpareKeys_MouseBody", board.transform, ox + body.x * unit,
                                      oy + body.y * unit, body.width * unit, body.height * unit,
                                      new Color(0.16f, 0.14f, 0.12f, 0.95f));
            // Made before the mouse caps, so the body is behind them in draw order.
            frame.AddComponent<Outline>().effectColor = EdgeColour;
            foreach (KeySpot spot in layout.Mouse) view.AddCap(spot, ox, oy, unit, onClick);
        }
        return view;
    }

    /// <param name="onClick">
    /// Called with the id when a cap is clicked; null leaves the caps unclickable.
    /// </param>
    private void AddCap(KeySpot spot, float ox, float oy, float unit, System.Action<int> onClick)
    {
        // Each cap is shrunk by Inset on every side; e.g. a 1-unit key at 40 px is (1 - 0.06) × 40
        // = 37.6 px with 1.2 px of gap each side.
        float x = ox + ((spot.X + Inset) * unit);
        float y = oy + ((spot.Y + Inset) * unit);
        float w = (spot.W - (2f * Inset)) * unit;
        float h = (spot.H - (2f * Inset)) * unit;
        GameObject cap = Ui.Box("SpareKeys_Key", Root, x, y, w, h, Color.grey);
        Cap mine = new()
        {
            Id = spot.Id,
            Rect = (RectTransform)cap.transform,
            Back = cap.GetComponent<Image>()
        };
        mine.Edge = cap.AddComponent<Outline>();
        mine.Edge.effectColor = EdgeColour;
        mine.Edge.effectDistance = new Vector2(1f, -1f);
        //The label is what the key is printed as on this keyboard; a long one is drawn a little smaller.
        int size = Mathf.Clamp(Mathf.RoundToInt(unit * 0.34f), 8, 20);
        string label = Printed(spot.Id);
        mine.Label = Ui.Label(cap.transform, label, 1f, 0f, w - 2f, h, label.Length > 4 ? size - 2 : size,
                              TextAnchor.MiddleCenter, Ui.Plain);
        //The callout in the top corner, the status letter in the bottom one.
        int small = Mathf.Clamp(Mathf.RoundToInt(unit * 0.24f), 7, 14);
        mine.Corner = Ui.Label(cap.transform, string.Empty, 1f, 0f, w - 3f, small + 3f, small,
                               TextAnchor.UpperRight, Ui.Plain, clip: true);
        mine.Letter = Ui.Label(cap.transform, string.Empty, 3f, h - small - 3f, w - 4f, small + 3f, small,
                               TextAnchor.LowerLeft, Ui.Plain, clip: true);
        if (onClick is not null)
        {
            ((Graphic)mine.Back).raycastTarget = true;
            // Copied into a local so each click handler keeps its own key id.
            int id = spot.Id;
            cap.AddComponent<Clicks>().Left = () => onClick(id);
        }
        caps.Add(mine);
    }

    /// <summary>
    /// What a key is printed as on this keyboard, asked once. The catalogue's cap text, or for letters,
    /// digits and symbols the game's display name for the key where that is a short name of at most
    /// three characters.
    /// </summary>
    private static string Printed(int id)
    {
        // Cached per id for the life of the process, so a later change of keyboard layout is not
        // picked up.
        if (printed.TryGetValue(id, out string name)) return name;
        KeyInfo info = KeyCatalog.Get(id);
        name = info?.Cap ?? string.Empty;
        if (info is not null && (info.Region == Region.Letters || info.Region == Region.Digits ||
                                 info.Region == Region.Symbols))
        {
            try
            {
                string keycode = ZInput.KeyCodeToDisplayName((KeyCode)id);
                // Only short names are used, and none starting with "$"; otherwise the catalogue's
                // cap text stays.
                if (!string.IsNullOrEmpty(keycode) && keycode.Length <= 3 && !keycode.StartsWith("$", System.StringComparison.Ordinal))
                    name = keycode.ToUpperInvariant();
            }
            catch (System.Exception) { }
        }
        // Stored even when it is empty or the catalogue text, so each key is asked only once.
        printed[id] = name;
        return name;
    }

    /// <summary>
    /// Sets each cap's colour, its callout, and with <paramref name="letters"/> its status letter, from
    /// the state <paramref name="stateOf"/> gives for the key.
    /// </summary>
    internal void Paint(System.Func<int, KeyState> stateOf, bool letters)
    {
        foreach (Cap cap in caps)
        {
            KeyState state = stateOf(cap.Id);
            Color colour = Settings.ColourOf(state.Status);
            ((Graphic)cap.Back).color = colour;
            //A held key gets a dark label without its outline; every other key a plain one with it.
            bool dark = state.Status == Status.Held;
            ((Graphic)cap.Label).color = dark ? new Color(0.1f, 0.08f, 0.05f, 1f) : Ui.Plain;
            // The label may have no Outline; SetEnabled then does nothing.
            Outline shadow = cap.Label.GetComponent<Outline>();
            shadow.SetEnabled(!dark);
            //A key that takes nothing has nothing to say beside it but what its colour says.
            cap.Corner.text = state.Status == Status.NotOffered || state.Status == Status.Held
                                  ? string.Empty : state.Corner;
            cap.Letter.text = letters ? LetterOf(state.Status) : string.Empty;
        }
    }

    /// <summary>The one letter for a key's status.</summary>
    internal static string LetterOf(Status status) => status switch
    {
        Status.Free => "F",
        Status.WithModifier => "M",
        Status.Used => "U",
        Status.Shared => "2",
        Status.Clash => "C",
        Status.MaybeClash or Status.Maybe => "?",
        Status.Held => "H",
        _ => "x",
    };

    /// <summary>
    /// Marks the key the mouse is on with a brighter, wider edge; -1 unmarks all. Nothing is rebuilt, so
    /// calling it every frame costs little.
    /// </summary>
    internal void Mark(int id)
    {
        // Unchanged mark returns early, so calling this every frame touches no caps.
        if (id == marked) return;
        marked = id;
        foreach (Cap cap in caps)
        {
            bool on = cap.Id == id;
            cap.Edge.effectColor = on ? MarkedEdge : EdgeColour;
            cap.Edge.effectDistance = on ? new Vector2(2f, -2f) : new Vector2(1f, -1f);
        }
    }

    /// <summary>The key under the screen point; -1 if the keyboard is not up or not there.</summary>
    internal int KeyAt(Vector2 screenPoint)
    {
        // A missing or hidden keyboard hits nothing, so a stale point does not report a key.
        if (Root == null || !Root.gameObject.activeInHierarchy) return -1;
        foreach (Cap cap in caps)
        {
            // The first cap in build order wins; keyboard caps are checked before mouse caps.
            if (RectTransformUtility.RectangleContainsScreenPoint(cap.Rect, screenPoint))
            {
                return cap.Id;
            }
        }
        return -1;
    }
}
