using System;
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using Valheim.UI;

namespace PowerWheel
{
    // How the wheel shows its powers:
    //
    //   — Locked powers are dimmed, with a padlock at the corner of their icon.
    //   — Names can be shown under the icons, in the wheel's own font.
    //   — The power under the pointer gets a panel beside the wheel with its
    //     name and the game's own tooltip for it.
    //
    // Each of the three stops for the rest of the session the first time it
    // fails, with one warning in the log; the wheel works on without it.
    internal static class Looks
    {
        /// <summary>
        /// A locked icon is drawn at 35% opacity; the same factor also sets how far above the
        /// corner the padlock sits.
        /// </summary>
        private const float LockedAlpha = 0.35f;
        private const float LabelShare = 0.6f;
        private const float DescriptionShare = 0.5f;

        /// <summary>
        /// One flag for each look, each set once on its first failure and never cleared, so a look
        /// that broke stays off until the game restarts.
        /// </summary>
        private static bool dressLost;
        private static bool labelsLost;
        private static bool describeLost;

        /// <summary>
        /// The padlock sprite is drawn once and then shared by every locked icon.
        /// </summary>
        private static Sprite padlock;
        /// <summary>
        /// The wheel that the cached title belongs to; a different wheel forces a new lookup.
        /// </summary>
        private static RadialBase fontOf;
        private static TextMeshProUGUI title;

        private static GameObject panel;
        private static TextMeshProUGUI panelText;
        /// <summary>
        /// The slot whose text the panel shows now, so that the text is not rebuilt each frame for
        /// the same power.
        /// </summary>
        private static Slot describing;

        private static bool padlockIconLost;

        // The padlock at a larger size, for uses beyond the wheel.
        private const int IconScale = 4;
        private static Sprite padlockIcon;

        /// <summary>
        /// Hidden slots only keep their icon's proportions; locked ones are dimmed and get a
        /// padlock. A slot without an element or icon is left alone.
        /// </summary>
        internal static void Dress(List<Slot> slots)
        {
            if (dressLost) return;
            try
            {
                foreach (Slot slot in slots)
                {
                    if (slot.Hidden && slot.Element != null && slot.Element.Icon != null)
                        slot.Element.Icon.preserveAspect = true;
                    else if (slot.Locked && slot.Element != null && slot.Element.Icon != null)
                        Lock(slot.Element.Icon);
                }
            }
            catch (Exception exception)
            {
                dressLost = true;
                Module.Log.LogWarning("Locked powers can't be dimmed or marked with a padlock (" + exception.Message +
                    "); they still can't be picked, and the wheel says \"" + "Locked" +
                    "\" under their names.\n" + exception);
            }
        }

        /// <summary>
        /// Names are added only when the Names setting is Always. Slots with no power, hidden slots
        /// and slots without an icon get no name.
        /// </summary>
        internal static void Label(RadialBase radial, List<Slot> slots)
        {
            if (labelsLost || Settings.Names.Value != NamesChoice.Always) return;
            try
            {
                foreach (Slot slot in slots)
                {
                    if (slot.Power == null || slot.Hidden || slot.Element == null || slot.Element.Icon == null) continue;
                    NameUnder(radial, slot.Element.Icon, slot.ShownName);
                }
            }
            catch (Exception exception)
            {
                labelsLost = true;
                Module.Log.LogWarning("The names can't be shown under the icons (" + exception.Message +
                    "); the name of the power under the pointer still shows in the middle of the wheel.\n" + exception);
            }
        }

        /// <summary>
        /// Any reason not to describe hides the panel, so a stale description never stays up for a
        /// power that has none.
        /// </summary>
        internal static void Describe(RadialBase radial, Slot slot)
        {
            if (describeLost || !Settings.ShowWhatItDoes.Value || slot == null || slot.Effect == null || slot.Hidden)
            {
                Hide();
                return;
            }
            try { Describing(radial, slot); }
            catch (Exception exception)
            {
                describeLost = true;
                Hide();
                Module.Log.LogWarning("What a power does can't be shown beside the wheel (" + exception.Message +
                    "); the wheel works on without it.\n" + exception);
            }
        }

