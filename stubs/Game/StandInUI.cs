// Not part of the game: builds the stand-in game's windows, panels and buttons, as its scenes hold them.
using UnityEngine;
using UnityEngine.UI;

public static class StandInUI
{
    /// <summary>A canvas the size of the window, under <paramref name="under"/>.</summary>
    public static RectTransform Window(Transform under, string name)
    {
        GameObject go = new GameObject(name, typeof(RectTransform), typeof(Canvas));
        go.transform.SetParent(under, false);
        RectTransform window = (RectTransform)go.transform;
        window.anchorMin = Vector2.zero;
        window.anchorMax = Vector2.one;
        window.sizeDelta = Vector2.zero;
        return window;
    }

    /// <summary>A rectangle of <paramref name="size"/>, its pivot at <paramref name="pivot"/>, placed <paramref name="at"/> from the <paramref name="anchor"/> point of its parent.</summary>
    public static RectTransform Panel(Transform under, string name, Vector2 anchor, Vector2 pivot, Vector2 size, Vector2 at)
    {
        GameObject go = new GameObject(name, typeof(RectTransform));
        go.transform.SetParent(under, false);
        RectTransform panel = (RectTransform)go.transform;
        panel.anchorMin = anchor;
        panel.anchorMax = anchor;
        panel.pivot = pivot;
        panel.sizeDelta = size;
        panel.anchoredPosition = at;
        return panel;
    }

    /// <summary>
    /// A tooltip prefab, inactive under <paramref name="under"/>: its frame (an Image) holds the "Topic" and the "Text"
    /// in the game's font.
    /// </summary>
    public static GameObject Tooltip(Transform under)
    {
        Vector2 topLeft = new Vector2(0f, 1f);
        GameObject tooltip = new GameObject("InventoryTooltip", typeof(RectTransform));
        tooltip.SetActive(false);
        tooltip.transform.SetParent(under, false);
        RectTransform frame = Panel(tooltip.transform, "Bkg", topLeft, topLeft, new Vector2(300f, 160f), Vector2.zero);
        frame.gameObject.AddComponent<Image>().sprite = Sprite.Create(Texture2D.whiteTexture, new Rect(0, 0, 4, 4), Vector2.zero);
        foreach (string part in new[] { "Topic", "Text" })
        {
            TMPro.TMP_Text text = Panel(frame, part, topLeft, topLeft, new Vector2(280f, 40f), new Vector2(10f, part == "Topic" ? -10f : -50f)).gameObject.AddComponent<TMPro.TextMeshProUGUI>();
            text.font = TooltipFont;
            text.fontSize = part == "Topic" ? 20f : 16f;
        }
        return tooltip;
    }

    private static readonly TMPro.TMP_FontAsset TooltipFont = new TMPro.TMP_FontAsset { name = "Valheim-AveriaSansLibre" };

    /// <summary>A button added at the bottom of a column of buttons, each 60 high and 70 below the one before.</summary>
    public static Button AddButton(Transform list, string name)
    {
        Vector2 top = new Vector2(0.5f, 1f);
        return Panel(list, name, top, top, new Vector2(280f, 60f), new Vector2(0f, -70f * list.childCount)).gameObject.AddComponent<Button>();
    }
}
