/*
 * Binds every setting of the tree preview through one fold scope, whose running order number drops
 * by one per entry, then closes the fold and binds the remembered choices directly on the module
 * settings. Each property below is null until Bind has run, since Bind is the only place that sets
 * them. The other tree classes read these values: Size feeds TreeRules.SizeFor, LockTree and
 * LockFacing feed TreeRules.PickToWrite, and Remembered holds the text that TreeChoice.Format
 * writes and TreeChoice.Parse reads.
 */
using BepInEx.Configuration;
using DrareVex.Kit;
using UnityEngine;

namespace Terraformer.Trees;

// The tree preview's settings, in their own folded part. Each is bound one lower in the order than the last, so the
// in-game menu lists them as they are bound here.
internal static class TreeSettings {
  /// <summary>
  /// Used as the section of the hidden remembered entry too, so that entry sits beside the others
  /// in the file.
  /// </summary>
  internal const string Part = "Grown trees";

  /// <summary>
  /// Set only in Bind; reading any of these before then gives null.
  /// </summary>
  internal static ConfigEntry<KeyboardShortcut> PreviewKey { get; private set; }
  internal static ConfigEntry<PreviewMode> Mode { get; private set; }
  internal static ConfigEntry<KeyboardShortcut> PreviousTreeKey { get; private set; }
  internal static ConfigEntry<KeyboardShortcut> NextTreeKey { get; private set; }
  internal static ConfigEntry<TreeSizeChoice> Size { get; private set; }
  internal static ConfigEntry<bool> LockTree { get; private set; }
  internal static ConfigEntry<bool> LockFacing { get; private set; }
  internal static ConfigEntry<bool> KeepTurn { get; private set; }
  internal static ConfigEntry<float> Opacity { get; private set; }
  internal static ConfigEntry<bool> NameInBar { get; private set; }
  internal static ConfigEntry<bool> GrowSpace { get; private set; }

  // The last picked tree and size for each sapling, written by the mod. Hidden from the in-game menu: it is not for the player.
  internal static ConfigEntry<string> Remembered { get; private set; }

