using System;
using System.Collections.Generic;
using UnityEngine;

namespace CraftFromChests;

// Which crafting stations are cooking or drinking ones, judged by what their recipes make, by the
// rule chosen in the settings and by the stations listed as also or never counting. The answers are
// kept until the recipe list, those settings or the item maps they are judged by change.
internal static class MealStations
{
  private static Dictionary<string, bool> cooking = new();
  private static Dictionary<string, List<string>> becomes;
  private static ZNetScene becomesFor;
  private static ObjectDB cookingFor;
  private static int cookingRecipes = -1;
  private static string cookingAlso;
  private static string cookingNever;
  private static MealStationRule cookingRule;
  private static CraftingStation lastStation;
  private static bool lastAnswer;
  private static HashSet<string> consumableNames;
  private static ObjectDB consumablesFor;
  private static int consumablesCount = -1;

  internal static bool IsCooking(CraftingStation station)
  {
    ObjectDB db = ObjectDB.instance;
    if (station == null || db == null) return false;
    // Every kept answer is dropped once the recipes, the settings or the item maps have changed.
    string also = Settings.MealAlsoStations.Value;
    string never = Settings.MealNeverStations.Value;
    MealStationRule rule = Settings.MealStationRule.Value;
    // Becomes() and ConsumableNames() are called inside the check, so a changed item or scene map
    // gives a new dictionary or set, and comparing the reference taken before with the one
    // returned shows the change.
    var beforeBecomes = becomes;
    var beforeConsumables = consumableNames;
    if (db != cookingFor || db.m_recipes.Count != cookingRecipes || also != cookingAlso ||
        never != cookingNever || rule != cookingRule || Becomes() != beforeBecomes ||
        ConsumableNames() != beforeConsumables)
    {
      cooking.Clear();
      cookingFor = db;
      cookingRecipes = db.m_recipes.Count;
      cookingAlso = also;
      cookingNever = never;
      cookingRule = rule;
      // Without this a station asked just before the change would keep its old answer, since the
      // one-entry check below runs before the dictionary.
      lastStation = null; // The last answer is worked out again too.
    }
    // The same station is usually asked many times in a row, so the last answer is kept beside the
    // dictionary and skips building the key.
    if (station == lastStation) return lastAnswer;
    string prefab = Utils.GetPrefabName(station.gameObject);
    // The key joins the station's name and its prefab name, so two prefabs sharing one station
    // name are judged apart, while the recipes still match by name alone.
    string key = station.m_name + "\n" + prefab;
    if (!cooking.TryGetValue(key, out bool found))
    {
      // One entry per enabled recipe made at this station; a station with no recipes hands an
      // empty list to the rule.
      var outputs = new List<bool>();
      foreach (Recipe recipe in db.m_recipes)
      {
        if (recipe == null || !recipe.m_enabled || recipe.m_item == null ||
            recipe.m_craftingStation == null || recipe.m_craftingStation.m_name != station.m_name)
          continue;
        outputs.Add(IsFoodOrDrink(recipe.m_item.m_itemData));
      }
      found = MealRules.IsCookingStation(prefab, outputs, also, never, rule);
      cooking[key] = found;
    }
    lastStation = station;
    lastAnswer = found;
    return found;
  }

  // Whether an item counts as food or drink, judged from its type, whether a fermenter or a
  // cooking station turns it into something, and whether its name is among the consumables.
  internal static bool IsFoodOrDrink(ItemDrop.ItemData item)
  {
    if (item == null || item.m_shared == null) return false;
    string name = item.m_shared.m_name;
    return MealRules.IsFoodOrDrink(item.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Consumable,
      Becomes().ContainsKey(name ?? string.Empty),
      name != null && ConsumableNames().Contains(name));
  }

  // The consumable names among the game's items, worked out again only when the item list changes.
  internal static HashSet<string> ConsumableNames()
  {
    ObjectDB db = ObjectDB.instance;
    if (db == null || db.m_items == null)
      return consumableNames ?? (consumableNames = new HashSet<string>());
    // Only the item count is compared, so an item swapped for another while the count stays the
    // same keeps the old set.
    if (consumableNames != null && db == consumablesFor && db.m_items.Count == consumablesCount)
      return consumableNames;
    var items = new List<KeyValuePair<string, bool>>();
    foreach (GameObject prefab in db.m_items)
    {
      var drop = prefab != null ? prefab.GetComponent<ItemDrop>() : null;
      var shared = drop != null ? drop.m_itemData?.m_shared : null;
      if (shared != null) items.Add(new KeyValuePair<string, bool>(shared.m_name, shared.m_itemType == ItemDrop.ItemData.ItemType.Consumable));
    }
    consumableNames = MealRules.ConsumableNames(items);
    consumablesFor = db;
    consumablesCount = db.m_items.Count;
    return consumableNames;
  }

  // What the fermenters and cooking stations among the scene's prefabs turn into what; kept while
  // the scene stays the same.
  internal static Dictionary<string, List<string>> Becomes()
  {
    ZNetScene scene = ZNetScene.instance;
    // Kept until ZNetScene.instance becomes another object; a null scene is also kept, as an empty
    // map, until a scene appears.
    if (becomes != null && scene == becomesFor) return becomes;
    var conversions = new List<MealConversion>();
    if (scene != null && scene.m_prefabs != null)
    {
      foreach (GameObject prefab in scene.m_prefabs)
      {
        if (prefab == null) continue;
        var fermenter = prefab.GetComponent<Fermenter>();
        if (fermenter != null && fermenter.m_conversion != null)
          foreach (Fermenter.ItemConversion conversion in fermenter.m_conversion) Add(conversions, conversion?.m_from, conversion?.m_to);
        var cooking = prefab.GetComponent<CookingStation>();
        if (cooking != null && cooking.m_conversion != null)
          foreach (CookingStation.ItemConversion conversion in cooking.m_conversion) Add(conversions, conversion?.m_from, conversion?.m_to);
      }
    }
    becomes = MealRules.Becomes(conversions);
    becomesFor = scene;
    return becomes;
  }

  /// <summary>
  /// A conversion with either end missing its item data is left out rather than added with a null
  /// name.
  /// </summary>
  private static void Add(List<MealConversion> conversions, ItemDrop from, ItemDrop to)
  {
    if (from != null && from.m_itemData?.m_shared != null && to != null && to.m_itemData?.m_shared != null)
      conversions.Add(new MealConversion
      {
        From = from.m_itemData.m_shared.m_name, To = to.m_itemData.m_shared.m_name,
        ToConsumable = to.m_itemData.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Consumable,
      });
  }

  // Drops every kept answer, so all of them are worked out again.
  internal static void Forget()
  {
    becomes = null;
    becomesFor = null;
    cooking.Clear();
    cookingFor = null;
    cookingRecipes = -1;
    // The rule is left as it is: cookingFor is null, so the next IsCooking call refreshes every
    // setting anyway.
    cookingNever = null;
    cookingAlso = null;
    lastStation = null;
    consumableNames = null;
    consumablesFor = null;
    consumablesCount = -1;
  }
}
