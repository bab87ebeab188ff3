// Stand-in for how far from a player the world is run: the zones each way around his zone, in the classic square.
public struct SimulationDistance
{
    /// <summary>Zones each way around the player's zone that are run.</summary>
    public int NearSimulationDistance;
    /// <summary>The classic square of zones.</summary>
    public bool IsClassic;
}
