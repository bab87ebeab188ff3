using System;
using System.Collections.Generic;
using System.Text;
using HarmonyLib;
using UnityEngine;

namespace Hoarstone {
  // The Hoarstone itself, and the part of the mod that's ours on top of a Ward.
  //
  // A Hoarstone is a Ward that marks a settlement. It's put down like a Ward and built like a
  // Ward, and it can be made to keep monsters off like one. Everyone without this mod gets a
  // plain Ward, because the prefab that's put down is the Ward's own.
  static class Stone {
    internal const string EntryName = "Hoarstone";

    // The piece shown in the build menu, a copy of the Ward kept under an inactive holder.
    static GameObject holder;
    static GameObject entry;
    static Piece wardPiece;

    internal static GameObject Entry => entry;
    internal static Piece WardPiece => wardPiece;
    // The Ward's radius, remembered from the prefab - used for the menu entry's own area and
    // for the placement ghost's, whenever the Ward protection setting is on.
    static float wardRadius = 32f;

    static readonly int WardHash = "guard_stone".GetStableHashCode();

    // Cost, decoded from the setting. Re-read whenever the setting's text changes.
    static Piece.Requirement[] cost = new Piece.Requirement[0];
    static string costFor;

    // The world's Hoarstones get their colour matched up this often.
    const float TintEvery = 0.5f;
    static float nextTint;
    static readonly HashSet<GameObject> tinted =
      new HashSet<GameObject>();

    // Whether a ward is a Hoarstone, not whether it's a ward.
    internal static bool IsMarked(PrivateArea ward) {
      var view = ward != null ? GameHooks.WardView(ward) : null;
      var zdo = view != null && view.IsValid() ? view.GetZDO() : null;
      // A missing or invalid view reads as unmarked, so unsynced wards behave as plain Wards.
      return zdo != null && zdo.GetBool(Records.MarkHash, false);
    }

    internal static bool IsMarked(ZNetView view) {
      var zdo = view != null && view.IsValid() ? view.GetZDO() : null;
      // This overload also checks the prefab hash, because it is handed arbitrary pieces (from
      // Remove and DropResources), not only wards.
      return zdo != null && zdo.GetPrefab() == WardHash && zdo.GetBool(Records.MarkHash, false);
    }

    // Whether a ward's protection is switched on right now, read straight off the ward's own
    // record.
    internal static bool IsSwitchedOn(PrivateArea ward) {
      var view = GameHooks.WardView(ward);
      return view != null && view.IsValid() && view.GetZDO().GetBool(ZDOVars.s_enabled, false);
    }

    // Whether a Hoarstone acts as a ward - either the setting says all of them do, or this one
    // is switched on.
    internal static bool ActsAsWard(PrivateArea ward) {
      return Settings.AlsoAWard.Value || IsSwitchedOn(ward);
    }

    // What the next one costs, rebuilt from the setting whenever its text has changed. Until
    // ObjectDB is there, whatever was built last is given.
    internal static Piece.Requirement[] Cost() {
      var text = Settings.Cost.Value ?? "";
      // The cached cost is reused only while the text is unchanged and the cache holds something;
      // an empty cache is rebuilt on every call until ObjectDB can resolve names.
      if (text == costFor && cost.Length > 0) return cost;
      // Without ObjectDB no name can be resolved, so whatever was built last is returned, possibly
      // the initial empty array.
      if (ObjectDB.instance == null) return cost;

      var problems = new List<string>();
      var wanted = Requirements(Shapes.CostText.Parse(text, problems), problems);
      if (wanted.Count == 0) {
        // Nothing would be usable - the default cost rather than a free one.
        wanted = Requirements(Shapes.CostText.Parse("FineWood:5, GreydwarfEye:5, SurtlingCore:1", null), null);
        Module.Log.LogWarning("The Hoarstone's cost gives nothing usable, so it costs what a Ward does.");
      }
      // A part that doesn't resolve is left out rather than the whole cost thrown away.
      if (problems.Count > 0) {
        Module.Log.LogWarning("Left out of the Hoarstone's cost, as no item goes by that name or the amount can't be read: "
          + string.Join(", ", problems) + ".");
      }
      costFor = text;
      cost = wanted.ToArray();
      return cost;
    }

