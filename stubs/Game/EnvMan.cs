// Stand-in for the game's weather: whether the weather now wets the world (rain or snow). The host or a test sets it.
using UnityEngine;

public class EnvMan : MonoBehaviour
{
    public static EnvMan instance;
    /// <summary>Whether the weather now is wet.</summary>
    public bool m_wet;

    private void Awake() => instance = this;
    private void OnDestroy() { if (instance == this) instance = null; }

    public static bool IsWet() => instance != null && instance.m_wet;
}
