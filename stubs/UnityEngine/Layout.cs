// Stand-in for the Unity engine's UI layout parts: a vertical layout group, a content size fitter and a rectangle
// mask. They hold their values; nothing is laid out or cut.
namespace UnityEngine.UI
{
    public class VerticalLayoutGroup : LayoutGroup
    {
        public float spacing { get; set; }
        public bool childControlHeight { get; set; }
        public bool childControlWidth { get; set; }
        public bool childForceExpandHeight { get; set; }
        public bool childForceExpandWidth { get; set; }
    }

    public class ContentSizeFitter : Behaviour
    {
        public enum FitMode { Unconstrained, MinSize, PreferredSize }
        public FitMode horizontalFit { get; set; }
        public FitMode verticalFit { get; set; }
    }

    public class RectMask2D : Behaviour { }
}
