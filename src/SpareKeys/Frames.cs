/*
 * Drives the mod each frame. Update runs a one-time first-frame hook. While Module.IsOn is false,
 * it closes the key map window, the pick panels and the key hints on every frame and stops there.
 * Otherwise it advances the code scan, logs clashes and updates the three views in a fixed order.
 * LateUpdate reaches the hints view only while the mod is on.
 */
using HarmonyLib;
using UnityEngine;

namespace SpareKeys
{
    internal static class Frames
    {
        private static bool firstFrameDone;

        internal static void Update()
        {
            if (!firstFrameDone)
            {
                firstFrameDone = true;
                Reach.AtFirstFrame();
            }
            if (!Module.IsOn)
            {
                KeyMapWindow.Close();
                PickPanels.HideAll();
                KeyHintsView.Hide();
                return;
            }
            // StartOnce is called on every frame in which the setting isn't Off, but Tick runs
            // whatever the setting is.
            if (Settings.Code.Value != CodeRule.Off) CodeScan.StartOnce();
            CodeScan.Tick();
            Collector.LogClashesOnce();
            KeyMapWindow.Update();
            PickPanels.Update();
            KeyHintsView.Update();
        }

        internal static void LateUpdate()
        {
            if (Module.IsOn) KeyHintsView.LateUpdate();
        }
    }
}
