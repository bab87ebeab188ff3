// Stand-in for the game's named world keys: the ones the pack asks the zone system about.
public enum GlobalKeys
{
    /// <summary>Raids follow what each player has done, not the world's progress.</summary>
    PlayerEvents,
}
