// Stand-in for the game's pair of whole numbers: a place in an inventory grid, column and row.
public struct Vector2i
{
    public int x, y;
    public Vector2i(int x, int y) { this.x = x; this.y = y; }
}
