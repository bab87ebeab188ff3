// Stand-in for the game's places to type in: the chat (while its input line has focus), the console and the text
// input window (while they are open).
using UnityEngine;

public class Chat : MonoBehaviour
{
    public static Chat instance;
    /// <summary>Whether the chat's input line has focus, so keys type into it.</summary>
    public bool m_focused;

    private void Awake() => instance = this;
    private void OnDestroy() { if (instance == this) instance = null; }

    public bool HasFocus() => m_focused;
}

public class Console : MonoBehaviour
{
    public static Console instance;
    public bool m_visible;

    private void Awake() => instance = this;
    private void OnDestroy() { if (instance == this) instance = null; }

    public static bool IsVisible() => instance != null && instance.m_visible;
}

public class TextInput : MonoBehaviour
{
    public static TextInput instance;
    public bool m_visible;

    private void Awake() => instance = this;
    private void OnDestroy() { if (instance == this) instance = null; }

    public static bool IsVisible() => instance != null && instance.m_visible;
}
