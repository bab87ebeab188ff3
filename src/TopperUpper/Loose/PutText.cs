using UnityEngine;

namespace TopperUpper.Loose
{
    /// <summary>A line floating over a place, shown on this screen only.</summary>
    internal static class PutText
    {
        /// <summary>Shows the text over the place; false when the game can't show it there (no text layer, or farther from the camera than it shows such text).</summary>
        internal static bool OverTheChest(Vector3 at, string text)
        {
            DamageText shown = DamageText.instance;
            if (shown == null || string.IsNullOrEmpty(text)) return false;
            Transform eye = GameCamera.instance != null ? GameCamera.instance.transform
                : Player.m_localPlayer != null ? Player.m_localPlayer.transform : null;
            if (eye == null || Vector3.Distance(eye.position, at) > shown.m_maxTextDistance) return false;
            shown.ShowText(DamageText.TextType.Normal, at, text, true);
            return true;
        }
    }
}