  /// <summary>
  /// The eleven entries take orders from scope.First downward, one each. If First were 100, the
  /// preview key would get 100, the mode 99 and the grow space ring 90.
  /// </summary>
  internal static void Bind(ModuleSettings settings) {
    var scope = new FoldPart(settings, Part, Part, 859);
    int order = scope.First;

    PreviewKey = scope.Bind("TreePreviewKey", new KeyboardShortcut(KeyCode.LeftAlt), "Preview key", order--,
      "While you place a sapling with the cultivator, hold this key to see the tree it will grow into, " +
      "full grown, see-through, where the sapling goes, facing as it faces and at the size it will have. Nothing " +
      "shows until you press it. A sapling planted while the tree shows grows into exactly that tree (\"Lock the tree it becomes\"). " +
      "Seeds that grow crops show their crop; vines, which grow against a wall, show nothing.");

    Mode = scope.Bind("TreePreviewMode", PreviewMode.Held, "Hold or toggle", order--,
      "While held: the tree shows while the preview key is held down. Pressed once on, again off: one press shows " +
      "it, the next hides it; the tree shows while the key is down either way, and a press during which the wheel sets " +
      "its size (with the sharpness key on the same key) leaves it shown.");

    PreviousTreeKey = scope.Bind("PreviousTreeKey", new KeyboardShortcut(KeyCode.Q), "Previous tree", order--,
      "While the tree shows, steps back through the trees that sapling can grow into. Only the birch sapling can grow into " +
      "more than one (two birches); the others grow one tree each. Q is the game's key for autorun and for stepping through a " +
      "piece's snap points, but neither happens while you place a sapling.");

    NextTreeKey = scope.Bind("NextTreeKey", new KeyboardShortcut(KeyCode.E), "Next tree", order--,
      "While the tree shows, steps on to the next tree that sapling can grow into. E is the game's key for using things, which " +
      "does nothing while you place a sapling.");

    // The default matches the last branch of TreeRules.SizeFor. The wheel's pick is clamped to the
    // sapling's range, and the largest size is used until the player picks one.
    Size = scope.Bind("TreeSize", TreeSizeChoice.PickedWithTheKey, "The tree's size", order--,
      "The size a sapling planted while the tree shows grows to. As the game picks: at random within that sapling's range, as " +
      "in the game (the preview shows the largest). Picked with the key: hold Terraformer's \"Sharpness key\" and turn the mouse " +
      "wheel while the tree shows; it starts at the largest, and each sapling keeps its own. The largest, or the smallest, that " +
      "sapling can grow.");

    // When off, TreeRules.PickToWrite returns an empty pick, so nothing is written on the sapling
    // and LockWindow never arms.
    LockTree = scope.Bind("LockTree", true, "Lock the tree it becomes", order--,
      "On: a sapling planted while the tree shows grows into exactly the tree you saw, at that size and facing, instead of the " +
      "game's random one. Every sapling one click plants gets it, PlantEasily's rows included. Off: the preview only shows, and " +
      "the game picks when it grows. The limit: a sapling grows in the game of the first player near it when its time comes. If " +
      "that game doesn't run this version of Terraformer (a friend without the pack, or with AdvancedTerrainModifiers, which keeps " +
      "Terraformer off), the game picks the tree as usual. Switching Terraformer off with its \"Enabled\" setting doesn't undo a " +
      "lock: such a sapling still grows as locked.");

    // Only counts while LockTree is on: PickToWrite stores a turn of 0 when this is on and leaves
    // the turn out when it is off.
    LockFacing = scope.Bind("LockFacing", true, "Lock its facing", order--,
      "On: the tree faces exactly as the sapling did, as the preview shows. Off: the game turns it up to 11.25° either way at " +
      "random when it grows.");

    KeepTurn = scope.Bind("KeepTurn", true, "Keep my turn for the next sapling", order--,
      "On: while the tree shows, the next sapling keeps the turn you gave the last one, so a row faces one way: the game would " +
      "give it a new random turn after each planting (and whenever what you carry changes). It also holds while a planting's row is " +
      "still being planted. Off: the game's random turn, as ever.");

    // The range limits the value the menu accepts to between 0 and 1.
    Opacity = scope.Bind("PreviewOpacity", 0.5f, "Preview opacity", order--,
      "How solid the tree looks: 0 can't be seen, 1 is solid. At 0.5 you see through it to what's behind.",
      new AcceptableValueRange<float>(0f, 1f));

    NameInBar = scope.Bind("NameInBuildBar", true, "Name the tree in the build bar", order--,
      "On: while the tree shows, the build bar names it after the sapling, with its size: \"Birch Sapling · Birch 2 of 2 · " +
      "85 % (50 % to 100 %)\".");

    GrowSpace = scope.Bind("ShowGrowSpace", false, "Show the space it needs to grow", order--,
      "On: while the tree shows, a ring on the ground shows the room the sapling needs to grow (its grow radius: 2 m for most trees, " +
      "3 m for an oak). Anything solid inside it, or another healthy sapling, stops it growing.");

    // Closes the fold before the remembered entry, which is bound through settings instead of the
    // scope and so takes its own fixed order of 3, not the next number down.
    scope.End();

    // An empty string parses to no choices. The text has the form "sapling:t=tree,s=size" with
    // entries joined by semicolons, as TreeChoice writes it.
    Remembered = settings.Bind(Part, "RememberedTrees", string.Empty, "Remembered trees", order: 3,
      description: "Each sapling's last picked tree and size, written by the mod. Leave it alone.");
    // HintsOf can return null, and in that case the entry is left visible in the menu.
    var hints = ModuleSettings.HintsOf(Remembered);
    if (hints != null) hints.Browsable = false;
  }
}