        internal static void Hide()
        {
            describing = null;
            if (panel != null && panel.activeSelf) panel.SetActive(false);
        }

        /// <summary>
        /// An existing CanvasGroup on the icon is reused rather than doubled. The padlock is half
        /// the icon's shown height, never below 8 units: a 64-high icon at scale 1 gets a 32-high
        /// padlock about 25.6 wide (24:30).
        /// </summary>
        private static void Lock(Image icon)
        {
            CanvasGroup group = icon.GetComponent<CanvasGroup>();
            if (group == null) group = icon.gameObject.AddComponent<CanvasGroup>();
            group.alpha = LockedAlpha;

            RectTransform rect = icon.rectTransform;
            float size = Mathf.Max(8f, rect.rect.height * rect.localScale.y * 0.5f);
            // The object is built inactive and switched on only once it is fully set up, so it is
            // never drawn half made.
            GameObject go = new GameObject("PowerWheel_Padlock", typeof(RectTransform));
            go.SetActive(false);
            RectTransform corner = (RectTransform)go.transform;
            corner.SetParent(rect.parent, false);
            corner.sizeDelta = new Vector2(size * Padlock.Width / Padlock.Height, size);
            corner.pivot = new Vector2(0.5f, 0.5f);
            Vector3 topRight = Corner(rect, 1f, 0f);
            // The padlock's centre sits 0.3 of its size inside the top-right corner and 0.35 of
            // its size above it, so it overhangs the icon.
            corner.localPosition = topRight + new Vector3(-size * 0.3f, size * LockedAlpha, 0f);
            // Layout is ignored so that a layout group on the wheel does not move the padlock or
            // the names.
            go.AddComponent<LayoutElement>().ignoreLayout = true;
            Image image = go.AddComponent<Image>();
            image.sprite = PadlockSprite();
            image.preserveAspect = true;
            image.raycastTarget = false;
            go.SetActive(true);
        }

        // The name of a power just under its icon, in the wheel's own font at a
        // share of its title size. The box is a sibling of the icon, centred
        // under it and wide enough that a longer name reads whole.
        private static void NameUnder(RadialBase radial, Image icon, string name)
        {
            TextMeshProUGUI font = TitleFor(radial);
            if (font == null) return;

            RectTransform rect = icon.rectTransform;
            Transform parent = rect.parent;
            float onScreen = parent.lossyScale.y;
            // A zero parent scale would divide by zero just below, so no name is made.
            if (onScreen <= 0f) return;
            // The title's on-screen size is turned into the parent's local units, then takes a 0.6
            // share: a 40-size title at scale 1 under a parent at 0.5 gives 48.
            float size = font.fontSize * font.transform.lossyScale.y / onScreen * LabelShare;
            // The box is at least three icon widths, or eight text sizes, whichever is wider; the
            // text overflows it rather than wrapping.
            float width = Mathf.Max(rect.rect.width * rect.localScale.x * 3f, size * 8f);

            GameObject go = new GameObject("PowerWheel_Name", typeof(RectTransform));
            go.SetActive(false);
            RectTransform label = (RectTransform)go.transform;
            label.SetParent(parent, false);
            label.pivot = new Vector2(0.5f, 1f);
            label.sizeDelta = new Vector2(width, size * 1.5f);
            label.localPosition = Corner(rect, 0.5f, 0f) + new Vector3(0f, -size * 0.15f, 0f);
            go.AddComponent<LayoutElement>().ignoreLayout = true;
            TextMeshProUGUI text = NewText(go, font, size);
            text.alignment = TextAlignmentOptions.Top;
            text.textWrappingMode = TextWrappingModes.NoWrap;
            text.overflowMode = TextOverflowModes.Overflow;
            text.text = name;
            go.SetActive(true);
        }

