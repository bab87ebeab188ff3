namespace SpareKeys;

using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx.Configuration;
using UnityEngine;
using UnityEngine.UI;
using TMPro;
using DrareVex.Kit;

/// <summary>The pack's key hints: a panel under the status effects for the tool's
/// keys, one for the general keybindings, and a line beside the game's own key
/// hints, with keys to hide or show them.</summary>
internal static class KeyHintsView {

  const float Pad = 8f;
  const int CapFontSize = 13;
  const float CapGap = 3f;
  const float TitleHeight = 20f;
  const float ColumnGap = 18f;
  const float KeyGap = 10f;
  const int FontSize = 15;
  static readonly Color CapFill = new Color(0, 0, 0, 0.55f);

  static readonly HintPanel toolPanel = new("SpareKeys_KeyHintsPanel");
  static readonly HintPanel generalPanel = new("SpareKeys_GeneralKeysPanel");
  static List<Hint> barList = new();
  /// What the shown lines were worked out from, skipped when the same again comes.
  static int pickedVersion = -1, pickedMost = -1;
  static HintTool pickedTool;
  static HintScreen pickedScreen;
  static bool pickedGamepad;
  static HintGamepad pickedRule;
  static bool pickedUnder, pickedApart, pickedByScreen;
  static string pickedLeftOut, pickedGeneralTitle;
  static bool shownBefore;
  static string titleWordsSeen;
  static bool hintsKeyWarned, generalKeyWarned;
  static readonly List<RectTransform> rects = new();
  static readonly Vector3[] corners = new Vector3[4];
  static HintTool titleTool = (HintTool)(-1);

  static bool hiddenAll => Settings.HintsHiddenAll.Value;
  static bool hiddenGeneral => Settings.HintsHiddenGeneral.Value;

  static void TakeKeys() {
    if (!TakesKeys()) return;
    var onAll = Settings.HintsLook.Value;
    var onGeneral = Settings.HintsGeneral.Value;
    if (Pressed(Settings.HintsKey.Value, ref hintsKeyWarned, "Key to hide or show the key hints")) {
      // KeyActs decides whether the key may act under the current settings. If it may not, the
      // hidden flag stays as it is and only the notice is shown.
      var acted = Hints.KeyActs(false, onAll, onGeneral);
      if (acted) Settings.HintsHiddenAll.Value = !hiddenAll;
      if (Settings.HintsKeysSay.Value) {
        var word = KeyWords(Settings.HintsKey.Value);
        Say.TopLeft(!acted ? "Key hints: Off in Spare Keys' settings"
          : hiddenAll ? "Key hints hidden: " + word + " shows them again"
          : "Key hints shown", false);
      }
    }
    if (Pressed(Settings.HintsGeneralKey.Value, ref generalKeyWarned,
        "Key to hide or show the general keybindings")) {
      var acted = Hints.KeyActs(true, onAll, onGeneral);
      if (acted) Settings.HintsHiddenGeneral.Value = !hiddenGeneral;
      if (Settings.HintsKeysSay.Value) {
        var title = Hints.GeneralTitle(Settings.HintsGeneralTitle.Value);
        var word = KeyWords(Settings.HintsGeneralKey.Value);
        Say.TopLeft(!acted ? onAll == HintLook.Off
          ? "Key hints: Off in Spare Keys' settings"
          : title + ": Off in Spare Keys' settings"
          : hiddenGeneral ? title + " hidden: " + word + " shows them again"
          : title + " shown", false);
      }
    }
  }

  /// Takes a key only while the player is in the game and nothing else is open:
  /// above a window, the chat, or text that is being typed, the key means
  /// nothing, so it is left to what has it.
  static bool TakesKeys() {
    var player = Player.m_localPlayer;
    // Keys are ignored while there is no player, and while the player is dead or teleporting.
    if (player == null || player.IsDead() || player.IsTeleporting()) return false;
    if (ZInput.s_IsRebindActive || Reach.AnyManagerOpen || PlayerCustomizaton.IsBarberGuiVisible()
        || Ui.Typing()) return false;
    var chat = Chat.instance;
    return (chat == null || !chat.HasFocus())
      && !global::Console.IsVisible() && !TextInput.IsVisible() && !StoreGui.IsVisible()
      && !InventoryGui.IsVisible() && !Menu.IsVisible() && !Minimap.IsOpen()
      && !KeyMapWindow.IsOpen && (TextViewer.instance == null || !TextViewer.instance.IsVisible());
  }

  /// A key that the game cannot read does nothing, and the log warns of it once
  /// until it is pressed again in a form the game can read.
  static bool Pressed(KeyboardShortcut key, ref bool warned, string setting) {
    if (key.MainKey == KeyCode.None) return false;
    // A modifier is only checked once the main key is down. Otherwise a modifier the game can't
    // read would stay silent until the key is pressed, and a main key the game can't read would
    // warn in every frame.
    if (KeyCatalog.IdOf(key.MainKey) < 0
        || (ZInput.GetKeyDown(key.MainKey, false) && key.Modifiers.Any(modifier => KeyCatalog.IdOf(modifier) < 0))) {
      if (!warned) {
        warned = true;
        Module.Log?.LogWarning($"\"{setting}\" is {key}, which the game can't read: the key does nothing. Pick another key.");
      }
      return false;
    }
    // The warning is only reset by a press the game can read, so a setting that stays unreadable
    // is logged once, not again and again.
    if (!ZInput.GetKeyDown(key.MainKey, false)) return false;
    warned = false;
    return Hints.Pressed(key.MainKey != KeyCode.None,
      key.Modifiers.Select(modifier => (int)modifier),
      id => ZInput.GetKey((KeyCode)id, false));
  }

  static string KeyWords(KeyboardShortcut key) =>
    string.Join(" + ", Hints.ShortNames(new Combo(KeyCatalog.IdOf(key.MainKey), key.Modifiers.Select(modifier => KeyCatalog.IdOf(modifier)))));

  static string KeyText(Hint hint) => string.Join(" + ", Hints.ShortNames(hint.Combo));

  /// How a hint's words read: its words, and behind them the name of the mod
  /// the key belongs to, where the settings ask for it.
  static string WordsText(Hint hint, string modColor) => !Settings.HintsModNames.Value
    ? hint.Words : $"{hint.Words}  <color={modColor}>{hint.Module}</color>";

