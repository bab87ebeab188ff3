// Stand-in for the game's tooltips: a UI element with a UITooltip shows its tooltip (a copy of its tooltip prefab,
// on the element's canvas, with its topic and text written in) while the pointer is over it, and follows the
// pointer in LateUpdate. Only one tooltip shows at a time (m_current, m_tooltip).
using System.Runtime.CompilerServices;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;

public class UITooltip : MonoBehaviour, IPointerEnterHandler, IPointerExitHandler
{
    public static UITooltip m_current;
    public static GameObject m_tooltip;
    public GameObject m_tooltipPrefab;
    public string m_topic = "";
    public string m_text = "";
    /// <summary>The object that shows the tooltip while a gamepad is on it, or null.</summary>
    public GameObject m_gamepadFocusObject;

    /// <summary>The tooltip's topic and text; where it shows (an anchor, a fixed place) is the stand-in's own, at the pointer.</summary>
    public void Set(string topic, string text, RectTransform anchor = null, Vector2 fixedPosition = default)
    {
        m_topic = topic ?? "";
        m_text = text ?? "";
        if (m_current == this && m_tooltip != null) Fill();
    }

    public void OnPointerEnter(PointerEventData eventData)
    {
        if (m_tooltipPrefab == null || (m_topic.Length == 0 && m_text.Length == 0)) return;
        HideTooltip();
        Canvas canvas = GetComponentInParent<Canvas>();
        Transform under = canvas != null ? canvas.rootCanvas.transform : transform.root;
        m_tooltip = Instantiate(m_tooltipPrefab, under);
        m_tooltip.SetActive(true);
        m_current = this;
        Fill();
    }

    public void OnPointerExit(PointerEventData eventData) { if (m_current == this) HideTooltip(); }

    private void OnDisable() { if (m_current == this) HideTooltip(); }

    public static void HideTooltip()
    {
        if (m_tooltip != null) Destroy(m_tooltip);
        m_tooltip = null;
        m_current = null;
    }

    /// <summary>Keeps the tooltip shown at the pointer.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void LateUpdate()
    {
        if (m_current != this || m_tooltip == null) return;
        Vector2 at = Input.mousePosition;
        m_tooltip.transform.position = new Vector3(at.x, at.y, 0f);
    }

    private void Fill()
    {
        Transform topic = Utils.FindChild(m_tooltip.transform, "Topic");
        Transform text = Utils.FindChild(m_tooltip.transform, "Text");
        if (topic != null) topic.GetComponent<TMP_Text>().text = Localization.instance.Localize(m_topic);
        if (text != null) text.GetComponent<TMP_Text>().text = Localization.instance.Localize(m_text);
    }
}
