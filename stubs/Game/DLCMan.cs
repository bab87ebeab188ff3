// Stand-in for the game's DLC manager: the DLCs installed, by name.
using System.Collections.Generic;

public class DLCMan
{
    public static DLCMan instance { get; } = new DLCMan();

    public readonly HashSet<string> m_installed = new HashSet<string>();

    public bool IsDLCInstalled(string name) => string.IsNullOrEmpty(name) || m_installed.Contains(name);
}