  /// What the panel is worked out from, so a change of any of it brings a new look.
  static string PanelShows(HintPanel panel, int fold) {
    var text = new System.Text.StringBuilder();
    text.Append(panel.Title).Append('|').Append(panel.HasTitle).Append('|').Append(Settings.HintsModNames.Value)
      .Append('|').Append((int)Settings.HintsSize.Value).Append('|').Append(fold).Append('|')
      .Append(Settings.HintsOpacity.Value).Append('|').Append(Settings.HintsWordsWidth.Value)
      .Append('|').Append(Settings.HintsKeyColour.Value).Append('|').Append(Settings.HintsTitleColor.Value)
      .Append('|').Append((int)Settings.HintsKeyLook.Value).Append('|').Append(KeyRoom).Append('\n');
    foreach (var hint in panel.List) {
      text.Append(hint.Keys).Append('|').Append(hint.Words).Append('|').Append(hint.Module).Append('|')
        .Append(hint.Anywhere).Append('|').Append(hint.Heading).Append(hint.More).Append('\n');
    }
    return text.ToString();
  }

  static string BarShows() {
    var text = new System.Text.StringBuilder();
    text.Append(Settings.HintsModNames.Value).Append('|').Append(Settings.HintsLineWidth.Value).Append('|')
      .Append(KeyRoom).Append('\n');
    foreach (var hint in barList) {
      text.Append(hint.Keys).Append('|').Append(hint.Words).Append('|').Append(hint.Module).Append('|')
        .Append(hint.Anywhere).Append('\n');
    }
    return text.ToString();
  }

  static void ShowOrHide(HintPanel panel, bool want) {
    if (!want || panel.List.Count == 0) {
      panel.Hide();
      return;
    }
    panel.HasTitle = Settings.HintsTitle.Value && !string.IsNullOrEmpty(panel.Title);
    var fold = Hints.FoldLines(panel.List.Count, Settings.HintsLines.Value, panel.RoomLines, panel.RoomColumns);
    var shows = panel.ShowsIfChanged(fold);
    ShowPanel(panel, shows ?? panel.Shows, fold);
  }

  static void ShowPanel(HintPanel panel, string shows, int fold) {
    var hud = Hud.instance;
    var parent = hud.m_rootObject != null ? hud.m_rootObject.transform : null;
    if (parent == null || hud.m_statusEffectListRoot == null) {
      panel.Hide();
      return;
    }
    // A panel is rebuilt when what it shows changes, or when the HUD root it sits under has been
    // replaced. Otherwise the existing object is kept.
    if (panel.Go == null || panel.Shows != shows || panel.Go.transform.parent != parent) {
      if (panel.Go != null) GameObject.Destroy(panel.Go);
      BuildPanel(panel, parent, fold);
      panel.Shows = shows;
    }
    if (!panel.Go.activeSelf) {
      panel.Go.SetActive(true);
      // A panel that is shown again is placed right away at its target, not glided there from an
      // old height.
      panel.Placed = false;
    }
  }

  /// Builds a panel: a backdrop with a line along its top, the title where one
  /// is asked for, and the hints folded into columns of keys and words.
  static void BuildPanel(HintPanel panel, Transform parent, int fold) {
    var go = new GameObject(panel.ObjectName, typeof(RectTransform));
    panel.Go = go;
    go.transform.SetParent(parent, false);
    // Drawn just after the status effects' own branch of the HUD.
    Transform effects = Hud.instance.m_statusEffectListRoot;
    while (effects != null && effects.parent != parent) effects = effects.parent;
    if (effects != null) go.transform.SetSiblingIndex(effects.GetSiblingIndex() + 1);
    else go.transform.SetAsLastSibling();
    var rect = (RectTransform)go.transform;
    rect.anchorMin = rect.anchorMax = new Vector2(0.5f, 0.5f);
    // The pivot is at the top right, so the position set in WorkOut is the panel's top right
    // corner, and the panel grows down and to the left.
    rect.pivot = new Vector2(1f, 1f);
    var backdrop = go.AddComponent<UnityEngine.UI.Image>();
    backdrop.color = new Color(0.04f, 0.035f, 0.03f, Settings.HintsOpacity.Value);
    backdrop.raycastTarget = false;
    var root = go.transform;
    var titleColor = Settings.HintsTitleColor.Value;
    var title = panel.HasTitle
      ? Ui.Label(root, panel.Title, Pad, Pad, 400f, TitleHeight, CapFontSize, TextAnchor.MiddleLeft, titleColor, true)
      : null;
    var titleWidth = title != null ? title.preferredWidth : 0f;
    var keysWidest = 0f;
    var wordsWidest = 0f;
    var keyColor = Settings.HintsKeyColour.Value;
    var wordsWidth = Settings.HintsWordsWidth.Value;
    var columns = Hints.Fold(panel.List, fold);
    var top = panel.Top;
    var x = Pad;
    var mostRows = 0;
    FindCapLook();
    foreach (var column in columns) {
      var keys = new List<GameObject>();
      var keyWidths = new List<float>();
      var words = new List<UnityEngine.UI.Text>();
      var headings = new List<UnityEngine.UI.Text>();
      var y = top;
      var headingWidest = 0f;
      foreach (var hint in column) {
        var heading = hint.Heading && !hint.More;
        keys.Add(KeysOf(root, hint, keyColor, out var keyWidth));
        keyWidths.Add(keyWidth);
        var label = heading
          ? Ui.Label(root, hint.Words, 0f, y, 600f, RowHeight, CapFontSize, TextAnchor.MiddleLeft, titleColor, true)
          : hint.More
          ? Ui.Label(root, hint.Words, 0f, y, 600f, RowHeight, CapFontSize, TextAnchor.MiddleLeft, Ui.Quiet, true)
          : Ui.Label(root, WordsText(hint, "#a69f8f"), 0f, y, 600f, RowHeight, FontSize, TextAnchor.MiddleLeft, Ui.Plain, false);
        words.Add(heading ? null : label);
        headings.Add(heading ? label : null);
        if (heading) headingWidest = Mathf.Max(headingWidest, label.preferredWidth);
        y += RowHeight;
      }
      var keysWidth = Mathf.Ceil(keyWidths.Max());
      var wordsColumn = Mathf.Ceil(Mathf.Min(wordsWidth,
        words.Where(word => word != null).Select(word => word.preferredWidth).DefaultIfEmpty(0f).Max()));
      // A heading runs across the keys too, and widens the words only by what is left over.
      wordsColumn = Mathf.Max(wordsColumn, Mathf.Ceil(Mathf.Min(wordsWidth, headingWidest - keysWidth - KeyGap)));
      keysWidest = Mathf.Max(keysWidest, keysWidth);
      wordsWidest = Mathf.Max(wordsWidest, wordsColumn);
      for (var row = 0; row < keys.Count; row++) {
        var rowY = top + row * RowHeight;
        Ui.Place(keys[row], x + keysWidth - keyWidths[row], rowY, keyWidths[row], RowHeight);
        var label = headings[row] ?? words[row];
        // A heading row runs from the start of the keys column to the end of the words column, and
        // a plain row only gets the words column.
        var room = headings[row] != null ? keysWidth + KeyGap + wordsColumn : wordsColumn;
        if (headings[row] != null) Ui.Place(label.gameObject, x, rowY, room, RowHeight);
        else Ui.Place(label.gameObject, x + keysWidth + KeyGap, rowY, room, RowHeight);
        // Text wider than its room is shrunk to fit, down to size 9, instead of running over the
        // next column.
        if (label.preferredWidth > room) {
          label.resizeTextForBestFit = true;
          label.resizeTextMinSize = 9;
          label.resizeTextMaxSize = label.fontSize;
        }
      }
      x += keysWidth + KeyGap + wordsColumn + ColumnGap;
      mostRows = Math.Max(mostRows, column.Count);
    }
    // The width is at least the title's width plus padding. The last column's gap is taken off x
    // again.
    panel.Width = Mathf.Max(x - ColumnGap + Pad, titleWidth + 2 * Pad);
    panel.Height = top + mostRows * RowHeight + Pad;
    panel.RowWidth = keysWidest + KeyGap + wordsWidest;
    if (title != null) Ui.Place(title.gameObject, Pad, Pad, panel.Width - 2 * Pad, TitleHeight);
    rect.sizeDelta = new Vector2(panel.Width, panel.Height);
    Ui.Box(panel.ObjectName + "Line", root, 0f, 0f, panel.Width, 2f,
      new Color(titleColor.r, titleColor.g, titleColor.b, 0.85f)).transform.SetAsFirstSibling();
    var scale = SizeScale();
    go.transform.localScale = new Vector3(scale, scale, 1f);
    DisplayOnly(go);
  }

