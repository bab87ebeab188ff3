namespace MenUI
{
    /// <summary>
    /// How a menu whose buttons reach past the window is fitted back into it (the HowToFit setting).
    /// </summary>
    internal enum FitMode
    {
        /// <summary>The buttons shrink about their anchored point down to the smallest size; then the list moves too.</summary>
        ShrinkThenMoveUp,

        /// <summary>The list moves first; the buttons shrink only as far as it takes to fit altogether.</summary>
        MoveUpThenShrink,

        /// <summary>The list never moves unless it must; the buttons shrink as far as it takes.</summary>
        ShrinkOnly
    }
}
