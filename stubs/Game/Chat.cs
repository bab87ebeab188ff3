// Stand-in for the game's chat, console and text input windows: each has the keys while it shows.
using UnityEngine;

public class Chat : MonoBehaviour
{
    public static Chat instance;
    /// <summary>Whether the chat's input line has the keys.</summary>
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

/// <summary>The window that asks for a line of text: a sign's words, a portal's tag.</summary>
public class TextInput : MonoBehaviour
{
    public static TextInput instance;
    public bool m_visible;

    private void Awake() => instance = this;
    private void OnDestroy() { if (instance == this) instance = null; }

    public static bool IsVisible() => instance != null && instance.m_visible;
}
