// Stand-in for the game's manager of a character's status effects: the names the game knows its own effects by.
public class SEMan
{
    /// <summary>The status effect of carrying more than one may.</summary>
    public static readonly int s_statusEffectEncumbered = "Encumbered".GetStableHashCode();
}
