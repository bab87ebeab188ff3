// Stand-in for the game's UI input handler: a part of a button that tells its owner of a left press on it.
using System;
using UnityEngine;

public class UIInputHandler : MonoBehaviour
{
    public Action<UIInputHandler> m_onLeftDown;

    /// <summary>A left press on it, as the pointer gives one.</summary>
    public void OnPointerDown() => m_onLeftDown?.Invoke(this);
}
