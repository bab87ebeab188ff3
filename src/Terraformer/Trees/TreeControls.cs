using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx.Configuration;
using DrareVex.Kit;
using UnityEngine;

namespace Terraformer.Trees;

/// <summary>
/// The grown-tree preview for a sapling being placed: the preview key shows it (held, or toggled), the
/// tree keys pick which grown tree the sapling kind takes, the wheel sets its size while the size key is
/// held, and the pick is remembered per sapling kind (the piece's prefab name) in <see cref="TreeMemory"/>.
/// </summary>
internal static class TreeControls
{
    /// <summary>A sapling kind's prefab, its shown names, and its scale.</summary>
    internal sealed class Sapling
    {
        internal Piece Piece;
        internal Plant Plant;
        internal string Name;
        internal GameObject[] Trees;
        internal string[] TreeNames;
        internal string[] TreesShown;
        internal float Min;
        internal float Max;
        internal float GrowRadius;
        internal int Count => Trees.Length;
    }

    /// <summary>
    /// The piece under the cursor reads as a sapling kind when it's a plant built on the ground
    /// (attach distance 0) with a list of the grown trees. The last answer is kept for as long as the
    /// same piece object is asked about.
    /// </summary>
    internal static Sapling SaplingOf(Piece piece)
    {
        if (piece == null) return null;
        // Compared by reference, not with Unity's overloaded ==, so a destroyed piece that is a
        // different object still misses the cache; the same object always returns the earlier
        // answer, null included.
        if (object.ReferenceEquals(piece, cachedPiece)) return cachedSapling;
        cachedPiece = piece;
        cachedSapling = Read(piece);
        return cachedSapling;
    }

    private static Sapling Read(Piece piece)
    {
        var plant = piece.GetComponent<Plant>();
        // A positive attach distance means the plant grows on something other than the ground,
        // which this preview doesn't handle.
        if (plant == null || plant.m_attachDistance > 0f || plant.m_grownPrefabs == null) return null;
        var real = 0;
        foreach (var tree in plant.m_grownPrefabs)
            if (tree != null) real++;
        // A plant with a gap in its list of grown trees isn't handled.
        if (real == 0 || real != plant.m_grownPrefabs.Length) return null;
        var sapling = new Sapling
        {
            Piece = piece,
            Plant = plant,
            Name = piece.gameObject.name,
            Trees = plant.m_grownPrefabs,
            TreeNames = new string[real],
            TreesShown = new string[real],
            Min = Math.Min(plant.m_minScale, plant.m_maxScale),
            Max = Math.Max(plant.m_minScale, plant.m_maxScale),
            GrowRadius = plant.m_growRadius
        };
        for (var i = 0; i < real; i++)
        {
            // The prefab name is what's remembered, so a pick survives a reorder of the list but
            // not a rename.
            sapling.TreeNames[i] = plant.m_grownPrefabs[i].name;
            // Its shown name, for the bar and the messages.
            sapling.TreesShown[i] = NameOf(plant.m_grownPrefabs[i]);
        }
        return sapling;
    }

    /// <summary>
    /// The name a tree shows, as its own hover gives it (so a mod's localisation applies): its name
    /// when it has none.
    /// </summary>
    private static string NameOf(GameObject tree)
    {
        // Any exception from a tree's hover text falls back to the prefab name instead of breaking
        // the sapling read.
        try
        {
            var text = tree.GetComponent<Hoverable>()?.GetHoverName();
            if (!string.IsNullOrEmpty(text)) return Localize(text);
        }
        catch (Exception)
        {
            // Whatever the tree might give as its name: its own name it is.
        }
        return tree.name;
    }

    /// <summary>The shown name, as the tree's own text (a "$text" translates).</summary>
    private static string Localize(string text)
    {
        return Localization.instance == null ? text : Localization.instance.Localize(text);
    }

    /// <summary>
    /// The pick index into a sapling's prefabs: the pick's by name while it's still one of them (a
    /// game update that drops it falls back to the first rather than to nothing).
    /// </summary>
    internal static int IndexOf(Sapling sapling)
    {
        var named = TreeMemory.Of(sapling.Name)?.Tree;
        // -1 both for no memory and for a name no longer in the list; both land on index 0.
        var found = named == null ? -1 : Array.IndexOf(sapling.TreeNames, named);
        return found < 0 ? 0 : found;
    }