    // Entries that don't resolve come back as their names in problems.
    static List<Piece.Requirement> Requirements(
      List<(string name, int amount)> entries, List<string> problems) {
      var requirements = new List<Piece.Requirement>();
      foreach (var entry in entries) {
        var prefab = ObjectDB.instance.GetItemPrefab(entry.name);
        var drop = prefab != null ? prefab.GetComponent<ItemDrop>() : null;
        // A name with no ItemDrop is skipped and reported rather than failing the whole cost.
        if (drop == null) { problems?.Add(entry.name); continue; }
        requirements.Add(new Piece.Requirement {
          m_resItem = drop, m_amount = entry.amount, m_recover = true });
      }
      return requirements;
    }


    // The piece's own cost text, the way config I/O wants it - "item:amount" comma-separated,
    // items readable again by ObjectDB.
    internal static string TextOf(Piece.Requirement[] requirements) {
      var parts = new List<string>();
      foreach (var requirement in requirements ?? new Piece.Requirement[0]) {
        // Null items and zero or negative amounts are skipped, so the text never holds an entry
        // that Requirements could not turn back into a cost.
        if (requirement?.m_resItem == null || requirement.m_amount <= 0) continue;
        parts.Add($"{requirement.m_resItem.gameObject.name}:{requirement.m_amount}");
      }
      return string.Join(", ", parts);
    }

    // What one was put down having paid, as its record remembers it - not what the setting
    // says a Hoarstone costs right now, which may have been changed since. A record without
    // the text, whose text resolves to nothing, or one read while ObjectDB isn't there, falls
    // back to what the setting says.
    internal static Piece.Requirement[] PaidFor(ZDO zdo) {
      var text = zdo != null ? zdo.GetString(Records.PaidHash, "") : "";
      if (!string.IsNullOrEmpty(text) && ObjectDB.instance != null) {
        var paid = Requirements(Shapes.CostText.Parse(text, null), null);
        // A record whose text resolves to nothing falls back to the current setting rather than
        // refunding nothing.
        if (paid.Count > 0) return paid.ToArray();
      }
      return Cost();
    }

    internal static void Tick(float now) {
      Menu.Sync();
      // Tinting is rate-limited to every TintEvery seconds while Menu.Sync runs on every tick.
      if (now >= nextTint) {
        nextTint = now + TintEvery;
        TintAll();
      }
    }

    // Builds the piece once the game's prefabs are loaded. False while they aren't - asked
    // again until they are.
    internal static bool Make() {
      if (entry != null) return true;
      // The Ward prefab and item names both need their databases, so Make returns false and is
      // asked again until both exist.
      if (ZNetScene.instance == null || ObjectDB.instance == null) return false;
      var ward = ZNetScene.instance.GetPrefab("guard_stone");
      wardPiece = ward != null ? ward.GetComponent<Piece>() : null;
      var wardArea = ward != null ? ward.GetComponent<PrivateArea>() : null;
      if (wardPiece == null || wardArea == null) return false;
      // The real radius is kept, because the entry's own radius is zeroed whenever Ward protection
      // is off.
      wardRadius = wardArea.m_radius;

      if (holder == null) {
        holder = new GameObject("Hoarstone_Entries");
        // The holder is inactive, so the copied Ward under it never wakes and never registers as a
        // live networked object.
        holder.SetActive(false);
        UnityEngine.Object.DontDestroyOnLoad(holder);
      }

      // A full copy, so everything the game expects of a piece is already there.
      entry = UnityEngine.Object.Instantiate(ward, holder.transform, false);
      entry.name = EntryName;
      var piece = entry.GetComponent<Piece>();
      piece.m_name = EntryName;
      piece.m_description =
        "Marks a settlement: monsters don't spawn anywhere in its whole shape, worked out from the pieces around it. " +
        "To friends without this mod it's a Ward that's switched off.";
      // The entry's cost is set from the setting before FollowSettings adjusts its radius.
      piece.m_resources = Cost();
      FollowSettings();
      return true;
    }

