using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using static DrareVex.Pictures;

namespace AddToCart;

internal sealed class Thumbnail(Image icon, Sprite colour) {
  internal readonly Image Icon = icon;

  // Set the image's tint and opacity to match `unavailable`.
  // Return true if a greyscale image is wanted but isn't ready yet and can be made.
  internal bool Show(bool unavailable) {
    var look    = Settings.Unavailable.Value;
    var present = unavailable && look != UnavailableLook.Faded;  // If a greyscale image is wanted.

    // Select the image's sprite.
    Sprite? greys = present ? Greys.Of(colour) : null;
    Looks.Unavailable(unavailable, look, Settings.Opacity.Value, greys != null
    , out var grey, out var opacity);
    var badness = grey ? greys : colour;
    // Assigned only when different, so repeated calls leave an unchanged sprite alone.
    if (Icon.sprite != badness) Icon.sprite = badness;

    // Dim the image if necessary.
    Icon.color = new Color(1, 1, 1, opacity);
    return present && greys == null && Greys.CanGrey(colour);
  }
}
