// Stand-in for the game's save-format versions: the form an inventory's record is written in.
public static class Version
{
    public enum Item { InventoryTeleportable = 106, Current = InventoryTeleportable }
}
