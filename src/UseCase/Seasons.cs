/*
 * Tells which seasonal group, if any, a recipe or piece belongs to and whether that group is the
 * current season. Resolve must run first: it finds Player.m_seasonalItemGroups by reflection and
 * keeps the FieldInfo in a static. Read then snapshots the groups and the current season, and Of,
 * OnNow and Label answer from that snapshot.
 */
using System.Collections.Generic;
using System.Reflection;
using System.Text;
using DrareVex.Catalogue;
using UnityEngine;

namespace UseCase
{
    /// <summary>
    /// Reads the player's m_seasonalItemGroups, which say which recipes
    /// and pieces belong to which season.
    /// </summary>
    internal sealed class Seasons
    {
        private readonly SeasonalItemGroup current;
        private readonly List<SeasonalItemGroup> groups = new List<SeasonalItemGroup>();
        /// <summary>
        /// Null when the field is absent or of another type; Read then finds no groups.
        /// </summary>
        private static FieldInfo groupsField;

        private Seasons(SeasonalItemGroup current) { this.current = current; }

        internal static void Resolve(List<string> missingOptional)
        {
            groupsField = typeof(Player).GetField("m_seasonalItemGroups",
                BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
            // A field with the right name but another type is treated as absent rather than cast.
            if (groupsField == null || groupsField.FieldType != typeof(List<SeasonalItemGroup>))
            {
                groupsField = null;
                missingOptional.Add("Player.m_seasonalItemGroups (seasonal recipes and pieces are then listed only while in season)");
            }
        }

        internal static Seasons Read()
        {
            var player = Player.m_localPlayer;
            // Without a spawned player the current season is null, so both OnNow overloads return
            // false.
            var seasons = new Seasons(player != null ? player.CurrentSeason : null);
            var carrier = player;
            // Before a player spawns, the groups are read from the player prefab's Player
            // component instead.
            if (carrier == null && Game.instance != null && Game.instance.m_playerPrefab != null)
            {
                carrier = Game.instance.m_playerPrefab.GetComponent<Player>();
            }
            if (groupsField != null && carrier != null && groupsField.GetValue(carrier) is List<SeasonalItemGroup> list)
            {
                foreach (var group in list) { if (group != null) { seasons.groups.Add(group); } }
            }
            return seasons;
        }

        internal string Of(Recipe recipe)
        {
            foreach (var group in groups)
            {
                // Only the first group holding the recipe is reported; null means not seasonal.
                if (group.Recipes != null && group.Recipes.Contains(recipe)) { return Label(group.name); }
            }
            return null;
        }

        internal string Of(GameObject piece)
        {
            foreach (var group in groups)
            {
                if (group.Pieces != null && group.Pieces.Contains(piece)) { return Label(group.name); }
            }
            return null;
        }

        internal bool OnNow(Recipe recipe) { return current != null && current.Recipes != null && current.Recipes.Contains(recipe); }
        internal bool OnNow(GameObject piece) { return current != null && current.Pieces != null && current.Pieces.Contains(piece); }

        /// <summary>A sheet name said like a sentence: 'Raspberry_Season' to 'Raspberry'.</summary>
        internal static string Label(string asset)
        {
            if (string.IsNullOrEmpty(asset)) { return "Seasonal"; }
            var said = asset;
            // "Seasonal" is removed before "Season" so it is not left behind as "al"; matching is
            // case-sensitive.
            foreach (var noise in new[] { "SeasonalItemGroup", "SeasonalItems", "SeasonalGroup", "Seasonal", "Season", "ItemGroup", "Items", "Group" })
            {
                said = said.Replace(noise, " ");
            }
            said = said.Replace('_', ' ').Replace('-', ' ');
            var sentence = new StringBuilder();
            // A space goes before each capital that follows a lower-case letter: "MidsummerCrown"
            // becomes "Midsummer Crown".
            for (var i = 0; i < said.Length; i++)
            {
                var c = said[i];
                if (i > 0 && char.IsUpper(c) && char.IsLower(said[i - 1])) { sentence.Append(' '); }
                sentence.Append(c);
            }
            // Splitting and rejoining collapses the runs of spaces left by the replacements:
            // "Raspberry_Season" becomes "Raspberry_ ", then "Raspberry  ", then "Raspberry".
            var words = sentence.ToString().Split(new[] { ' ' }, System.StringSplitOptions.RemoveEmptyEntries);
            var result = string.Join(" ", words);
            // A name made only of markers, such as "Seasonal_Items", ends up empty and falls back
            // to "Seasonal".
            return result.Length > 0 ? result : "Seasonal";
        }
    }
}