        // What the pointed-at power does, in a panel of its own beside the wheel:
        // its name and the game's own tooltip for the power below it, on a dark
        // background. The panel is a child of the wheel, is built again when the
        // wheel changes, and is switched on only while a power is pointed at.
        private static void Describing(RadialBase radial, Slot slot)
        {
            TextMeshProUGUI font = TitleFor(radial);
            if (font == null) { Hide(); return; }
            // The wheel's scale divides the sizes below; a zero or negative one leaves nothing to
            // draw.
            float wheelScale = radial.transform.lossyScale.x;
            if (wheelScale <= 0f) { Hide(); return; }

            // half the wheel's title size, in the wheel's scaled space
            float largeSize = font.fontSize * font.transform.lossyScale.y / wheelScale * DescriptionShare;
            float textSize = largeSize * LabelShare;
            // Without a measured icon distance, 200 scaled units stand in.
            float iconDistance = Wheel.IconDistance > 0f ? Wheel.IconDistance : 200f * wheelScale;
            float width = Mathf.Max(iconDistance * 1.3f / wheelScale, largeSize * 16f);

            // The panel is built again when there is none or it hangs under another wheel; the old
            // one is destroyed first.
            if (panel == null || panelText == null || panel.transform.parent != radial.transform)
            {
                if (panel != null) UnityEngine.Object.Destroy(panel);
                panel = new GameObject("PowerWheel_Description", typeof(RectTransform));
                panel.SetActive(false);
                RectTransform rect = (RectTransform)panel.transform;
                rect.SetParent(radial.transform, false);
                rect.pivot = new Vector2(0f, 0.5f);
                panel.AddComponent<LayoutElement>().ignoreLayout = true;
                Image back = panel.AddComponent<Image>();
                back.color = DescriptionBackground;
                back.raycastTarget = false;

                GameObject textGo = new GameObject("PowerWheel_DescriptionText", typeof(RectTransform));
                textGo.SetActive(false);
                RectTransform textRect = (RectTransform)textGo.transform;
                textRect.SetParent(rect, false);
                textRect.anchorMin = Vector2.zero;
                textRect.anchorMax = Vector2.one;
                panelText = NewText(textGo, font, largeSize);
                panelText.alignment = TextAlignmentOptions.TopLeft;
                panelText.textWrappingMode = TextWrappingModes.Normal;
                panelText.overflowMode = TextOverflowModes.Overflow;
                textGo.SetActive(true);
                // Clearing this makes the new panel fill in its text on this same call.
                describing = null;
            }
            RectTransform panelRect = (RectTransform)panel.transform;

            if (!panel.activeSelf) panel.SetActive(true);
            // The text and the panel's size are set only when another power is
            // pointed at.
            if (!ReferenceEquals(describing, slot))
            {
                describing = slot;
                string effect = Localization.instance.Localize(slot.Effect.GetTooltipString() ?? string.Empty).Trim();
                panelText.fontSize = largeSize;
                panelText.text = "<color=orange>" + slot.ShownName + "</color>" + (effect.Length > 0 ? "\n" + effect : string.Empty);
                RectTransform textRect = (RectTransform)panelText.transform;
                textRect.offsetMin = new Vector2(textSize, textSize);
                textRect.offsetMax = new Vector2(-textSize, -textSize);
                // The height is measured from the text wrapped to the panel's inner width, plus a
                // margin of textSize on top and bottom.
                float height = panelText.GetPreferredValues(panelText.text, width - 2f * textSize, 0f).y + 2f * textSize;
                panelRect.sizeDelta = new Vector2(width, height);
            }

            // beside the wheel's info position, keeping the panel's own z
            Vector3 position = radial.InfoPosition;
            // The panel sits 1.45 icon distances to the right of the info point, at its own depth.
            panelRect.position = new Vector3(position.x + iconDistance * 1.45f, position.y, panelRect.position.z);
        }

        private static readonly Color DescriptionBackground = new Color(0f, 0f, 0f, 0.8f);

        // The largest TextMeshPro text of the wheel's element info, else of the
        // wheel itself, looked up once per wheel; the mod's own texts take its
        // font.
        private static TextMeshProUGUI TitleFor(RadialBase radial)
        {
            // The cache is trusted only while it belongs to this wheel and the text still exists.
            if (ReferenceEquals(fontOf, radial) && title != null) return title;
            fontOf = radial;
            title = null;
            ElementInfo elementInfo = radial.GetComponentInChildren<ElementInfo>(true);
            // The element info is searched first; the whole wheel is searched only when there is
            // none.
            Component font = elementInfo != null ? (Component)elementInfo : radial;
            foreach (TextMeshProUGUI text in font.GetComponentsInChildren<TextMeshProUGUI>(true))
                if (text != null && text.font != null &&
                    (title == null || text.fontSize > title.fontSize)) title = text;
            return title;
        }

