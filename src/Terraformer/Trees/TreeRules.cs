using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;

namespace Terraformer.Trees;

// How a sapling and the tree it shows are kept the same, and how the preview is shown. Nothing here asks Unity or the cursor.
internal static class TreeRules
{
  // The keys the chosen tree, size and turn are stored under on a sapling.
  internal const string TreeKeyName = "modprojects.terraformer.tree";
  internal const string SizeKeyName = "modprojects.terraformer.size";
  internal const string TurnKeyName = "modprojects.terraformer.turn";

  /// <summary>
  /// The keys are hashed the way the game hashes names, so a stored value is found by the same
  /// number every time the game runs.
  /// </summary>
  internal static int TreeKey { get { return TreeKeyName.GetStableHashCode(); } }
  internal static int SizeKey { get { return SizeKeyName.GetStableHashCode(); } }
  internal static int TurnKey { get { return TurnKeyName.GetStableHashCode(); } }

  // How far the game turns a grown tree either way at random.
  internal const float GameTurn = 11.25f;

  // The mouse wheel's notches, which set the size in the preview: 20 steps between the smallest and the largest.
  internal const int SizeSteps = 20;

  // How long after a click on a sapling the lock stays open for the next one, in seconds or in frames.
  internal const float QuietSeconds = 3f;
  /// <summary>
  /// Either limit keeps the window open: a slow frame rate still gets its 30 frames, a fast one its
  /// 3 seconds.
  /// </summary>
  internal const int QuietFrames = 30;

  // Stores what a pick holds; what it leaves out is not written.
  internal static void Write(IRecord record, Pick pick) {
    if (pick.Tree != null) record.SetInt(TreeKey, pick.Tree.Value);
    if (pick.Size != null) record.SetFloat(SizeKey, pick.Size.Value);
    if (pick.Turn != null) record.SetFloat(TurnKey, pick.Turn.Value);
  }

  // Reads a pick back; a size or turn that isn't a number is left out.
  internal static Pick Read(IRecord record) {
    // A sapling with no tree stored reads as having none, and that alone decides whether it counts
    // as locked.
    int? tree = record.TryInt(TreeKey, out int hash) ? hash : (int?)null;
    float? size = record.TryFloat(SizeKey, out float storedSize) && IsNumber(storedSize) ? storedSize : (float?)null;
    float? turn = record.TryFloat(TurnKey, out float storedTurn) && IsNumber(storedTurn) ? storedTurn : (float?)null;

    return new Pick(tree, size, turn);
  }

  internal static bool IsLocked(IRecord record) {
    return record.TryInt(TreeKey, out _);
  }

  // The tree a pick names, when it is one of those the game would draw from; otherwise the game's own draw.
  internal static int ChooseTree(int min, int max, Pick pick, IList<string> names, Func<int, int, int> draw) {
    // A stored hash only wins when it names a tree inside the range the game drew from; one
    // outside it, or unknown, falls back to the game's draw.
    if (pick.Tree != null && names != null) {
      int index = IndexOf(pick.Tree.Value, names);
      if (index >= min && index < max) return index;
    }

    // The draw is passed in so that the game's own randomness, not the mod's, picks when nothing
    // is locked.
    return draw(min, max);
  }

  // Which of the names the hash is, judged the way the game hashes them. -1 when it isn't one of them.
  internal static int IndexOf(int hash, IList<string> names) {
    for (int i = 0; i < names.Count; ++i)
      if (names[i] != null && names[i].GetStableHashCode() == hash) return i;

    return -1;
  }

  internal static float ChooseTurn(float min, float max, Pick pick, Func<float, float, float> draw) {
    // A stored turn is limited to the game's own range, so a value written for a wider range can't
    // turn a tree further than the game would.
    return pick.Turn == null ? draw(min, max) : Clamp(pick.Turn.Value, min, max);
  }

  internal static float ChooseSize(float min, float max, Pick pick, Func<float, float, float> draw) {
    return pick.Size == null ? draw(min, max) : Clamp(pick.Size.Value, min, max);
  }

  // Math.Min/Max rather than Mathf.Clamp, so a range given backwards still limits.
  internal static float Clamp(float value, float a, float b) {
    float low = Math.Min(a, b), high = Math.Max(a, b);
    return value < low ? low : value > high ? high : value;
  }

  // Whether a stored value is a usable number (no NaN or infinity).
  internal static bool IsNumber(float value) {
    return !float.IsNaN(value) && !float.IsInfinity(value);
  }

