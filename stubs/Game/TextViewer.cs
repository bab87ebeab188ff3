// Stand-in for the game's text viewer, the window a rune stone or a letter is read in: shown or hidden by a flag.
using UnityEngine;

public class TextViewer : MonoBehaviour
{
    public static TextViewer instance;
    public bool m_visible;

    private void Awake() => instance = this;
    private void OnDestroy() { if (instance == this) instance = null; }

    public bool IsVisible() => m_visible;
}
