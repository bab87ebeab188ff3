namespace CraftFromChests
{
    /// <summary>Which of a recipe's requirements are taken at the station the player stands at.</summary>
    internal static class Taking
    {
        /// <summary>An upgrader's requirements at an upgrader, the others elsewhere, and only those with a material.</summary>
        internal static bool Counts(Piece.Requirement requirement, CraftingStation station)
        {
            if (requirement == null || !requirement.m_resItem) return false;
            return station != null ? station.m_upgrader == requirement.m_upgraderResource : !requirement.m_upgraderResource;
        }
    }
}
