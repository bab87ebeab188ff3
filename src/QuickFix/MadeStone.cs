/*
 * Registers a stone item of the mod's own through Jötunn, cloned from the game's SharpeningStone,
 * with its own name and description keys and a recipe that starts disabled. Register hooks Create
 * onto the vanilla-prefab event; Create stores the clone's prefab, shared data, hash and recipe
 * only once both are added. Follow is called repeatedly and brings name, stack size, icon tint and
 * recipe in line with the settings, each step returning early when nothing changed. AllowLoad and
 * EndLoad bracket loading a stack, raising the maximum stack size and putting it back.
 * OwnStoneMadePatch points each awakened item of this kind at the one shared data.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using Jotunn.Entities;
using Jotunn.Managers;
using UnityEngine;

namespace QuickFix;

internal static class OwnStone
{
  private const string NameKey = "item_quickfix_sharpeningstone";
  private const string DescriptionKey = "item_quickfix_sharpeningstone_description";
  private const string DescriptionText = "A stone of your own for mending gear in the field: use it from your hotbar, and the gear you carry is repaired over one bar, by Quick Fix's settings.";
  private const int LongestName = 40;
  private const string PrefabName = "QuickFix_SharpeningStone";
  private const string DefaultName = "Whetstone";

  /// <summary>
  /// Makes Register run only once.
  /// </summary>
  private static bool registered;
  private static CustomLocalization texts;
  private static GameObject prefab;
  private static ItemDrop.ItemData.SharedData shared;
  private static int hash;
  private static Recipe recipe;
  private static string nameApplied;
  private static Sprite gameIcon;
  private static Sprite tinted;
  /// <summary>
  /// The tint last applied; null until the first apply, so the first ApplyTint with a base icon
  /// always acts.
  /// </summary>
  private static Color? tintApplied;
  /// <summary>
  /// Once set, ApplyTint does nothing more for the session.
  /// </summary>
  private static bool tintFailed;
  /// <summary>
  /// Time.time before which Follow skips the stone-wear sweep.
  /// </summary>
  private static float nextSweep;
  /// <summary>
  /// recipeDb, recipeScene and recipeOn record what the recipe was last built for; ApplyRecipe
  /// rebuilds when any of them differs or recipeDirty is set.
  /// </summary>
  private static ObjectDB recipeDb;
  private static ZNetScene recipeScene;
  private static bool recipeOn;
  /// <summary>
  /// Key of the recipe text, station text and ObjectDB last logged, so the same problems aren't
  /// logged again each rebuild.
  /// </summary>
  private static string loggedFor;
  /// <summary>
  /// The ObjectDB and ZNetScene the two name caches below were filled from.
  /// </summary>
  private static ObjectDB itemsOf;
  private static ZNetScene stationsOf;
  private static bool recipeDirty = true;

  /// <summary>
  /// Case-insensitive lookups; when two prefabs share a name, the first one seen is kept.
  /// </summary>
  private static readonly Dictionary<string, GameObject> items = new Dictionary<string, GameObject>(StringComparer.OrdinalIgnoreCase);
  private static readonly Dictionary<string, CraftingStation> stations = new Dictionary<string, CraftingStation>(StringComparer.OrdinalIgnoreCase);
  /// <summary>
  /// Each task label is warned about at most once.
  /// </summary>
  private static readonly HashSet<string> failedPatches = new HashSet<string>();

  /// <summary>
  /// True only after Create has fully succeeded, as shared is among the last fields it sets.
  /// </summary>
  internal static bool Made => shared is not null;

  internal static ItemDrop.ItemData.SharedData Shared => shared;

  internal static void Register()
  {
    if (registered)
    {
      return;
    }

    registered = true;
    // Create needs the game's prefabs, so it waits for Jötunn's event.
    PrefabManager.OnVanillaPrefabsAvailable += Create;
    texts = LocalizationManager.Instance.GetLocalization();
    // English texts are added now so the keys resolve; ApplyName later replaces the default name
    // with the configured one.
    texts.AddTranslation("English", NameKey, DefaultName);
    texts.AddTranslation("English", DescriptionKey, DescriptionText);
  }

  private static void Create()
  {
    // Unsubscribing first means the clone is attempted only once, even if the event fires again.
    PrefabManager.OnVanillaPrefabsAvailable -= Create;
    if (prefab != null)
    {
      return;
    }

    try
    {
      GameObject clone = PrefabManager.Instance.CreateClonedPrefab(PrefabName, "SharpeningStone");
      ItemDrop drop = clone != null ? clone.GetComponent<ItemDrop>() : null;
      ItemDrop.ItemData.SharedData data = drop is not null ? drop.m_itemData?.m_shared : null;
      if (data is null)
      {
        NotRegistered("the game's SharpeningStone wasn't found to copy");
        return;
      }

      // The "$" prefix turns these into localization keys resolved through the translations added
      // in Register.
      data.m_name = "$" + NameKey;
      data.m_description = "$" + DescriptionKey;
      // The stone itself takes no wear and can't be repaired.
      data.m_useDurability = false;
      data.m_canBeReparied = false;
      data.m_maxStackSize = StackSizeNow();
      // Points the item's drop prefab at the clone rather than the game's stone.
      drop.m_itemData.m_dropPrefab = clone;
      // The first icon is kept as the base that every tint starts from.
      gameIcon = data.m_icons != null && data.m_icons.Length != 0 ? data.m_icons[0] : null;

      Recipe made = ScriptableObject.CreateInstance<Recipe>();
      made.name = "Recipe_QuickFix_SharpeningStone";
      made.m_item = drop;
      made.m_amount = 1;
      // The recipe stays disabled with no resources until ApplyRecipe fills and enables it.
      made.m_enabled = false;
      made.m_minStationLevel = 1;
      made.m_resources = new Piece.Requirement[0];

      // On refusal nothing is stored, so Made stays false and Follow, AllowLoad and Adopt stay
      // no-ops.
      if (!ItemManager.Instance.AddItem(new CustomItem(clone, false)))
      {
        NotRegistered("Jötunn refused it (see the lines above)");
        return;
      }

      ItemManager.Instance.AddRecipe(new CustomRecipe(made, false, false));
      prefab = clone;
      shared = data;
      // Compared in AllowLoad against the prefab hash of each stack being loaded.
      hash = StringExtensionMethods.GetStableHashCode(PrefabName);
      recipe = made;
      recipeDirty = true;
    }
    catch (Exception e)
    {
      // Fields after the failing step stay unset, leaving the stone unregistered as above.
      NotRegistered("an error", e);
    }
  }

  private static void NotRegistered(string why, Exception error = null)
  {
    // Uses the current configured name, and appends the exception text only when one is given.
    Module.Log?.LogError("Quick Fix's own stone (the " + NameNow() + ", " + PrefabName + ") couldn't be registered: " + why
      + ". The game doesn't know it now, so every one you carry, or keep in a chest or a tombstone, is dropped as it loads and lost when the game next saves. Quit without playing on to keep them, and look for a newer Quick Fix or Jötunn."
      + (error == null ? string.Empty : "\n" + error));
  }

  internal static void PatchFailed(string task, Exception error)
  {
    // HashSet.Add is false for a label already seen, which keeps this to one warning per task.
    if (failedPatches.Add(task))
    {
      Module.Log?.LogWarning(string.Format("Quick Fix's own stone: an error while {0}; it is left as the game has it.\n{1}", task, error));
    }
  }

  internal static void Adopt(ItemDrop.ItemData item)
  {
    // Only an item that StoneKinds.Own accepts and that holds a different SharedData instance is
    // repointed; before registration this does nothing.
    if (shared is not null && item?.m_shared is not null && item.m_shared != shared && StoneKinds.Own.Is(item))
    {
      item.m_shared = shared;
    }
  }

  internal static void Follow(bool on)
  {
    if (shared is null)
    {
      return;
    }

    ApplyName();
    shared.m_maxStackSize = StackSizeNow();
    ApplyTint();
    // The sweep runs at most once per second of game time: a call at 10.2 sets the next to 11.2,
    // so calls at 10.5 and 11.0 skip it.
    if (Time.time >= nextSweep)
    {
      nextSweep = Time.time + 1f;
      StoneWear.Sweep(StoneKinds.Own, shared);
    }

    ApplyRecipe(on);
  }

  internal static void Withdraw()
  {
    if (recipe != null)
    {
      recipe.m_enabled = false;
    }

    // Clearing recipeOn makes the next Follow(true) differ from it, so ApplyRecipe rebuilds and
    // can enable the recipe again.
    recipeOn = false;
  }

  internal static void RecipeChanged()
  {
    recipeDirty = true;
  }

  /// <summary>
  /// Returns 0 when there is nothing to restore later: no stone registered, another prefab, or
  /// RecipeText.LoadAllows leaving the maximum unchanged. Otherwise it sets the new maximum and
  /// returns the old one, at least 1, for EndLoad. For example, a maximum of 20 raised to 35
  /// returns 20.
  /// </summary>
  internal static int AllowLoad(int prefabHash, int stack)
  {
    if (shared is null || prefabHash != hash)
    {
      return 0;
    }

    int before = shared.m_maxStackSize;
    int allowed = RecipeText.LoadAllows(stack, before);
    if (allowed == before)
    {
      return 0;
    }

    shared.m_maxStackSize = allowed;
    return Math.Max(1, before);
  }

  internal static void EndLoad(int putBack)
  {
    // A 0 from AllowLoad means nothing was changed, so nothing is put back.
    if (shared is not null && putBack > 0)
    {
      shared.m_maxStackSize = putBack;
    }
  }

  private static int StackSizeNow()
  {
    // Falls back to 20 when the setting isn't bound.
    return RecipeText.StackSize(Settings.StackSize != null ? Settings.StackSize.Value : 20);
  }

  /// <summary>
  /// Trims, cuts to 40 characters and trims again, so a 45-character name keeps its first 40
  /// characters minus trailing spaces; an empty or all-space name becomes "Whetstone".
  /// </summary>
  internal static string NameNow()
  {
    string name = Settings.StoneName != null ? Settings.StoneName.Value : null;
    name = (name ?? string.Empty).Trim();
    if (name.Length > LongestName)
    {
      name = name.Substring(0, LongestName).Trim();
    }

    return name.Length > 0 ? name : DefaultName;
  }

  private static void ApplyName()
  {
    string name = NameNow();
    // nameApplied starts null, so the first call always applies.
    if (name == nameApplied)
    {
      return;
    }

    nameApplied = name;
    texts?.AddTranslation("English", NameKey, name);
    // Updates both Jötunn's translation and the word through GameHooks.SetWord.
    GameHooks.SetWord(NameKey, name);
  }

  private static void ApplyTint()
  {
    Color tint = Settings.Tint != null ? Settings.Tint.Value : Color.white;
    if (tintFailed || gameIcon == null || tintApplied.HasValue && tintApplied.Value == tint)
    {
      return;
    }

    tintApplied = tint;
    Sprite old = tinted;
    // A tint of white in all three colour channels, each at 0.999 or more, shows the game's icon
    // as it is and builds no texture; alpha is ignored.
    if (tint.r >= 0.999f && tint.g >= 0.999f && tint.b >= 0.999f)
    {
      tinted = null;
      SetIcon(gameIcon);
    }
    else
    {
      try
      {
        tinted = Tinted(gameIcon, tint);
        SetIcon(tinted);
      }
      catch (Exception e)
      {
        // After one failure the stone keeps the game's icon for the rest of the session.
        tintFailed = true;
        tinted = null;
        SetIcon(gameIcon);
        Module.Log?.LogWarning("Couldn't tint the stone's icon, so it shows the game's stone's: " + e.Message);
      }
    }

    // The previous tinted sprite and its texture are destroyed once replaced; gameIcon is never
    // destroyed because tinted never holds it.
    if (old != null && !ReferenceEquals(old, tinted))
    {
      Texture2D texture = old.texture;
      UnityEngine.Object.Destroy(old);
      if (texture != null)
      {
        UnityEngine.Object.Destroy(texture);
      }
    }
  }

  private static void SetIcon(Sprite icon)
  {
    if (shared is not null && icon != null)
    {
      shared.m_icons = new[] { icon };
    }
  }

  /// <summary>
  /// Copies the sprite's visible pixels through a GPU blit into a new texture the size of the
  /// sprite's full rect, multiplies their colour by the tint, and wraps the result in a new sprite.
  /// Reading goes through a RenderTexture and ReadPixels, so the source texture doesn't have to be
  /// readable.
  /// </summary>
  private static Sprite Tinted(Sprite sprite, Color tint)
  {
    Texture2D source = sprite.texture;
    if (source == null || source.width <= 0 || source.height <= 0)
    {
      throw new InvalidOperationException("it has no texture");
    }

    Rect rect = sprite.rect;
    Rect textureRect = sprite.textureRect;
    Vector2 offset = sprite.textureRectOffset;
    int width = Mathf.Max(1, Mathf.RoundToInt(rect.width));
    int height = Mathf.Max(1, Mathf.RoundToInt(rect.height));
    // The textureRectOffset places a trimmed region inside the full rect. For a 64×64 rect with a
    // 60×58 textureRect at offset (2, 3): left 2, bottom 3, copy 60×58 (limits 62 and 61).
    int left = Mathf.Clamp(Mathf.RoundToInt(offset.x), 0, width - 1);
    int bottom = Mathf.Clamp(Mathf.RoundToInt(offset.y), 0, height - 1);
    int copyWidth = Mathf.Clamp(Mathf.RoundToInt(textureRect.width), 1, width - left);
    int copyHeight = Mathf.Clamp(Mathf.RoundToInt(textureRect.height), 1, height - bottom);

    RenderTexture target = RenderTexture.GetTemporary(copyWidth, copyHeight, 0, RenderTextureFormat.ARGB32, RenderTextureReadWrite.Default);
    RenderTexture previous = RenderTexture.active;
    try
    {
      // Scale and offset are in UV units, so only the textureRect part of the source lands in the
      // temporary texture.
      Graphics.Blit(source, target,
        new Vector2(textureRect.width / source.width, textureRect.height / source.height),
        new Vector2(textureRect.x / source.width, textureRect.y / source.height));
      RenderTexture.active = target;

      Texture2D texture = new Texture2D(width, height, TextureFormat.RGBA32, false)
      {
        name = "QuickFix_StoneIcon",
        wrapMode = TextureWrapMode.Clamp,
        filterMode = FilterMode.Bilinear
      };
      if (copyWidth != width || copyHeight != height)
      {
        // Default Color32 is all zero, so the border outside the copied area stays transparent.
        texture.SetPixels32(new Color32[width * height]);
      }

      texture.ReadPixels(new Rect(0f, 0f, copyWidth, copyHeight), left, bottom, false);
      Color32[] pixels = texture.GetPixels32();
      for (int i = 0; i < pixels.Length; i++)
      {
        Color32 pixel = pixels[i];
        // Alpha is kept; a red of 200 with a tint red of 0.5 becomes 100.
        pixels[i] = new Color32(
          (byte)Mathf.Clamp(pixel.r * tint.r, 0f, 255f),
          (byte)Mathf.Clamp(pixel.g * tint.g, 0f, 255f),
          (byte)Mathf.Clamp(pixel.b * tint.b, 0f, 255f),
          pixel.a);
      }

      texture.SetPixels32(pixels);
      // No mipmaps, and the texture is made no longer readable, releasing its CPU-side pixel copy.
      texture.Apply(false, true);

      Vector2 pivot = new Vector2(sprite.pivot.x / rect.width, sprite.pivot.y / rect.height);
      Sprite made = Sprite.Create(texture, new Rect(0f, 0f, width, height), pivot, sprite.pixelsPerUnit, 0u, SpriteMeshType.FullRect);
      made.name = texture.name;
      return made;
    }
    finally
    {
      // Runs even on an exception, so the active RenderTexture is restored and the temporary one
      // released.
      RenderTexture.active = previous;
      RenderTexture.ReleaseTemporary(target);
    }
  }

  private static void ApplyRecipe(bool on)
  {
    if (recipe == null)
    {
      return;
    }

    ObjectDB db = ObjectDB.instance;
    ZNetScene scene = ZNetScene.instance;
    // Nothing has changed since the last build, so the recipe is left as it is.
    if (!recipeDirty && ReferenceEquals(db, recipeDb) && ReferenceEquals(scene, recipeScene) && on == recipeOn)
    {
      return;
    }

    recipeDirty = false;
    recipeDb = db;
    recipeScene = scene;
    recipeOn = on;
    if (db == null || scene == null)
    {
      recipe.m_enabled = false;
      return;
    }

    // Defaults to five Stone at piece_stonecutter when the settings aren't bound.
    string recipeText = Settings.Recipe != null ? Settings.Recipe.Value : "Stone:5";
    string stationText = Settings.Station != null ? Settings.Station.Value : "piece_stonecutter";
    List<string> unreadable = new List<string>();
    List<string> unknown = new List<string>();
    List<string> itself = new List<string>();
    List<Piece.Requirement> requirements = new List<Piece.Requirement>();

    foreach (RecipePart part in RecipeText.Parse(recipeText, unreadable))
    {
      // Parts that name the stone itself or resolve to its own item are left out; the stone can't
      // be made from itself.
      if (RecipeText.NamesTheStone(part.Name))
      {
        itself.Add(part.Name);
        continue;
      }

      ItemDrop item = ItemNamed(db, part.Name);
      if (item == null)
      {
        unknown.Add(part.Name);
      }
      else if (ReferenceEquals(item, recipe.m_item))
      {
        itself.Add(part.Name);
      }
      else
      {
        requirements.Add(new Piece.Requirement { m_resItem = item, m_amount = part.Amount, m_amountPerLevel = 0, m_recover = true });
      }
    }

    List<string> stationProblems = new List<string>();
    // StationNamed serves as the test for which names the game knows.
    StationPick pick = RecipeText.PickStation(stationText, name => StationNamed(scene, name) != null, stationProblems, out string stationName);

    recipe.m_resources = requirements.ToArray();
    recipe.m_craftingStation = pick == StationPick.Station ? StationNamed(scene, stationName) : null;
    recipe.m_minStationLevel = Mathf.Clamp(Settings.StationLevel != null ? Settings.StationLevel.Value : 1, 1, 10);
    recipe.m_amount = Mathf.Clamp(Settings.Amount != null ? Settings.Amount.Value : 1, 1, 100);

    // Both at least one usable ingredient and a station pick other than NoneKnown are needed.
    bool craftable = requirements.Count > 0 && pick != StationPick.NoneKnown;
    // Worked out before m_enabled changes, so recipes are learned only when the recipe goes from
    // disabled to enabled.
    bool learn = on && craftable && !recipe.m_enabled;
    recipe.m_enabled = on && craftable;

    // The ObjectDB's instance id is part of the key, so a new ObjectDB logs the problems again.
    string logKey = recipeText + "\n" + stationText + "\n" + db.GetInstanceID();
    if (logKey != loggedFor)
    {
      loggedFor = logKey;
      LogProblems(recipeText, stationText, unreadable, unknown, itself, stationProblems, pick, craftable);
    }

    if (learn)
    {
      GameHooks.LearnRecipes(Player.m_localPlayer);
    }
  }

  private static void LogProblems(string recipeText, string stationText, List<string> unreadable, List<string> unknown, List<string> itself, List<string> stationProblems, StationPick pick, bool craftable)
  {
    List<string> problems = new List<string>();
    if (unreadable.Count > 0)
    {
      problems.Add(string.Format("left out of its recipe, as it can't be read (an item's prefab name, then a colon and a number from 1 to {0}): {1}", RecipeText.MostOfOne, string.Join(", ", unreadable)));
    }

    if (unknown.Count > 0)
    {
      problems.Add("left out of its recipe, as the game has no item by that prefab name: " + string.Join(", ", unknown));
    }

    if (itself.Count > 0)
    {
      problems.Add("left out of its recipe, as it can't take itself: " + string.Join(", ", itself));
    }

    if (stationProblems.Count > 0)
    {
      problems.Add(pick == StationPick.Station
        ? "its station is the first one the game knows; left out: " + string.Join(", ", stationProblems)
        : "no crafting station by these names, so it can't be crafted: " + string.Join(", ", stationProblems));
    }

    // Skipped when no station is known, since that message already says it can't be crafted.
    if (!craftable && pick != StationPick.NoneKnown)
    {
      problems.Add(string.IsNullOrWhiteSpace(recipeText)
        ? "its recipe is empty, so it can't be crafted"
        : "nothing of its recipe could be used, so it can't be crafted");
    }

    // All problems go out in one warning, joined by semicolons; none means no log line.
    if (problems.Count > 0)
    {
      Module.Log?.LogWarning("Quick Fix's own stone (\"" + recipeText + "\" at \"" + stationText + "\"): " + string.Join("; ", problems) + ".");
    }
  }

  /// <summary>
  /// Tries the game's own lookup first, then a case-insensitive cache of the ObjectDB's items,
  /// rebuilt whenever the ObjectDB instance changes.
  /// </summary>
  private static ItemDrop ItemNamed(ObjectDB db, string name)
  {
    GameObject found = db.GetItemPrefab(name);
    if (found == null)
    {
      if (!ReferenceEquals(itemsOf, db))
      {
        itemsOf = db;
        items.Clear();
        foreach (GameObject item in db.m_items)
        {
          if (item != null && !items.ContainsKey(item.name))
          {
            items[item.name] = item;
          }
        }
      }

      items.TryGetValue(name, out found);
    }

    return found != null ? found.GetComponent<ItemDrop>() : null;
  }

  /// <summary>
  /// Caches every scene prefab with a CraftingStation by name, case-insensitively, rebuilding when
  /// the ZNetScene instance changes.
  /// </summary>
  private static CraftingStation StationNamed(ZNetScene scene, string name)
  {
    if (!ReferenceEquals(stationsOf, scene))
    {
      stationsOf = scene;
      stations.Clear();
      foreach (GameObject candidate in scene.m_prefabs)
      {
        CraftingStation station = candidate != null ? candidate.GetComponent<CraftingStation>() : null;
        if (station != null && !stations.ContainsKey(candidate.name))
        {
          stations[candidate.name] = station;
        }
      }
    }

    return stations.TryGetValue(name, out CraftingStation found) ? found : null;
  }

  internal static bool IsStation(GameObject piece)
  {
    return piece != null && piece.GetComponent<CraftingStation>() != null;
  }
}

[HarmonyPatch(typeof(ItemDrop), "Awake")]
internal static class OwnStoneMadePatch
{
  /// <summary>
  /// Runs after every ItemDrop wakes, once the stone is registered, so a loaded or spawned stone
  /// shares the registered data; failures are reported once through PatchFailed.
  /// </summary>
  private static void Postfix(ItemDrop __instance)
  {
    if (!OwnStone.Made || __instance == null)
    {
      return;
    }

    try
    {
      OwnStone.Adopt(__instance.m_itemData);
    }
    catch (Exception e)
    {
      OwnStone.PatchFailed("pointing a stone at the stone's own data", e);
    }
  }
}
