using System;
using System.Collections.Generic;
using BepInEx.Configuration;
using HarmonyLib;
using Jotunn.Managers;
using UnityEngine;

namespace QuickFix {
  /// Repairing gear with a stone, away from a station
  internal static class StoneRepair {
    /// One piece of gear chosen for repair
    struct Entry {
      // The piece itself
      public ItemDrop.ItemData Item;

      // What tells the pieces you chose from the rest
      public string Name;
      /// <summary>
      /// Together with the name and the starting durability, these tell a chosen piece from other
      /// copies of the same item.
      /// </summary>
      public int Quality, WorldLevel, Variant;
      public long Crafter;

      // How worn it is when you start
      public float Durability;

      // Take note of a piece of gear
      public Entry(ItemDrop.ItemData item) { Durability = item.m_durability; Item = item; Name = item.m_shared.m_name; Quality = item.m_quality; WorldLevel = item.m_worldLevel; Variant = item.m_variant; Crafter = item.m_crafterID; }

      // Is this the same piece
      public bool Same(ItemDrop.ItemData? other) => other != null && other.m_shared != null && other.m_shared.m_name == Name && other.m_quality == Quality && other.m_worldLevel == WorldLevel && other.m_variant == Variant && other.m_crafterID == Crafter && other.m_durability == Durability;
    }

    // Is this one running
    static bool running;

    // Who is repairing
    static Player? who;

    // Which kind of stone is being used
    static StoneKind? kind;

    // The stone you pressed
    static ItemDrop.ItemData? firstStone;

    // How far it has got, and how long it should take
    static float elapsed, duration;

    // How the repair looks
    static RepairLook look;

    // What it says in the bottom left hand corner
    static string label = "";

    // The arguments of the current step, kept for the actions below
    static Player? stepPlayer;
    /// <summary>
    /// The steps are kept as fixed delegates that read these fields, so the fields must be set
    /// through SetStep or SetControls before a step runs.
    /// </summary>
    static float stepTime;
    static Vector3 stepMove;
    static bool stepAttack, stepAutoRun;

    // What is being repaired, and what it holds
    static readonly List<Entry> entries = new();
    static readonly Player.MinorActionData bar = new();

    // The steps, run with the arguments kept above
    internal static readonly Action TickStep = () => Tick(stepPlayer!, stepTime);
    internal static readonly Action ControlsStep = () => Controls(stepPlayer!, stepMove, stepAttack, stepAutoRun);

    // Is this player repairing now
    internal static bool IsHis(Player player) => running && Module.IsOn && player != null && player == who;

    /// Remember the turn you are working on
    internal static void SetStep(Player player, float dt) { stepPlayer = player; stepTime = dt; }

    /// Remember the controls you gave
    internal static void SetControls(Player player, Vector3 movedir, bool attack, bool autoRun) { stepPlayer = player; stepMove = movedir; stepAttack = attack; stepAutoRun = autoRun; }

