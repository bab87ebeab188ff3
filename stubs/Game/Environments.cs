// Stand-in for the game's weathers by biome: an environment's wind, an entry of it in a biome's list with its weight,
// and the sector of the world a point is in (its biome).
using System.Collections.Generic;

public class EnvSetup
{
    public string m_name = "";
    public float m_windMin;
    public float m_windMax = 1f;
}

public class EnvEntry
{
    public EnvSetup m_env;
    public float m_weight = 1f;
    public bool m_ashlandsOverride;
    public bool m_deepnorthOverride;
}

/// <summary>A biome's weathers.</summary>
public class BiomeEnvSetup
{
    public Heightmap.Biome m_biome;
    public List<EnvEntry> m_environments = new List<EnvEntry>();
}

/// <summary>The part of the world a point is in.</summary>
public class BiomeSector
{
    public Heightmap.Biome Biome;

    public BiomeSector(Heightmap.Biome biome) => Biome = biome;
}