    /// <summary>
    /// The size a sapling takes under the current size setting, from the pick remembered for it, or
    /// null when the size is left to the game.
    /// </summary>
    internal static float? SizeOf(Sapling sapling)
    {
        // The remembered size is passed unclamped; TreeRules.SizeFor is given Min and Max to bound
        // it.
        return TreeRules.SizeFor(TreeSettings.Size.Value, TreeMemory.Of(sapling.Name)?.Size, sapling.Min, sapling.Max);
    }

    /// <summary>
    /// What to do with the preview for the piece the player has selected right now
    /// (<see cref="PreviewAction"/>), with the sapling kind it is when it's one.
    /// </summary>
    internal static PreviewAction StateOf(Player player, out Sapling sapling)
    {
        sapling = null;
        // Only the local player counts, and nothing shows while the module is off or the hooks are
        // lost.
        var held = player != null && ReferenceEquals(player, Player.m_localPlayer) && Module.IsOn && !TreeHooks.Lost;
        var building = held && player.InPlaceMode() && !player.IsDead();
        // The piece-selection panel takes the wheel, so nothing is shown while it's open.
        var panel = building && Hud.IsPieceSelectionVisible();
        // SaplingOf is skipped while the panel is open, so the cached sapling isn't replaced then.
        sapling = building && !panel ? SaplingOf(player.GetSelectedPiece()) : null;
        var wanted = sapling != null && KeyOn();
        // The ghost is only looked up when the preview is wanted; an inactive ghost reads the same
        // as none.
        var ghost = wanted ? GameHooks.PlacementGhost(player) : null;
        return TreeRules.ActionFor(held, building, panel, sapling != null, wanted,
            ghost != null && ghost.activeSelf);
    }

    /// <summary>
    /// Whether the grown tree is up for what the player holds now (<see cref="StateOf"/> says
    /// <see cref="PreviewAction.Show"/>), with the sapling kind it's shown for.
    /// </summary>
    internal static bool Showing(Player player, out Sapling sapling)
    {
        return StateOf(player, out sapling) == PreviewAction.Show;
    }

    /// <summary>Whether the grown tree is up for this sapling piece now.</summary>
    internal static bool ShowingFor(Player player, Piece piece)
    {
        // Showing's out value is non-null whenever it returns true, so sapling.Piece can't throw
        // here.
        return Showing(player, out var sapling) && ReferenceEquals(sapling.Piece, piece);
    }

    /// <summary>Whether the preview key has the preview on: held, or toggled on in toggle mode.</summary>
    private static bool KeyOn()
    {
        return TreeSettings.Mode.Value == PreviewMode.Toggle ? TogglePress.ShowsOn(toggledOn) : Settings.Held(TreeSettings.PreviewKey);
    }

    /// <summary>
    /// The pick to keep for the sapling a piece is, or the default when the piece isn't one, under the
    /// lock settings (<see cref="TreeRules.PickToWrite"/>).
    /// </summary>
    internal static Pick PickToWrite(Piece piece)
    {
        var sapling = SaplingOf(piece);
        // default is an empty Pick, returned for any piece that isn't a handled sapling.
        if (sapling == null) return default;
        return TreeRules.PickToWrite(TreeSettings.LockTree.Value, TreeSettings.LockFacing.Value,
            sapling.TreeNames[IndexOf(sapling)], SizeOf(sapling));
    }

    /// <summary>
    /// Whether the held size key means the grown tree's size: only while the size is picked with the
    /// key and the player is being shown the tree.
    /// </summary>
    internal static bool Adjusting(Player player)
    {
        // The null check lets this run before the settings are bound.
        return TreeSettings.Size != null && TreeSettings.Size.Value == TreeSizeChoice.PickedWithTheKey &&
               Settings.Held(Settings.SharpnessKey) && Showing(player, out _);
    }

    /// <summary>
    /// What the bar shows for a sapling, or null when it has nothing to say (the name off, the tree not
    /// shown, or another piece): its tree and size.
    /// </summary>
    internal static string BarText(Player player, Piece piece)
    {
        // Reference comparison with the piece passed in: the bar speaks only for the exact piece
        // object being shown.
        if (!TreeSettings.NameInBar.Value || !Showing(player, out var sapling) || sapling.Piece != piece) return null;
        var index = IndexOf(sapling);
        return Bar.Get(sapling, index, SizeOf(sapling), TreeSettings.LockTree.Value,
            sapling.TreesShown[index], sapling.Count, sapling.Min, sapling.Max);
    }

