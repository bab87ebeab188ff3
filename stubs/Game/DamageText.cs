// Stand-in for the game's floating texts (damage numbers, a bonus, a line over something): nothing is drawn; each
// text shown is kept, with where, and texts farther from the camera than it shows are not shown at all.
using System.Collections.Generic;
using UnityEngine;

public class DamageText : MonoBehaviour
{
    public enum TextType { Normal, Bonus }

    public static DamageText instance;
    /// <summary>The farthest from the camera a text is shown.</summary>
    public float m_maxTextDistance = 30f;
    public readonly List<(TextType Type, Vector3 At, string Text)> m_shown = new List<(TextType, Vector3, string)>();

    private void Awake() => instance = this;
    private void OnDestroy() { if (instance == this) instance = null; }

    public void ShowText(TextType type, Vector3 pos, string text, bool player = false)
    {
        Transform eye = GameCamera.instance != null ? GameCamera.instance.transform : null;
        if (eye != null && Vector3.Distance(eye.position, pos) > m_maxTextDistance) return;
        m_shown.Add((type, pos, text));
    }
}
