// Stand-in for the game's terrain pieces: only the names of the biomes the pack reads.
using UnityEngine;

public class Heightmap : MonoBehaviour
{
    public enum Biome { None, Meadows, AshLands, DeepNorth }
}