  /// A hint's keys, right-aligned in their column: the key names as words, or a
  /// cap per key joined by plus signs; nothing for a heading.
  static GameObject KeysOf(Transform root, Hint hint, Color keyColor, out float width) {
    var rowHeight = RowHeight;
    var keys = new GameObject("SpareKeys_HintKeys", typeof(RectTransform));
    keys.transform.SetParent(root, false);
    width = 0f;
    if (hint.Heading) {
      Ui.Place(keys, 0f, 0f, 0f, rowHeight);
      return keys;
    }
    if (Settings.HintsKeyLook.Value == HintKeyLook.Words) {
      var label = Ui.Label(keys.transform, KeyText(hint), 0f, 0f, 400f, rowHeight, FontSize, TextAnchor.MiddleRight, keyColor, true);
      width = Mathf.Ceil(label.preferredWidth);
      Ui.Place(label.gameObject, 0f, 0f, width, rowHeight);
    } else {
      var caps = Hints.Caps(hint.Combo);
      var x = 0f;
      for (var i = 0; i < caps.Count; i++) {
        if (i > 0) {
          var plus = Ui.Label(keys.transform, "+", x + CapGap, 0f, TitleHeight, rowHeight, CapFontSize, TextAnchor.MiddleCenter, keyColor, true);
          var plusWidth = Mathf.Ceil(plus.preferredWidth);
          Ui.Place(plus.gameObject, x + CapGap, 0f, plusWidth, rowHeight);
          x += plusWidth + 2 * CapGap;
        }
        x += DrawCap(keys.transform, caps[i], x, keyColor, rowHeight);
      }
      width = x;
    }
    Ui.Place(keys, 0f, 0f, width, rowHeight);
    return keys;
  }

  /// One cap at x, returning its width: the game's own key picture where it was
  /// found, or else a dark box with an outline in the key colour; a part that is
  /// no key is drawn as plain words.
  static float DrawCap(Transform parent, KeyCap cap, float x, Color keyColor, float rowHeight) {
    if (!cap.Key) {
      var word = Ui.Label(parent, cap.Text, x, 0f, 300f, rowHeight, FontSize, TextAnchor.MiddleLeft, keyColor, true);
      var wordWidth = Mathf.Ceil(word.preferredWidth);
      Ui.Place(word.gameObject, x, 0f, wordWidth, rowHeight);
      return wordWidth;
    }
    var height = CapHeight;
    // The cap is centred in the row. A cap taller than the row gives a negative y.
    var y = (rowHeight - height) / 2f;
    var box = Ui.Box("SpareKeys_HintKey", parent, x, y, height, height, CapFill);
    var image = box.GetComponent<UnityEngine.UI.Image>();
    if (capSprite != null) {
      image.sprite = capSprite;
      image.type = capType;
      image.color = capColor;
      image.pixelsPerUnitMultiplier = capUnits;
    } else {
      var outline = box.AddComponent<Outline>();
      outline.effectColor = new Color(keyColor.r, keyColor.g, keyColor.b, 0.7f);
      outline.effectDistance = new Vector2(1f, -1f);
    }
    // A right-hand modifier is marked with a small R before its name.
    var caption = cap.Right ? "<size=10>R</size> " + cap.Text : cap.Text;
    var label = Ui.Label(box.transform, caption, 0f, 0f, 300f, height, CapFontSize, TextAnchor.MiddleCenter, keyColor, true);
    label.supportRichText = true;
    label.verticalOverflow = VerticalWrapMode.Overflow;
    var width = CapRoom.Width(label.preferredWidth, capBorder.x, capBorder.z, KeyRoom, height);
    Ui.Place(box, x, y, width, height);
    Ui.Place(label.gameObject, 0f, 0f, width, height);
    return width;
  }

