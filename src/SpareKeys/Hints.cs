/*
 * Builds the on-screen key hints and decides which to show. The static constructor fills a table
 * of lines. Each line ties a module's setting or a game button to its wording, the tools it
 * applies to and a condition for showing it. Candidates merges that table with the bound key uses
 * into Candidate records. Pick and General then filter those for the held tool and current screen,
 * sort them and remove duplicates. CapAnywhere, WithHeading and Fold trim the result, add headings
 * and split it into columns, with LinesThatFit, FoldLines and ColumnsThatFit supplying the sizes.
 * A semicolon- or line-separated left-out list is parsed by ReadLeftOut and edited by Toggle, and
 * Caps and ShortName turn a combo into key-cap text.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace SpareKeys {
  internal static class Hints {
    /// <summary>
    /// The hint table, filled once by the static constructor. A line's index becomes
    /// Candidate.Order, so the order of the Add calls is the order hints appear in.
    /// </summary>
    private static readonly List<Line> lines = new List<Line>();
    /// <summary>
    /// The tools used by a button line that has no Tools function, and by the LastOneKey line.
    /// </summary>
    private static readonly HintTool[] BuildTools = { HintTool.Hammer, HintTool.Hoe, HintTool.Cultivator, HintTool.ServingTray, HintTool.OtherBuildTool };

    /// <summary>
    /// Title puts the tool's name in {0} and the lowercased name in {1}.
    /// </summary>
    internal const string DefaultTitle = "{0} keybindings";
    internal const string DefaultGeneralTitle = "General keybindings";
    internal const string RightMark = "R";

    /// <summary>
    /// A null counts means the line always shows. A null tools means Candidates takes the tools
    /// from the use's Place instead.
    /// </summary>
    private static void Add(string module, string key, Func<ValueOf, HintTool, string> words, Func<ValueOf, bool> counts = null, Func<ValueOf, HintTool[]> tools = null) {
      lines.Add(new Line { Module = module, Key = key, Words = words, Counts = counts, Tools = tools });
    }

    /// <summary>
    /// Gives the same wording whatever the settings or tool are.
    /// </summary>
    private static void Add(string module, string key, string words, Func<ValueOf, bool> counts = null, Func<ValueOf, HintTool[]> tools = null) {
      Add(module, key, (value, tool) => words, counts, tools);
    }

    /// <summary>
    /// Reads a setting through ValueOf and compares it ignoring case. A null setting never equals
    /// the non-null wanted text, so a missing setting reads as false.
    /// </summary>
    private static bool Is(ValueOf value, string key, string wanted) {
      return string.Equals(value(key), wanted, StringComparison.OrdinalIgnoreCase);
    }

    static Hints() {
      Func<ValueOf, bool> handyman = value => Is(value, "RPicksRepair", "true");
      // The hammer always gets the hint, and the others are added by settings. For example,
      // Tools=EveryToolWithRepair and ServingTrayRemove=true give Hammer, OtherBuildTool and
      // ServingTray.
      Func<ValueOf, HintTool[]> repairTools = value => {
        var tools = new List<HintTool> { HintTool.Hammer };
        if (Is(value, "Tools", "EveryToolWithRepair")) {
          tools.Add(HintTool.OtherBuildTool);
        }
        if (Is(value, "ServingTrayRemove", "true")) {
          tools.Add(HintTool.ServingTray);
        }
        return tools.ToArray();
      };
      // The same key removes things on the serving tray and repairs on every other tool.
      Func<ValueOf, HintTool, string> repairWords = (value, tool) => tool == HintTool.ServingTray ? "Remove mode" : "Repair mode";

      // A button line: its combo comes from the game's Hide binding through buttonKey in the
      // second pass of Candidates. It shows only when RPicksRepair is on and Key is set to
      // GameHideKey.
      lines.Add(new Line {
        Module = "Handyman",
        Button = "Hide",
        Words = repairWords,
        Tools = repairTools,
        Counts = value => handyman(value) && Is(value, "Key", "GameHideKey")
      });
      // The same wording on the module's own key setting, which needs only RPicksRepair on.
      Add("Handyman", "OwnKey", repairWords, handyman, repairTools);

      // The wording follows LastOneWorks, and anything other than HoldOnly or TapOnly falls
      // through to the tap-or-hold text. The line shows only with LastOneBuilding on, on every
      // build tool.
      Add("Craft from Chests", "LastOneKey",
        (value, tool) => Is(value, "LastOneWorks", "HoldOnly") ? "Hold: use chests' last ones"
          : Is(value, "LastOneWorks", "TapOnly") ? "Use chests' last ones (on/off)"
          : "Use chests' last ones (tap or hold)",
        value => Is(value, "LastOneBuilding", "true"),
        value => BuildTools);
      Add("Craft from Chests", "LastOneHeldKey", "Hold: use chests' last ones", value => Is(value, "LastOneBuilding", "true"));

      // With KeyMode=Always the line does not count, so no hint is shown.
      Add("Grounded", "Key",
        (value, tool) => Is(value, "KeyMode", "Toggle") ? "Lay pieces on the floor (on/off)" : "Hold: lay pieces on the floor",
        value => !Is(value, "KeyMode", "Always"),
        value => new[] { HintTool.Hammer, HintTool.OtherBuildTool });

      Add("Terraformer", "RadiusKey", "Hold + wheel: the tool's size");
      Add("Terraformer", "WidthKey", "Hold + wheel: a square tool's width");
      Add("Terraformer", "SharpnessKey", "Hold + wheel: the tool's sharpness");
      // The local to is declared inside the loop body, so each of the three lambdas reads its own
      // FlattenKeyNTo setting. Capturing n would leave all three reading the last value.
      for (int n = 1; n <= 3; n++) {
        string to = "FlattenKey" + n + "To";
        Add("Terraformer", "FlattenKey" + n, (value, tool) => "Hold: flatten to " + FlattenWords(value(to)));
      }
      Add("Terraformer", "PaintOnlyKey", (value, tool) => Is(value, "PaintOnlyMode", "Toggle") ? "Paint only (on/off)" : "Hold: paint only");
      Add("Terraformer", "UndoKey", "Undo the last stroke");
      Add("Terraformer", "ResetKey", "Reset the tool's size and shape");
      Add("Terraformer", "StraightenKey", "Straighten a square tool");
      Add("Terraformer", "TreePreviewKey", (value, tool) => Is(value, "TreePreviewMode", "Toggle") ? "Show the grown tree (on/off)" : "Hold: show the grown tree");
      Add("Terraformer", "PreviousTreeKey", "Previous grown tree");
      Add("Terraformer", "NextTreeKey", "Next grown tree");

      Add("House Trained", "RideOffKey", "Get off");
      Add("House Trained", "RidePowerKey", "Forsaken power");
      // These button names go into Key, not Button. They match uses whose Detail is the button
      // name, and a hint is dropped when its ride setting is Nothing.
      var rideButtons = new (string Button, string Setting)[] {
        ("Attack", "RideLeft"),
        ("Block", "RideRight"),
        ("SecondaryAttack", "RideMiddle"),
        ("Jump", "RideSpace")
      };
      foreach (var (button, setting) in rideButtons) {
        // Each foreach iteration gets fresh button and setting variables, so every lambda keeps
        // its own setting key.
        Add("House Trained", button, (value, tool) => MountWords(value(setting)), value => !Is(value, setting, "Nothing"));
      }
      Add("House Trained", "Use", "Use what you point at");
      Add("House Trained", "Inventory", "Inventory and the saddle bag");
      Add("House Trained", "SicKey", "Attack, or call them back");
      Add("House Trained", "PatrolKey", "Patrol, or stay");

      Add("Add to Cart", "OpenKey", "Open Add to Cart");
      Add("Craft from Chests", "ToggleKey", "Craft from Chests (on/off)");
      Add("Hoarstone", "ShowKey", "Settlement outlines (on/off)");
      Add("Outfitter", "WindowKey", "Open Outfitter");
      Add("StoreStash", "QuickStackKey", "Quick stack to chests nearby");
      Add("StoreStash", "PersonalKey", "Quick stack to your personal chests");
      Add("StoreStash", "OverflowKey", "Tidy chests set up alike");
      Add("Use Case", "Key", "Use Case's panel (on/off)");
      Add("Use Case", "PinKey", "Pin Use Case's panel");
      Add("Spare Keys", "OpenKey", "Open the key map");
      Add("Spare Keys", "HintsGeneralHideKey", "Hide or show the general keybindings");
      Add("Spare Keys", "HintsHideKey", "Hide or show the key hints");
    }

    /// <summary>
    /// Turns the four known ride actions into wording. Any other value passes through as it is, and
    /// null becomes empty text.
    /// </summary>
    private static string MountWords(string value) {
      switch (value ?? string.Empty) {
        case "FirstAttack":
          return "Mount's first attack";
        case "SecondAttack":
          return "Mount's second attack";
        case "ThirdAttack":
          return "Mount's third attack";
        case "Jump":
          return "Mount's jump";
      }
      return value ?? string.Empty;
    }

    /// <summary>
    /// Any value not listed, including null, is worded as another height.
    /// </summary>
    private static string FlattenWords(string value) {
      switch (value ?? string.Empty) {
        case "Feet":
          return "your feet";
        case "Pointed":
          return "where you point";
        case "Lowest":
          return "the lowest point";
        case "Highest":
          return "the highest point";
        case "Median":
          return "the median";
        case "Average":
          return "the average";
        default:
          return "another height";
      }
    }

    /// <summary>
    /// Runs two passes. The first keeps bound, switched-on pack uses whose module is on or works
    /// while off, and that module must not be reported as stopped. Each use takes its wording,
    /// condition and tools from the first table line with the same module and key. The second pass
    /// adds table lines keyed to game buttons. Uses that match no line get Order lines.Count, so
    /// they sort after every table line.
    /// </summary>
    internal static List<Candidate> Candidates(IEnumerable<Use> uses, Func<string, string, string> value, Func<string, bool> moduleOn, Func<string, Combo> buttonKey, Func<string, bool> moduleStopped = null) {
      var result = new List<Candidate>();
      foreach (Use use in uses ?? Enumerable.Empty<Use>()) {
        if (use == null || use.Kind == UseKind.PackFixed || !use.OwnerId.StartsWith("pack:", StringComparison.Ordinal) || use.SwitchedOff || use.Combo.IsNone) {
          continue;
        }
        string module = use.Owner;
        bool worksWhileOff = ModKeys.WorksWhileOff(module, use.Detail) && (moduleStopped == null || !moduleStopped(module));
        if (!moduleOn(module) && !worksWhileOff) {
          continue;
        }
        // Binds the module, so a line's lambdas read that module's settings.
        ValueOf values = key => value(module, key);
        // l.Key != null keeps button lines out of this match, and FindIndex takes the first line
        // that fits.
        int index = lines.FindIndex(l => l.Key != null && l.Module == module && l.Key == use.Detail);
        Line line = index >= 0 ? lines[index] : null;
        if (line?.Counts != null && !line.Counts(values)) {
          continue;
        }
        // With no line tools, the tools come from the hand names of the use's Place (see ToolsOf).
        HintTool[] tools = line?.Tools != null ? line.Tools(values) : ToolsOf(use.Place);
        // An empty tool list means the hint is not tied to a tool. It is kept only if the use is
        // Known and its Place has a way needing no hand, target or special screen.
        bool anywhere = tools.Length == 0;
        if (anywhere && !(use.Known && WorksAnywhere(use.Place))) {
          continue;
        }
        // Falls back to the setting key when the use has no readable name.
        string name = string.IsNullOrEmpty(use.What) ? use.Detail : use.What;
        result.Add(new Candidate {
          Module = module,
          Setting = use.Detail,
          Name = name,
          Combo = use.Combo,
          Place = use.Place,
          Tools = tools,
          Words = line != null ? (Func<HintTool, string>)(tool => line.Words(values, tool)) : tool => name,
          Order = index >= 0 ? index : lines.Count,
          Anywhere = anywhere
        });
      }

      // Button lines need the module on: the works-while-off exception of the first pass does not
      // apply here. An unbound button drops the line.
      for (int i = 0; i < lines.Count; i++) {
        Line line = lines[i];
        if (line.Button == null || !moduleOn(line.Module)) {
          continue;
        }
        ValueOf values = key => value(line.Module, key);
        Combo combo = buttonKey(line.Button);
        if (combo.IsNone) {
          continue;
        }
        if (line.Counts != null && !line.Counts(values)) {
          continue;
        }
        HintTool[] tools = line.Tools != null ? line.Tools(values) : BuildTools;
        // Place stays null, which WorksOn treats as working on every screen. Anywhere is left
        // false, so these appear only with their tools.
        result.Add(new Candidate {
          Module = line.Module,
          Setting = line.Button,
          Name = line.Button,
          Combo = combo,
          Place = null,
          Tools = tools,
          Words = tool => line.Words(values, tool),
          Order = i
        });
      }
      return result;
    }

    /// <summary>
    /// Writes one pipe-separated line per candidate. It calls Words for each listed tool, and with
    /// HintTool.None after "*=" for anywhere candidates, so the text also carries the wording
    /// produced by the current settings.
    /// </summary>
    internal static string Describe(IEnumerable<Candidate> candidates) {
      var text = new StringBuilder();
      foreach (Candidate c in candidates ?? Enumerable.Empty<Candidate>()) {
        text.Append(c.Module).Append('|').Append(c.Setting).Append('|')
          .Append(c.Combo.Main).Append(',').Append(string.Join<int>(",", c.Combo.Mods)).Append('|')
          .Append(c.Place?.Signature ?? "-").Append('|')
          .Append(c.Order).Append('|')
          .Append(c.Anywhere);
        foreach (HintTool tool in c.Tools) {
          text.Append('|').Append((int)tool).Append('=').Append(c.Words(tool));
        }
        if (c.Anywhere) {
          text.Append("|*=").Append(c.Words(HintTool.None));
        }
        text.Append('\n');
      }
      return text.ToString();
    }

    /// <summary>
    /// These names are matched, ignoring case, against a Place's hand entries. A generic name such
    /// as "a build tool" makes a place match every build tool, while "a terrain tool" matches only
    /// the hoe and cultivator. None gives no names, so it is never matched.
    /// </summary>
    private static string[] NamesFor(HintTool tool) {
      switch (tool) {
        case HintTool.Hammer:
          return new[] { "the hammer", "a build tool" };
        case HintTool.Hoe:
          return new[] { "the hoe", "a terrain tool", "a build tool" };
        case HintTool.Cultivator:
          return new[] { "the cultivator", "a terrain tool", "a build tool" };
        case HintTool.ServingTray:
          return new[] { "the serving tray", "a build tool" };
        case HintTool.OtherBuildTool:
          return new[] { "another mod's build tool", "a build tool" };
        case HintTool.Riding:
          return new[] { "riding" };
        default:
          return new string[0];
      }
    }

    /// <summary>
    /// Walks the enum values in declared order, and a tool is kept when any way of the place names
    /// it. A null place gives an empty list, which Candidates treats as anywhere.
    /// </summary>
    internal static HintTool[] ToolsOf(Place place) {
      if (place == null) {
        return new HintTool[0];
      }
      var tools = new List<HintTool>();
      foreach (HintTool tool in Enum.GetValues(typeof(HintTool))) {
        string[] names = NamesFor(tool);
        if (names.Length != 0 && place.Ways.Any(way => way.Hand.Any(hand => names.Contains(hand, StringComparer.OrdinalIgnoreCase)))) {
          tools.Add(tool);
        }
      }
      return tools.ToArray();
    }

    /// <summary>
    /// Every screen is in the world, and any screen not listed counts as walking about.
    /// </summary>
    internal static KeyScreen ScreenOf(HintScreen screen) {
      switch (screen) {
        case HintScreen.RadialMenu:
          return new KeyScreen(Where.World, "the radial menu");
        case HintScreen.BuildMenu:
          return new KeyScreen(Where.World, "the build menu");
      }
      return new KeyScreen(Where.World, "walking about");
    }

    /// <summary>
    /// A null place works on every screen. Otherwise one of its ways must list a screen that meets
    /// the current one.
    /// </summary>
    internal static bool WorksOn(Place place, HintScreen screen) {
      if (place == null) {
        return true;
      }
      KeyScreen now = ScreenOf(screen);
      return place.Ways.Any(way => way.Screens.Any(each => KeyScreen.Meet(each, now)));
    }

    /// <summary>
    /// With no tool in hand there is no tool panel, so the list is empty.
    /// </summary>
    internal static List<Hint> Pick(IEnumerable<Candidate> candidates, HintTool tool, HintScreen screen, bool gamepadInUse, HintGamepad gamepad, bool anywhereToo = false, bool byScreen = true, Func<Candidate, bool> leftOut = null) {
      if (tool == HintTool.None) {
        return new List<Hint>();
      }
      return Select(candidates, tool, screen, gamepadInUse, gamepad, true, anywhereToo, byScreen, leftOut);
    }

    /// <summary>
    /// Tool keys are switched off and the tool is None, so only anywhere candidates pass, and they
    /// are worded for HintTool.None.
    /// </summary>
    internal static List<Hint> General(IEnumerable<Candidate> candidates, HintScreen screen, bool gamepadInUse, HintGamepad gamepad, bool byScreen = true, Func<Candidate, bool> leftOut = null) {
      return Select(candidates, HintTool.None, screen, gamepadInUse, gamepad, false, true, byScreen, leftOut);
    }

    /// <summary>
    /// The left-out filter applies only to anywhere candidates. A tool candidate needs the held
    /// tool in its Tools list.
    /// </summary>
    private static List<Hint> Select(IEnumerable<Candidate> candidates, HintTool tool, HintScreen screen, bool gamepadInUse, HintGamepad gamepad, bool toolsKeys, bool anywhereToo, bool byScreen, Func<Candidate, bool> leftOut) {
      var hints = new List<Hint>();
      // The gamepad setting Hide shows nothing while a gamepad is in use.
      if (gamepadInUse && gamepad == HintGamepad.Hide) {
        return hints;
      }
      foreach (Candidate c in candidates ?? Enumerable.Empty<Candidate>()) {
        bool wanted = c.Anywhere
          ? anywhereToo && (leftOut == null || !leftOut(c))
          : toolsKeys && c.Tools.Contains(tool);
        if (!wanted) {
          continue;
        }
        if (byScreen && !WorksOn(c.Place, screen)) {
          continue;
        }
        var hint = new Hint {
          Module = c.Module,
          Setting = c.Setting,
          Combo = c.Combo,
          Words = c.Words(tool),
          Order = c.Order,
          Anywhere = c.Anywhere
        };
        // With GamepadButtonsOnly and a gamepad in use, a hint is dropped unless its combo can be
        // pressed on the gamepad.
        if (!gamepadInUse || gamepad != HintGamepad.GamepadButtonsOnly || hint.OnGamepad) {
          hints.Add(hint);
        }
      }
      // Tool hints come before anywhere hints (false sorts first), then table order, module and
      // wording. GroupBy keeps groups in order of first appearance, so taking each group's first
      // hint removes later hints with the same keys and wording.
      return hints
        .OrderBy(hint => hint.Anywhere)
        .ThenBy(hint => hint.Order)
        .ThenBy(hint => hint.Module, StringComparer.OrdinalIgnoreCase)
        .ThenBy(hint => hint.Words, StringComparer.OrdinalIgnoreCase)
        .GroupBy(hint => hint.Keys + "\n" + hint.Words)
        .Select(group => group.First())
        .ToList();
    }

    /// <summary>
    /// True only for a way that needs no item in hand and no target, on a screen that meets the
    /// world with no named screen.
    /// </summary>
    internal static bool WorksAnywhere(Place place) {
      if (place == null) {
        return false;
      }
      return place.Ways.Any(way => way.Hand.Length == 0 && way.Target.Length == 0
        && way.Screens.Any(screen => KeyScreen.Meet(screen, new KeyScreen(Where.World, null))));
    }

    /// <summary>
    /// Puts the heading just before the first anywhere hint, or nowhere when there are none. A
    /// positive hidden adds an "and N more" line at the end, flagged More so Fold leaves it in
    /// place.
    /// </summary>
    internal static List<Hint> WithHeading(IList<Hint> hints, string heading, int hidden = 0) {
      var result = new List<Hint>(hints ?? new List<Hint>());
      int first = result.FindIndex(hint => hint.Anywhere);
      if (first >= 0 && heading != null) {
        result.Insert(first, new Hint { Heading = true, Anywhere = true, Words = heading, Combo = Combo.None });
      }
      if (hidden > 0) {
        result.Add(new Hint { Heading = true, More = true, Anywhere = true, Words = string.Format("and {0} more", hidden), Combo = Combo.None });
      }
      return result;
    }

    /// <summary>
    /// Keeps every tool hint and the first most anywhere hints, and counts the rest in hidden. A
    /// most of 0 or less sets no cap, and ++anywhere only runs once both earlier tests pass. For
    /// example, most=2 with five anywhere hints leaves three hidden.
    /// </summary>
    internal static List<Hint> CapAnywhere(IList<Hint> hints, int most, out int hidden) {
      hidden = 0;
      var result = new List<Hint>();
      int anywhere = 0;
      foreach (Hint hint in hints ?? new List<Hint>()) {
        if (hint.Anywhere && most > 0 && ++anywhere > most) {
          hidden++;
          continue;
        }
        result.Add(hint);
      }
      return result;
    }

    /// <summary>
    /// Splits the hints into as few columns as lines allows, then evens out their sizes. For
    /// example, 7 hints and 3 lines give 3 columns, even=2, extra=1, so the sizes are 3, 2 and 2.
    /// The parameter lines hides the table field here.
    /// </summary>
    internal static List<List<Hint>> Fold(IList<Hint> hints, int lines) {
      var columns = new List<List<Hint>>();
      int count = hints != null ? hints.Count : 0;
      if (count == 0) {
        return columns;
      }
      int perColumn = Math.Max(1, lines);
      int columnCount = (count + perColumn - 1) / perColumn;
      int even = count / columnCount;
      int extra = count % columnCount;
      int taken = 0;
      for (int i = 0; i < columnCount; i++) {
        int size = even + (i < extra ? 1 : 0);
        columns.Add(hints.Skip(taken).Take(size).ToList());
        taken += size;
      }
      // A heading left at the bottom of a column moves to the top of the next, so it stays with
      // its hints. A column's only entry and the More line stay where they are.
      for (int i = 0; i + 1 < columns.Count; i++) {
        List<Hint> column = columns[i];
        if (column.Count > 1 && column[column.Count - 1].Heading && !column[column.Count - 1].More) {
          columns[i + 1].Insert(0, column[column.Count - 1]);
          column.RemoveAt(column.Count - 1);
        }
      }
      return columns;
    }

    /// <summary>
    /// Takes the space in unscaled units, subtracts the frame, divides by the row height and floors
    /// the result, with 3 as the floor. For example, space 600, scale 1.5, frame 40 and row 30 give
    /// (400-40)/30 = 12. A NaN space or a non-positive scale or row also gives 3.
    /// </summary>
    internal static int LinesThatFit(float space, float scale, float frame, float row) {
      if (float.IsNaN(space) || scale <= 0f || row <= 0f) {
        return 3;
      }
      double fit = Math.Floor((double)((space / scale - frame) / row));
      // Infinite or huge space would not fit an int cast, so it caps at int.MaxValue.
      if (fit >= int.MaxValue) {
        return int.MaxValue;
      }
      return Math.Max(3, (int)fit);
    }

    /// <summary>
    /// Starts from the smaller of the setting and the room, at least 1. It raises the line count
    /// when the hints would need more than mostColumns columns. For example, count 20, setting 5,
    /// room 8 and mostColumns 3 give 5 lines, which would need 4 columns, so lines becomes
    /// ceil(20/3) = 7, which can go past room.
    /// </summary>
    internal static int FoldLines(int count, int setting, int room, int mostColumns) {
      int lines = Math.Max(1, Math.Min(setting, room));
      int columns = Math.Max(1, mostColumns);
      if (count > 0 && (count + lines - 1) / lines > columns) {
        lines = (count + columns - 1) / columns;
      }
      return lines;
    }

    /// <summary>
    /// n columns need n-1 gaps, so adding one gap to the width and dividing by column+gap counts
    /// whole columns. For example, width 500, column 150 and gap 20 give 520/170, floored to 3. The
    /// result is at least 1.
    /// </summary>
    internal static int ColumnsThatFit(float width, float column, float gap) {
      if (column <= 0f || float.IsNaN(width)) {
        return 1;
      }
      double fit = Math.Floor((double)((width + gap) / (column + gap)));
      if (fit >= int.MaxValue) {
        return int.MaxValue;
      }
      return Math.Max(1, (int)Math.Max(1d, fit));
    }

    /// <summary>
    /// Riding wins over whatever is held. The four item names are matched exactly, and any other
    /// item counts as a build tool only when it has build pieces.
    /// </summary>
    internal static HintTool ToolOf(string itemName, bool hasBuildPieces, bool riding) {
      if (riding) {
        return HintTool.Riding;
      }
      switch (itemName ?? string.Empty) {
        case "$item_hammer":
          return HintTool.Hammer;
        case "$item_hoe":
          return HintTool.Hoe;
        case "$item_cultivator":
          return HintTool.Cultivator;
        case "$item_feaster":
          return HintTool.ServingTray;
      }
      return hasBuildPieces ? HintTool.OtherBuildTool : HintTool.None;
    }

    internal static string ToolName(HintTool tool) {
      switch (tool) {
        case HintTool.Hammer:
          return "Hammer";
        case HintTool.Hoe:
          return "Hoe";
        case HintTool.Cultivator:
          return "Cultivator";
        case HintTool.ServingTray:
          return "Serving tray";
        case HintTool.OtherBuildTool:
          return "Build tool";
        case HintTool.Riding:
          return "Riding";
        default:
          return string.Empty;
      }
    }

    /// <summary>
    /// No title for HintTool.None, and a blank pattern uses DefaultTitle. Replace is used instead
    /// of string.Format, so other braces stay literal. For example, "{1} keys" with the hoe gives
    /// "hoe keys".
    /// </summary>
    internal static string Title(HintTool tool, string pattern = DefaultTitle) {
      string name = ToolName(tool);
      if (name.Length == 0) {
        return string.Empty;
      }
      return (string.IsNullOrWhiteSpace(pattern) ? DefaultTitle : pattern.Trim())
        .Replace("{0}", name)
        .Replace("{1}", name.ToLowerInvariant());
    }

    internal static string GeneralTitle(string setting) {
      if (!string.IsNullOrWhiteSpace(setting)) {
        return setting.Trim();
      }
      return DefaultGeneralTitle;
    }

    /// <summary>
    /// Entries are separated by semicolons or line breaks. "Module" leaves out the whole module
    /// (Key null), and "Module: Key" leaves out one key. Entries with an empty module, or with a
    /// colon but an empty key, are dropped.
    /// </summary>
    internal static List<LeftOutEntry> ReadLeftOut(string list) {
      var entries = new List<LeftOutEntry>();
      foreach (string part in (list ?? string.Empty).Split(new[] { ';', '\n', '\r' }, StringSplitOptions.RemoveEmptyEntries)) {
        string entry = part.Trim();
        if (entry.Length == 0) {
          continue;
        }
        int colon = entry.IndexOf(':');
        string module = (colon >= 0 ? entry.Substring(0, colon) : entry).Trim();
        string key = colon >= 0 ? entry.Substring(colon + 1).Trim() : null;
        if (module.Length == 0) {
          continue;
        }
        if (key == null || key.Length != 0) {
          entries.Add(new LeftOutEntry { Module = module, Key = key });
        }
      }
      return entries;
    }

    /// <summary>
    /// The module is matched ignoring case. A null key matches any candidate in it, and otherwise
    /// the key may match the Setting or the Name.
    /// </summary>
    internal static bool IsLeftOut(Candidate candidate, IList<LeftOutEntry> entries) {
      if (candidate == null || entries == null) {
        return false;
      }
      foreach (LeftOutEntry entry in entries) {
        if (!string.Equals(entry.Module, candidate.Module, StringComparison.OrdinalIgnoreCase)) {
          continue;
        }
        if (entry.Key == null
          || string.Equals(entry.Key, candidate.Setting, StringComparison.OrdinalIgnoreCase)
          || string.Equals(entry.Key, candidate.Name, StringComparison.OrdinalIgnoreCase)) {
          return true;
        }
      }
      return false;
    }

    /// <summary>
    /// The same "Module: Key" form that ReadLeftOut reads back.
    /// </summary>
    internal static string EntryOf(Candidate candidate) {
      return candidate.Module + ": " + candidate.Setting;
    }

    /// <summary>
    /// When a candidate is brought back while its whole module is left out, the module entry is
    /// swapped for one entry per other candidate of that module. For example, "Terraformer" with
    /// UndoKey brought back becomes entries for the other Terraformer keys, and then ToggleNamed
    /// handles the candidate itself.
    /// </summary>
    internal static string Toggle(string list, Candidate candidate, bool leaveOut, IEnumerable<Candidate> others = null) {
      if (!leaveOut && others != null && LeftOutByModule(candidate, ReadLeftOut(list))) {
        var kept = new List<string>();
        foreach (string part in (list ?? string.Empty).Split(new[] { ';', '\n', '\r' }, StringSplitOptions.RemoveEmptyEntries)) {
          string entry = part.Trim();
          List<LeftOutEntry> read = ReadLeftOut(entry);
          if (entry.Length == 0) {
            continue;
          }
          // Keeps every entry except a bare module entry for this candidate's module.
          if (read.Count != 1 || read[0].Key != null || !string.Equals(read[0].Module, candidate.Module, StringComparison.OrdinalIgnoreCase)) {
            kept.Add(entry);
          }
        }
        // Checking against the kept entries so far stops an other that is already named, or that
        // has a duplicate setting, from being added twice.
        foreach (Candidate other in others) {
          if (other != null
            && string.Equals(other.Module, candidate.Module, StringComparison.OrdinalIgnoreCase)
            && !string.Equals(other.Setting, candidate.Setting, StringComparison.Ordinal)
            && !IsLeftOut(other, ReadLeftOut(string.Join(";", kept)))) {
            kept.Add(EntryOf(other));
          }
        }
        list = string.Join("; ", kept);
      }
      return ToggleNamed(list, candidate, leaveOut);
    }

    internal static bool LeftOutByModule(Candidate candidate, IList<LeftOutEntry> entries) {
      return candidate != null && entries != null
        && entries.Any(entry => entry.Key == null && string.Equals(entry.Module, candidate.Module, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// Removes each entry that names this candidate by key and keeps module-wide entries. When
    /// leaving it out, it appends the candidate's entry only if nothing kept, such as a module
    /// entry, already covers it.
    /// </summary>
    private static string ToggleNamed(string list, Candidate candidate, bool leaveOut) {
      var kept = new List<string>();
      foreach (string part in (list ?? string.Empty).Split(new[] { ';', '\n', '\r' }, StringSplitOptions.RemoveEmptyEntries)) {
        string entry = part.Trim();
        if (entry.Length == 0) {
          continue;
        }
        List<LeftOutEntry> read = ReadLeftOut(entry);
        bool namesThis = read.Count == 1 && read[0].Key != null && IsLeftOut(candidate, read);
        if (!namesThis) {
          kept.Add(entry);
        }
      }
      if (leaveOut && !IsLeftOut(candidate, ReadLeftOut(string.Join(";", kept)))) {
        kept.Add(EntryOf(candidate));
      }
      return string.Join("; ", kept);
    }

    /// <summary>
    /// The general keys show unless set Off or hidden. They sit under the tool's keys only when a
    /// tool is held, while their own panel does not depend on a tool.
    /// </summary>
    internal static void Arrange(bool hasTool, HintGeneral place, bool generalHidden, out bool toolKeys, out bool generalUnder, out bool generalApart) {
      toolKeys = hasTool;
      bool generalShown = place != HintGeneral.Off && !generalHidden;
      generalUnder = generalShown && hasTool && place == HintGeneral.UnderTheToolsKeys;
      generalApart = generalShown && place == HintGeneral.OwnPanel;
    }

    /// <summary>
    /// all is set for a change to KeyHints, or to HintsHideKey when that key is now unset. general
    /// is set for the general-keys settings, or for HintsGeneralHideKey when it is unset.
    /// </summary>
    internal static void Unhides(string key, bool keyUnset, out bool all, out bool general) {
      all = key == "KeyHints" || (key == "HintsHideKey" && keyUnset);
      general = key == "HintsGeneralKeys" || key == "HintsGeneralLeftOut" || (key == "HintsGeneralHideKey" && keyUnset);
    }

    internal static bool KeyActs(bool generalKey, HintLook look, HintGeneral place) {
      return look != HintLook.Off && (!generalKey || place != HintGeneral.Off);
    }

    /// <summary>
    /// A combo counts as pressed when its main key is down and every modifier it lists is held. No
    /// key from ModKeys.CtrlOrAlt outside the combo may be held, so a bare binding does not fire
    /// while such a key is held.
    /// </summary>
    internal static bool Pressed(bool mainDown, IEnumerable<int> own, Func<int, bool> held) {
      if (!mainDown) {
        return false;
      }
      var mine = new HashSet<int>(own ?? Enumerable.Empty<int>());
      if (mine.Any(modifier => !held(modifier))) {
        return false;
      }
      return !ModKeys.CtrlOrAlt.Any(other => !mine.Contains(other) && held(other));
    }

    internal static List<string> ShortNames(Combo combo) {
      return Caps(combo).Select(cap => cap.Words).ToList();
    }

    /// <summary>
    /// Modifiers come first, sorted by KeyCatalog.ModifierRank, and the main key comes last. An
    /// empty combo gives no caps.
    /// </summary>
    internal static List<KeyCap> Caps(Combo combo) {
      var caps = new List<KeyCap>();
      if (combo.IsNone) {
        return caps;
      }
      foreach (int id in combo.Mods.OrderBy(KeyCatalog.ModifierRank).Concat(new[] { combo.Main })) {
        caps.Add(CapOf(id));
      }
      return caps;
    }

    /// <summary>
    /// Modifiers use the catalog cap, with the right flag set for the three listed ids. Other keys
    /// use ShortName and are marked keyboard unless they are mouse, gamepad or unknown.
    /// </summary>
    internal static KeyCap CapOf(int id) {
      KeyInfo info = KeyCatalog.Get(id);
      if (info != null && info.Region == Region.Modifiers) {
        bool right = id == 303 || id == 305 || id == 307;
        return new KeyCap(info.Cap, right, true);
      }
      bool keyboard = info != null && info.Region != Region.Mouse && info.Region != Region.Gamepad;
      return new KeyCap(ShortName(id), false, keyboard);
    }

    /// <summary>
    /// Unknown ids fall back to KeyCatalog.NameOf. Modifiers go through CapOf, which does not call
    /// back here for them. Any mouse id not listed is named Mouse 5.
    /// </summary>
    internal static string ShortName(int id) {
      KeyInfo info = KeyCatalog.Get(id);
      if (info == null) {
        return KeyCatalog.NameOf(id);
      }
      switch (info.Region) {
        case Region.Modifiers:
          return CapOf(id).Words;
        case Region.Mouse:
          switch (id) {
            case 323:
              return "Left click";
            case 324:
              return "Right click";
            case 325:
              return "Middle click";
            case 326:
              return "Mouse 4";
          }
          return "Mouse 5";
        case Region.NumberPad:
          return "Num " + info.Cap;
        case Region.Gamepad:
          return info.Name.Replace("Gamepad ", string.Empty);
        case Region.Function:
        case Region.Digits:
        case Region.Letters:
          return info.Cap;
        default:
          // A name ending in a bracketed part gives the text inside, so "Name (Cap)" gives "Cap".
          // A name without one, or one starting with " (", is used whole.
          int open = info.Name.IndexOf(" (", StringComparison.Ordinal);
          if (open <= 0 || !info.Name.EndsWith(")", StringComparison.Ordinal)) {
            return info.Name;
          }
          return info.Name.Substring(open + 2, info.Name.Length - open - 3);
      }
    }

    /// <summary>
    /// A table entry that has either a Key, matched against a use's Detail, or a Button, resolved
    /// through buttonKey. A null Counts always counts.
    /// </summary>
    private sealed class Line {
      internal string Module;
      internal string Key;
      internal string Button;
      internal Func<ValueOf, HintTool[]> Tools;
      internal Func<ValueOf, bool> Counts;
      internal Func<ValueOf, HintTool, string> Words;
    }

    /// <summary>
    /// Words is a closure, so the wording is chosen per tool when Select builds a hint.
    /// </summary>
    internal sealed class Candidate {
      internal string Module;
      internal string Setting;
      internal string Name;
      internal Combo Combo;
      internal Place Place;
      internal HintTool[] Tools;
      internal Func<HintTool, string> Words;
      internal int Order;
      internal bool Anywhere;
    }

    /// <summary>
    /// A null Key leaves out the whole module.
    /// </summary>
    internal sealed class LeftOutEntry {
      internal string Module;
      internal string Key;
    }

    /// <summary>
    /// Returns one module's setting value for the given key.
    /// </summary>
    internal delegate string ValueOf(string key);
  }
}
