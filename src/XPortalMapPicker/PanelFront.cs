using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using UnityEngine;
using UnityEngine.UI;

namespace XPortalMapPicker
{
    /// <summary>
    /// keeps XPortal's panel above the other UI group handlers while it is shown, so its buttons
    /// receive clicks. while not picking, Enter presses OK and Escape presses Cancel, but only when
    /// the button itself does not take input.
    /// </summary>
    internal static class PanelFront
    {
        /// <summary>
        /// the group priority the panel is lifted to while it is shown.
        /// </summary>
        internal const int Priority = 10000;

        private const string OkName = "XPortal_OkayButton";
        private const string CancelName = "XPortal_CancelButton";

        private static UIGroupHandler lifted;

        private static int liftedFrom;

        private static bool shown;

        /// <summary>
        /// called every frame. reads ZInput directly instead of attaching listeners, so there is
        /// nothing to forget to remove.
        /// </summary>
        internal static void Tick()
        {
            if (!Settings.Enabled.Value)
            {
                // turning the setting off puts the saved priority back and forgets the handler.
                Restore();
                shown = false;
                return;
            }
            object panel = XPortalHooks.Panel;
            GameObject main = panel != null ? XPortalHooks.MainPanel(panel) : null;
            if (main == null || !main.activeInHierarchy)
            {
                // clearing shown makes the next opening log the windows in front again.
                shown = false;
                return;
            }

            UIGroupHandler handler = main.GetComponent<UIGroupHandler>();
            if (handler != null)
            {
                // the original priority is captured only when a different handler appears, so
                // re-lifting every frame never overwrites it with 10000 and Restore can put back
                // the real value.
                if (lifted != handler)
                {
                    lifted = handler;
                    liftedFrom = handler.m_groupPriority;
                }
                if (!shown)
                {
                    // runs once per showing, on the frame the panel becomes visible. liftedFrom is
                    // passed because after the first lift the handler itself already reads 10000.
                    TellWhatWasInFront(handler, liftedFrom);
                }
                // reapplied on every frame the panel is shown, not only when it opens.
                handler.m_groupPriority = Priority;
            }

            shown = true;

            // while picking, Enter and Escape are not handled here.
            if (PickMode.IsPicking)
            {
                return;
            }

            // else-if means at most one button is pressed per frame, and Enter wins when both keys
            // go down together.
            if (ZInput.GetKeyDown(KeyCode.Return, false) ||
                ZInput.GetKeyDown(KeyCode.KeypadEnter, false))
            {
                PressIfDead(main, OkName);
            }
            else if (ZInput.GetKeyDown(KeyCode.Escape, false))
            {
                PressIfDead(main, CancelName);
            }
        }

        internal static void Restore()
        {
            if (lifted != null)
            {
                lifted.m_groupPriority = liftedFrom;
            }
            lifted = null;
        }

        /// <summary>
        /// presses the button by hand, and only when it does not take input itself.
        /// </summary>
        private static void PressIfDead(GameObject main, string name)
        {
            Transform button = main.transform.Find(name);
            Button component = button != null ? button.GetComponent<Button>() : null;
            // only an active button that is not interactable is pressed by hand. A missing, hidden
            // or interactable button is left alone.
            if (component == null || !component.gameObject.activeInHierarchy || component.IsInteractable())
            {
                return;
            }
            Module.Log.LogInfo(
                "XPortal's panel didn't take input, so " +
                (name == OkName ? "Enter pressed OK" : "Escape pressed Cancel") +
                " for it.");
            component.onClick.Invoke();
        }

        /// <summary>
        /// logged once when the panel comes up, listing the active windows that had a higher
        /// priority than the panel's own.
        /// </summary>
        private static void TellWhatWasInFront(UIGroupHandler own, int ownPriority)
        {
            List<string> above = new List<string>();
            foreach (UIGroupHandler other in Object.FindObjectsByType<UIGroupHandler>(FindObjectsSortMode.None))
            {
                // windows at the same priority as the panel's own are not listed, only strictly
                // higher ones.
                if (other == null || other == own || !other.gameObject.activeInHierarchy ||
                    other.m_groupPriority <= ownPriority)
                {
                    continue;
                }
                above.Add(string.Format("{0} (priority {1})", PathOf(other.transform), other.m_groupPriority));
            }
            if (above.Count > 0)
            {
                Module.Log.LogInfo(
                    $"XPortal's panel opened with {above.Count} other window{(above.Count == 1 ? "" : "s")} in front of it, " +
                    "which would have made its buttons dead: " + string.Join("; ", above) +
                    ". Lifted it above them.");
            }
        }

        private static string PathOf(Transform transform)
        {
            List<string> parts = new List<string>();
            for (Transform t = transform; t != null && parts.Count < 4; t = t.parent)
            {
                parts.Insert(0, t.name);
            }
            // keeps at most the last four names. For A/B/C/D/E, the transform E gives "B/C/D/E …".
            return string.Join("/", parts) + (transform.parent != null && parts.Count == 4 ? " …" : "");
        }
    }

    [HarmonyPatch]
    internal static class BuildPanelPatch
    {
        private static MethodBase TargetMethod()
        {
            return XPortalHooks.BuildPanel;
        }

        private static void Postfix(object __instance)
        {
            Module.Guard("adding the Map button", () => MapButton.OnPanelBuilt(__instance));
        }
    }

    [HarmonyPatch]
    internal static class ArrangeDestinationRowPatch
    {
        private static MethodBase TargetMethod()
        {
            return XPortalHooks.ArrangeDestinationRow;
        }

        private static void Postfix(object __instance)
        {
            Module.Guard("placing the Map button", () => MapButton.Arrange(__instance));
        }
    }

    [HarmonyPatch]
    internal static class MapLeftClickPatch
    {
        private static MethodBase TargetMethod()
        {
            return GameHooks.MapLeftClick;
        }

        /// <summary>
        /// 800 is Harmony's Priority.First, so this prefix runs before normal-priority prefixes.
        /// Returning false skips the original click handling while picking.
        /// </summary>
        [HarmonyPriority(800)]
        private static bool Prefix()
        {
            return !PickMode.IsPicking;
        }
    }

    /// <summary>
    /// while picking, a right-click goes to the picker instead of the map.
    /// </summary>
    [HarmonyPatch]
    internal static class MapRightClickPatch
    {
        private static MethodBase TargetMethod()
        {
            return GameHooks.MapRightClick;
        }

        [HarmonyPriority(800)]
        private static bool Prefix()
        {
            if (!PickMode.IsPicking)
            {
                return true;
            }
            // the right-click is handed to the picker and the map's own handler is skipped.
            PickMode.OnRightClick();
            return false;
        }
    }

    [HarmonyPatch]
    internal static class MapDoubleClickPatch
    {
        private static MethodBase TargetMethod()
        {
            return GameHooks.MapDoubleClick;
        }

        [HarmonyPriority(800)]
        private static bool Prefix()
        {
            return !PickMode.IsPicking;
        }
    }

    /// <summary>
    /// ends picking when the world shuts down.
    /// </summary>
    [HarmonyPatch]
    internal static class WorldShutdownPatch
    {
        /// <summary>
        /// when the shutdown method isn't found, the patch is skipped instead of failing to apply.
        /// </summary>
        private static bool Prepare()
        {
            return GameHooks.WorldShutdown != null;
        }

        private static MethodBase TargetMethod()
        {
            return GameHooks.WorldShutdown;
        }

        private static void Prefix()
        {
            Module.Guard("ending picking at logout", PickMode.OnWorldClosing);
        }
    }
}
