using Outfitter.Loadouts;
using DrareVex.Widgets;
using UnityEngine;
using UnityEngine.UI;

namespace Outfitter.Window;

using Text = UnityEngine.UI.Text;

/// <summary>
/// One rectangular inventory board. Each cell shows an icon, a count, a quality and a worn mark,
/// and picked cells are lit. Clicks, hovers, drags, drops and wheel turns are reported per cell.
/// Cells outside the shape being shown stay hidden.
/// </summary>
internal sealed class GridView
{
    private readonly float left;
    private readonly float top;
    /// <summary>
    /// The second dimension holds the playable rows and then the equipment slot rows beneath them,
    /// so every shape up to 8 by 12 has a cell ready.
    /// </summary>
    private readonly CellView[,] cells = new CellView[MaxColumns, MaxRows + SlotRows];

    internal const float CellSize = 48f;
    /// <summary>
    /// The gap is this share of a cell's size: a 52 step gives cells of about 48 with a gap of
    /// about 4.
    /// </summary>
    internal const float GapShare = 0.083333336f;
    internal const int MaxColumns = 8;
    internal const int MaxRows = 9;
    internal const int SlotRows = 3;
    private const float SlotGap = 10f;

    /// <summary>A left click on a real cell: toggle its pick.</summary>
    internal System.Action<Vector2i> Clicked;
    /// <summary>A right click on a real cell.</summary>
    internal System.Action<Vector2i> RightClicked;
    /// <summary>The pointer entered (cell) or left (null) a cell: the caller shows what is under it.</summary>
    internal System.Action<Vector2i?> Hovered;
    /// <summary>The pointer started dragging off a real cell: the item under it, or null for nothing draggable.</summary>
    internal System.Func<Vector2i, DragItem> DragFrom;
    /// <summary>The wheel turned over a real cell: the number of notches.</summary>
    internal System.Action<Vector2i, int> Scrolled;
    /// <summary>
    /// Fixed at construction, because each cell adds its drop target once, when it is built.
    /// </summary>
    private readonly bool takesDrops;

    /// <param name="takesDrops">Whether the cells accept items dropped on them.</param>
    internal GridView(Transform parent, float left, float top, bool takesDrops = true)
    {
        this.left = left;
        this.top = top;
        this.takesDrops = takesDrops;
        for (var x = 0; x < MaxColumns; x++)
        {
            for (var y = 0; y < MaxRows + SlotRows; y++)
            {
                // Every cell is made up front and is only moved, shown or hidden afterwards, so no
                // cell is ever created while shapes change.
                cells[x, y] = new CellView(parent, x, y, this);
            }
        }
    }

    /// <summary>How many rows a shape shows: its own playable rows, and its equipment slots under them if it has any (a character whose shape has none collapses their row instead).</summary>
    private static void Rows(GridShape grid, out int rows, out int hidden)
    {
        rows = Mathf.Min(grid.Rows, MaxRows);
        // Slot rows count only when the shape has slots, and never more than SlotRows, so the grid
        // cannot overflow its array.
        hidden = grid.Slots.Count > 0 ? Mathf.Min(grid.Height - grid.Rows, SlotRows) : 0;
    }

    /// <summary>The cell size that fits a shape into the strip's width, never below twenty.</summary>
    internal static float StepFor(GridShape grid, float room)
    {
        Rows(grid, out var rows, out var hidden);
        var step = 52f;
        // The rows + hidden > 0 test keeps an empty shape from dividing by zero.
        if ((rows + hidden) * step + (hidden > 0 ? SlotGap : 0) > room && rows + hidden > 0)
        {
            // Example: 11 rows with slots in a 400 room give (400 - 10) / 11 = 35.45; the floor of
            // twenty can make the strip overrun the room.
            step = Mathf.Max(20f, (room - (hidden > 0 ? SlotGap : 0)) / (rows + hidden));
        }
        return step;
    }

