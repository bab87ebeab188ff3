// Stand-in for the game's skills: the kinds of skill a hit or an item counts toward.
public class Skills
{
    public enum SkillType { None, Swords, Knives, Clubs, Polearms, Spears, Blocking, Axes, Bows, Unarmed, Pickaxes, WoodCutting }
}
