using System;
using UnityEngine;
using UnityEngine.EventSystems;
using static AddToCart.Module;

namespace AddToCart;

// Run an action in response to a click on this element or the pointer entering or leaving it.
internal sealed class Clicks: MonoBehaviour, IPointerClickHandler, IPointerEnterHandler, IPointerExitHandler {

  // Each is `null` if that event has no effect.

  internal Action? Left;
  internal Action? Right;
  internal Action? Middle;
  internal Action? Enter;
  internal Action? Exit;

  /// <summary>
  /// Buttons other than left, right and middle map to null and do nothing.
  /// </summary>
  public void OnPointerClick(PointerEventData data) {

    // Do the action, if any, for the button the player pressed.
    var action = data.button switch {
      PointerEventData.InputButton.Right => Right,
      PointerEventData.InputButton.Middle => Middle,
      PointerEventData.InputButton.Left => Left,
      _ => null
    };
    // Guard runs the action with a description of the task, so an error from it is caught rather
    // than leaving the click handler.
    if (action is not null) Guard("handling a click in the cart window", action);
  }

  // Respond to the mouse pointer entering or leaving this element.
  public void OnPointerEnter(PointerEventData data) {if (Enter is not null) Guard("showing what's under the pointer", Enter);}
  public void OnPointerExit(PointerEventData data) {if (Exit  is not null) Guard("showing what's under the pointer", Exit); }
}
