using System.Collections.Generic;
using Splatform;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace XPortalMapPicker
{
    /// <summary>
    ///     The portals in XPortal's list, shown as pins on the map with the game's portal picture. A pin is named after its
    ///     portal's tag, or gets the game's own text for an untagged portal. It has no name when the settings don't ask for
    ///     one. On the large map, a name the map doesn't draw itself can pop up under the pointer. No pins are shown while a
    ///     picker is open, or when the server has turned off map pings.
    /// </summary>
    internal static class PortalPins
    {
        /// <summary>
        /// Name is what the pin itself carries, empty when names are off. Title is what shows under
        /// the pointer.
        /// </summary>
        private sealed class Shown
        {
            internal Minimap.PinData Pin;
            internal string Name;
            internal string Title;
            internal Vector3 Location;
        }

        /// <summary>
        /// Used for both the portal sync and the map ping check.
        /// </summary>
        private const float PollSeconds = 1f;

        /// <summary>
        /// One entry per portal id, so a portal never gets two pins.
        /// </summary>
        private static readonly Dictionary<ZDOID, Shown> shown = new Dictionary<ZDOID, Shown>();
        /// <summary>
        /// A set, so each portal's check for its pin costs one lookup.
        /// </summary>
        private static readonly HashSet<Minimap.PinData> onMap = new HashSet<Minimap.PinData>();
        private static readonly HashSet<ZDOID> listed = new HashSet<ZDOID>();
        private static readonly List<ZDOID> gone = new List<ZDOID>();
        private static Minimap map;
        private static float nextSync;
        private static bool syncNow = true;
        private static bool namesApplied;
        private static bool logged;
        private static bool warnedNoIcon;
        private static bool warnedNoHover;
        private static GameObject hover;
        private static TMP_Text hoverText;
        private static Shown hovered;
        private static Camera pinCamera;
        private static bool pinCameraFound;
        private static bool pingOff;
        private static float nextPingCheck;

        /// <summary>
        ///     Once a frame, early enough for the hover check after it to be true.
        /// </summary>
        internal static void Tick()
        {
            var current = Minimap.instance;
            if (current != map)
            {
                // its pins leave with that minimap, and the ones here belong to it, not to the next
                shown.Clear();
                // The name under the pointer was made under the old map's name root, so it is
                // forgotten along with its pins.
                hover = null;
                hoverText = null;
                hovered = null;
                pinCameraFound = false;
                // The count is logged again for the new map.
                logged = false;
                syncNow = true;
                map = current;
            }

            if (!Wanted(current))
            {
                Remove();
                return;
            }

            // A change to the names setting syncs at once rather than waiting up to a second for
            // the poll.
            if (syncNow || Time.time >= nextSync || namesApplied != Settings.PortalNamesOnLargeMap.Value)
            {
                Sync(current);
            }
        }

        /// <summary>
        ///     At the end of the frame - the game moves a pin's name into place in Update, so a check sooner would still be after
        ///     the pin's last move.
        /// </summary>
        internal static void AfterFrame()
        {
            // The map Tick last saw, so both work on the same one.
            var current = map;
            if (current == null || shown.Count == 0 || !Settings.PortalNamesOnHover.Value ||
                current.m_mode != Minimap.MapMode.Large)
            {
                HideHover();
                return;
            }

            var over = PinUnderPointer(current);
            // a name the map already shows needs none over it
            if (over == null || NameShows(over.Pin))
            {
                HideHover();
                return;
            }

            ShowHover(current, over);
        }

        /// <summary>
        ///     Removes the pins this component put on the map.
        /// </summary>
        internal static void Remove()
        {
            // With no map the pins can't be removed from it, but they are forgotten all the same.
            if (shown.Count > 0 && map != null)
            {
                foreach (var item in shown.Values)
                {
                    map.RemovePin(item.Pin);
                }
            }

            shown.Clear();
            HideHover();
            // When pins are wanted again they come back at once, not after the next poll.
            syncNow = true;
        }

        private static bool Wanted(Minimap current)
        {
            // mod off; no map, player, or a picker is open; or the map's mode isn't one that shows portals
            if (!Settings.Enabled.Value || current == null || Player.m_localPlayer == null || PickMode.IsPicking)
            {
                return false;
            }

            var show = current.m_mode == Minimap.MapMode.Large
                ? Settings.PortalsOnLargeMap.Value
                : current.m_mode == Minimap.MapMode.Small && Settings.PortalsOnMinimap.Value;
            // checked once a second rather than every frame
            if (show && Time.time >= nextPingCheck)
            {
                nextPingCheck = Time.time + PollSeconds;
                pingOff = XPortalHooks.ServerTurnedOffMapPing();
            }

            // pingOff is refreshed only while pins would show, so a change on the server takes
            // effect within a second of the next check.
            return show && !pingOff;
        }

        /// <summary>
        ///     The name the map gives a pin by its name - '&lt;' and '$' are its own markup, so a name can't carry either.
        /// </summary>
        internal static string AsPinName(string name)
        {
            // Length stays the same, e.g. "$home<1" becomes " home 1".
            return name.Replace('$', ' ').Replace('<', ' ');
        }

        /// <summary>A portal's title on the map: its name as a pin may carry it, or the game's text for an untagged portal.</summary>
        internal static string TitleOf(string name)
        {
            return string.IsNullOrEmpty(name)
                ? Localization.instance.Localize("$piece_portal_tag_none") // the game's own text for an untagged portal
                : AsPinName(name);
        }

        private static void Sync(Minimap current)
        {
            syncNow = false;
            nextSync = Time.time + PollSeconds;
            namesApplied = Settings.PortalNamesOnLargeMap.Value;

            var icon = PortalIcon(current);
            if (icon == null)
            {
                if (!warnedNoIcon)
                {
                    warnedNoIcon = true;
                    Module.Log.LogWarning(
                        "The game's portal pin (Icon4) has no picture, so the portals aren't shown as pins on the map. The game may have changed.");
                }

                Remove();
                // Remove just asked for a sync, but without a picture a retry every frame would
                // fail the same way, so it waits for the next poll instead.
                syncNow = false;
                return;
            }

            onMap.Clear();
            var everyPin = GameHooks.Pins(current);
            if (everyPin != null)
            {
                onMap.UnionWith(everyPin);
            }

            listed.Clear();
            foreach (var portal in XPortalHooks.KnownPortals())
            {
                listed.Add(portal.Id);
                var title = TitleOf(portal.Name);
                // With names off the pin carries no label, but the title is still kept for the
                // name under the pointer.
                var pinName = namesApplied ? title : string.Empty;

                if (shown.TryGetValue(portal.Id, out var pin))
                {
                    // same name and place and, where the pins can be listed, still on the map: keep it, only the title may change
                    if (pin.Name == pinName && pin.Location == portal.Location &&
                        (everyPin == null || onMap.Contains(pin.Pin)))
                    {
                        // When names are applied, the pin's name already equals the title. Only
                        // with names off can the title differ, for instance when the untagged text
                        // is localized anew.
                        pin.Title = title;
                        continue;
                    }

                    // The old pin goes before its replacement, and a name under the pointer that
                    // points at the old entry is hidden.
                    current.RemovePin(pin.Pin);
                    if (hovered == pin)
                    {
                        HideHover();
                    }
                }

                shown[portal.Id] = new Shown
                {
                    Pin = AddPin(current, portal.Location, pinName, icon), Name = pinName, Title = title,
                    Location = portal.Location
                };
            }

            gone.Clear();
            foreach (var entry in shown)
            {
                if (!listed.Contains(entry.Key))
                {
                    current.RemovePin(entry.Value.Pin);
                    gone.Add(entry.Key);
                    if (hovered == entry.Value)
                    {
                        HideHover();
                    }
                }
            }

            // Removed only after the loop, since a Dictionary can't be changed while it is being
            // enumerated.
            foreach (var id in gone)
            {
                shown.Remove(id);
            }

            // Emptied so the set doesn't hold on to the game's pins between syncs.
            onMap.Clear();
            if (!logged && shown.Count > 0)
            {
                logged = true;
                Module.Log.LogInfo(
                    $"Showing the {shown.Count} portals in XPortal's list as pins on the map");
            }
        }

        internal static Minimap.PinData AddPin(Minimap current, Vector3 location, string name, Sprite icon)
        {
            // a pin of no type of its own, given the portal pin's picture
            var pin = current.AddPin(location, Minimap.PinType.None, name, false, false, 0, default(PlatformUserID));
            pin.m_icon = icon;
            return pin;
        }

        /// <summary>
        ///     The icon the game's own portal pin uses.
        /// </summary>
        internal static Sprite PortalIcon(Minimap current)
        {
            foreach (var entry in current.m_icons)
            {
                if (entry.m_name == Minimap.PinType.Icon4)
                {
                    return entry.m_icon;
                }
            }

            return null;
        }

        /// <summary>
        ///     The pin whose picture is under the pointer, or under the screen's middle when there is no pointer.
        /// </summary>
        private static Shown PinUnderPointer(Minimap current)
        {
            var at = ZInput.IsMouseActive() || ZInput.IsTouchPressedDown()
                ? ZInput.pointerPosition
                : new Vector3(Screen.width / 2f, Screen.height / 2f);
            var camera = PinCamera(current);
            Shown nearest = null;
            var distance = float.MaxValue;
            foreach (var item in shown.Values)
            {
                var transform = item.Pin?.m_uiElement;
                // A pin whose rectangle holds the point but is hidden or has no drawn icon can't
                // be the one pointed at.
                if (transform == null || !transform.gameObject.activeInHierarchy || item.Pin.m_iconElement == null ||
                    !item.Pin.m_iconElement.enabled ||
                    !RectTransformUtility.RectangleContainsScreenPoint(transform, at, camera))
                {
                    continue;
                }

                var center = RectTransformUtility.WorldToScreenPoint(camera, transform.position);
                // Among overlapping pins, the one whose centre is nearest the pointer wins.
                // Squared distance orders them the same way as distance.
                var away = ((Vector2)at - center).sqrMagnitude;
                if (away < distance)
                {
                    nearest = item;
                    distance = away;
                }
            }

            return nearest;
        }

        internal static Camera PinCamera(Minimap current)
        {
            // looked up once, from the canvas the large map's pins are drawn on
            if (!pinCameraFound && current.m_pinRootLarge != null)
            {
                var canvas = current.m_pinRootLarge.GetComponentInParent<Canvas>();
                var root = canvas != null ? canvas.rootCanvas : null;
                // Camera only where the UI is drawn with one - an overlay canvas' pins are under none
                pinCamera = root != null && root.renderMode != RenderMode.ScreenSpaceOverlay ? root.worldCamera : null;
                // Found stays false until a root canvas turns up, so the lookup repeats until
                // then. A null camera for an overlay canvas is a valid result.
                pinCameraFound = root != null;
            }

            return pinCamera;
        }

        /// <summary>
        ///     Whether the game's own part of this pin draws its name - then no need to draw it again.
        /// </summary>
        private static bool NameShows(Minimap.PinData pin)
        {
            var name = pin.m_NamePinData?.PinNameGameObject;
            return name != null && name.activeInHierarchy;
        }

        private static void ShowHover(Minimap current, Shown over)
        {
            if (hover == null && !MakeHover(current))
            {
                return;
            }

            // Text is set only when the pin or its title changes.
            if (hovered != over || hoverText.text != over.Title)
            {
                hoverText.text = over.Title;
                hovered = over;
            }

            var rect = (RectTransform)hover.transform;
            var at = over.Pin.m_uiElement.anchoredPosition;
            if (rect.anchoredPosition != at)
            {
                rect.anchoredPosition = at;
            }

            if (!hover.activeSelf)
            {
                hover.SetActive(true);
                // Last sibling draws on top of the other pin names under the same root.
                rect.SetAsLastSibling();
            }
        }

        private static void HideHover()
        {
            if (hover != null && hover.activeSelf)
            {
                hover.SetActive(false);
            }

            hovered = null;
        }

        /// <summary>
        ///     One copy of the game's pin name part, under the large map's pin names, so the name looks the same as a pin's name
        ///     when that gets shown.
        /// </summary>
        private static bool MakeHover(Minimap current)
        {
            var prefab = GameHooks.PinNamePrefab(current);
            var root = current.m_pinNameRootLarge;
            if (prefab == null || root == null)
            {
                if (!warnedNoHover)
                {
                    warnedNoHover = true;
                    Module.Log.LogWarning(
                        "The game's pin name prefab wasn't found, so a portal's name doesn't show under the pointer. The game may have changed.");
                }

                return false;
            }

            hover = Object.Instantiate(prefab, root);
            hover.name = "XPortalMapPicker_PortalHoverName";
            hoverText = hover.GetComponentInChildren<TMP_Text>(true);
            if (hoverText == null)
            {
                // A copy with no text can't show a name. With hover left null, MakeHover is tried
                // again the next time a name is wanted, without a second warning.
                Object.Destroy(hover);
                hover = null;
                return false;
            }

            // white, like a pin's name
            hoverText.color = Color.white;
            // Starts hidden; ShowHover places it and turns it on.
            hover.SetActive(false);
            return true;
        }

        /// <summary>
        ///     Destroys the name copy under the pointer and forgets it.
        /// </summary>
        internal static void RemoveHover()
        {
            // Object.Destroy takes effect at the end of the frame; the references are dropped now
            // so nothing uses the copy until then.
            if (hover != null)
            {
                Object.Destroy(hover);
            }

            hover = null;
            hoverText = null;
            hovered = null;
        }
    }
}
