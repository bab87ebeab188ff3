/*
 * Shows or hides an orange "AFK" panel in the top middle of the screen, on an overlay canvas of
 * its own. Each call to Show hides the panel when it isn't wanted or the game's HUD is hidden.
 * Otherwise Ready builds the canvas and panel on first use from Jotunn's front GUI, Fit matches
 * the GUI's scale, and the panel is switched on. Remove destroys the canvas and clears both
 * references, so the next Show builds them again. If Show throws, it logs a warning, removes the
 * sign, and every later call returns at once.
 */
using System;
using UnityEngine;
using UnityEngine.UI;
using Jotunn.Managers;
using Text = UnityEngine.UI.Text;

namespace AFKRaidBlocker
{
    /// <summary>
    /// A small sign at the top middle of the screen, shown while you're away. It sits on an overlay canvas
    /// of its own, sorted above the game's GUI, in Jotunn's woodpanel style with an orange "AFK" text.
    /// </summary>
    internal static class Icon
    {
        internal const int SortingOrder = 2010;
        internal const float Width = 76f;
        internal const float Height = 34f;
        internal const float Top = 10f;
        internal const string Text = "AFK";

        private static Canvas canvas;
        private static GameObject panel;
        /// <summary>
        /// Set only after a failure in Show, and nothing in this class clears it.
        /// </summary>
        private static bool broken;

        internal static bool Showing => panel != null && panel.activeSelf;

        /// <summary>Shows the sign if it is wanted and the game's HUD is visible, and hides it otherwise.</summary>
        internal static void Show(bool wanted)
        {
            if (broken) return;
            try
            {
                // This branch never builds anything, so no canvas exists until the sign is first
                // wanted while the HUD shows.
                if (!wanted || !HudShown())
                {
                    if (panel != null && panel.activeSelf) panel.SetActive(false);
                    return;
                }
                // Ready returns false until Jotunn's front GUI and manager exist, so the sign just
                // waits for a later call.
                if (!Ready()) return;
                Fit();
                if (!panel.activeSelf) panel.SetActive(true);
            }
            catch (Exception ex)
            {
                broken = true;
                Module.Log.LogWarning("Switched the AFK sign off for this session after an error showing it; raids are"
                    + " still held off as before. " + ex.GetType().Name + ": " + ex.Message);
                // Clears whatever was half built, since a failed Ready could leave a canvas
                // without a panel.
                Remove();
            }
        }

        /// <summary>Hides the sign and destroys its canvas.</summary>
        internal static void Remove()
        {
            try
            {
                if (panel != null) panel.SetActive(false);
                if (canvas != null) UnityEngine.Object.Destroy(canvas.gameObject);
            }
            finally
            {
                // These are cleared in finally, so Ready starts from scratch even if Destroy
                // throws.
                canvas = null;
                panel = null;
            }
        }

        private static bool HudShown()
        {
            Hud hud = Hud.instance;
            return hud != null && hud.IsVisible();
        }

        private static bool Ready()
        {
            if (canvas != null && panel != null) return true;

            GameObject source = GUIManager.CustomGUIFront;
            if (source == null || GUIManager.Instance == null) return false;

            // A canvas left without its panel is destroyed before a new one is made, so two
            // canvases are never kept.
            if (canvas != null) UnityEngine.Object.Destroy(canvas.gameObject);
            canvas = null;
            panel = null;

            GameObject root = new GameObject("AFKRaidBlocker_IconCanvas", typeof(RectTransform), typeof(Canvas));
            root.layer = source.layer;
            if (root.scene != source.scene)
                UnityEngine.SceneManagement.SceneManager.MoveGameObjectToScene(root, source.scene);
            Canvas made = root.GetComponent<Canvas>();
            made.renderMode = RenderMode.ScreenSpaceOverlay;
            made.sortingOrder = SortingOrder;

            Canvas gui = source.GetComponent<Canvas>();
            if (gui != null) made.additionalShaderChannels = gui.additionalShaderChannels;
            Canvas guiRoot = gui != null ? gui.rootCanvas : null;
            if (guiRoot != null)
            {
                made.pixelPerfect = guiRoot.pixelPerfect;
                made.referencePixelsPerUnit = guiRoot.referencePixelsPerUnit;
                // The scale factor is copied once here, and Fit keeps it in line afterwards.
                made.scaleFactor = guiRoot.scaleFactor;
            }
            canvas = made;

            GameObject box = new GameObject("AFKRaidBlocker_Icon", typeof(RectTransform), typeof(Image));
            // Built switched off, so it stays hidden until Show has run Fit and turns it on.
            box.SetActive(false);
            box.transform.SetParent(root.transform, false);

            GUIManager g = GUIManager.Instance;
            g.ApplyWoodpanelStyle(box.transform);
            Image fill = box.GetComponent<Image>();
            // With raycasting off, the sign doesn't catch clicks meant for the game's own
            // interface.
            fill.raycastTarget = false;

            RectTransform rt = (RectTransform)box.transform;
            Vector2 onTop = new Vector2(0.5f, 1f);
            rt.pivot = onTop;
            rt.anchorMax = rt.anchorMin = onTop;
            // The pivot and anchors are at the top centre, so the box hangs centred 10 units below
            // the screen's top edge. At a scale factor of 2, that comes to 20 pixels down and 152
            // by 68 pixels.
            rt.anchoredPosition = new Vector2(0f, -Top);
            rt.sizeDelta = new Vector2(Width, Height);

            GameObject label = g.CreateText(text: Text,
                parent: box.transform,
                anchorMin: new Vector2(0.5f, 0.5f),
                anchorMax: new Vector2(0.5f, 0.5f),
                position: Vector2.zero,
                font: g.AveriaSerifBold,
                fontSize: 20,
                color: g.ValheimOrange,
                outline: true,
                outlineColor: Color.black,
                width: Width,
                height: Height,
                addContentSizeFitter: false);
            label.name = "AFKRaidBlocker_IconText";
            Text words = label.GetComponent<Text>();
            // The label may lack a Text component, and then its alignment is left as Jotunn made
            // it.
            if (words != null)
            {
                words.alignment = TextAnchor.MiddleCenter;
                words.raycastTarget = false;
            }

            panel = box;
            return true;
        }

        /// <summary>Keeps the sign's canvas at the same scale factor as the GUI canvas it was made from.</summary>
        private static void Fit()
        {
            GameObject source = GUIManager.CustomGUIFront;
            Canvas gui = source != null ? source.GetComponent<Canvas>() : null;
            Canvas guiRoot = gui != null ? gui.rootCanvas : null;
            // Runs on every Show while the sign is wanted, so a change in GUI scale is picked up.
            // The approximate check avoids rewriting an equal value.
            if (guiRoot != null && !Mathf.Approximately(canvas.scaleFactor, guiRoot.scaleFactor))
                canvas.scaleFactor = guiRoot.scaleFactor;
        }
    }
}
