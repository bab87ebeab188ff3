using System.Collections.Generic;
using BepInEx.Configuration;
using DrareVex.Chests;
using UnityEngine;

namespace StoreStash;

// The in-menu editor for which chest comes first: the list, the checkboxes for the ones the player doesn't want, the
// buttons and drags that change the order, and the note beside each that says when the rule has nothing to say.
internal static class ChestOrderDrawer {
  internal const string Title = "Which chest first";
  internal const string Then = "Then: chests already holding it, trophy chests, the nearest.";

  private const int ControlHint = 1510755863;

  private static readonly List<Rect> rows = new List<Rect>();       // where each row is, by its index
  private static int control;                                       // the activation's id
  private static int dragged = -1;                                  // the row being moved, and `gap` where it would land
  private static int gap = -1;
  private static int drawnFrame = -1;                               // the last frame the list was on the screen

  private static GUIStyle note, noteFrom, handle, handleFrom;

  // Draws the list, acts on what was clicked, and writes the new order back into the entry.
  internal static void Draw(ConfigEntryBase entry) {
    var current = Event.current;
    // The id comes from a fixed hint so it stays the same for this list on every pass of the same
    // frame.
    int id = GUIUtility.GetControlID(ControlHint, FocusType.Passive);
    control = id;
    drawnFrame = Time.frameCount;

    // A release nobody saw (the screen went away under it) doesn't leave the list dragging on the next one.
    if (dragged >= 0 && GUIUtility.hotControl != id) dragged = -1;

    var list = ChestOrderList.Parse(entry?.BoxedValue as string);
    bool on = Settings.Enabled != null && Settings.Enabled.Value && SetupSettings.On != null && SetupSettings.On.Value;
    bool personal = Settings.PersonalChests == null || Settings.PersonalChests.Value;

    // The rows are remembered on every pass but layout (GetLastRect of a layout event says nothing).
    bool laidOut = current.type != EventType.Layout;
    // Rows are rebuilt from the layout pass before every other event, so RowAt and GapAt read this
    // frame's positions.
    if (laidOut) rows.Clear();

    int toggle = -1, up = -1, down = -1;
    var colour = GUI.contentColor;
    bool enabled = GUI.enabled;

    GUILayout.BeginVertical();
    GUILayout.Label(new GUIContent(Title, entry?.Description?.Description), GUILayout.ExpandWidth(true));

    for (int i = 0; i < list.Count; i++) {
      var order = list[i];
      string note = ChestOrderList.Note(order, on, list.IsOn(ChestOrder.SetUp), personal);

      GUILayout.BeginHorizontal();
      GUILayout.Label("::", HandleStyle(), GUILayout.Width(18f));       // the handle

      // Rules that belong under another are indented.
      GUILayout.Space(ChestOrderList.Indented(order) ? 18f : 0f);

      // Only the index is noted here; the change is made after the loop so the list isn't altered
      // while its rows are still being drawn.
      if (GUILayout.Toggle(list.IsOn(order), GUIContent.none, GUILayout.Width(22f)) != list.IsOn(order)) toggle = i;

      GUI.contentColor = note.Length > 0 ? Dim(colour) : colour;        // a row the setting has nothing to do with sits back behind it
      GUILayout.Label(ChestOrderList.Words(order), GUILayout.ExpandWidth(false));
      GUILayout.Label(note, NoteStyle(), GUILayout.ExpandWidth(true));
      GUI.contentColor = colour;

      GUI.enabled = enabled && list.CanUp(i);
      if (GUILayout.Button("Up", GUILayout.Width(44f))) up = i;
      GUI.enabled = enabled && list.CanDown(i);
      if (GUILayout.Button("Down", GUILayout.Width(56f))) down = i;
      GUI.enabled = enabled;

      GUILayout.EndHorizontal();
      if (laidOut) rows.Add(GUILayoutUtility.GetLastRect());
    }

    // What decides after the list.
    GUI.contentColor = Dim(colour);
    GUILayout.Label(Then, NoteStyle(), GUILayout.ExpandWidth(true));
    GUI.contentColor = colour;

    GUILayout.EndVertical();

    bool edited = false;
    // Toggle, up, down and drag are applied one after another; only a real change marks the entry
    // as edited.
    if (toggle >= 0) edited |= list.SetOn(list[toggle], !list.IsOn(list[toggle]));
    if (up >= 0) edited |= list.Up(up);
    if (down >= 0) edited |= list.Down(down);
    edited |= Drag(id, current, list);

    // The order is written back only when it changed, so a plain redraw doesn't touch the setting.
    if (edited && entry != null) entry.BoxedValue = list.Format();
  }

