using DrareVex.Widgets;
using UnityEngine;
using UnityEngine.UI;

namespace SpareKeys;

// Reads the colour of its status every frame, so a change of colours shows at once without rebuilding the legend.
internal sealed class LegendSwatch : MonoBehaviour
{
    internal Status Status;
    private Image image;

    private void Update()
    {
        if (image == null) image = GetComponent<Image>();
        // The colour is set only while the module is on; otherwise the swatch keeps the last
        // colour it was given.
        if (image != null && Module.IsOn) image.color = Settings.ColourOf(Status);
    }
}
