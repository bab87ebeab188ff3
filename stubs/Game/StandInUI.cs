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

    /// <summary>A button added at the bottom of a column of buttons, each 60 high and 70 below the one before.</summary>
    public static Button AddButton(Transform list, string name)
    {
        Vector2 top = new Vector2(0.5f, 1f);
        return Panel(list, name, top, top, new Vector2(280f, 60f), new Vector2(0f, -70f * list.childCount)).gameObject.AddComponent<Button>();
    }
}