  /// Where the hints work under the game's own hints; where the game's hints
  /// no longer have a row the bar can copy, the panel is used instead.
  static void ShowBar(string shows) {
    var hints = KeyHints.instance.transform;
    if (bar == null || barShows != shows || bar.transform.parent != hints) {
      if (bar != null) { GameObject.Destroy(bar); bar = null; }
      if (!BuildBar(hints)) {
        // The flag is never reset in this class. Update then shows the panel for InTheGamesHints,
        // and the warning is logged once rather than in every frame.
        barImpossible = true;  // until something changes, rather than every frame
        Module.Log?.LogWarning("The game's key hints have changed, so the pack's keys can't be shown in their look: they show in the panel under the status effects instead (\"Key hints\").");
        HideBar();
        return;
      }
      barShows = shows;
    }
    if (!bar.activeSelf) bar.SetActive(true);
  }

  static GameObject bar;
  static string barShows;
  static bool barImpossible;
  /// The game's own key picture, taken from its key hints' template row.
  static Sprite capSprite;
  static bool capLooked, capBorderLogged;
  static UnityEngine.UI.Image.Type capType = UnityEngine.UI.Image.Type.Sliced;
  static Color capColor = Color.white;
  static float capUnits = 1f;
  /// The game's key picture's border, in layout units; zero where it has none.
  static Vector4 capBorder = Vector4.zero;

  static void FindCapLook() {
    // The search is repeated while no picture has been found and the game's key hints exist, so a
    // template row that appears late is still picked up. Once a sprite has been found, the search
    // is skipped.
    if (capLooked && (capSprite != null || KeyHints.instance == null)) return;
    capLooked = true;
    capSprite = null;
    capBorder = Vector4.zero;
    var template = KeyHints.instance != null ? Template() : null;
    var image = template != null && template.transform.childCount >= 2
      ? template.transform.GetChild(1).GetComponent<UnityEngine.UI.Image>() : null;
    if (image != null && image.sprite != null) {
      capSprite = image.sprite;
      capType = image.type;
      capColor = image.color;
      capUnits = image.pixelsPerUnitMultiplier;
      capBorder = BorderOf(image);
      if (!capBorderLogged) {
        capBorderLogged = true;
        Module.Log?.LogInfo("Key hints: the game's key picture \"" + capSprite.name + "\" ("
          + capType + ") has a border of " + $"{capBorder.x:0.#} left, {capBorder.z:0.#} right, {capBorder.w:0.#} top, {capBorder.y:0.#} bottom "
          + $"(at most {6f:0} of it counts); a key is {CapHeight:0.#} high.");
      }
    }
  }
  static Vector4 BorderOf(UnityEngine.UI.Image image) =>
    image == null || image.sprite == null || image.type != UnityEngine.UI.Image.Type.Sliced && image.type != UnityEngine.UI.Image.Type.Tiled
      ? Vector4.zero
      : image.pixelsPerUnit * image.pixelsPerUnitMultiplier is var units && units > 0 && !float.IsNaN(units) && !float.IsInfinity(units)
      ? (Vector4)image.sprite.border / units : (Vector4)image.sprite.border;

  static void HideBar() {
    if (bar != null && bar.activeSelf) bar.SetActive(false);
  }

  /// <summary>
  /// In words mode, a row is as high as a title. In caps mode, the row's height comes from the
  /// cap's height.
  /// </summary>
  static float RowHeight => Settings.HintsKeyLook.Value != HintKeyLook.KeyPictures ? TitleHeight : CapRoom.Row(CapHeight);
  static float KeyRoom => Mathf.Round(Settings.HintsKeyRoom.Value);
  static float CapHeight => CapRoom.Height(CapFontSize, capBorder.w, capBorder.y, KeyRoom);

  /// Whether the player is in the world with nothing in front of the HUD, and
  /// which screen the hints are for.
  static bool InWorld(out Player player, out HintScreen screen) {
    player = Player.m_localPlayer;
    screen = HintScreen.Walking;
    if (player == null || player.IsDead() || player.InCutscene() || player.IsTeleporting()
        || ((player.GetDoodadController() != null || player.IsAttached()) && !player.IsRiding())) return false;
    var hud = Hud.instance;
    if (hud == null || !hud.IsVisible() || KeyHints.instance == null || InventoryGui.IsVisible()
        || Minimap.IsOpen() || Menu.IsVisible() || StoreGui.IsVisible() || TextInput.IsVisible()
        || global::Console.IsVisible() || Game.IsPaused() || KeyMapWindow.IsOpen
        || PlayerCustomizaton.IsBarberGuiVisible()
        || (Chat.instance != null && (Chat.instance.HasFocus() || Chat.instance.IsChatDialogWindowVisible())))
      return false;
    if (Hud.IsPieceSelectionVisible()) screen = HintScreen.BuildMenu;
    else if (hud.m_radialMenu != null && hud.m_radialMenu.Active) screen = HintScreen.RadialMenu;
    return true;
  }