    // Brings the menu entry's cost and ward area, and the placement ghost's while it's out,
    // in line with the settings.
    internal static void FollowSettings() {
      if (entry == null) return;
      var piece = entry.GetComponent<Piece>();
      var wanted = Cost();
      // The comparison is by reference, so the array is assigned only when Cost has rebuilt it.
      if (piece.m_resources != wanted) piece.m_resources = wanted;

      // The Ward radius is applied while there's Ward protection and not otherwise, and the
      // area marker is shown to match.
      var area = entry.GetComponent<PrivateArea>();
      // A radius of 0 means the menu entry and its ghost cover no protected area while AlsoAWard
      // is off.
      var radius = Settings.AlsoAWard.Value ? wardRadius : 0f;
      if (area != null && area.m_radius != radius) area.m_radius = radius;
      if (area != null && area.m_areaMarker != null && area.m_areaMarker.gameObject.activeSelf
        != Settings.AlsoAWard.Value) {
        area.m_areaMarker.gameObject.SetActive(Settings.AlsoAWard.Value);
      }

      // And the same on its placement ghost, while the hammer has it selected.
      var player = Player.m_localPlayer;
      var ghost = player != null && GameHooks.PlacementGhost != null
        ? GameHooks.PlacementGhost(player) : null;
      // Only the ghost of the Hoarstone entry is adjusted; a Ward's own ghost keeps its radius.
      if (ghost != null && player.GetSelectedPiece() != null
          && player.GetSelectedPiece().gameObject == entry) {
        var ghostArea = ghost.GetComponent<PrivateArea>();
        if (ghostArea != null && ghostArea.m_radius != radius) ghostArea.m_radius = radius;
        if (ghostArea != null && ghostArea.m_areaMarker != null) {
          ghostArea.m_areaMarker.m_radius = radius;
          if (ghostArea.m_areaMarker.gameObject.activeSelf != Settings.AlsoAWard.Value) {
            ghostArea.m_areaMarker.gameObject.SetActive(Settings.AlsoAWard.Value);
          }
        }
      }
    }

    // Goes over every Hoarstone's own tint, picking up ones put down or loaded since the last
    // look, and lets go of ones gone since or no longer to be tinted.
    static void TintAll() {
      if (MaterialMan.instance == null) return;
      var tint = Settings.Tint.Value;
      // A tint of white, or near it in every channel, counts as no tint, so nothing is overridden.
      var on = Module.IsOn && (tint.r < 0.999f || tint.g < 0.999f || tint.b < 0.999f);

      var wanted = new HashSet<GameObject>();

      if (on) {
        foreach (var ward in GameHooks.Wards()) {
          if (ward == null || !IsMarked(ward)) continue;
          MaterialMan.instance.SetValue(ward.gameObject, ShaderProps._Color, tint);
          wanted.Add(ward.gameObject);
        }
      }

      // Stones that were tinted last time but are no longer wanted get their colour reset;
      // destroyed ones are skipped since their materials are gone.
      foreach (var others in tinted) {
        if (others == null || wanted.Contains(others)) continue;
        MaterialMan.instance.ResetValue(others, ShaderProps._Color);
      }
      tinted.Clear();
      // The set is replaced wholesale, so stones removed since the last pass are no longer held.
      tinted.UnionWith(wanted);
    }

    internal static void Untint() {
      if (MaterialMan.instance != null) {
        foreach (var others in tinted) {
          if (others != null) MaterialMan.instance.ResetValue(others, ShaderProps._Color);
        }
      }
      tinted.Clear();
    }

    internal static void TakeOut() {
      Menu.TakeOut();
    }

    // A Hoarstone's own hover text: its name, who put it down, its settlement's outline, and
    // what using it does.
    internal static string HoverText(PrivateArea ward) {
      var text = new StringBuilder(256);
      text.Append(EntryName);
      var view = GameHooks.WardView(ward);
      var creator = view != null && view.IsValid() ? view.GetZDO().GetString(ZDOVars.s_creatorName, "") : "";
      if (!string.IsNullOrEmpty(creator)) text.Append("\nPlaced by ").Append(creator);
      text.Append('\n').Append(Outlines.Describe(ward.transform.position));
      var shown = Outlines.IsShownAt(ward.transform.position);
      text.Append("\n[<color=yellow><b>$KEY_Use</b></color>] ")
        .Append(shown ? "Hide its settlement's outline" : "Show its settlement's outline");
      return Localization.instance.Localize(text.ToString());
    }
  }