    /// <summary>Lays the strip out for one shape: the playable rows on top, the equipment slots under them when the character has any, then a clear gap and the rows those slots add. Cells outside the shape (or with no slot) stay dark.</summary>
    internal void Shape(GridShape grid, float room)
    {
        Rows(grid, out var rows, out _);
        var step = StepFor(grid, room);
        // The step takes in the cell and its gap: a step of 52 gives a cell of 52 / 1.0833 = 48.
        var size = step / (1 + GapShare);
        for (var x = 0; x < MaxColumns; x++)
        {
            for (var y = 0; y < MaxRows + SlotRows; y++)
            {
                var cell = cells[x, y];
                // A cell is playable inside the shape's rows, or in the SlotRows just under them,
                // and only where the shape says it is usable.
                var playable = x < grid.Width && grid.Usable(x, y) && (y < rows || (y >= grid.Rows && y - grid.Rows < SlotRows));
                if (playable)
                {
                    // Slot rows sit below the shown rows, after SlotGap, and are counted from
                    // grid.Rows so the first slot row starts just past that gap.
                    float py = y < grid.Rows ? top + y * step : top + rows * step + SlotGap + (y - grid.Rows) * step;
                    cell.Move(left + x * step, py, size);
                }
                cell.Show(playable);
                // Every reshape clears all cells, so items from an earlier shape never linger in
                // cells that are still shown.
                cell.Clear();
            }
        }
    }

    internal void Set(int x, int y, Sprite icon, int count, int quality, bool worn, bool missing, bool picked, string slotLabel, bool food = false)
    {
        // Positions off the board are ignored rather than thrown on, so stray item positions
        // cannot break a redraw.
        if (x < 0 || x >= MaxColumns || y < 0 || y >= MaxRows + SlotRows)
        {
            return;
        }
        cells[x, y].Set(icon, count, quality, worn, missing, picked, slotLabel, food);
    }

    /// <summary>Labels an empty equipment cell (Head, Chest, …) without disturbing a cell that already holds an icon.</summary>
    internal void Label(int x, int y, string slotLabel)
    {
        if (x >= 0 && x < MaxColumns && y >= 0 && y < MaxRows + SlotRows)
        {
            cells[x, y].SetLabel(slotLabel);
        }
    }

    /// <summary>Marks one cell picked for copying, leaving its icon as it is.</summary>
    internal void Pick(int x, int y, bool picked)
    {
        if (x >= 0 && x < MaxColumns && y >= 0 && y < MaxRows + SlotRows)
        {
            cells[x, y].SetPicked(picked);
        }
    }

    /// <summary>Outlines the selected cell and clears the rest.</summary>
    internal void Select(Vector2i? cell)
    {
        for (var x = 0; x < MaxColumns; x++)
        {
            for (var y = 0; y < MaxRows + SlotRows; y++)
            {
                cells[x, y].SetSelected(cell.HasValue && cell.Value.x == x && cell.Value.y == y);
            }
        }
    }

    private sealed class CellView
    {
        private readonly GameObject root;
        private readonly Image background;
        private readonly Image icon;
        private readonly Text count;
        private readonly Text quality;
        private readonly Text label;
        private readonly Outline frame;
        private bool worn;
        private bool missing;
        private bool picked;
        private bool food;

