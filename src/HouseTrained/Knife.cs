using System.Reflection;

namespace HouseTrained {
  /// <summary>
  /// The butcher knife, by its shared item name as it sits in the inventory
  /// and by its drop prefab.
  /// </summary>
  internal static class Knife {
    internal const string Prefab = "KnifeButcher";
    internal const string Token = "$item_knife_butcher";
    internal static bool Swinging; // true only inside a local knife swing
    /// <summary>
    /// Compared with the right-item hash the game writes to the attacker's ZDO, so the prefab name
    /// must stay the same as the game's.
    /// </summary>
    internal static readonly int HandHash = Prefab.GetStableHashCode();

    /// <summary>Whether an item is the butcher knife.</summary>
    internal static bool Is(ItemDrop.ItemData item)
      => item?.m_shared != null && KnifeRules.IsKnife(item.m_shared.m_name, item.m_dropPrefab != null ? item.m_dropPrefab.name : null);

    /// <summary>True when the attacker's right hand holds a butcher knife.</summary>
    internal static bool InHand(Character attacker) {
      var nview = attacker != null ? attacker.GetComponent<ZNetView>() : null;
      var z = nview != null && nview.IsValid() ? nview.GetZDO() : null;
      // A missing or invalid net view reads as not in hand, so the spare then does not apply.
      return z != null && z.GetInt(ZDOVars.s_rightItem, 0) == HandHash;
    }

    /// <summary>A local knife swing on the target; true lets the damage go ahead.</summary>
    internal static bool Send(Character target) {
      if (target == null) return true;
      var young = Tames.Of(target).Young;
      var kept = Keep.Kept.IsKept(target);
      // The young flag is read even when the young part is off; SparesSentToo decides whether it
      // counts.
      var spare = KnifeRules.SparesSentToo(Parts.KnifeYoungOn, Parts.KeepOn, Swinging, target.IsTamed(), young, kept);
      if (spare) Tell(target, "sent", Parts.KnifeYoungOn && young);
      return !spare;
    }

    /// <summary>A landed knife hit on the target; true keeps the landing.</summary>
    internal static bool Land(Character target, HitData hit) {
      if (target == null || hit == null) return true;
      var attacker = hit.GetAttacker();
      var young = Tames.Of(target).Young;
      var kept = Keep.Kept.IsKept(target);
      var spare = KnifeRules.SparesLandingToo(Parts.KnifeYoungOn, Parts.KeepOn,
        target.IsOwner(), target.IsTamed(), young, kept,
        attacker is Player, hit.m_skill == Skills.SkillType.Knives, attacker is Player && InHand(attacker));
      if (spare) Tell(target, "landing", Parts.KnifeYoungOn && young);
      return !spare;
    }

    /// <summary>One log line per spared hit, when that part's log setting is on.</summary>
    static void Tell(Character target, string where, bool young) {
      // A tame that is both young and kept logs under the knife setting only while the young part
      // is on.
      if (young ? Settings.KnifeLog.Value : Settings.KeepLog.Value) {
        var what = young ? "a young" : "a kept";
        Module.Log.LogInfo($"House Trained: a hit of the butcher knife on {what} {Utils.GetPrefabName(target.gameObject)} was dropped ({where}).");
      }
    }
  }
}