    /// The repair key was pressed.<br/>
    /// With the stone in use and its kind, or no kind
    internal static void Press(Player player, ItemDrop.ItemData? stone, StoneKind? pressed) {
      // While a repair runs, the key cancels it, whatever stone was pressed.
      if (running) { Cancel(player, "Repair canceled"); return; } // The same key cancels
      if (pressed == null) return;

      // Things that stop you
      if (Refused(player, out var why)) { if (why != null) DrareVex.Kit.Say.Center(why); return; }

      // Find what can be repaired as things are now
      var inventory = player.GetInventory();
      string used = pressed.Shown();
      int share = (int) Settings.Share.Value;
      StoneChoice choice = Settings.StoneChoice();

      var pieces = new List<ItemDrop.ItemData>();
      var worn = new List<float>();
      var best = new List<float>();
      foreach (var item in inventory.GetAllItems()) {
        // A piece is left out when the share it would gain is no more than 0.001, so nearly full
        // gear does not use up the stones.
        if (!Gear.CanBeRepaired(item, out var recipe) || !Gear.Worn(item) || !Rules.StoneTakes(Gear.PrefabOf(item), Gear.KindsOf(item), Gear.IsMetallic(recipe), choice) || Rules.Gained(item.m_durability, item.GetMaxDurability(), share) <= Rules.Tiny) continue;
        pieces.Add(item); worn.Add(item.m_durability); best.Add(item.GetMaxDurability());
      }
      if (pieces.Count == 0) { DrareVex.Kit.Say.Center($"Nothing for the {used} to repair"); return; }

      // Can the stones on hand do them all
      var cost = Settings.Cost.Value;
      // The stone is taken to be non-null here, since pressed is not null.
      float sharp = StoneWear.Max(stone!);
      int stock = StoneWear.Count(inventory, pressed);
      float available = Rules.Available(StoneWear.Read(StoneWear.Stacks(inventory, pressed, stone)), sharp);
      // Paid can be fewer than the pieces found; then only that many are repaired.
      int paid = Rules.Affordable(cost, stock, available, sharp, Settings.PerUse.Value, Settings.PerItem.Value, pieces.Count);
      if (paid <= 0) { DrareVex.Kit.Say.Center("Your stones are too worn for this repair"); return; }

      entries.Clear();
      var order = Rules.MostWornFirst(worn, best);
      // The most worn go first, so when the stones cannot pay for everything the worst gear is
      // mended.
      for (int i = 0; i < paid && i < order.Count; i++) entries.Add(new Entry(pieces[order[i]]));

      // Remember how it was asked, and begin
      running = true;
      who = player;
      kind = pressed;
      firstStone = stone;
      elapsed = 0;
      duration = Rules.Duration(Settings.Time.Value, Settings.SecondsPerItem.Value, Settings.FlatSeconds.Value, entries.Count);
      look = Settings.Look.Value;
      label = $"Repairing {Gear.Items(entries.Count)}";

      bar.m_progressText = label;
      // The bar shows at least 0.51 seconds, even when the repair takes less or no time.
      bar.m_duration = Mathf.Max(duration, 0.51f);
      bar.m_item = null;
      bar.m_type = Player.MinorActionData.ActionType.Repair;
      if (player.m_equipStartEffects != null) player.m_equipStartEffects.Create(player.transform.position, Quaternion.identity, player.transform);
      Look(true);

      // Spoken last, so it follows the repair starting and is the message left on screen.
      if (paid < pieces.Count) DrareVex.Kit.Say.Center($"Your stones pay for {Gear.Items(paid)} of {pieces.Count}: the most worn first");
    }

    /// Each frame, while repairing
    internal static void Tick(Player player, float dt) {
      if (!IsHis(player)) return;

      // Something out of your control stops it
      string? stops = StopsIt(player);
      if (stops != null) { Cancel(player, stops); return; }

      // Your own things come first
      if (player.GetActionQueueCount() > 0 || player.InAttack() || GameHooks.ActionQueuePause(player) > 0) { GiveWay(player); return; }

      Look(true);
      elapsed += dt;
      if (elapsed >= duration) Complete(player);
    }

    /// The bottom left hand corner, unless the game shows something there
    internal static void Bar(Player player, ref string? name, ref float progress, ref Player.MinorActionData? data) {
      // A bar the game already shows wins; the repair's bar fills in only when there is none.
      if (!IsHis(player) || name != null) return;
      name = label;
      // With no duration the bar is shown full.
      progress = duration > 0 ? Mathf.Clamp01(elapsed / duration) : 1;
      data = bar;
    }

    /// When your hands are done saying where you want to go.<br/>
    /// Moving, or swinging, takes the repair away
    internal static void Controls(Player player, Vector3 movedir, bool attack, bool autoRun) {
      if (!IsHis(player)) return;

      // Swinging in build mode is placing a piece and does not cancel.
      if (attack && !player.InPlaceMode()) { Cancel(player, "Repair canceled"); return; }
      // Any set movement, or auto run by either flag, counts as moving; a length squared of 0.01
      // or less is taken as standing still.
      if (Settings.CancelOnMove.Value && ((movedir.sqrMagnitude > 0.01f) | autoRun || player.m_autoRun)) { Cancel(player, "Repair canceled: you moved"); return; }
    }

