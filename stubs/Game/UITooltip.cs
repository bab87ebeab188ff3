// Stand-in for the game's tooltips: a tooltip on a control holds its topic and text, shown from its prefab while the
// pointer is on the control; one is shown at a time, and HideTooltip takes it away.
using UnityEngine;

public class UITooltip : MonoBehaviour
{
    /// <summary>The tooltip shown now, or null.</summary>
    public static UITooltip m_current;

    public GameObject m_tooltipPrefab;
    public string m_topic = "";
    public string m_text = "";
    public RectTransform m_anchor;
    public Vector2 m_fixedPosition;

    public void Set(string topic, string text, RectTransform anchor = null, Vector2 fixedPosition = default)
    {
        m_topic = topic ?? "";
        m_text = text ?? "";
        m_anchor = anchor;
        m_fixedPosition = fixedPosition;
    }

    public static void HideTooltip() => m_current = null;
}