  internal static void Update() {
    TakeKeys();
    var look = Settings.HintsLook.Value;
    // Hiding here also clears shownBefore, so the next time the hints show, the collector is asked
    // for fresh hints.
    if (look == HintLook.Off || hiddenAll || !InWorld(out var player, out var screen)) {
      Hide();
      return;
    }
    var right = player.RightItem;
    var onTool = Hints.ToolOf(right?.m_shared?.m_name,
      right?.m_shared?.m_buildPieces != null, player.IsRiding());
    var showTool = onTool != HintTool.None && Settings.HintsFor(onTool);
    var tool = showTool ? onTool : HintTool.None;
    Hints.Arrange(showTool,
      Settings.HintsGeneral.Value, hiddenGeneral,
      out var toolOnScreen, out var under, out var apart);
    if (!toolOnScreen && !apart) { Hide(); return; }
    if (!shownBefore) {
      shownBefore = true;
      Collector.MarkHintsDirty();
    }
    Collector.WatchStopped();
    var candidates = Collector.HintCandidates;
    var pad = ZInput.IsGamepadActive();
    var gamepad = Settings.HintsGamepad.Value;
    var byScreen = Settings.HintsByScreen.Value;
    var most = Settings.HintsAnywhereMost.Value;
    var leftOut = Settings.HintsGeneralLeftOut.Value ?? string.Empty;
    var title = Hints.GeneralTitle(Settings.HintsGeneralTitle.Value);
    // The pick is only worked out again when one of its inputs changes, and then new lists are
    // made. ShowsIfChanged and the bar compare those lists by reference, so a new pick always
    // leads to a rebuild.
    if (Collector.HintsVersion != pickedVersion || tool != pickedTool || screen != pickedScreen
        || pad != pickedGamepad || gamepad != pickedRule || under != pickedUnder
        || apart != pickedApart || byScreen != pickedByScreen || most != pickedMost
        || !string.Equals(leftOut, pickedLeftOut, StringComparison.Ordinal)
        || !string.Equals(title, pickedGeneralTitle, StringComparison.Ordinal)) {
      pickedVersion = Collector.HintsVersion;
      pickedTool = tool;
      pickedScreen = screen;
      pickedGamepad = pad;
      pickedRule = gamepad;
      pickedUnder = under;
      pickedApart = apart;
      pickedByScreen = byScreen;
      pickedMost = most;
      pickedLeftOut = leftOut;
      pickedGeneralTitle = title;
      var left = Hints.ReadLeftOut(leftOut);
      var fixedKeys = toolOnScreen
        ? Hints.Pick(candidates, tool, screen, pad, gamepad, false, byScreen, null)
        : new List<Hint>();
      List<Hint> wide = new();
      var skipped = 0;
      if (under || apart) {
        wide = Hints.CapAnywhere(Hints.General(candidates, screen, pad, gamepad, byScreen,
          candidate => Hints.IsLeftOut(candidate, left)), most, out skipped);
      }
      // With the general keys under the tool's keys, both lists share one panel behind a single
      // heading. When they are apart, the general panel gets its own list with no heading.
      toolPanel.List = under
        ? Hints.WithHeading([.. fixedKeys.Concat(wide)], title, skipped) : fixedKeys;
      generalPanel.List = apart ? Hints.WithHeading(wide, null, skipped) : new List<Hint>();
      // The bar always gets a new list, so the reference check at line 502 sees each new pick.
      barList = fixedKeys.Concat(wide).ToList();
    }
    if (toolPanel.List.Count == 0 && generalPanel.List.Count == 0) {
      toolPanel.Hide();
      generalPanel.Hide();
      HideBar();
      return;
    }
    var titleWords = Settings.HintsTitleWords.Value;
    if (tool != titleTool || !string.Equals(titleWords, titleWordsSeen, StringComparison.Ordinal)) {
      titleTool = tool;
      titleWordsSeen = titleWords;
      toolPanel.Title = Hints.Title(tool, titleWords);
    }
    generalPanel.Title = title;
    var gamesHints = (look == HintLook.InTheGamesHints || look == HintLook.Both)
      && !barImpossible && (!Settings.HintsFollowGame.Value || GamesHintsOn());
    // The panel shows under the looks that use it, and in place of the game's
    // hints where the bar cannot be built.
    var panelShows = look == HintLook.Panel || look == HintLook.Both
      || (look == HintLook.InTheGamesHints && barImpossible);
    ShowOrHide(toolPanel, panelShows);
    ShowOrHide(generalPanel, panelShows);
    if (gamesHints && barList.Count > 0) {
      var modNames = Settings.HintsModNames.Value;
      var lineWidth = Settings.HintsLineWidth.Value;
      // The bar's text is worked out again only for a new list or a changed setting. Otherwise the
      // same text is passed in, and ShowBar keeps the bar it already has.
      if (!ReferenceEquals(barList, barSeenList) || modNames != barSeenNames
          || lineWidth != barSeenWidth || barText == null) {
        barSeenList = barList;
        barSeenNames = modNames;
        barSeenWidth = lineWidth;
        barText = BarShows();
      }
      ShowBar(barText);
    } else HideBar();
  }

  internal static void LateUpdate() {
    if (toolPanel.Showing) PlacePanel(toolPanel, null);
    // The general panel is placed after the tool panel and is stacked under it whenever the tool
    // panel is showing. The order of these two calls matters.
    if (generalPanel.Showing) PlacePanel(generalPanel, toolPanel.Showing ? toolPanel : null);
    if (bar != null && bar.activeSelf) PlaceBar();
  }

  internal static void Hide() {
    toolPanel.Hide();
    generalPanel.Hide();
    HideBar();
    shownBefore = false;
  }

  /// Everything remembered is dropped, so that the next look builds afresh.
  internal static void Forget() {
    toolPanel.Forget();
    generalPanel.Forget();
    if (bar != null) GameObject.Destroy(bar);
    bar = null;
    barShows = null;
    barList = new();
    barSeenList = null;
    barText = null;
    titleTool = (HintTool)(-1);
    shownBefore = false;
    capLooked = false;
    capSprite = null;
    pickedVersion = -1;
    pickedLeftOut = null;
    pickedGeneralTitle = null;
  }

  /// A panel to lay one list of the pack's keys out under the status effects:
  /// a backdrop and a line, the title of what it lists at the top where one is
  /// asked for, and a row per hint, its keys then its words.
  sealed class HintPanel {
    internal readonly string ObjectName;
    internal GameObject Go;
    internal string Shows;
    internal float Width;
    internal float Height;
    internal float Y;
    internal bool Placed;
    internal float RowWidth;
    internal bool HasTitle;
    /// How many lines and columns fit on the screen where the panel was last placed.
    internal int RoomLines = int.MaxValue, RoomColumns = 2;
    string seenTitle;
    bool seenHasTitle;
    int seenFold;
    bool seenNames;
    HintSize seenSize;
    float seenOpacity, seenWords;
    UnityEngine.Color seenKey, seenTitleColor;
    HintKeyLook seenKeyLook;
    float seenRoom;
    List<Hint> seenList;
    internal List<Hint> List = new();
    internal string Title = string.Empty;
    internal HintPanel(string objectName) { ObjectName = objectName; }

    /// What this look is worked out from where anything of it changed; null
    /// where it is the same as last time.
    internal string ShowsIfChanged(int fold) {
      var modNames = Settings.HintsModNames.Value;
      var size = Settings.HintsSize.Value;
      var opacity = Settings.HintsOpacity.Value;
      var words = Settings.HintsWordsWidth.Value;
      var key = Settings.HintsKeyColour.Value;
      var titleColor = Settings.HintsTitleColor.Value;
      var keyLook = Settings.HintsKeyLook.Value;
      var room = KeyRoom;
      // The look is reused only when the very same list, the title and every setting that shapes
      // the panel are unchanged.
      if (seenList != null && ReferenceEquals(List, seenList) && string.Equals(Title, seenTitle, StringComparison.Ordinal)
          && HasTitle == seenHasTitle && fold == seenFold && modNames == seenNames && size == seenSize
          && opacity == seenOpacity && words == seenWords && key == seenKey && titleColor == seenTitleColor
          && keyLook == seenKeyLook && room == seenRoom) return null;
      seenKeyLook = keyLook;
      seenRoom = room;
      seenList = List;
      seenTitle = Title;
      seenHasTitle = HasTitle;
      seenFold = fold;
      seenNames = modNames;
      seenSize = size;
      seenOpacity = opacity;
      seenWords = words;
      seenKey = key;
      seenTitleColor = titleColor;
      return PanelShows(this, fold);
    }

