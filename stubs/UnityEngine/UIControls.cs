// Stand-in for the Unity engine's UI scroll view and layout group: components that hold their values;
// nothing is drawn or laid out.
namespace UnityEngine.UI
{
    public class ScrollRect : Behaviour
    {
        /// <summary>Where the view is scrolled to: 1 at the top, 0 at the bottom.</summary>
        public float verticalNormalizedPosition { get => verticalPosition; set => verticalPosition = Mathf.Clamp01(value); }
        private float verticalPosition = 1f;
        public RectTransform content { get; set; }
        public RectTransform viewport { get; set; }
        public bool horizontal { get; set; } = true;
        public bool vertical { get; set; } = true;
        public float scrollSensitivity { get; set; } = 1f;
    }

    public abstract class LayoutGroup : Behaviour { }
}