  // The new piece appears like any other, but handing it to the game swaps it for the Ward:
  // the one the mod keeps stays as the model, and the copy actually put down is a ward, so a
  // peer without the mod has a ward standing where theirs did.
  [HarmonyPatch(typeof(Player), "PlacePiece")]
  static class PlacePatch {
    internal static bool Placing;

    /// <summary>
    /// The menu entry is swapped for the Ward's own piece, so the object the game instantiates and
    /// networks is a plain Ward; Placing tells MarkPatch that the Setup about to run belongs to a
    /// Hoarstone placement.
    /// </summary>
    static void Prefix(ref Piece piece) {
      if (piece == null || Stone.Entry == null || piece.gameObject != Stone.Entry) return;
      if (Stone.WardPiece == null) return;
      piece = Stone.WardPiece;
      Placing = true;
    }

    /// <summary>
    /// Placing is cleared here rather than in a Postfix so that it can't stay true after PlacePiece
    /// throws, which would mark the next ward set up anywhere as a Hoarstone.
    /// </summary>
    static Exception Finalizer(Exception __exception) {
      Placing = false;
      return __exception;
    }
  }


  // Mark the ward that a Hoarstone placement made. The mark is what every question about it
  // gets answered from afterwards; what it was paid with is recorded alongside it.
  [HarmonyPatch(typeof(PrivateArea), nameof(PrivateArea.Setup))]
  static class MarkPatch {
    static void Postfix(PrivateArea __instance) {
      // Only wards set up while a Hoarstone placement is in progress get marked; every other
      // ward's Setup passes through untouched.
      if (!PlacePatch.Placing) return;
      try {
        var view = GameHooks.WardView(__instance);
        if (view == null || !view.IsValid()) return;
        var zdo = view.GetZDO();
        zdo.Set(Records.MarkHash, true);
        // Off until something's chosen for it - a Hoarstone doesn't start out as a ward,
        // whatever a Ward would.
        zdo.Set(ZDOVars.s_enabled, false);
        var paid = Stone.Entry != null ? Stone.Entry.GetComponent<Piece>() : null;
        // What was paid is stored as text, so the refund can follow it even after the cost setting
        // is changed.
        if (paid != null) zdo.Set(Records.PaidHash, Stone.TextOf(paid.m_resources));
        Records.Note(zdo);
      } catch (Exception e) {
        Module.Fail("marking a Hoarstone", e);
      }
    }
  }


  // A Hoarstone that doesn't act as a ward is told as itself: its real name, and what using it
  // does. One that does act as a ward keeps the ward's text, with its name swapped in.
  [HarmonyPatch(typeof(PrivateArea), nameof(PrivateArea.GetHoverText))]
  static class HoverPatch {
    static bool Prefix(PrivateArea __instance, ref string __result, out bool __state) {
      __state = false;
      if (!Module.IsOn) return true;
      try {
        if (!Stone.IsMarked(__instance)) return true;
        // __state tells the Postfix to rename only text coming from a Hoarstone.
        __state = true;
        if (Settings.PointingShows.Value) Outlines.Point(__instance.transform.position);
        // A stone that acts as a ward keeps the ward's own text; the Postfix only renames it.
        if (Stone.ActsAsWard(__instance)) return true;
        __result = Stone.HoverText(__instance);
        return false;
      } catch (Exception e) {
        Module.Fail("showing a Hoarstone's text", e);
        // On failure the original method runs, so the ward still gets its normal text.
        return true;
      }
    }

