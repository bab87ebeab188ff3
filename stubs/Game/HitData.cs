// Stand-in for the game's record of one hit.
public class HitData { }