  // One of the wheel's notches. The size moves in 20 steps between the smallest and the largest, counted from the step
  // it is nearest, and stays within the range.
  internal static float StepSize(float size, int notch, float min, float max) {
    // An empty or backwards range has one size only, and a zero step would divide by zero below.
    if (max <= min) return min;

    float step = (max - min) / SizeSteps;
    // For example, with min 0.5, max 1 and size 0.83: step 0.025, nearest step 13, one notch up
    // gives 14 and a size of 0.85.
    double index = Math.Round((Clamp(size, min, max) - min) / step) + notch;
    index = Math.Max(0d, Math.Min(SizeSteps, index));

    // The top of the range, exactly.
    return index >= SizeSteps ? max : (float)(min + index * step);
  }

  // The size to lock for a sapling, by the setting: none (the game draws one), the smallest or the largest.
  internal static float? SizeFor(TreeSizeChoice choice, float? picked, float min, float max) {
    switch (choice) {
      case TreeSizeChoice.AsTheGamePicks: return null;
      case TreeSizeChoice.Smallest:       return Math.Min(min, max);
      case TreeSizeChoice.Largest:        return Math.Max(min, max);

      // The one picked with the wheel, limited to the range; the largest before any is picked.
      default:                            return picked != null ? Clamp(picked.Value, min, max) : Math.Max(min, max);
    }
  }

  // What is written for one planting: nothing unless the tree is locked and known, and the facing only when it is locked too.
  internal static Pick PickToWrite(bool lockTree, bool lockFacing, string treeName, float? size) {
    // A default pick writes nothing, so planting with the lock off leaves the sapling as the game
    // made it.
    if (!lockTree || string.IsNullOrEmpty(treeName)) return default;

    // A locked facing is stored as a turn of 0, so the tree keeps the sapling's own rotation with
    // no extra random turn.
    return new Pick(treeName.GetStableHashCode(), size, lockFacing ? 0f : (float?)null);
  }

  // A size as the bar says it: a whole percentage.
  internal static string Percent(float size) {
    return Math.Round(size * 100f).ToString("0", CultureInfo.CurrentCulture) + " %";
  }

  // The build bar's line for the tree: its name, which of how many, the size and its range, and that it's a preview
  // when nothing is locked.
  internal static string BarText(string treeName, int index, int count, float? size, float min, float max, bool locks) {
    var text = new StringBuilder(" · ").Append(treeName);

    // A sapling with a single tree shows no count; the index is shown from 1, so index 1 of 2
    // reads "2 of 2".
    if (count > 1) text.Append(' ').Append(index + 1).Append(" of ").Append(count);

    // When the range is a single size there is nothing to show, so no range is written.
    string range = max > min ? " (" + Percent(min) + " to " + Percent(max) + ")" : string.Empty;
    text.Append(" · ").Append(size != null ? Percent(size.Value) : "random size").Append(range);

    if (!locks) text.Append(" · preview only");
    return text.ToString();
  }

  // One tree forward or back, around the end of the list.
  internal static int StepTree(int index, int step, int count) {
    if (count <= 0) return 0;

    // The C# remainder keeps the sign of the left side, so a step back from 0 gives -1, which the
    // next line brings to count - 1.
    int next = (index + step) % count;
    return next < 0 ? next + count : next;
  }

  // "Keep my turn for the next sapling": the turn before is kept while the preview shows and the option is on;
  // otherwise the game's turn stands.
  internal static int TurnAfterPlacing(int before, int after, bool previewing, bool keepTurn) {
    return previewing && keepTurn ? before : after;
  }

  // Whether the turn is being held where it is: with the option on, while the preview is up or a planting is still going.
  internal static bool KeepsTurn(bool on, bool keepTurn, bool showing, bool waiting) {
    return on && keepTurn && (showing || waiting);
  }

  // Whether the next sapling is handed the turn held back: only while what you carry is a sapling.
  internal static bool RestoresTurn(bool kept, bool saplingInHand) {
    return kept && saplingInHand;
  }

  // What the frame does with the preview: cleared unless the mod is on, building, no menu open, a sapling in hand and
  // the key on; then shown or hidden with the ghost.
  internal static PreviewAction ActionFor(bool on, bool building, bool menuOpen, bool saplingInHand, bool keyOn, bool ghostShown) {
    if (!on || !building || menuOpen || !saplingInHand || !keyOn) return PreviewAction.Clear;

    return ghostShown ? PreviewAction.Show : PreviewAction.Hide;
  }

  // What a click does: a sapling's click arms the lock while the preview shows and disarms it otherwise; any other
  // click leaves it alone.
  internal static ClickAction ClickFor(bool sapling, bool previewing) {
    return !sapling ? ClickAction.Leave : previewing ? ClickAction.Arm : ClickAction.Disarm;
  }

  // The tree's text when there is one, otherwise the other.
  internal static string BarSuffix(string tree, string paintOnly) {
    return tree ?? paintOnly;
  }
}
