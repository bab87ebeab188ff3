// Stand-in for the game's split window (Shift and a click on a stack): its panel with the amount, the slider from 1
// to the stack, and the OK and Cancel buttons. The inventory window opens and closes it and reads its amount.
using TMPro;
using UnityEngine;
using UnityEngine.UI;

public class SplitDialog : MonoBehaviour
{
    public RectTransform m_panel;
    public Slider m_splitSlider;
    public TMP_Text m_splitAmount;
    public Button m_splitOkButton;
    public Button m_splitCancelButton;

    public bool IsActive => gameObject.activeInHierarchy;

    /// <summary>The amount the slider is set to, as the window shows it.</summary>
    public float SliderValue
    {
        get => m_splitSlider.value;
        set
        {
            m_splitSlider.value = value;
            m_splitAmount.text = ((int)m_splitSlider.value).ToString();
        }
    }

    /// <summary>The slider from 1 to <paramref name="max"/>; unless kept, the amount starts at half the stack.</summary>
    public void UpdateLimits(int max, bool keepValue)
    {
        m_splitSlider.minValue = 1f;
        m_splitSlider.maxValue = max;
        SliderValue = keepValue ? m_splitSlider.value : Mathf.Max(1, (max + 1) / 2);
    }

    /// <summary>Builds the window, closed, under <paramref name="under"/>: a 400 by 300 panel in the middle of it.</summary>
    internal static SplitDialog Make(Transform under)
    {
        Vector2 middle = new Vector2(0.5f, 0.5f), bottom = new Vector2(0.5f, 0f);
        GameObject go = new GameObject("SplitDialog", typeof(RectTransform));
        go.transform.SetParent(under, false);
        SplitDialog dialog = go.AddComponent<SplitDialog>();
        dialog.m_panel = StandInUI.Panel(go.transform, "win_bkg", middle, middle, new Vector2(400f, 300f), Vector2.zero);
        RectTransform bkg = StandInUI.Panel(dialog.m_panel, "bkg", Vector2.zero, middle, Vector2.zero, Vector2.zero);
        bkg.anchorMax = Vector2.one;
        bkg.gameObject.AddComponent<Image>().sprite = Sprite.Create(Texture2D.whiteTexture, new Rect(0, 0, 4, 4), Vector2.zero);
        dialog.m_splitAmount = StandInUI.Panel(dialog.m_panel, "amount", middle, middle, new Vector2(100f, 40f), new Vector2(0f, 60f)).gameObject.AddComponent<TextMeshProUGUI>();
        dialog.m_splitSlider = StandInUI.Panel(dialog.m_panel, "Slider", middle, middle, new Vector2(300f, 30f), new Vector2(0f, 10f)).gameObject.AddComponent<Slider>();
        dialog.m_splitSlider.wholeNumbers = true;
        dialog.m_splitOkButton = Labelled(dialog.m_panel, "OK", bottom, new Vector2(70f, 40f));
        dialog.m_splitCancelButton = Labelled(dialog.m_panel, "Cancel", bottom, new Vector2(-70f, 40f));
        go.SetActive(false);
        return dialog;
    }

    private static Button Labelled(RectTransform panel, string words, Vector2 anchor, Vector2 at)
    {
        Button button = StandInUI.Panel(panel, words, anchor, new Vector2(0.5f, 0.5f), new Vector2(120f, 40f), at).gameObject.AddComponent<Button>();
        TMP_Text label = StandInUI.Panel(button.transform, "Text", new Vector2(0.5f, 0.5f), new Vector2(0.5f, 0.5f), new Vector2(110f, 30f), Vector2.zero).gameObject.AddComponent<TextMeshProUGUI>();
        label.text = words;
        return button;
    }
}