    /// Each frame, while the mod is turned on
    internal static void Watch(bool on) {
      if (!running) return;
      // Turning the stone setting off, the stone kind no longer in use, or a changed or dead
      // player ends it without mending or paying.
      if (!on || !Settings.Stone.Value || kind == null || !StoneKinds.Uses(kind) || who == null || who != Player.m_localPlayer || who.IsDead()) Stop();
    }

    /// Stop without mending
    internal static void Stop() => End();

    /// Stop the repair and say why.<br/>
    /// The stone may be paid for anyway, as set
    internal static void Cancel(Player player, string message) {
      if (!IsHis(player)) return;

      // Remember them, since ending the repair can change all of it
      var pieces = Still(player);
      // End clears these fields, so they are copied first.
      var firstStone = StoneRepair.firstStone;
      var kind = StoneRepair.kind;
      End();

      // Only when cancelling is set to use the stone is it paid for, and then for the pieces still
      // left.
      bool paid = Settings.Cancel.Value == OnCancel.StoneUsed && Pay(player, kind!, firstStone!, pieces.Count);
      string how = Settings.Cost.Value == StoneCost.OneStone ? ": the stone is used" : ": the stone is worn";
      DrareVex.Kit.Say.Center(paid ? message + how : message);
    }

    /// Repair the pieces that are still asked for, and use the stone
    static void Complete(Player player) {
      // What is still to do now, and what will pay for it
      var pieces = Still(player);

      // Remember them, since ending the repair can change all of it
      var firstStone = StoneRepair.firstStone;
      var kind = StoneRepair.kind;
      // Ending first means Pay and Mend run with the repair no longer marked as running.
      End();

      if (pieces.Count == 0) { DrareVex.Kit.Say.Center("Nothing left to repair"); return; }
      string used = kind!.Shown();
      // Nothing is mended when the stones cannot pay; the stones are paid before the gear is
      // mended.
      if (!Pay(player, kind, firstStone!, pieces.Count)) { DrareVex.Kit.Say.Center($"No {used} left to pay for the repair"); return; }

      int share = (int) Settings.Share.Value;
      int mended = 0;
      // Each piece gains the set share of what it is missing, worked out from its durability at
      // the end, not at the start.
      foreach (var item in pieces) if (Gear.Mend(player, item, Rules.Gained(item.m_durability, item.GetMaxDurability(), share))) mended++;

      // Sound
      var prefab = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab("piece_workbench") : null;
      var station = prefab != null ? prefab.GetComponent<CraftingStation>() : null;
      if (mended > 0 && station != null && station.m_repairItemDoneEffects != null) station.m_repairItemDoneEffects.Create(player.transform.position, Quaternion.identity);

      DrareVex.Kit.Say.Center($"The {used} repaired {Gear.Items(mended)}");
    }

    /// Stop the repair without telling anyone
    static void End() {
      // Ending twice does nothing, so Stop and Cancel can both be called safely.
      if (!running) return;
      running = false;
      Look(false);
      entries.Clear();
      who = null; kind = null; firstStone = null; stepPlayer = null;
    }

    /// The pieces that are still to be repaired, in the order they were chosen
    static List<ItemDrop.ItemData> Still(Player player) {
      var still = new List<ItemDrop.ItemData>();
      var inventory = player.GetInventory();
      foreach (var entry in entries) {
        // The same object is preferred; one from a stack the same way is taken instead
        var item = inventory.ContainsItem(entry.Item) ? entry.Item : null;
        // An entry whose item left the inventory, or was already taken by an earlier entry, looks
        // for a matching copy instead.
        if (item == null || still.Contains(item)) {
          item = null;
          // take a same thing that was not yet taken by another entry
          foreach (var other in inventory.GetAllItems()) if (entry.Same(other) && !still.Contains(other) && !IsEntry(other) && Gear.Worn(other)) { item = other; break; }
        }
        // Keep it only if it can still be repaired and is still worn
        if (item != null && Gear.CanBeRepaired(item, out var recipe) && Gear.Worn(item)) still.Add(item);
      }
      return still;
    }

