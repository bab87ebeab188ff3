using System;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace ComfortBuild
{
    /// <summary>
    /// Pieces, favorite buildings and the build menu, read roughly: they are the game's, so they can be
    /// altered or even renamed by Valheim itself.
    /// </summary>
    internal static class Game
    {
        private const BindingFlags AnyInstance = BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance;

        internal static AccessTools.FieldRef<BuildUi, List<IPieceList>>? PieceLists;
        internal static AccessTools.FieldRef<BuildUi, RectTransform>? TabContainer;
        internal static AccessTools.FieldRef<BuildUi, TabHandler>? Tabs;
        internal static AccessTools.FieldRef<BuildUi, int>? CurrentList;
        internal static AccessTools.FieldRef<BuildUi, int>? CurrentTag;
        internal static AccessTools.FieldRef<BuildUi, PieceTable>? CurrentTool;
        internal static AccessTools.FieldRef<BuildUi, int>? AvailableCount;
        internal static AccessTools.FieldRef<BuildUi, RectTransform>? TagContent;
        internal static AccessTools.FieldRef<BuildUi, GameObject>? TagButtonPrefab;
        internal static AccessTools.FieldRef<BuildUi, List<BuildUiTagButton>>? TagButtons;
        internal static AccessTools.FieldRef<BuildUi, List<BuildUiPieceButton>>? PieceButtons;
        internal static AccessTools.FieldRef<BuildUiPieceButton, Image>? Icon;

        private static MethodInfo? configureNavigation;

        /// <summary>
        /// The favorites dropdown's check row, whose tick and box are borrowed for the game's look. They
        /// are not needed to read the lists, so they are optional.
        /// </summary>
        private static AccessTools.FieldRef<BuildUi, BuildUiFavoritesDropdown>? favoritesDropdown;
        private static AccessTools.FieldRef<BuildUiFavoritesDropdown, GameObject>? checkButtonPrefab;
        private static AccessTools.FieldRef<BuildUiFavoriteCategoryCheckButton, Image>? check;

        internal static void Resolve(List<string> missing, List<string> missingOptional)
        {
            PieceLists = Field<BuildUi, List<IPieceList>>("m_pieceLists", missing);
            TabContainer = Field<BuildUi, RectTransform>("m_tabContainer", missing);
            Tabs = Field<BuildUi, TabHandler>("m_tabHandler", missing);
            CurrentList = Field<BuildUi, int>("m_currentPieceList", missing);
            CurrentTag = Field<BuildUi, int>("m_currentTagId", missing);
            CurrentTool = Field<BuildUi, PieceTable>("m_currentBuildTool", missing);
            AvailableCount = Field<BuildUi, int>("m_availablePieceCount", missing);
            TagContent = Field<BuildUi, RectTransform>("m_tagListScrollContent", missing);
            TagButtonPrefab = Field<BuildUi, GameObject>("m_tagButtonPrefab", missing);
            TagButtons = Field<BuildUi, List<BuildUiTagButton>>("m_tagButtons", missing);
            PieceButtons = Field<BuildUi, List<BuildUiPieceButton>>("m_pieceButtons", missing);
            Icon = Field<BuildUiPieceButton, Image>("m_icon", missing);

            // Only the parameterless overload is looked up; an overload taking arguments would not
            // match and counts as missing.
            configureNavigation = typeof(BuildUi).GetMethod("ConfigureButtonNavigation", AnyInstance, null, Type.EmptyTypes, null);
            if (configureNavigation is null)
            {
                missing.Add("BuildUi.ConfigureButtonNavigation()");
            }

            // The look fields go to their own list so that losing them never lands in the required
            // list; the whole group is then reported as one optional entry.
            List<string> missingLook = new List<string>();
            favoritesDropdown = Field<BuildUi, BuildUiFavoritesDropdown>("m_favoritesDropdown", missingLook);
            checkButtonPrefab = Field<BuildUiFavoritesDropdown, GameObject>("checkButtonPrefab", missingLook);
            check = Field<BuildUiFavoriteCategoryCheckButton, Image>("m_check", missingLook);
            if (missingLook.Count > 0)
            {
                missingOptional.Add(string.Join(", ", missingLook) + " (the mark and the switch draw a plain tick instead)");
            }
        }

        internal static void ConfigureNavigation(BuildUi ui)
        {
            // Does nothing when the method was not found, so callers get no navigation rebuild
            // rather than an exception.
            configureNavigation?.Invoke(ui, null);
        }

        /// <summary>
        /// The prefab the game uses for the row, so the tick is the game's own. Null for a dropdown
        /// Valheim cleared.
        /// </summary>
        internal static BuildUiFavoriteCategoryCheckButton? CheckRow(BuildUi ui)
        {
            // All three refs are needed to reach the tick, so any one missing gives null at once.
            if (favoritesDropdown is null || checkButtonPrefab is null || check is null)
            {
                return null;
            }

            BuildUiFavoritesDropdown dropdown = favoritesDropdown(ui);
            // Unity's overloaded != is used, so a destroyed dropdown or prefab also counts as
            // absent, not only a null reference.
            GameObject prefab = dropdown != null ? checkButtonPrefab(dropdown) : null;
            return prefab != null ? prefab.GetComponent<BuildUiFavoriteCategoryCheckButton>() : null;
        }

        /// <summary>
        /// The Image on that row's tick. Null for a row Valheim cleared.
        /// </summary>
        internal static Image? TickOf(BuildUiFavoriteCategoryCheckButton? row)
        {
            return row != null && check is not null ? check(row) : null;
        }

        /// <summary>
        /// The text element an item's level is drawn with, taken from Valheim's own inventory element,
        /// so its font and material can be borrowed. Null while the inventory has not been built.
        /// </summary>
        internal static TMP_Text? LevelNumber()
        {
            InventoryGui inventory = InventoryGui.instance;
            // Each step of the chain is checked because the inventory and its grid exist only
            // after the game builds its GUI.
            GameObject prefab = inventory != null && inventory.m_playerGrid != null ? inventory.m_playerGrid.m_elementPrefab : null;
            InventoryElement element = prefab != null ? prefab.GetComponent<InventoryElement>() : null;
            return element != null ? element.m_quality : null;
        }

        /// <summary>
        /// Adds "Type.field" to the given list and returns null when the field is absent, so
        /// callers must check the ref for null before calling it.
        /// </summary>
        private static AccessTools.FieldRef<T, F>? Field<T, F>(string name, List<string> missing)
        {
            FieldInfo field = typeof(T).GetField(name, AnyInstance);
            // A field whose type differs is treated as missing too, since FieldRefAccess with the
            // wrong type would read the wrong memory or throw at first use.
            if (field is null || field.FieldType != typeof(F))
            {
                missing.Add(typeof(T).Name + "." + name);
                return null;
            }

            return AccessTools.FieldRefAccess<T, F>(field);
        }
    }

    /// <summary>
    /// A strip beside the piece description panel of the hud, showing one extra line of text in the
    /// description's own font and color.
    /// </summary>
    internal static class Line
    {
        private const string StripName = "ComfortBuild_Line";

        /// <summary>
        /// The strip's width, the same whichever side the line is on.
        /// </summary>
        private const float Width = 200f;

        private static GameObject strip = null!;
        private static TextMeshProUGUI text = null!;
        private static string? shown;

        /// <summary>
        /// Show the line at its place, or, without a line or with the setting off, hide it.
        /// </summary>
        internal static void Show(Hud hud, string? line)
        {
            LineSide side = Settings.Line.Value;
            if (line is null || side == LineSide.Off)
            {
                Hide();
                return;
            }

            if (strip == null)
            {
                Make(hud);
                // Make leaves strip null when the hud's description panel cannot be found, so
                // nothing is shown until a later call succeeds.
                if (strip == null)
                {
                    return;
                }
            }

            // placed starts as Off, which is never a side shown here, so the first Show after Make
            // or Forget always places the strip.
            if (side != placed)
            {
                Place(side);
            }

            // Setting text only on change avoids making TextMeshPro rebuild its mesh every frame
            // for the same line.
            if (line != shown)
            {
                shown = line;
                text.text = line;
            }

            if (!strip.activeSelf)
            {
                strip.SetActive(true);
            }
        }

        internal static void Hide()
        {
            if (strip != null && strip.activeSelf)
            {
                strip.SetActive(false);
            }

            // Clearing shown forces the text to be set again on the next Show, even for the same
            // line.
            shown = null;
        }

        /// <summary>
        /// Scene change: the object is gone, so the references are dropped and the placement with them.
        /// </summary>
        internal static void Forget()
        {
            strip = null!;
            text = null!;
            shown = null;
            // Resetting placed makes the next strip be placed afresh, whatever side the old one
            // had.
            placed = LineSide.Off;
        }

        /// <summary>
        /// Against the right edge of the panel or the left, the strip lying outside the panel either way.
        /// </summary>
        private static void Place(LineSide side)
        {
            placed = side;
            RectTransform rect = (RectTransform)strip.transform;
            bool right = side == LineSide.Right;
            rect.anchorMin = new Vector2(right ? 1f : 0f, 0f);
            rect.anchorMax = new Vector2(right ? 1f : 0f, 1f);
            // The pivot is on the side facing the panel, so the strip grows outward: pivot x 0 on
            // the right, 1 on the left.
            rect.pivot = new Vector2(right ? 0f : 1f, 0.5f);
            // Height 0 with anchors stretched from y 0 to 1 makes the strip exactly as tall as its
            // container.
            rect.sizeDelta = new Vector2(Width, 0f);
            // A 6-unit gap: +6 from the right edge, or -6 from the left, so the strip never
            // overlaps the panel.
            rect.anchoredPosition = new Vector2(right ? 6f : -6f, 0f);
        }

        private static void Make(Hud hud)
        {
            // The strip is parented to the panel's parent, two levels above the description text,
            // so it sits beside the panel rather than inside it.
            TMP_Text template = hud != null ? hud.m_pieceDescription : null!;
            Transform panel = template != null ? template.transform.parent : null!;
            Transform container = panel != null ? panel.parent : null!;
            if (container == null)
            {
                return;
            }

            // A reload may find a strip left from a previous run; sizes and font would be stale.
            Transform stale = container.Find(StripName);
            if (stale != null)
            {
                // Destroy is deferred to the end of the frame, so the stale strip may still exist
                // briefly next to the new one with the same name.
                UnityEngine.Object.Destroy(stale.gameObject);
            }

            GameObject created = new GameObject(StripName, typeof(RectTransform));
            // Created inactive so nothing shows until Show has placed it and set its text.
            created.SetActive(false);
            created.transform.SetParent(container, false);

            Image shading = created.AddComponent<Image>();
            shading.raycastTarget = false;
            Transform plate = container.Find("Bkg2");
            Image? behind = plate != null ? plate.GetComponent<Image>() : null;
            // The game's own backing plate is copied when it has a sprite; otherwise a plain black
            // at 60% opacity stands in.
            if (behind != null && behind.sprite != null)
            {
                shading.sprite = behind.sprite;
                shading.type = behind.type;
                shading.color = behind.color;
            }
            else
            {
                shading.color = new Color(0f, 0f, 0f, 0.6f);
            }

            GameObject label = new GameObject("Text", typeof(RectTransform));
            label.transform.SetParent(created.transform, false);
            RectTransform rect = (RectTransform)label.transform;
            rect.anchorMin = Vector2.zero;
            rect.anchorMax = Vector2.one;
            // A 12-unit inset left and right and 8 top and bottom keep the text off the strip's
            // edges.
            rect.offsetMin = new Vector2(12f, 8f);
            rect.offsetMax = new Vector2(-12f, -8f);

            text = label.AddComponent<TextMeshProUGUI>();
            text.font = template.font;
            text.fontSharedMaterial = template.fontSharedMaterial;
            text.color = template.color;
            text.fontSize = 15f;
            // Auto sizing shrinks long lines from 15 down to 10 before they overflow the strip.
            text.enableAutoSizing = true;
            text.fontSizeMin = 10f;
            text.fontSizeMax = 15f;
            text.alignment = TextAlignmentOptions.Left | TextAlignmentOptions.Midline;
            text.textWrappingMode = TextWrappingModes.Normal;
            text.richText = true;
            text.raycastTarget = false;

            strip = created;
            shown = null;
            placed = LineSide.Off;
        }

        private static LineSide placed = LineSide.Off;
    }

    /// <summary>
    /// The game's own look, borrowed rather than drawn: the fonts its level numbers and list labels are
    /// set in, and the tick and box its checks are drawn with. Whatever the game lacks is left out, and
    /// what uses it is drawn plainly.
    /// </summary>
    internal static class Looks
    {
        internal const float VeilAlpha = 0.55f;

        /// <summary>
        /// 0.7216 on each channel is about 184 out of 255, a light grey.
        /// </summary>
        internal static readonly Color ListText = new(0.7216f, 0.7216f, 0.7216f, 1f);

        private static TMP_FontAsset? numberFont;
        private static Material? numberMaterial;
        private static TMP_FontAsset? listFont;
        private static Material? listMaterial;
        private static Sprite? tick;
        private static GameObject? checkBox;
        private static bool complete;
        private static bool reported;

        internal static string Hex(Color color)
        {
            // Gives six hex digits without a '#' and drops alpha, for use inside rich-text color
            // tags.
            return ColorUtility.ToHtmlStringRGB(color);
        }

        internal static Sprite? Tick => tick;
        internal static GameObject? CheckBox => checkBox;

        /// <summary>
        /// What the game draws its numbers and its list text in, and its ticks and boxes. Looked up
        /// again on each call until all of them are found.
        /// </summary>
        internal static void Find(BuildUi ui)
        {
            // Once everything is found no more lookups are made; a null ui is ignored so later
            // calls can still fill the gaps.
            if (complete || ui == null)
            {
                return;
            }

            if (numberFont == null)
            {
                // the numerals the inventory draws item levels with.
                TMP_Text? level = Game.LevelNumber();
                if (level != null && level.font != null)
                {
                    numberFont = level.font;
                    numberMaterial = level.fontSharedMaterial;
                }
            }

            if (listFont == null)
            {
                // TagButtonPrefab is called without a null check, so a missing m_tagButtonPrefab
                // field throws here.
                GameObject? tag = Game.TagButtonPrefab(ui);
                TMP_Text? label = tag != null ? tag.GetComponentInChildren<TMP_Text>(true) : null;
                if (label != null && label.font != null)
                {
                    listFont = label.font;
                    listMaterial = label.fontSharedMaterial;
                }
            }

            // The tick is looked for again while either part is missing, and both are overwritten
            // when the row is found.
            if (tick == null || checkBox == null)
            {
                Image? mark = Game.TickOf(Game.CheckRow(ui));
                if (mark != null)
                {
                    tick = mark.sprite;
                    // The box is taken to be the tick's parent object.
                    checkBox = mark.transform.parent != null ? mark.transform.parent.gameObject : null;
                }
            }

            // complete stays false while any one part is missing, so the lookup repeats on each
            // call.
            complete = numberFont != null && listFont != null && tick != null && checkBox != null;
            if (!complete && !reported && InventoryGui.instance != null)
            {
                // reported once, and only once the inventory exists, so the game had its chance to build them.
                reported = true;
                Module.Log.LogInfo("Some of the game's looks weren't found (number font " +
                    (numberFont != null ? "found" : "not found") + ", list font " + (listFont != null ? "found" : "not found") +
                    ", tick " + (tick != null ? "found" : "not found") + ", checkbox " + (checkBox != null ? "found" : "not found") +
                    "); what uses them is drawn plainly.");
            }
        }

        /// <summary>
        /// A text element set in the number font or the list font, falling back to the other, without
        /// wrapping.
        /// </summary>
        internal static TextMeshProUGUI Text(Transform parent, string name, bool number, float size, bool bold)
        {
            GameObject created = new GameObject(name, typeof(RectTransform));
            // Kept inactive while being set up, then switched on at the end once the font, size
            // and style are in place.
            created.SetActive(false);
            created.transform.SetParent(parent, false);
            TextMeshProUGUI text = created.AddComponent<TextMeshProUGUI>();

            // Each kind falls back to the other font; with neither found the element keeps
            // TextMeshPro's default font.
            TMP_FontAsset? chosen = number ? numberFont ?? listFont : listFont ?? numberFont;
            // The material follows the font actually chosen, so a fallback font is never paired
            // with the other font's material.
            Material? material = number ? numberFont != null ? numberMaterial : listMaterial : listFont != null ? listMaterial : numberMaterial;
            if (chosen != null)
            {
                text.font = chosen;
                if (material != null)
                {
                    text.fontSharedMaterial = material;
                }
            }

            text.fontSize = size;
            text.fontStyle = bold ? FontStyles.Bold : FontStyles.Normal;
            text.raycastTarget = false;
            text.richText = true;
            text.textWrappingMode = TextWrappingModes.NoWrap;
            // With no wrapping and Overflow mode, long text runs past the rect instead of being
            // cut off or shrunk.
            text.overflowMode = TextOverflowModes.Overflow;
            created.SetActive(true);
            return text;
        }
    }
}
