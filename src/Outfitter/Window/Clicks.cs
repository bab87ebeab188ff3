using System;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace Outfitter.Window;

/// <summary>
/// Passes a row's or a cell's clicks, and the pointer coming onto it and leaving it, to the actions set for it,
/// each under the module's guard; a row that lights is tinted while the pointer is on it.
/// </summary>
internal sealed class Clicks : MonoBehaviour, IPointerClickHandler, IPointerEnterHandler, IPointerExitHandler
{
    private static readonly Color HoverTint = new(1f, 1f, 1f, 0.09f);

    internal Action OnLeft, OnRight, OnEnter, OnExit;

    /// <summary>Whether the background lights while the pointer is on it.</summary>
    internal bool Lights = true;

    /// <summary>The background's colour while the pointer is off it.</summary>
    internal Color Normal = Ui.RowPlain;

    internal Image Background;

    /// <summary>A press that moved (a drag) isn't a click.</summary>
    internal bool IgnoreDrags;

    public void OnPointerClick(PointerEventData data)
    {
        bool right = data.button == PointerEventData.InputButton.Right;
        if (!CellRules.CountsAsClick(data.dragging, IgnoreDrags, Drag.Current != null, right)) return;
        Action act = right ? OnRight : data.button == PointerEventData.InputButton.Left ? OnLeft : null;
        if (act != null) Module.Guard("handling a click in Outfitter's window", act);
    }

    public void OnPointerEnter(PointerEventData data)
    {
        Image background = Background ?? GetComponent<Image>();
        if (Lights && background != null) background.color = Normal.a > 0f ? Color.Lerp(Normal, Color.white, 0.15f) : HoverTint;
        if (OnEnter != null) Module.Guard("showing what's under the pointer", OnEnter);
    }

    public void OnPointerExit(PointerEventData data)
    {
        Image background = Background ?? GetComponent<Image>();
        if (Lights && background != null) background.color = Normal;
        if (OnExit != null) Module.Guard("showing what's under the pointer", OnExit);
    }
}
