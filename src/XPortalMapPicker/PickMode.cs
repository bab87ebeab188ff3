using System.Collections.Generic;
using DrareVex.Kit;
using Splatform;
using UnityEngine;

namespace XPortalMapPicker
{
    /// <summary>
    /// Picking a portal's destination on the map. The Map button on XPortal's panel puts the panel away, opens the
    /// large map and pins every portal XPortal knows; right-clicking a portal's pin hands that portal back to the panel
    /// as its destination, and the panel comes back. Escape or closing the map goes back to the panel with nothing
    /// chosen. The map's own clicks are held back meanwhile (the click patches), and picking ends at logout.
    /// </summary>
    internal static class PickMode
    {
        /// <summary>
        /// The pins put on the map for picking, each with its portal.
        /// </summary>
        private static readonly Dictionary<Minimap.PinData, XPortalHooks.Portal> choices = new Dictionary<Minimap.PinData, XPortalHooks.Portal>();

        /// <summary>
        /// The panel that is picking, null while nothing is.
        /// </summary>
        private static object panel;

        private static Minimap map;

        internal static bool IsPicking => panel != null;

        /// <summary>
        /// Starts picking for <paramref name="forPanel"/>; the Map button calls this.
        /// </summary>
        internal static void Start(object forPanel)
        {
            Minimap current = Minimap.instance;
            GameObject main = XPortalHooks.MainPanel(forPanel);
            if (!Settings.Enabled.Value || current == null || main == null)
            {
                return;
            }
            End(true);
            Sprite icon = PortalPins.PortalIcon(current);
            foreach (XPortalHooks.Portal portal in XPortalHooks.KnownPortals())
            {
                Minimap.PinData pin = PortalPins.AddPin(current, portal.Location, PortalPins.TitleOf(portal.Name), icon);
                choices[pin] = portal;
            }
            if (choices.Count == 0)
            {
                Say.Center("XPortal knows no portals yet, so there is none to pick on the map.");
                return;
            }
            panel = forPanel;
            map = current;
            main.SetActive(false);
            current.SetMapMode(Minimap.MapMode.Large);
            Say.Center("Right-click a portal to send this one there. Escape: back without choosing.");
        }

        /// <summary>
        /// Goes back to the panel when the map is closed or gone, Escape is pressed, or the mod is switched off.
        /// </summary>
        internal static void Tick()
        {
            if (IsPicking && (!Settings.Enabled.Value || map == null || map.m_mode != Minimap.MapMode.Large ||
                              ZInput.GetKeyDown(KeyCode.Escape, false)))
            {
                End(true);
            }
        }

        /// <summary>
        /// A right-click on the map while picking: the portal whose pin is under the pointer becomes the destination.
        /// </summary>
        internal static void OnRightClick()
        {
            Minimap.PinData pin = ChoiceUnderPointer();
            if (pin == null)
            {
                Say.Center("No portal there: right-click a portal's pin, or press Escape.");
                return;
            }
            object chosenFor = panel;
            XPortalHooks.Portal portal = choices[pin];
            End(true);
            XPortalHooks.SetDestination(chosenFor, portal.Id);
        }

        /// <summary>
        /// The world is going, and the panel and the map with it.
        /// </summary>
        internal static void OnWorldClosing()
        {
            End(false);
        }

        /// <summary>
        /// Ends picking and brings the panel back, as when the mod is switched off.
        /// </summary>
        internal static void Stop()
        {
            End(true);
        }

        private static void End(bool backToPanel)
        {
            if (map != null)
            {
                foreach (Minimap.PinData pin in choices.Keys)
                {
                    map.RemovePin(pin);
                }
                if (backToPanel && map.m_mode == Minimap.MapMode.Large)
                {
                    map.SetMapMode(Minimap.MapMode.Small);
                }
            }
            GameObject main = backToPanel ? XPortalHooks.MainPanel(panel) : null;
            choices.Clear();
            panel = null;
            map = null;
            if (main != null)
            {
                main.SetActive(true);
            }
        }

        /// <summary>
        /// Of the picking pins whose picture holds the pointer, the one whose middle is nearest it.
        /// </summary>
        private static Minimap.PinData ChoiceUnderPointer()
        {
            Vector2 at = ZInput.pointerPosition;
            Camera camera = PortalPins.PinCamera(map);
            Minimap.PinData nearest = null;
            float distance = float.MaxValue;
            foreach (Minimap.PinData pin in choices.Keys)
            {
                RectTransform element = pin.m_uiElement;
                if (element == null || !element.gameObject.activeInHierarchy ||
                    !RectTransformUtility.RectangleContainsScreenPoint(element, at, camera))
                {
                    continue;
                }
                float away = (at - RectTransformUtility.WorldToScreenPoint(camera, element.position)).sqrMagnitude;
                if (away < distance)
                {
                    nearest = pin;
                    distance = away;
                }
            }
            return nearest;
        }
    }
}