    /// <summary>
    /// Whether the placement's turn is kept for the local player (under the setting, while the tree is
    /// shown or the lock is waiting).
    /// </summary>
    internal static bool KeepsTurn(Player player)
    {
        return player != null && ReferenceEquals(player, Player.m_localPlayer) &&
               TreeRules.KeepsTurn(Module.IsOn && !TreeHooks.Lost, TreeSettings.KeepTurn.Value, Showing(player, out _),
                   TreeLock.Waiting);
    }

    /// <summary>
    /// Whether the kept turn should come back: it was kept, the module is on and the player has a
    /// sapling selected.
    /// </summary>
    internal static bool RestoresTurn(Player player, bool kept)
    {
        return TreeRules.RestoresTurn(kept && Module.IsOn,
            player != null && SaplingOf(player.GetSelectedPiece()) != null);
    }

    /// <summary>
    /// Put the grown tree up, or away, for this moment: cleared when it's not wanted, hidden while the
    /// ghost is, else shown at the ghost with the picked tree and size, with the growth ring while the
    /// setting's on.
    /// </summary>
    internal static void Place(Player player)
    {
        var action = StateOf(player, out var sapling);
        if (action == PreviewAction.Clear)
        {
            TreeGhost.Clear();
            placedFor = null;
            return;
        }
        if (action == PreviewAction.Hide)
        {
            TreeGhost.Hide();
            return;
        }
        // placedFor is kept by reference, so a new Sapling read for the same kind also rebuilds
        // the copies.
        if (sapling != placedFor)
        {
            // Another sapling kind: the copies built for the old one go first.
            TreeGhost.Clear();
            placedFor = sapling;
        }
        // Show returned Show only when the ghost was non-null and active, so ghost is usable here.
        var ghost = GameHooks.PlacementGhost(player);
        // The pick's size, or the largest the game would grow when there's none.
        var size = SizeOf(sapling);
        TreeGhost.Show(sapling.Trees[IndexOf(sapling)], ghost.transform.position,
            ghost.transform.rotation, size ?? sapling.Max, TreeSettings.Opacity.Value);
        // The room the sapling needs to grow, while the setting's on.
        TreeGhost.ShowRing(ghost.transform.position, TreeSettings.GrowSpace.Value ? sapling.GrowRadius : (float?)null);
    }

    /// <summary>
    /// Whether the key that sets a tree's size shares a key with the preview key, so that sizing
    /// while both are held doesn't count as a toggle press.
    /// </summary>
    private static bool SizeKeyIsPreviewKey()
    {
        var sharpness = Settings.SharpnessKey.Value;
        var preview = TreeSettings.PreviewKey.Value;
        // KeyCode.None is dropped so an unset modifier slot never matches an unset slot on the
        // preview key.
        var modifiers = new HashSet<KeyCode>(sharpness.Modifiers) { sharpness.MainKey };
        modifiers.Remove(KeyCode.None);
        // For example, a size key of Shift+Alt and a preview key of Alt share Alt, so they
        // overlap.
        return modifiers.Contains(preview.MainKey) || preview.Modifiers.Any(modifiers.Contains);
    }

    private static readonly BarCache Bar = new BarCache();
    private static readonly Tap TogglePress = new Tap();

