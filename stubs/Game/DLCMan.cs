// Stand-in for the game's list of the downloadable content installed.
using System.Collections.Generic;
using UnityEngine;

public class DLCMan : MonoBehaviour
{
    public static DLCMan instance;
    public List<string> m_installed = new List<string>();

    private void Awake() => instance = this;
    private void OnDestroy() { if (instance == this) instance = null; }

    public bool IsDLCInstalled(string name) => m_installed.Contains(name);
}
