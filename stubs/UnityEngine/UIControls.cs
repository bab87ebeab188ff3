// Stand-in for the Unity engine's UI scroll view and layout group: components that hold their values;
// nothing is drawn or laid out.
namespace UnityEngine.UI
{
    public class ScrollRect : Behaviour
    {
        public enum MovementType { Unrestricted, Elastic, Clamped }

        /// <summary>Where the view is scrolled to: 1 at the top, 0 at the bottom.</summary>
        public float verticalNormalizedPosition { get => verticalPosition; set => verticalPosition = Mathf.Clamp01(value); }
        private float verticalPosition = 1f;
        public RectTransform content { get; set; }
        public RectTransform viewport { get; set; }
        public bool horizontal { get; set; } = true;
        public bool vertical { get; set; } = true;
        public Scrollbar verticalScrollbar { get; set; }
        public MovementType movementType { get; set; } = MovementType.Elastic;
        public bool inertia { get; set; } = true;
        public float scrollSensitivity { get; set; } = 1f;
    }

    /// <summary>A bar that shows and moves where a scroll view is.</summary>
    public class Scrollbar : Selectable
    {
        public enum Direction { LeftToRight, RightToLeft, BottomToTop, TopToBottom }
        public RectTransform handleRect { get; set; }
        public Direction direction { get; set; }
        public float value { get; set; }
    }

    /// <summary>Cuts what is drawn under it to its rectangle.</summary>
    public class RectMask2D : Behaviour { }

    /// <summary>Sizes its object to what its layout asks for.</summary>
    public class ContentSizeFitter : Behaviour
    {
        public enum FitMode { Unconstrained, MinSize, PreferredSize }
        public FitMode horizontalFit { get; set; }
        public FitMode verticalFit { get; set; }
    }

    public abstract class LayoutGroup : Behaviour
    {
        public RectOffset padding { get; set; } = new RectOffset();
    }

    /// <summary>Lays its children out one under another.</summary>
    public class VerticalLayoutGroup : LayoutGroup
    {
        public float spacing { get; set; }
        public bool childControlHeight { get; set; }
        public bool childControlWidth { get; set; }
        public bool childForceExpandHeight { get; set; } = true;
        public bool childForceExpandWidth { get; set; } = true;
    }
}
