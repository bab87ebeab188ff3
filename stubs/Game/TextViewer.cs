// Stand-in for the game's text viewer: the window that shows a text (a rune's, a letter's) while it is open.
using UnityEngine;

public class TextViewer : MonoBehaviour
{
    public static TextViewer instance;
    public bool m_visible;

    private void Awake() => instance = this;
    private void OnDestroy() { if (instance == this) instance = null; }

    public bool IsVisible() => m_visible;
}
