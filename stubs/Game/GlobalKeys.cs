// Stand-in for the game's named world keys, each kept in the world as its name in lower case.
public enum GlobalKeys
{
    AllRecipesUnlocked,
    AllPiecesUnlocked,
    NoCraftCost,
    NoBuildCost,
    /// <summary>Raids follow what each player has done, not the world's progress.</summary>
    PlayerEvents,
}
