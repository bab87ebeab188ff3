// Stand-in for the game's named world keys, each stored in the world's global keys under its name in lower case.
public enum GlobalKeys { NoCraftCost, NoBuildCost }