  // A drag the list hasn't been drawn for in more than two frames is let go.
  internal static void Tick() {
    // The list stops being drawn when its screen closes; two frames without it means the drag
    // can't end with a release.
    if (dragged >= 0 && Time.frameCount - drawnFrame > 2) Release();
  }

  // Gives the list back without applying a half-made drag: a screen closing under it doesn't move the order.
  internal static void Release() {
    if (dragged < 0) return;

    dragged = -1;
    // Setting the hot control can throw outside a GUI pass, so the release is kept from failing.
    try { if (GUIUtility.hotControl == control) GUIUtility.hotControl = 0; }
    catch (System.Exception) {}
  }

  // The whole drag: the click anywhere on a row picks it up, the mouse's height on the rows says where it would land, the
  // repaint marks that, and a release moves the row to it.
  private static bool Drag(int id, Event current, ChestOrderList list) {
    switch (current.GetTypeForControl(id)) {
      case EventType.MouseDown: {
        // A second mouse press while still holding ends the drag without moving anything.
        if (GUIUtility.hotControl == id) {
          GUIUtility.hotControl = 0;
          dragged = -1;
          current.Use();
          return false;
        }

        int row = RowAt(current.mousePosition);
        if (current.button == 0 && row >= 0) {
          GUIUtility.hotControl = id;
          dragged = row;
          gap = row;
          current.Use();
        }
        return false;
      }

      case EventType.MouseDrag:
        if (GUIUtility.hotControl == id && dragged >= 0) {
          gap = GapAt(current.mousePosition);
          current.Use();
        }
        return false;

      case EventType.MouseUp: {
        if (GUIUtility.hotControl != id) return false;

        GUIUtility.hotControl = 0;
        // The row moves only when it is still inside the list, which may have been shortened since
        // the drag began.
        bool done = dragged >= 0 && dragged < list.Count && list.Move(dragged, gap);
        dragged = -1;
        current.Use();
        return done;
      }

      case EventType.Repaint:
        if (GUIUtility.hotControl == id && dragged >= 0 && dragged < rows.Count) Mark(rows[dragged], gap);
        return false;

      default:
        return false;
    }
  }

  // What is being moved is shaded where it is, and a bar shows where it would fall. The bar runs along the first row's
  // width, which is the same for every row.
  private static void Mark(Rect from, int at) {
    var colour = GUI.color;

    GUI.color = new Color(1f, 1f, 1f, 0.12f);
    GUI.DrawTexture(from, Texture2D.whiteTexture);

    if (at >= 0 && rows.Count > 0) {
      // A gap past the last row puts the bar under the last row's bottom edge.
      float line = at < rows.Count ? rows[at].yMin : rows[rows.Count - 1].yMax;
      var width = rows[0];

      GUI.color = new Color(1f, 0.78f, 0.2f, 0.95f);
      GUI.DrawTexture(new Rect(width.xMin, line - 1f, width.width, 2f), Texture2D.whiteTexture);
    }

    GUI.color = colour;
  }

  // The row the mouse is over, or -1.
  private static int RowAt(Vector2 point) {
    for (int i = 0; i < rows.Count; i++)
      if (rows[i].Contains(point)) return i;

    return -1;
  }

  // Where a row dropped at this height would come to rest (0 is the top; below the last row is the end).
  private static int GapAt(Vector2 point) {
    for (int i = 0; i < rows.Count; i++)
      if (point.y < rows[i].center.y) return i;

    return rows.Count;
  }

  // The colour at half its alpha.
  private static Color Dim(Color colour) { return new Color(colour.r, colour.g, colour.b, colour.a * 0.5f); }

  // A wrapping copy of the skin's label look, made again when the skin changes.
  private static GUIStyle NoteStyle() {
    // The copy is made again when the skin changes, and its font size is synced on every call, so
    // a changed size is picked up too.
    if (note == null || noteFrom != GUI.skin.label) {
      noteFrom = GUI.skin.label;
      note = new GUIStyle(noteFrom) { wordWrap = true };
    }

    note.fontSize = noteFrom.fontSize;
    return note;
  }

  // The drag's handle: the skin's label look, centred and bold, so it reads as a grip and not as another word of the line.
  private static GUIStyle HandleStyle() {
    if (handle == null || handleFrom != GUI.skin.label) {
      handleFrom = GUI.skin.label;
      handle = new GUIStyle(handleFrom) { alignment = TextAnchor.MiddleCenter, fontStyle = FontStyle.Bold };
    }

    handle.fontSize = handleFrom.fontSize;
    return handle;
  }
}