        internal CellView(Transform parent, int x, int y, GridView owner)
        {
            root = Ui.Box($"Outfitter_Cell_{x}_{y}", parent, 0, 0, CellSize, CellSize, Ui.Cell);
            background = root.GetComponent<Image>();
            // The background has to catch raycasts or hidden-icon cells would not get clicks,
            // hovers or drags.
            background.raycastTarget = true;

            label = Ui.Label(root.transform, string.Empty, 0, 0, CellSize, CellSize, 10, TextAnchor.MiddleCenter, Ui.Quiet);
            Stretch(label.gameObject, 2, 2, 2, 2);
            icon = Ui.Icon(root.transform, 0, 0, CellSize);
            Stretch(icon.gameObject, 4, 4, 4, 4);
            count = Ui.Label(root.transform, string.Empty, 0, 0, CellSize, 16, 12, TextAnchor.LowerRight, null);
            Stretch(count.gameObject, 2, 1, 3, 0);
            quality = Ui.Label(root.transform, string.Empty, 0, 0, 20, 16, 12, TextAnchor.UpperLeft, Ui.Orange);
            Stretch(quality.gameObject, 3, 0, 2, 1);

            var clicks = root.AddComponent<Clicks>();
            clicks.Lights = false;
            var cell = new Vector2i(x, y);
            clicks.OnLeft = () => owner.Clicked?.Invoke(cell);
            clicks.OnRight = () => owner.RightClicked?.Invoke(cell);
            clicks.OnEnter = () => owner.Hovered?.Invoke(cell);
            clicks.OnExit = () => owner.Hovered?.Invoke(null);
            root.AddComponent<DragSource>().Make = () => owner.DragFrom?.Invoke(cell);
            if (owner.takesDrops)
            {
                root.AddComponent<DropTarget>().Cell = cell;
            }
            root.AddComponent<WheelCatcher>().Turned = notches => owner.Scrolled?.Invoke(cell, notches);

            frame = root.AddComponent<Outline>();
            frame.effectColor = new Color(1f, 0.8f, 0.3f, 1f);
            frame.effectDistance = new Vector2(2, -2);
            frame.enabled = false;
            // Cells start hidden until Shape decides which ones belong to the shape.
            root.SetActive(false);
        }

        internal void SetSelected(bool selected)
        {
            // The state is written only on a change, so a full Select pass leaves the other cells
            // untouched.
            if (frame.enabled != selected)
            {
                frame.enabled = selected;
            }
        }

        private static void Stretch(GameObject thing, float l, float b, float r, float t)
        {
            var rect = (RectTransform)thing.transform;
            rect.anchorMin = Vector2.zero;
            rect.anchorMax = Vector2.one;
            rect.pivot = new Vector2(0.5f, 0.5f);
            rect.offsetMin = new Vector2(l, b);
            rect.offsetMax = new Vector2(-r, -t);
        }

        internal void Move(float x, float y, float size) => Ui.Place(root, x, y, size, size);
        internal void Show(bool shown)
        {
            if (root.activeSelf != shown)
            {
                root.SetActive(shown);
            }
        }

        internal void Clear()
        {
            icon.enabled = false;
            icon.sprite = null;
            count.text = string.Empty;
            quality.text = string.Empty;
            label.text = string.Empty;
            worn = missing = picked = food = false;
            Paint();
        }

        internal void Set(Sprite sprite, int amount, int level, bool isWorn, bool isMissing, bool isPicked, string slotLabel, bool isFood = false)
        {
            icon.sprite = sprite;
            icon.enabled = sprite != null;
            icon.color = isMissing ? Ui.Missing : Color.white;
            count.text = amount > 1 ? amount.ToString() : string.Empty;
            quality.text = level > 1 ? level.ToString() : string.Empty;
            // A slot label shows only while the cell has no icon, so names like Head appear in
            // empty equipment cells.
            label.text = sprite == null ? slotLabel ?? string.Empty : string.Empty;
            worn = isWorn;
            missing = isMissing;
            picked = isPicked;
            food = isFood;
            Paint();
        }

        internal void SetLabel(string slotLabel)
        {
            if (!icon.enabled)
            {
                label.text = slotLabel ?? string.Empty;
            }
        }

        internal void SetPicked(bool isPicked)
        {
            picked = isPicked;
            Paint();
        }

        /// <summary>
        /// Order sets priority: picked beats missing, missing beats worn, worn beats food.
        /// </summary>
        private void Paint() =>
            background.color = picked ? Ui.CellPicked
                : missing ? new Color(0.35f, 0.08f, 0.06f, 0.90f)
                : worn ? Ui.CellWorn
                : food ? Ui.CellFood
                : Ui.Cell;
    }
}
