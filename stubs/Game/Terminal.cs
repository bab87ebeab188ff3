// Stand-in for the game's text consoles: Terminal with the console binds (a key and the commands it runs), the
// console itself (open or shut, cheats on or off) and the chat (typed in, or its window shown).
using System.Collections.Generic;
using UnityEngine;

public class Terminal : MonoBehaviour
{
    /// <summary>The console binds: each key and the command lines it runs.</summary>
    public static Dictionary<KeyCode, List<string>> m_binds = new Dictionary<KeyCode, List<string>>();
}

public class Console : Terminal
{
    public static Console instance;
    public bool m_cheat;
    /// <summary>Whether the console window is open.</summary>
    public bool m_open;

    private void Awake() => instance = this;
    private void OnDestroy() { if (instance == this) instance = null; }

    public static bool IsVisible() => instance != null && instance.m_open;
    public bool IsCheatsEnabled() => m_cheat;
}

public class Chat : Terminal
{
    public static Chat instance;
    /// <summary>Whether the chat's input line is being typed in.</summary>
    public bool m_focused;
    /// <summary>Whether the chat's window is shown.</summary>
    public bool m_windowShown;

    private void Awake() => instance = this;
    private void OnDestroy() { if (instance == this) instance = null; }

    public bool HasFocus() => m_focused;
    public bool IsChatDialogWindowVisible() => m_windowShown;
}
