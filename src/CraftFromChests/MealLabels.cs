/*
 * Shows how many of each recipe's product the chests hold in the crafting menu, in one or both of
 * two places: as a right-aligned label at the end of each recipe row, and as a colored first line
 * in the picked recipe's description. For the rows, Refresh runs Draw, which asks CountsNow
 * whether the open menu counts and for the totals. Read caches one Row per entry of the game's
 * recipe list, which Resolve looks up by reflection. Write then fills each row's label and
 * MakeRoom pulls in the name's right margin so the two don't overlap. For the description, a
 * Harmony postfix on UpdateRecipe asks DescriptionLine for a line, cached by item name and a
 * settings hash. Both paths share the failed flag: the first exception turns the feature off for
 * the session, and RemoveAll destroys the labels and restores the margins.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using System.Runtime.CompilerServices;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace CraftFromChests
{
    // The picked recipe's description starts with how many the chests hold.
    [HarmonyLib.HarmonyPatch(typeof(InventoryGui), "UpdateRecipe")]
    internal static class CountInTheDescription
    {
        /// <summary>
        /// Runs after the game has filled in the description, and puts the count line in front of
        /// it; the StartsWith test keeps a repeat run on text that already begins with the line
        /// from adding a second copy.
        /// </summary>
        private static void Postfix(InventoryGui __instance)
        {
            TMP_Text description = __instance.m_recipeDecription;
            // Reads the selected recipe through two reflected members, giving null when either
            // member is missing or the holder is null.
            Recipe picked = GameHooks.SelectedRecipe?.GetValue(__instance) is object holder && GameHooks.SelectedRecipeRecipe != null
                ? GameHooks.SelectedRecipeRecipe.GetValue(holder) as Recipe : null;
            if (description == null || picked == null || picked.m_item == null) return;
            string line = MealLabels.DescriptionLine(picked.m_item.m_itemData);
            if (line != null && !description.text.StartsWith(line, StringComparison.Ordinal)) description.text = line + description.text;
        }
    }

    internal static class MealLabels
    {
        /// <summary>
        /// Read finds labels from an earlier rebuild by this name, so a row element that is read
        /// again reuses its label rather than getting a second one.
        /// </summary>
        private const string ObjectName = "CraftFromChests_MealCount";

        /// <summary>
        /// Used as the gap between the label and the row's right edge, the gap between the label
        /// and anything it stops before, and the smallest font size a label may get.
        /// </summary>
        private const float Pad = 6f;
        private const BindingFlags AnyInstance = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic;

        /// <summary>
        /// One per entry of the game's recipe list, in the same order.
        /// </summary>
        private sealed class Row
        {
            internal GameObject Element;
            internal TMP_Text Name;
            internal TMP_Text Label;
            /// What the recipe's row makes, named as the chests name it.
            internal string Product;
            internal bool FoodOrDrink;
            internal string Written;
            /// Whether the name's margin has been changed; the game's own is kept in MarginBefore.
            internal bool Moved;
            internal Vector4 MarginBefore;
        }

        private static readonly List<Row> Rows = new List<Row>();
        /// <summary>
        /// rowsOf, rootChildren and rootLast are a snapshot of the last list read; Draw compares
        /// against them to tell whether the game rebuilt its rows. -1 never matches a real child
        /// count, so the first Draw always reads.
        /// </summary>
        private static int rootChildren = -1;
        private static IList rowsOf;
        private static Transform rootLast;
        /// <summary>
        /// Hash of the counts version and every setting that shapes the row text, as of the last
        /// write.
        /// </summary>
        private static int writtenFor;
        /// <summary>
        /// Whether any row may still show a label or a moved margin; HideAll does nothing while it
        /// is false.
        /// </summary>
        private static bool anyShown;
        /// <summary>
        /// Every label made, so RemoveAll can destroy them even after their rows are forgotten.
        /// </summary>
        private static readonly HashSet<TMP_Text> Labels = new HashSet<TMP_Text>();
        /// <summary>
        /// Children of a row that MakeRoom never treats as something the label must stop before.
        /// </summary>
        private static readonly HashSet<string> GameOwn = new HashSet<string> { "icon", "name", "Durability", "QualityLevel", "selected" };

        private static FieldInfo rowsField;
        private static PropertyInfo rowRecipe;
        private static PropertyInfo rowElement;
        private static bool failed;

        /// <summary>
        /// Looks up the game's list of recipe rows and the row type's Recipe and InterfaceElement
        /// properties. On any mismatch of name or type it leaves rowsField null, so Draw skips the
        /// rows and only the description can show.
        /// </summary>
        internal static void Resolve(List<string> missingOptional)
        {
            rowsField = typeof(InventoryGui).GetField("m_availableRecipes", AnyInstance);
            // The row type is the list's generic argument, e.g. T in List<T>.
            Type row = rowsField != null && rowsField.FieldType.IsGenericType ? rowsField.FieldType.GetGenericArguments()[0] : null;
            rowRecipe = row?.GetProperty("Recipe", AnyInstance);
            rowElement = row?.GetProperty("InterfaceElement", AnyInstance);

            if (rowsField == null || !typeof(IList).IsAssignableFrom(rowsField.FieldType)
                || rowRecipe == null || rowRecipe.PropertyType != typeof(Recipe)
                || rowElement == null || rowElement.PropertyType != typeof(GameObject))
            {
                rowsField = null;
                missingOptional.Add("showing how many the chests hold at the end of the crafting menus' rows (the game has changed: InventoryGui.m_availableRecipes not found)");
            }
        }

        /// <summary>
        /// Each call redraws the row labels; after the first exception every later call returns at
        /// once.
        /// </summary>
        internal static void Refresh()
        {
            if (failed)
            {
                return;
            }

            try
            {
                Draw();
            }
            catch (Exception e)
            {
                failed = true;
                Module.Log.LogError($"Showing how many the chests hold in the crafting menus failed, so it is off until the game " +
                    $"starts again; everything else works on.\n{e}");

                try
                {
                    // RemoveAll may itself throw on a broken UI; that is swallowed so the logged
                    // error stays the only effect.
                    RemoveAll();
                }
                catch (Exception)
                {
                }
            }
        }

        /// The counts for the menu that is open now, or null when there's no menu, no player, or the menu doesn't count.
        private static Dictionary<string, int> CountsNow(out InventoryGui gui, out Player player)
        {
            gui = InventoryGui.instance;
            player = Player.m_localPlayer;

            // Any of these means no counting now: the feature or its setting off, no GUI or
            // player, the inventory closed, another tab open, or the recipe list hidden.
            if (!Module.IsOn || !Settings.MealCounts.Value || gui == null || player == null || !InventoryGui.IsVisible() ||
                !gui.InCraftTab() || gui.m_recipeListRoot == null || !gui.m_recipeListRoot.gameObject.activeInHierarchy)
            {
                // MealTotals is told on each early return that the menu is not counting.
                MealTotals.Closed();
                return null;
            }

            CraftingStation current = player.GetCurrentCraftingStation();
            // Away from a station only the every-menu choice counts; at a station the cooking test
            // matters only for the cooking-stations choice, e.g. a forge that doesn't cook gives
            // false there.
            if (!MealRules.MenuCounts(Settings.MealWhichMenus.Value, current != null,
                    current != null && MealStations.IsCooking(current)))
            {
                MealTotals.Closed();
                return null;
            }

            return MealTotals.For(player, current);
        }

        private static void Draw()
        {
            MealWhere where = Settings.MealCountWhere.Value;
            // Rows need Resolve to have found the list, as well as a setting that includes rows.
            bool inRows = rowsField != null && MealRules.InRows(where);

            if (!inRows && !MealRules.InDescription(where))
            {
                HideAll();
                MealTotals.Closed();
                return;
            }

            Dictionary<string, int> counts = CountsNow(out InventoryGui gui, out Player player);

            // With the description only, CountsNow still runs so the totals stay current, but the
            // rows are cleared.
            if (counts == null || !inRows)
            {
                HideAll();
                return;
            }

            bool carried = Settings.MealCarried.Value;
            Dictionary<string, int> carriedCounts = carried ? MealTotals.Carried(player) : null;

            IList list = rowsField.GetValue(gui) as IList;
            if (list == null)
            {
                HideAll();
                return;
            }

            Transform root = gui.m_recipeListRoot;
            int children = root.childCount;
            Transform tail = children > 0 ? root.GetChild(children - 1) : null;
            // The rows are read again when the list object or its length changed, the first row's
            // element was destroyed, or the list root's child count or last child differs from the
            // snapshot.
            bool rebuilt = !ReferenceEquals(list, rowsOf) || list.Count != Rows.Count ||
                (Rows.Count > 0 && Rows[0].Element == null) || children != rootChildren || tail != rootLast;

            if (rebuilt)
            {
                Read(list);
                rootChildren = children;
                rootLast = tail;
            }

            MealWhat what = Settings.MealWhatCounts.Value;
            MealRows rows = Settings.MealWhichRows.Value;
            MealRules.RowFormats(Settings.MealCountWords.Value, Settings.MealFormat.Value, Settings.MealBothFormat.Value,
                out string rowFormat, out string rowBothFormat);
            bool showNone = Settings.MealShowNone.Value;
            int sizePercent = Settings.MealSize.Value;
            Color color = Settings.MealColor.Value;
            Dictionary<string, List<string>> becomes = MealStations.Becomes();

            // Folds everything that changes a row's text into one int; overflow just wraps.
            // RuntimeHelpers.GetHashCode hashes by identity, so the formats and the becomes
            // dictionary count as changed whenever a different instance comes back, even with
            // equal contents.
            int version = MealTotals.Version;
            version = version * 31 + (int)what;
            version = version * 31 + (int)rows;
            version = version * 31 + RuntimeHelpers.GetHashCode(rowFormat ?? string.Empty);
            version = version * 31 + RuntimeHelpers.GetHashCode(rowBothFormat ?? string.Empty);
            version = version * 31 + (showNone ? 1 : 0) + (carried ? 2 : 0);
            version = version * 31 + sizePercent;
            version = version * 31 + color.GetHashCode();
            version = version * 31 + RuntimeHelpers.GetHashCode(becomes);

            // Writing is skipped only when the rows were not rebuilt, something is already shown,
            // and the hash matches. After HideAll clears anyShown, the next call always rewrites.
            if (!rebuilt && anyShown && version == writtenFor)
            {
                return;
            }

            writtenFor = version;

            foreach (Row row in Rows)
            {
                if (row.Element == null || row.Name == null)
                {
                    continue;
                }

                // A row with no known product, or one filtered out by the row setting, gets null,
                // which makes Write hide it.
                string label = row.Product != null && MealRules.RowShows(rows, row.FoodOrDrink)
                    ? MealRules.RowText(what, rowFormat, rowBothFormat, showNone, row.Product, becomes, counts, carriedCounts, carried, "{0} in chests",
                        "{0} in chests ({1} unfinished)")
                    : null;
                Write(row, label, sizePercent, color);
            }

            anyShown = true;
        }

        private static void Write(Row row, string text, int sizePercent, Color color)
        {
            if (text == null)
            {
                Hide(row);
                return;
            }

            if (row.Label == null)
            {
                row.Label = Make(row.Element, row.Name);
            }

            TMP_Text label = row.Label;
            // The name's full size: its autosize ceiling when autosizing, otherwise its fixed
            // size.
            float baseSize = row.Name.enableAutoSizing ? row.Name.fontSizeMax : row.Name.fontSize;
            // E.g. a name size of 24 at 50% gives 12. A setting of 10% is clamped to 40%, giving
            // 9.6, and nothing goes below Pad.
            float size = Mathf.Max(Pad, baseSize * Mathf.Clamp(sizePercent, 40, 100) / 100f);
            // Worked out before the writes below, which would make these tests equal. Color alone
            // is left out because it doesn't change the width; !row.Moved makes the first write
            // after a Hide fit the margins again.
            bool changed = !Mathf.Approximately(label.fontSize, size) || label.text != text || !label.gameObject.activeSelf || !row.Moved;

            if (!Mathf.Approximately(label.fontSize, size))
            {
                label.fontSize = size;
            }

            if (label.color != color)
            {
                label.color = color;
            }

            if (label.text != text)
            {
                label.text = text;
            }

            if (!label.gameObject.activeSelf)
            {
                label.gameObject.SetActive(true);
            }

            row.Written = text;

            if (changed)
            {
                MakeRoom(row);
            }
        }

        private static TMP_Text Make(GameObject element, TMP_Text name)
        {
            // Made inactive; Write turns it on once it has text.
            GameObject made = new GameObject(ObjectName, typeof(RectTransform));
            made.SetActive(false);

            RectTransform rect = (RectTransform)made.transform;
            // Stretches over the whole row, right edge Pad inside it; MakeRoom later moves that
            // right edge further left if needed.
            rect.SetParent(element.transform, false);
            rect.anchorMin = Vector2.zero;
            rect.anchorMax = Vector2.one;
            rect.pivot = new Vector2(1f, 0.5f);
            rect.offsetMin = Vector2.zero;
            rect.offsetMax = new Vector2(-Pad, 0f);

            TextMeshProUGUI label = made.AddComponent<TextMeshProUGUI>();
            // Uses the name's font and material so the count matches the row's look.
            label.font = name.font;
            label.fontSharedMaterial = name.fontSharedMaterial;
            label.enableAutoSizing = false;
            label.alignment = TextAlignmentOptions.Right;
            label.textWrappingMode = TextWrappingModes.NoWrap;
            label.overflowMode = TextOverflowModes.Overflow;
            // So the label doesn't take pointer events meant for the row.
            label.raycastTarget = false;

            // Once the set reaches 256, labels destroyed along with old rows are dropped, so it
            // doesn't grow with every rebuilt menu.
            if (Labels.Count >= 256)
            {
                Labels.RemoveWhere(each => each == null);
            }

            Labels.Add(label);
            return label;
        }

        private static void MakeRoom(Row row)
        {
            TMP_Text name = row.Name;
            TMP_Text label = row.Label;
            // The game's margin is saved only once; later calls start from it, so margins don't
            // shrink further on each write.
            if (!row.Moved)
            {
                row.MarginBefore = name.margin;
                row.Moved = true;
            }

            Vector4 before = row.MarginBefore;
            RectTransform element = row.Element.transform as RectTransform;
            RectTransform words = name.transform as RectTransform;
            if (element == null || words == null)
            {
                return;
            }

            // The row's right edge in its own local space; stop is where the label's text must
            // end.
            float edge = element.rect.xMax;
            float stop = edge - Pad;

            Vector3[] corners = new Vector3[4];
            // Looks for the leftmost other visible child on the row's right half and stops the
            // label Pad before it. E.g. edge 200 and Pad 6 give stop 194; a child whose left edge
            // is at 150 moves stop to 144.
            foreach (Transform sibling in element)
            {
                if (!sibling.gameObject.activeSelf || sibling == label.transform || sibling == words || GameOwn.Contains(sibling.name))
                {
                    continue;
                }

                RectTransform part = sibling as RectTransform;
                if (part == null)
                {
                    continue;
                }

                part.GetWorldCorners(corners);
                float left = element.InverseTransformPoint(corners[0]).x;
                // Children whose left edge is on the left half are skipped, as are those that
                // start at or past the current stop.
                if (left <= element.rect.center.x || left - Pad >= stop)
                {
                    continue;
                }

                stop = left - Pad;
            }

            // Relative to the row's right edge, e.g. stop 144 with edge 200 gives -56.
            label.rectTransform.offsetMax = new Vector2(stop - edge, 0f);

            // How far right the name may reach: where the label's text starts.
            float limit = stop - label.GetPreferredValues(label.text).x - Pad;

            // corners[0] is the name's bottom-left and corners[2] its top-right, both taken into
            // the row's space.
            words.GetWorldCorners(corners);
            float wordsLeft = element.InverseTransformPoint(corners[0]).x;
            float wordsRight = element.InverseTransformPoint(corners[2]).x;
            // Ratio of row units to name units; margins are in name units, widths below are in row
            // units. A zero name scale falls back to 1.
            float elementScale = words.lossyScale.x != 0f ? element.lossyScale.x / words.lossyScale.x : 1f;
            // The game's margin is put back first so the preferred width is measured as the game
            // lays the name out.
            name.margin = before;
            // If the name's left edge plus left margin plus its width would pass limit, the right
            // margin grows so the text ends at limit, never below the game's. E.g. wordsRight 180,
            // limit 120 and scale 1 give 60.
            float wordsMax = wordsLeft + (before.x + name.GetPreferredValues(name.text).x) / elementScale > limit
                ? Mathf.Max(before.z, (wordsRight - limit) * elementScale)
                : before.z;
            name.margin = new Vector4(before.x, before.y, wordsMax, before.w);
        }

        /// Nothing left of the count, and the name back where the game left it.
        private static void Hide(Row row)
        {
            // The label is kept for reuse, only turned off.
            if (row.Label != null && row.Label.gameObject.activeSelf)
            {
                row.Label.gameObject.SetActive(false);
            }

            // The game's margin comes back only if MakeRoom saved it.
            if (row.Moved && row.Name != null)
            {
                row.Name.margin = row.MarginBefore;
            }

            row.Moved = false;
            row.Written = null;
        }

        internal static void HideAll()
        {
            if (!anyShown)
            {
                return;
            }

            // Cleared before the loop so that, after a throw, the next Draw rewrites every row.
            anyShown = false;
            foreach (Row row in Rows)
            {
                if (row.Element != null)
                {
                    Hide(row);
                }
            }
        }

        internal static void RemoveAll()
        {
            // Set so the HideAll below runs even when nothing was marked shown.
            anyShown = true;

            HideAll();
            foreach (TMP_Text label in Labels)
            {
                if (label != null)
                {
                    UnityEngine.Object.Destroy(label.gameObject);
                }
            }

            Labels.Clear();

            // Clearing the snapshot makes the next Draw read the rows again.
            Rows.Clear();
            rowsOf = null;
            rootChildren = -1;
            rootLast = null;
            MealTotals.Forget();
            // Drops the cached description line so it is rebuilt.
            lineFor = null;
            line = null;
            MealStations.Forget();
        }

        /// <summary>
        /// The last description line and the item name and settings hash it was made for.
        /// </summary>
        private static string lineFor;
        private static int lineState;
        private static string line;

        internal static string DescriptionLine(ItemDrop.ItemData item)
        {
            if (failed || !Module.IsOn || item?.m_shared == null)
            {
                return null;
            }

            try
            {
                // Returns null while these settings are unset, as well as when the description
                // isn't a chosen place.
                if (Settings.MealCounts == null || Settings.MealCountWhere == null ||
                    !MealRules.InDescription(Settings.MealCountWhere.Value))
                {
                    return null;
                }

                return MakeLine(item);
            }
            catch (Exception e)
            {
                failed = true;
                Module.Log.LogError($"Showing how many the chests hold in the crafting menus failed, so it is off until the game " +
                    $"starts again; everything else works on.\n{e}");

                try
                {
                    RemoveAll();
                }
                catch (Exception)
                {
                }

                return null;
            }
        }

        private static string MakeLine(ItemDrop.ItemData item)
        {
            // Only the picked recipe's product gets a line.
            if (!IsPicked(item))
            {
                return null;
            }

            Dictionary<string, int> counts = CountsNow(out InventoryGui gui, out Player player);
            if (counts == null)
            {
                return null;
            }

            // The description follows the same row filter as the rows.
            if (!MealRules.RowShows(Settings.MealWhichRows.Value, MealStations.IsFoodOrDrink(item)))
            {
                return null;
            }

            bool carriedCounts = Settings.MealCarried.Value;
            Dictionary<string, int> carried = carriedCounts ? MealTotals.Carried(player) : null;

            string name = item.m_shared.m_name;
            MealWhat what = Settings.MealWhatCounts.Value;
            string format = Settings.MealDescriptionFormat.Value;
            string bothFormat = Settings.MealDescriptionBothFormat.Value;
            bool showNone = Settings.MealShowNone.Value;
            Color color = Settings.MealColor.Value;
            Dictionary<string, List<string>> becomes = MealStations.Becomes();

            // The same hash as in Draw, with the description formats and without the row-only
            // settings.
            int version = MealTotals.Version;
            version = version * 31 + (int)what;
            version = version * 31 + RuntimeHelpers.GetHashCode(format ?? string.Empty);
            version = version * 31 + RuntimeHelpers.GetHashCode(bothFormat ?? string.Empty);
            version = version * 31 + (showNone ? 1 : 0) + (carriedCounts ? 2 : 0);
            version = version * 31 + color.GetHashCode();
            version = version * 31 + RuntimeHelpers.GetHashCode(becomes);

            // A cached null is returned as well, so an item with nothing to show isn't worked out
            // again.
            if (name == lineFor && version == lineState)
            {
                return line;
            }

            // ToHtmlStringRGB gives the hex without alpha, which DescriptionLine wraps in a color
            // tag.
            line = MealRules.DescriptionLine(MealRules.RowText(what, format, bothFormat, showNone, name, becomes, counts,
                carried, carriedCounts, "In chests: {0}", "In chests: {0} ({1} unfinished)"), ColorUtility.ToHtmlStringRGB(color));
            lineFor = name;
            lineState = version;
            return line;
        }

        /// Whether the item is what the open crafting menu's picked recipe makes.
        private static bool IsPicked(ItemDrop.ItemData item)
        {
            InventoryGui gui = InventoryGui.instance;
            // Without the reflected members, nothing counts as picked.
            if (gui == null || GameHooks.SelectedRecipe == null || GameHooks.SelectedRecipeRecipe == null)
            {
                return false;
            }

            Recipe picked = GameHooks.SelectedRecipe.GetValue(gui) is object holder
                ? GameHooks.SelectedRecipeRecipe.GetValue(holder) as Recipe
                : null;
            // Compares the ItemData by reference, not by name.
            return picked != null && picked.m_item != null && picked.m_item.m_itemData == item;
        }

        private static void Read(IList list)
        {
            // Replaces the whole cache; rowsOf records which list it was read from.
            Rows.Clear();
            rowsOf = list;

            foreach (object entry in list)
            {
                GameObject element = rowElement.GetValue(entry) as GameObject;
                Recipe recipe = rowRecipe.GetValue(entry) as Recipe;
                ItemDrop.ItemData product = recipe != null && recipe.m_item != null ? recipe.m_item.m_itemData : null;
                // The game's own text child whose margin MakeRoom adjusts.
                Transform name = element != null ? element.transform.Find("name") : null;
                // A label left on this element by an earlier read, found by ObjectName.
                Transform left = element != null ? element.transform.Find(ObjectName) : null;
                Rows.Add(new Row
                {
                    Element = element,
                    Name = name != null ? name.GetComponent<TMP_Text>() : null,
                    Label = left != null ? left.GetComponent<TMP_Text>() : null,
                    Product = product?.m_shared?.m_name,
                    FoodOrDrink = product != null && MealStations.IsFoodOrDrink(product)
                });
            }
        }
    }
}
