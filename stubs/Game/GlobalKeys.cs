// Stand-in for the game's named world keys, each kept in the world as its name in lower case.
public enum GlobalKeys
{
    AllRecipesUnlocked,
    AllPiecesUnlocked,
    NoCraftCost,
    NoBuildCost,
}
