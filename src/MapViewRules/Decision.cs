namespace MapViewRules
{
    /// <summary>
    /// What the rules decide for one pin on the map being drawn: whether its icon and its name box are hidden,
    /// whether its name alone stands for it (its icon see-through), and the share of its normal size it is drawn at.
    /// </summary>
    internal struct Decision
    {
        internal bool HideIcon;
        internal bool HideName;
        internal bool NameAlone;
        internal float Size;
    }
}