    /// <summary>
    /// Clearing the list's reference forces the next ShowsIfChanged to return a new look.
    /// </summary>
    internal void Unseen() => seenList = null;
    internal bool Showing => Go != null && Go.activeSelf;
    internal void Hide() {
      if (Go != null && Go.activeSelf) Go.SetActive(false);
      Placed = false;
    }
    internal void Forget() {
      if (Go != null) GameObject.Destroy(Go);
      Go = null;
      Shows = null;
      Unseen();
      Placed = false;
      // The room is reset to the values it starts with, so that the first fold after forgetting is
      // not limited by a screen that has since changed.
      RoomLines = int.MaxValue;
      RoomColumns = 2;
      List = new();
    }

    /// The room above the first line.
    internal float Top => HasTitle ? 34f : 12f;
  }

  /// Places a panel under the panel above it, or else under the visible status
  /// effects.
  static void PlacePanel(HintPanel panel, HintPanel above) {
    var effects = Hud.instance != null ? Hud.instance.m_statusEffectListRoot : null;
    var parent = panel.Go.transform.parent;
    if (effects == null || parent == null) return;
    float bottom, right, gap;
    if (above != null && above.Go != null && above.Go.transform.parent == parent) {
      var lifted = above.Go.transform.localPosition;
      bottom = lifted.y - above.Height * above.Go.transform.localScale.y;
      right = lifted.x;
      gap = Settings.HintsPanelsGap.Value;
    } else {
      EffectsCorner(effects, parent, out bottom, out right);
      gap = Settings.HintsGap.Value;
    }
    WorkOut(panel, effects, bottom, right, gap);
  }

  /// Fits the panel on the screen below the given edge: how many lines and
  /// columns fit, a smaller scale where it would run off the bottom, and a
  /// glide to its new height where the settings ask for one.
  static void WorkOut(HintPanel panel, RectTransform effects, float bottom, float right, float gap) {
    bottom -= gap;
    var scale = SizeScale();
    var area = ScreenArea(effects.parent);
    // The room is measured in the panel's own units at its normal scale, and it feeds the fold the
    // next time the panel is shown. So a change in the room takes effect a frame after placing.
    panel.RoomLines = Hints.LinesThatFit(bottom - (area.yMin + Pad), scale, panel.Top + Pad, RowHeight);
    panel.RoomColumns = Hints.ColumnsThatFit(
      (Mathf.Min(right, area.xMax - Pad) - (area.xMin + Pad)) / scale - 2 * Pad, panel.RowWidth, ColumnGap);
    var fit = bottom - (area.yMin + Pad);
    var need = panel.Height * scale;
    // The panel never shrinks below 60% of its scale. If it still does not fit, line 659 pushes it
    // up so that its bottom stays on screen.
    var shrunk = need > fit && panel.Height > 0f ? Mathf.Max(scale * 0.6f, fit / panel.Height) : scale;
    if (!Mathf.Approximately(panel.Go.transform.localScale.x, shrunk))
      panel.Go.transform.localScale = new Vector3(shrunk, shrunk, 1f);
    bottom = Mathf.Max(bottom, area.yMin + Pad + panel.Height * shrunk);
    // The right edge stays at least one panel width from the left of the screen and never goes
    // past the right edge.
    var rightEdge = Mathf.Min(Mathf.Max(right, area.xMin + Pad + panel.Width * shrunk), area.xMax - Pad);
    if (!panel.Placed || !Settings.HintsGlide.Value) {
      panel.Y = bottom;
      panel.Placed = true;
    } else {
      // The glide is smoothed by frame time and does not depend on the frame rate. With a gap of
      // 0.05 or less, it snaps to the target.
      panel.Y = Mathf.Lerp(panel.Y, bottom, 1f - Mathf.Exp(-14f * Time.unscaledDeltaTime));
      if (Mathf.Abs(panel.Y - bottom) < 0.05f) panel.Y = bottom;
    }
    var at = new Vector3(rightEdge, panel.Y, 0f);
    if (panel.Go.transform.localPosition != at) panel.Go.transform.localPosition = at;
  }

  /// The root canvas's bounds in the given space's own coordinates.
  static Rect ScreenArea(Transform space) {
    var root = space.GetComponentInParent<Canvas>()?.rootCanvas;
    if (root == null) {
      var rect = space as RectTransform;
      return rect != null
        ? rect.rect
        : new Rect(-Screen.width / 2f, -Screen.height / 2f, Screen.width, Screen.height);
    }
    ((RectTransform)root.transform).GetWorldCorners(corners);
    var a = space.InverseTransformPoint(corners[0]);
    var b = space.InverseTransformPoint(corners[2]);
    return Rect.MinMaxRect(Mathf.Min(a.x, b.x), Mathf.Min(a.y, b.y), Mathf.Max(a.x, b.x), Mathf.Max(a.y, b.y));
  }

  /// The lowest and right-most point of every graphic in the active status
  /// effects, in the parent's coordinates; the effects' own position where
  /// none is active.
  static void EffectsCorner(RectTransform effects, Transform parent, out float bottom, out float right) {
    // float.MaxValue is the mark for "no active graphic found", and it is checked below.
    bottom = float.MaxValue;
    right = float.MinValue;
    for (var i = 0; i < effects.childCount; i++) {
      var icon = effects.GetChild(i);
      if (!icon.gameObject.activeSelf) continue;
      // rects is reused for every icon, so no new list is made each frame. Only objects that are
      // active in the hierarchy are collected.
      icon.GetComponentsInChildren(false, rects);
      foreach (var rect in rects)
      {
        if (rect.GetComponent<Graphic>() == null) continue;
        rect.GetWorldCorners(corners);
        foreach (var corner in corners)
        {
          var point = parent.InverseTransformPoint(corner);
          bottom = Mathf.Min(bottom, point.y);
          right = Mathf.Max(right, point.x);
        }
      }
    }
    if (bottom == float.MaxValue) {
      var point = parent.InverseTransformPoint(effects.position);
      bottom = point.y;
      right = point.x;
    }
  }