    // Is this item another of the chosen pieces
    static bool IsEntry(ItemDrop.ItemData item) { foreach (var entry in entries) if (entry.Item == item) return true; return false; }

    /// Pay for the repair of this many pieces.<br/>
    /// Per use takes one stone; otherwise the stones are worn down
    static bool Pay(Player player, StoneKind paying, ItemDrop.ItemData stone, int count) {
      if (paying == null) return false;
      var inventory = player.GetInventory();
      StoneCost cost = Settings.Cost.Value;

      // The stacks of this kind that can pay
      var stones = StoneWear.Stacks(inventory, paying, stone);
      if (stones.Count == 0) return false;
      // All stacks are taken to share the first stack's most durability.
      float sharp = StoneWear.Max(stones[0]);

      if (cost == StoneCost.OneStone) { // One stone is used for the whole job
        var first = stones[0];
        // Within 0.001 of full, the first stack counts as fresh.
        bool worn = first.m_durability < sharp - Rules.Tiny;
        if (!StoneWear.TakeOne(inventory, paying, first)) return false;
        // Taking a stone from a worn stack must not leave its wear on the stones that remain, so
        // those get full durability back.
        if (worn && inventory.ContainsItem(first) && first.m_stack > 0) first.m_durability = sharp; // The rest of the stack is fresh
        return true;
      }

      // Wear them down by the set amount
      float each = Rules.WearCost(cost, sharp, Settings.PerUse.Value, Settings.PerItem.Value, Mathf.Max(1, count));
      return StoneWear.Wear(inventory, StoneWear.GameRows(player), paying, stone, each);
    }

    /// Things that stop it beginning
    static bool Refused(Player player, out string? why) {
      why = null;
      // These stop it with no message, since the player is busy doing something else.
      if (player.InAttack() || player.InDodge() || player.IsRunning() || player.IsStaggering() || player.IsDead() || player.IsTeleporting() || player.InCutscene()) return true;

      if (player.IsSwimming() && !player.IsOnGround()) { why = "You can't repair while swimming"; return true; }

      if (AtTheHelm(player)) { why = "You can't repair while steering a ship"; return true; }

      return false;
    }

    /// Something out of your control that stops it
    static string? StopsIt(Player player) {
      // Having no stone of the kind left stops the repair at once.
      if (kind == null || StoneWear.Count(player.GetInventory(), kind) <= 0) return $"Repair canceled: no {(kind != null ? kind.Shown() : "stone")} left";
      if (player.IsTeleporting()) return "Repair canceled";
      if (player.IsSwimming() && !player.IsOnGround()) return "Repair canceled: you're swimming";
      if (AtTheHelm(player)) return "Repair canceled";
      if (Settings.CancelOnStagger.Value && player.IsStaggering()) return "Repair canceled: you were staggered";
      return null;
    }

    // Is this player standing at a ship's helm
    static bool AtTheHelm(Player player) => player.GetDoodadController() is ShipControlls;

    /// Your own things come first.<br/>
    /// An equip that is under way keeps the repair's look
    static void GiveWay(Player player) {
      // With the hands look, an equip under way keeps its own animation, so the repair's look is
      // not taken away from it.
      if (look == RepairLook.EquipMotion && player.GetActionQueueCount() > 0) {
        player.GetActionProgress(out string name, out float pct, out var data);
        if (data?.m_animation == "equipping") return;
      }
      Look(false);
    }

    /// How the repair looks, and taken away again
    static void Look(bool on) {
      // Unity's null check on the player, so a destroyed player gives no animator and nothing is
      // changed.
      var animation = who ? who!.GetZAnim() : null;
      if (animation == null) return;

      switch (look) {
        case RepairLook.EquipMotion:
          animation.SetBool("equipping", on);
          break;
        case RepairLook.CraftingPose:
          // The crafting pose is left alone at a crafting station, where the game sets it itself.
          if (who!.GetCurrentCraftingStation() == null) animation.SetInt("crafting", on ? 1 : 0);
          break;
      }
    }
  }
}
