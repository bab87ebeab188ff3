// Stand-in for the game's text consoles' shared part, Terminal: the console binds (a key and the commands it runs).
using System.Collections.Generic;
using UnityEngine;

public class Terminal : MonoBehaviour
{
    /// <summary>The console binds: each key and the command lines it runs.</summary>
    public static Dictionary<KeyCode, List<string>> m_binds = new Dictionary<KeyCode, List<string>>();
    /// <summary>Whether the game's debug commands are on.</summary>
    public static bool m_showTests;
}
