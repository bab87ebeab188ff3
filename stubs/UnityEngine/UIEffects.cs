// Stand-in for the Unity engine's UI effects (Shadow, Outline): components that hold their values; nothing is drawn.
namespace UnityEngine.UI
{
    public class Shadow : Behaviour
    {
        public Color effectColor { get; set; } = new Color(0f, 0f, 0f, 0.5f);
        public Vector2 effectDistance { get; set; } = new Vector2(1f, -1f);
        public bool useGraphicAlpha { get; set; } = true;
    }

    public class Outline : Shadow { }
}