        // a text in the sample's font, shared material and style, in its colour
        // made opaque (the sample itself is left unchanged)
        private static TextMeshProUGUI NewText(GameObject go, TextMeshProUGUI source, float size)
        {
            TextMeshProUGUI text = go.AddComponent<TextMeshProUGUI>();
            text.font = source.font;
            text.fontSharedMaterial = source.fontSharedMaterial;
            text.fontStyle = source.fontStyle;
            Color colour = source.color;
            colour.a = 1f;
            text.color = colour;
            text.fontSize = size;
            text.enableAutoSizing = false;
            text.richText = true;
            text.raycastTarget = false;
            // The text is drawn as on an orthographic camera, as a screen overlay.
            text.isOrthographic = true;
            return text;
        }

        // the point over a corner of a slot's box, in the box's parent's space
        private static Vector3 Corner(RectTransform rect, float across, float up)
        {
            // across and up run from 0 at the box's left or bottom edge to 1 at its right or top;
            // the local scale is applied because the result is in the parent's space.
            Rect box = rect.rect;
            Vector3 scale = rect.localScale;
            return rect.localPosition + new Vector3((box.xMin + box.width * across) * scale.x,
                (box.yMin + box.height * up) * scale.y, 0f);
        }

        // The padlock at IconScale times its size, for uses beyond the wheel.
        internal static Sprite PadlockIcon()
        {
            // The large padlock is drawn once, on first use, and shared from then on.
            if (padlockIcon != null) return padlockIcon;
            padlockIcon = Draw(Padlock.Mask(IconScale), Padlock.Width * IconScale, Padlock.Height * IconScale, "PowerWheel_PadlockIcon");
            return padlockIcon;
        }

        internal static Sprite PadlockIconOrNone()
        {
            // After one failure this returns null every time without trying to draw again.
            if (padlockIconLost) return null;
            try { return PadlockIcon(); }
            catch (Exception exception)
            {
                padlockIconLost = true;
                Module.Log.LogWarning("The padlock can't be drawn (" + exception.Message + "); a locked power shows an empty slot instead.\n" + exception);
                return null;
            }
        }

        private static Sprite PadlockSprite()
        {
            if (padlock != null) return padlock;
            padlock = Draw(Padlock.Mask(), Padlock.Width, Padlock.Height, "PowerWheel_Padlock");
            return padlock;
        }

        // a sprite out of a padlock mask (Padlock.Mask): light where the mask is
        // light, dark where it is dark, clear elsewhere
        private static Sprite Draw(byte[] mask, int width, int height, string name)
        {
            Texture2D texture = new Texture2D(width, height, TextureFormat.RGBA32, false) { name = name };
            texture.filterMode = FilterMode.Bilinear;
            texture.wrapMode = TextureWrapMode.Clamp;
            texture.hideFlags = HideFlags.HideAndDontSave;
            Color32 light = new Color32(0xEB, 0xEB, 0xEB, 0xFF);
            Color32 dark = new Color32(0x14, 0x14, 0x14, 0xF0);
            Color32 clear = new Color32(0, 0, 0, 0);
            // The mask gives one byte per pixel, in rows from the bottom, so its length fixes the
            // pixel count; any value other than Light or Dark is clear.
            Color32[] pixels = new Color32[mask.Length];
            for (int i = 0; i < mask.Length; i++)
                pixels[i] = mask[i] == Padlock.Light ? light : mask[i] == Padlock.Dark ? dark : clear;
            texture.SetPixels32(pixels);
            // No mipmaps are made, and the texture stays readable.
            texture.Apply(false, false);
            Sprite sprite = Sprite.Create(texture, new Rect(0f, 0f, width, height), new Vector2(0.5f, 0.5f), 100f);
            sprite.name = name;
            sprite.hideFlags = HideFlags.HideAndDontSave;
            return sprite;
        }
    }
}
