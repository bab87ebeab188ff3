// Stand-in for the game's places to type in: the chat (while its input line has focus, or its window is shown),
// the console (open or shut, cheats on or off) and the text input window (while they are open).
using UnityEngine;

public class Chat : Terminal
{
    public static Chat instance;
    /// <summary>Whether the chat's input line has focus, so keys type into it.</summary>
    public bool m_focused;
    /// <summary>Whether the chat's window is shown.</summary>
    public bool m_windowShown;

    private void Awake() => instance = this;
    private void OnDestroy() { if (instance == this) instance = null; }

    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    public bool HasFocus() => m_focused;
    public bool IsChatDialogWindowVisible() => m_windowShown;
}

public class Console : Terminal
{
    public static Console instance;
    public bool m_visible;
    public bool m_cheat;

    private void Awake() => instance = this;
    private void OnDestroy() { if (instance == this) instance = null; }

    public static bool IsVisible() => instance != null && instance.m_visible;
    public bool IsCheatsEnabled() => m_cheat;
}

public class TextInput : MonoBehaviour
{
    public static TextInput instance;
    public bool m_visible;

    private void Awake() => instance = this;
    private void OnDestroy() { if (instance == this) instance = null; }

    public static bool IsVisible() => instance != null && instance.m_visible;
}