    // Recognised by the ward's own name in the language being used, at the start of the
    // text - anything else over a Hoarstone is left alone.
    static void Postfix(bool __state, ref string __result) {
      if (!__state || string.IsNullOrEmpty(__result) || Localization.instance == null) return;
      var word = Localization.instance.Localize("$piece_guardstone");
      // The second check stops the name from being replaced twice when the text already begins
      // with the Hoarstone's name.
      if (__result.StartsWith(word, StringComparison.Ordinal)
        && !__result.StartsWith(Stone.EntryName, StringComparison.Ordinal)) {
        // Only the leading localized ward name is replaced; the rest of the ward's text stays as
        // it was.
        __result = Stone.EntryName + __result.Substring(word.Length);
      }
    }
  }


  // A Hoarstone's hover name is its own, not the ward's.
  [HarmonyPatch(typeof(PrivateArea), nameof(PrivateArea.GetHoverName))]
  static class HoverNamePatch {
    static void Postfix(PrivateArea __instance, ref string __result) {
      if (!Module.IsOn) return;
      try {
        if (Stone.IsMarked(__instance)) __result = Stone.EntryName;
      } catch (Exception e) {
        Module.Fail("naming a Hoarstone", e);
      }
    }
  }


  // Using a Hoarstone that doesn't act as a ward shows or hides its settlement's outline
  // instead of switching the ward.
  [HarmonyPatch(typeof(PrivateArea), nameof(PrivateArea.Interact))]
  static class InteractPatch {
    static bool Prefix(PrivateArea __instance, bool hold, ref bool __result) {
      if (!Module.IsOn) return true;
      try {
        if (!Stone.IsMarked(__instance) || Stone.ActsAsWard(__instance)) return true;
        // A held use does nothing and returns false, so holding the key doesn't toggle the outline
        // again and again.
        __result = !hold && Outlines.ToggleAt(__instance);
        return false;
      } catch (Exception e) {
        Module.Fail("using a Hoarstone", e);
        return true;
      }
    }
  }


  // Taking a Hoarstone down claims ownership of it first, so Remove runs the same way it
  // would for one placed by whoever is removing it.
  [HarmonyPatch(typeof(WearNTear), "Remove")]
  static class RemovePatch {
    static void Prefix(WearNTear __instance) {
      try {
        var view = __instance.GetComponent<ZNetView>();
        // Ownership is taken before the original Remove runs, so that a non-owner's removal
        // follows the same path as an owner's.
        if (Stone.IsMarked(view) && !view.IsOwner()) view.ClaimOwnership();
      } catch (Exception e) {
        Module.Fail("taking down a Hoarstone", e);
      }
    }
  }


  // A Hoarstone gives back what it cost when it was put down, not what the setting has been
  // changed to since. The amounts are read back off its own record, swapped in for the drop,
  // and the piece's own cost is put back afterwards.
  [HarmonyPatch(typeof(Piece), nameof(Piece.DropResources))]
  static class DropPatch {
    static void Prefix(Piece __instance, out Piece.Requirement[] __state) {
      __state = null;
      try {
        var view = __instance.GetComponent<ZNetView>();
        if (Stone.IsMarked(view)) {
          var paid = Stone.PaidFor(view.GetZDO());
          // An empty result leaves the piece's own resources in place, and __state stays null, so
          // the Finalizer restores nothing.
          if (paid.Length > 0) {
            __state = __instance.m_resources;
            __instance.m_resources = paid;
          }
        }
      } catch (Exception e) {
        Module.Fail("dropping a Hoarstone's materials", e);
      }
    }

    static Exception Finalizer(Piece __instance, Piece.Requirement[] __state, Exception __exception) {
      // Restored in the Finalizer so the prefab's shared cost is put back even if DropResources
      // throws.
      if (__state != null) __instance.m_resources = __state;
      return __exception;
    }
  }


  // Every piece that wakes up with a valid record is noted in Records.
  [HarmonyPatch(typeof(Piece), "Awake")]
  static class PieceAwakePatch {
    static void Postfix(Piece __instance) {
      if (!Module.IsOn) return;
      try {
        var view = __instance.GetComponent<ZNetView>();
        // Every valid piece is noted, not only Hoarstones; an invalid view has no record to note.
        if (view != null && view.IsValid()) Records.Note(view.GetZDO());
      } catch (Exception e) {
        Module.Fail("noting a piece", e);
      }
    }
  }
}