    /// <summary>
    /// The per-frame keys: in toggle mode, the preview key toggles the grown tree; while it's shown,
    /// the tree keys switch which tree the sapling kind takes, and the wheel sets its size while the
    /// size key is held, with the game's own turn held still meanwhile. Cleared whenever these aren't
    /// being handled.
    /// </summary>
    internal static void Frame(Player player, bool takeInput, int turnBefore)
    {
        // The wheel sum and the pending toggle press are both reset, so nothing carries into the
        // next time building starts.
        if (!Module.IsOn || TreeHooks.Lost || player != Player.m_localPlayer || !player.InPlaceMode())
        {
            wheelSum = 0;
            TogglePress.Forget();
            return;
        }
        var sapling = SaplingOf(player.GetSelectedPiece());
        if (sapling == null || !takeInput || Hud.IsPieceSelectionVisible() || !WheelRule.KeysAct(GameWheel.IsOpen()))
        {
            wheelSum = 0;
            TogglePress.Forget();
            return;
        }
        var now = Time.unscaledTime;
        // Toggle mode: the preview key's press shows or hides the grown tree.
        if (TreeSettings.Mode.Value == PreviewMode.Toggle && TogglePress.Step(Settings.Pressed(TreeSettings.PreviewKey), Settings.Held(TreeSettings.PreviewKey), false))
        {
            toggledOn = !toggledOn;
            Say(player, toggledOn ? "Grown tree shown" : "Grown tree hidden");
        }
        if (!Showing(player, out _))
        {
            wheelSum = 0;
            return;
        }
        // The tree keys step among the grown trees (in order, wrapping), the pick saved for this
        // sapling kind. A sapling kind with only one tree has nowhere to go.
        var step = Settings.Pressed(TreeSettings.NextTreeKey) ? 1 : Settings.Pressed(TreeSettings.PreviousTreeKey) ? -1 : 0;
        // StepTree wraps around: with 3 trees, stepping -1 from index 0 gives index 2.
        if (step != 0 && sapling.Count > 1)
        {
            var index = TreeRules.StepTree(IndexOf(sapling), step, sapling.Count);
            TreeMemory.SetTree(sapling.Name, sapling.TreeNames[index], now);
            Say(player, sapling.TreesShown[index] + " " + (index + 1) + " of " + sapling.Count);
        }
        if (TreeSettings.Size.Value != TreeSizeChoice.PickedWithTheKey || !Settings.Held(Settings.SharpnessKey))
        {
            wheelSum = 0;
            return;
        }
        // Hold the game's own turn still while the wheel sets the size.
        if (GameHooks.PlaceRotation(player) != turnBefore)
        {
            GameHooks.PlaceRotation(player) = turnBefore;
        }
        var sign = Notch(ZInput.GetMouseScrollWheel());
        // Returning before the sign is read keeps the partial wheel sum for the next frame.
        if (sign == 0) return;
        if (Settings.ReverseWheel.Value) sign = -sign;
        // The size key being the preview key's too, this doesn't hide the tree the player is handling.
        if (SizeKeyIsPreviewKey()) toggledOn = TogglePress.SizedDuringPress(toggledOn);
        // With no remembered size, stepping starts from Max, the same size Place shows.
        var size = TreeRules.StepSize(SizeOf(sapling) ?? sapling.Max, sign, sapling.Min, sapling.Max);
        TreeMemory.SetSize(sapling.Name, size, now);
        Say(player, "Size " + TreeRules.Percent(size) + " (" + TreeRules.Percent(sapling.Min) + " to "
                                                             + TreeRules.Percent(sapling.Max) + ")");
    }

    /// <summary>
    /// Builds up a wheel delta the game may split into small scroll events, and says when it's crossed
    /// the threshold, one way or the other, so one wheel click is one step.
    /// </summary>
    private static int Notch(float wheel)
    {
        wheelSum += wheel;
        // For example, with a threshold of 0.1, deltas of 0.06 and 0.06 make one step on the
        // second, and the sum restarts at 0.
        if (wheelSum > NotchThreshold)
        {
            wheelSum = 0f;
            return 1;
        }
        if (wheelSum < -NotchThreshold)
        {
            wheelSum = 0f;
            return -1;
        }
        return 0;
    }

    /// <summary>Shows a message where the messages setting puts them.</summary>
    private static void Say(Player player, string text)
    {
        // Any other choice shows nothing.
        switch (Settings.Messages.Value)
        {
            case MessageChoice.Centre:
                DrareVex.Kit.Say.Center(text);
                break;
            case MessageChoice.TopLeft:
                DrareVex.Kit.Say.TopLeft(text, false);
                break;
        }
    }

    /// <summary>
    /// The frame's work: reads the memory's file once, clears or hides the grown tree when it isn't
    /// wanted, lets the lock go while the module's off, and writes the memory when due (also when the
    /// placing has just ended).
    /// </summary>
    internal static void Tick()
    {
        var now = Time.unscaledTime;
        TreeMemory.LoadOnce();
        var player = Player.m_localPlayer;
        // Clear and Hide are repeated here so the copy goes away even on frames when Place isn't
        // called.
        var state = StateOf(player, out _);
        switch (state)
        {
            case PreviewAction.Clear:
                TreeGhost.Clear();
                break;
            case PreviewAction.Hide:
                TreeGhost.Hide();
                break;
        }
        if (!Module.IsOn)
        {
            TreeLock.Forget();
            toggledOn = false;
        }
        // Expire runs every frame, whether the module is on or off.
        TreeLock.Expire();
        var building = player != null && player.InPlaceMode();
        // Passing true when placing has just ended forces a write then, not only when it's due.
        TreeMemory.WriteIfDue(now, wasBuilding && !building);
        // wasBuilding must be updated after the write, or the end of placing is never seen.
        wasBuilding = building;
    }

    private static Piece cachedPiece;
    private static Sapling cachedSapling;
    private static Sapling placedFor;
    private static bool toggledOn;
    private static bool wasBuilding;
    private static float wheelSum;
    private const float NotchThreshold = 0.1f;
}
