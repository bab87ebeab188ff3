// Stand-in for the game's project settings: the physics layers it names, set as soon as the game's code loads.
using UnityEngine;

internal static class Layers
{
    [System.Runtime.CompilerServices.ModuleInitializer]
    internal static void Name()
    {
        string[] names = { "character", "piece", "terrain", "item", "ghost", "smoke", "static_solid", "Default_small", "piece_nonsolid", "character_net", "character_ghost", "vehicle", "viewblock", "character_noenv", "hitbox" };
        for (int i = 0; i < names.Length; i++) LayerMask.Define(9 + i, names[i]);
    }
}