  static float nextGameHintsLook;
  static bool gameHintsOn = true;
  /// The game's own key hints setting, read again once a second.
  static bool GamesHintsOn() {
    if (Time.unscaledTime >= nextGameHintsLook) {
      nextGameHintsLook = Time.unscaledTime + 1f;
      // The game's preference is read at most once a second, not in every frame. It counts as on
      // unless it is stored as something other than 1.
      gameHintsOn = PlatformPrefs.GetInt("KeyHints", 1) == 1;
    }
    return gameHintsOn;
  }

  static float SizeScale() => Settings.HintsSize.Value == HintSize.Small ? 0.8f
    : Settings.HintsSize.Value == HintSize.Large ? 1.25f : 1f;

  // What the bar's text was last worked out from.
  static List<Hint> barSeenList;
  static bool barSeenNames;
  static float barSeenWidth;
  static string barText;

  /// The bar beside the game's own key hints: a copy of the game's hint row per
  /// hint, its words replaced and a cap per key, broken into lines that fit the
  /// width the settings allow. False where the game has no row to copy.
  static bool BuildBar(Transform hints) {
    var buildLine = Template();
    if (buildLine == null) return false;
    bar = new GameObject("SpareKeys_GameHintsLine", typeof(RectTransform));
    bar.transform.SetParent(hints, false);
    var mount = (RectTransform)bar.transform;
    mount.anchorMin = mount.anchorMax = new Vector2(0.5f, 0f);
    mount.pivot = new Vector2(0.5f, 0f);
    var stack = bar.AddComponent<VerticalLayoutGroup>();
    stack.childAlignment = TextAnchor.LowerCenter;
    stack.spacing = 4f;
    stack.childControlWidth = stack.childControlHeight = true;
    stack.childForceExpandWidth = stack.childForceExpandHeight = false;
    // The first line is kept at the bottom, next to the game's hints, and further lines stack
    // above it.
    stack.reverseArrangement = true;  // the first line lowest
    var fit = bar.AddComponent<ContentSizeFitter>();
    fit.horizontalFit = fit.verticalFit = ContentSizeFitter.FitMode.PreferredSize;
    // The game's own spacing between hints is used where its row has a layout group, and 16
    // otherwise.
    var hintGap = buildLine.transform.parent.GetComponent<HorizontalLayoutGroup>()?.spacing ?? 16f;
    var wordsGray = "#a69f8f";
    var row = Line(bar.transform, hintGap);

    List<RectTransform> rows = new();
    foreach (var hint in barList)
    {
      var copy = UnityEngine.Object.Instantiate(buildLine, row.transform);
      copy.name = "SpareKeys_Hint";
      copy.SetActive(true);
      foreach (var localize in copy.GetComponentsInChildren<Localize>(true))
        UnityEngine.Object.DestroyImmediate(localize);
      // The first cap uses the row's own key picture, the rest copy it.
      var keyboard = copy.transform.GetChild(1);

      // Only the label and the first key are kept. Children are destroyed from the last one down,
      // so the index of every child still to be removed stays the same.
      for (var i = copy.transform.childCount - 1; i >= 2; i--)
        UnityEngine.Object.DestroyImmediate(copy.transform.GetChild(i).gameObject);
      var plate = copy.transform.GetChild(0).GetComponent<TextMeshProUGUI>();
      plate.text = WordsText(hint, wordsGray);
      Widen(plate.gameObject, plate.GetPreferredValues(plate.text).x + 6f);
      var caps = Hints.Caps(hint.Combo);
      for (var i = 0; i < caps.Count; i++)
      {
        // The first cap reuses the copied row's own key, and each later cap is a new copy of it,
        // so every cap has the same picture, border and layout group.
        var pad = i == 0 ? keyboard : UnityEngine.Object.Instantiate(keyboard.gameObject, copy.transform).transform;
        var text = pad.GetChild(0).GetComponent<TextMeshProUGUI>();
        var caption = caps[i].Right ? "<size=70%>R</size> " + caps[i].Text : caps[i].Text;
        text.richText = true;
        text.text = caption;
        var border = BorderOf(pad.GetComponent<UnityEngine.UI.Image>());
        var inset = CapRoom.Side(Mathf.Max(border.x, border.z), KeyRoom);
        var margin = text.margin;
        // The margins on the left and right are cleared, and the room at the sides comes from the
        // layout group's padding or from CapRoom.Width. If the margins stayed, that room would be
        // counted twice.
        text.margin = new Vector4(0f, margin.y, 0f, margin.w);
        text.horizontalAlignment = HorizontalAlignmentOptions.Center;
        var group = pad.GetComponent<HorizontalOrVerticalLayoutGroup>();
        if (group != null)
        {
          group.padding.left = group.padding.right = Mathf.CeilToInt(inset);
        }
        else
        {
          // No layout group on the cap: the text stretches across it.
          var rect = text.rectTransform;
          rect.anchorMin = new Vector2(0f, rect.anchorMin.y);
          rect.anchorMax = new Vector2(1f, rect.anchorMax.y);
          rect.offsetMin = new Vector2(0f, rect.offsetMin.y);
          rect.offsetMax = new Vector2(0f, rect.offsetMax.y);
        }
        Widen(pad.gameObject, CapRoom.Width(text.GetPreferredValues(caption).x,
          border.x, border.z, KeyRoom, 0f));
      }
      rows.Add((RectTransform)copy.transform);
    }
    // The layout is rebuilt before any widths are measured. Without it, LayoutUtility would return
    // the sizes from before the words and caps were changed.
    LayoutRebuilder.ForceRebuildLayoutImmediate(mount);

    // Hints that do not fit the available width move to new lines, in order;
    // the first hint that works anywhere starts a line of its own.
    var available = Widest(mount);
    var holding = 0f;
    var current = row.transform;
    List<KeyValuePair<RectTransform, Transform>> moves = new();
    for (var i = 0; i < rows.Count; i++)
    {
      var r = rows[i];
      var w = LayoutUtility.GetPreferredWidth(r);
      // A line break is forced where the general keys begin, after the tool's own keys. The break
      // only happens when the line already holds something, so the first hint never leaves its
      // line empty.
      var cut = barList[i].Anywhere && i > 0 && !barList[i - 1].Anywhere;
      // A hint wider than the whole width still goes on a line by itself, because holding is zero
      // there. It is never moved onto an empty line that would stay empty.
      if (holding > 0 && (cut || holding + hintGap + w > available))
      {
        current = Line(bar.transform, hintGap).transform;
        holding = 0f;
      }
      holding += (holding > 0 ? hintGap : 0f) + w;
      // Moves are collected first and made after the loop. Reparenting during the loop would
      // change row.transform's children while the widths are still being read.
      if (current != row.transform) moves.Add(new KeyValuePair<RectTransform, Transform>(r, current));
    }
    foreach (var move in moves) move.Key.SetParent(move.Value, false);
    DisplayOnly(bar);
    // The layout is rebuilt a second time, after the moves, so that the new lines are measured and
    // stacked in the same frame.
    LayoutRebuilder.ForceRebuildLayoutImmediate(mount);
    return true;
  }

