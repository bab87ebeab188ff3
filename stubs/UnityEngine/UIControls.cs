// Stand-in for the Unity engine's UI scroll view and layout group: components that hold their values;
// nothing is drawn or laid out.
namespace UnityEngine.UI
{
    public class ScrollRect : Behaviour
    {
        /// <summary>Where the view is scrolled to: 1 at the top, 0 at the bottom.</summary>
        public float verticalNormalizedPosition { get => vertical; set => vertical = Mathf.Clamp01(value); }
        private float vertical = 1f;
    }

    public abstract class LayoutGroup : Behaviour { }

    /// <summary>Lays a UI object out at once; the stand-in's layout groups place nothing, so nothing moves.</summary>
    public static class LayoutRebuilder
    {
        public static void ForceRebuildLayoutImmediate(RectTransform layoutRoot) { }
    }

    /// <summary>A legacy text box, which takes typing while it has focus.</summary>
    public class InputField : Selectable
    {
        public string text { get; set; } = "";
        public bool isFocused { get; set; }
    }
}
