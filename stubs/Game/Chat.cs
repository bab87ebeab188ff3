// Stand-in for the game's chat window: while its line has the keyboard, the game's keys don't reach the character.
using UnityEngine;

public class Chat : MonoBehaviour
{
    public static Chat instance;
    /// <summary>Whether the chat's line is open for typing.</summary>
    public bool m_typing;

    private void Awake() => instance = this;
    private void OnDestroy() { if (instance == this) instance = null; }

    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    public bool HasFocus() => m_typing;
}