  /// One line of the bar: its hints side by side, centred.
  static GameObject Line(Transform parent, float spacing) {
    var line = new GameObject("SpareKeys_GameHintsRow", typeof(RectTransform));
    line.transform.SetParent(parent, false);
    var stack = line.AddComponent<HorizontalLayoutGroup>();
    stack.childAlignment = TextAnchor.MiddleCenter;
    stack.spacing = spacing;
    stack.childControlWidth = stack.childControlHeight = true;
    stack.childForceExpandWidth = stack.childForceExpandHeight = false;
    return line;
  }

  /// The widest a line of the bar may be: the settings' share of the screen's
  /// width, in the bar's own units.
  static float Widest(RectTransform rect) {
    var root = rect.GetComponentInParent<Canvas>()?.rootCanvas;
    var display = root != null ? (RectTransform)root.transform : null;
    // The width of the root canvas is used in world units, or the screen's pixels when there is no
    // canvas. Dividing by the bar's scale turns it into the bar's units. The scale is kept above
    // zero so the division is never by zero.
    var screen = display != null ? display.rect.width * display.lossyScale.x : Screen.width;
    var scale = Mathf.Max(0.0001f, rect.lossyScale.x);
    return (screen / scale) * Settings.HintsLineWidth.Value;
  }

  /// Makes a thing at least the given width, through its layout element where
  /// it has one and its own size.
  static void Widen(GameObject thing, float width) {
    var sizing = thing.GetComponent<LayoutElement>();
    if (sizing != null) {
      sizing.preferredWidth = Mathf.Max(sizing.preferredWidth, width);
      sizing.minWidth = Mathf.Max(sizing.minWidth, 0f);
    }
    var rect = (RectTransform)thing.transform;
    if (rect.sizeDelta.x < width) rect.sizeDelta = new Vector2(width, rect.sizeDelta.y);
  }

  /// Moves the bar above the game's own hints that are showing, or else above
  /// where the build hints sit.
  static void PlaceBar() {
    var hints = KeyHints.instance;
    if (hints == null) return;
    RectTransform mount = null;
    groups[0] = hints.m_buildHints;
    groups[1] = hints.m_combatHints;
    groups[2] = hints.m_fishingHints;
    groups[3] = hints.m_radialHints;
    foreach (var group in groups) {
      if (group != null && group.activeInHierarchy) {
        var inside = group.transform.Find("Keyboard");
        mount = (inside != null && inside.gameObject.activeInHierarchy ? inside : group.transform) as RectTransform;
        break;
      }
    }
    // twoLines holds only when one of the game's hint groups is active. The bar then goes above
    // that group's top. Otherwise it goes above the bottom of the hidden build hints.
    var twoLines = mount != null;
    if (mount == null && hints.m_buildHints != null) {
      var inside = hints.m_buildHints.transform.Find("Keyboard");
      mount = (inside != null ? inside : hints.m_buildHints.transform) as RectTransform;
    }
    if (mount == null) return;
    mount.GetWorldCorners(corners);
    var x = (corners[0].x + corners[2].x) / 2f;
    // Above the top of the game's hints where they show, above their bottom otherwise.
    var top = twoLines ? corners[1].y : corners[0].y;
    // The gap is set in the bar's units and turned into world units, because the position is set
    // in world space.
    var gap = Settings.HintsLineGap.Value * bar.transform.lossyScale.y;
    var at = new Vector3(x, top + gap, bar.transform.position.z);
    if (bar.transform.position != at) bar.transform.position = at;
  }

  static readonly GameObject[] groups = new GameObject[4];

  /// Makes a thing display only: nothing in it takes clicks or focus, and it
  /// stays out of its parent's layout.
  static void DisplayOnly(GameObject thing) {
    foreach (var graphic in thing.GetComponentsInChildren<Graphic>(true)) graphic.raycastTarget = false;
    foreach (var selectable in thing.GetComponentsInChildren<Selectable>(true)) selectable.interactable = false;
    var canvasGroup = thing.GetComponent<CanvasGroup>();
    if (canvasGroup == null) canvasGroup = thing.AddComponent<CanvasGroup>();
    canvasGroup.blocksRaycasts = false;
    canvasGroup.interactable = false;
    var sizing = thing.GetComponent<LayoutElement>();
    if (sizing == null) sizing = thing.AddComponent<LayoutElement>();
    // ignoreLayout keeps the game's own layout groups from moving or sizing what is placed here.
    sizing.ignoreLayout = true;
  }

  /// The game's hint row to copy: the build hints' "Copy" row where it has the
  /// shape of a hint row, or else the first row there that has it; null where
  /// there is none.
  static GameObject Template() {
    var frame = KeyHints.instance.m_buildHints != null
      ? KeyHints.instance.m_buildHints.transform.Find("Keyboard") : null;
    if (frame == null) return null;
    var clipboard = frame.Find("Copy");
    if (clipboard != null && IsHintRow(clipboard)) return clipboard.gameObject;
    foreach (Transform row in frame)
      if (IsHintRow(row)) return row.gameObject;
    return null;
  }

  /// A label first, then a key with a label of its own.
  static bool IsHintRow(Transform row) =>
    row.childCount >= 2 && row.GetChild(0).GetComponent<TextMeshProUGUI>() != null
    && row.GetChild(1).childCount >= 1
    && row.GetChild(1).GetChild(0).GetComponent<TextMeshProUGUI>() != null;
}
