// Stand-in for the game's record of one hit, and the kinds of thing that can deal one.
public class HitData
{
    public enum HitType { Undefined, PlayerHit, EnemyHit, Turret, Catapult }
}
