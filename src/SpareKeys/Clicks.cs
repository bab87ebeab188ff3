using System;
using UnityEngine;
using UnityEngine.EventSystems;

namespace SpareKeys;

/// <summary>
///  Passes clicks on a panel's row, and the pointer's coming to it and leaving it, on to the actions set for that
///  row, each one run under <see cref="Module.Guard" />.
/// </summary>
internal sealed class Clicks : MonoBehaviour, IPointerClickHandler, IPointerEnterHandler, IPointerExitHandler
{
    /// <summary>
    ///  What a click from the left button, one from the right, the pointer coming onto the row and the pointer
    ///  moving off it call; each may be nothing.
    /// </summary>
    internal Action Left, Right, Enter, Exit;

    /// <summary>
    /// Only the left and right buttons do anything; a middle click finds no action and is dropped.
    /// </summary>
    public void OnPointerClick(PointerEventData data)
    {
        Action act = data.button == PointerEventData.InputButton.Right ? Right
                   : data.button == PointerEventData.InputButton.Left  ? Left : null;
        // Run under the guard so a failing action can't break the key map's event handling.
        if (act != null) Module.Guard("handling a click in the key map", act);
    }

    /// <summary>
    /// Entering and leaving share one guard label, since both only change what's shown.
    /// </summary>
    public void OnPointerEnter(PointerEventData data)
    {
        if (Enter != null) Module.Guard("showing what's under the pointer", Enter);
    }

    public void OnPointerExit(PointerEventData data)
    {
        if (Exit != null) Module.Guard("showing what's under the pointer", Exit);
    }
}
