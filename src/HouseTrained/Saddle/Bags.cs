using System;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using UnityEngine;

namespace HouseTrained.Saddle;

/// <summary>Saddle bags: a chest made on each tame's saddle.</summary>
internal static class Bags
{
	internal const string ObjectName = "HouseTrained_SaddleBag";
	/// <summary>
	/// Keyed by reference so entries for destroyed tames can still be found and cleared in the
	/// scan.
	/// </summary>
	private static readonly Dictionary<Tameable, Container> made =
		new Dictionary<Tameable, Container>(ByReference<Tameable>.Instance);
	private static readonly Dictionary<Container, Tameable> tameOf =
		new Dictionary<Container, Tameable>(ByReference<Container>.Instance);
	private static readonly HashSet<Tameable> failed =
		new HashSet<Tameable>(ByReference<Tameable>.Instance);
	private static readonly List<Tameable> gone = new List<Tameable>();
	private static readonly List<Container> goneBags = new List<Container>();
	/// <summary>
	/// Held once so the per-frame guard call doesn't make a new delegate each tick.
	/// </summary>
	private static readonly Action clearStale = ClearStale;
	private static float nextScan;
	private static bool toldFailed;
	private static float lastMade = float.NegativeInfinity;
	private static Tameable taking;
	private static float takingSince;
	/// <summary>
	/// NaN means the tame isn't owned here yet; any real value is when ownership began.
	/// </summary>
	private static float lookedAfterSince = float.NaN;

	/// <summary>Whether the bags were ticked within the last two seconds.</summary>
	internal static bool MadeLately => Time.time - lastMade < 2f;

	/// <summary>The once-a-frame work: stale marks cleared, tames scanned every half
	/// second, a take under way followed and an open bag kept near its tame.</summary>
	internal static void Tick(float now) {
		if (!SaddleParts.BagPatchesOn) return;
		lastMade = now;
		SaddleGuard.Run(SaddleFeature.BagLoad, "closing a saddle bag whose tame left this game",
			clearStale);
		if (now >= nextScan) {
			nextScan = now + 0.5f;
			Scan();
		}
		Taking(now);
		FollowOpen();
	}

	private static void Scan() {
		gone.Clear();
		// Destroyed objects compare equal to null, so these entries are dropped before keys are
		// reused.
		foreach (var row in made)
			if (row.Key == null || row.Value == null) gone.Add(row.Key);
		foreach (var key in gone) made.Remove(key);
		goneBags.Clear();
		foreach (var row in tameOf)
			if (row.Key == null || row.Value == null) goneBags.Add(row.Key);
		foreach (var key in goneBags) tameOf.Remove(key);
		// A destroyed tame leaves the failed set, so nothing holds it.
		failed.RemoveWhere(tame => tame == null);
		// While bag making is switched off, tidying still goes on but no new bags are made.
		if (SaddleHooks.Is(SaddleFeature.BagMaking)) return;
		//  Every tame wearing its saddle gets its bag.
		foreach (var character in Character.GetAllCharacters()) {
			if (character == null || !character.IsTamed()) continue;
			var tame = character.GetComponent<Tameable>();
			if (tame != null && tame.m_saddle != null && tame.m_saddle.gameObject.activeSelf)
				Ensure(tame);
		}
	}

	/// <summary>The tame's bag, made on the saddle where there isn't one yet. A tame
	/// whose bag couldn't be made isn't tried again.</summary>
	internal static Container Ensure(Tameable tame) {
		if (tame == null) return null;
		// A bag destroyed under its entry falls through and is made again.
		if (made.TryGetValue(tame, out var existing) && existing != null) return existing;
		if (failed.Contains(tame) || !SaddleParts.BagPatchesOn ||
				SaddleHooks.Is(SaddleFeature.BagMaking)) return null;
		var saddle = tame.m_saddle;
		var view = tame.GetComponent<ZNetView>();
		if (saddle == null || view == null || !view.IsValid()) return null;
		try {
			//  A bag already on this saddle is the one to use.
			var pieces = saddle.transform.Find(ObjectName);
			existing = pieces != null ? pieces.GetComponent<Container>() : null;
			if (existing == null) existing = Make(saddle, view, tame);
		} catch (Exception flaw) {
			failed.Add(tame);
			// Warned once per session however many tames fail, to keep the log short.
			if (!toldFailed) {
				toldFailed = true;
				Module.Warn($"House Trained: a saddle bag couldn't be made for a {tame.name} " +
					"(another mod's chest on it?); its items stay safe on it.\n" + flaw);
			}
			return null;
		}
		if (existing == null) return null;
		made[tame] = existing;
		tameOf[existing] = tame;
		return existing;
	}

	private static Container Make(Sadle saddle, ZNetView view, Tameable tame) {
		var gameObject = new GameObject(ObjectName);
		// Inactive while set up, so the chest's own start runs only once its fields are all filled
		// in.
		gameObject.SetActive(false);
		gameObject.transform.SetParent(saddle.transform, false);
		var container = gameObject.AddComponent<Container>();
		var record = BagRecord.Read(view.GetZDO());
		container.m_name = BagRules.Title(Named(tame));
		container.m_width = BagRules.Columns(Settings.BagColumns.Value, record.FarthestColumn);
		container.m_height = BagRules.Rows(Settings.BagRows.Value, record.LowestRow);
		// The chest's record is the tame's, so the bag's items live on the tame.
		container.m_rootObjectOverride = view;
		container.m_privacy = Container.PrivacySetting.Public;
		container.m_checkGuardStone = false;
		container.m_autoDestroyEmpty = false;
		gameObject.SetActive(true);
		return container;
	}

	/// <summary>Whether this chest's <see cref="Ensure" />d bag, and its tame.</summary>
	internal static bool Is(Container chest, out Tameable tame) {
		tame = null;
		return chest != null && tameOf.TryGetValue(chest, out tame) && tame != null;
	}

	/// <summary>The bag already made for this saddle's tame, if any.</summary>
	internal static Container At(Sadle saddle) {
		var tame = saddle != null ? saddle.GetTameable() : null;
		return tame != null && made.TryGetValue(tame, out var bag) && bag != null ? bag : null;
	}

	/// <summary>Checks the tame's record against the bag before it loads: where they
	/// hold the same, the revision is taken as loaded; otherwise the bag is fitted to
	/// what the record holds.</summary>
	/// <returns>Whether the load can be skipped.</returns>
	internal static bool BeforeLoad(Container bag, Tameable tame) {
		var view = tame.GetComponent<ZNetView>();
		var inventory = bag.GetInventory();
		if (bag.IsInUse() || inventory == null || view == null || !view.IsValid()) return false;
		var record = view.GetZDO();
		var revision = record.DataRevision;
		// A revision already taken in goes on to the game's own handling.
		if (SaddleHooks.ContainerLastRevision.Invoke(bag) == revision) return false;
		var stored = record.GetByteArray(ZDOVars.s_items, null);
		if (BagRules.SameContents(stored, Saved(inventory), BagRecord.Empty())) {
			// Taken as loaded, the same revision isn't compared again.
			SaddleHooks.ContainerLastRevision.Invoke(bag) = revision;
			//  The owner clears an in-use mark left on the record.
			if (bag.IsOwner() && record.GetInt(ZDOVars.s_inUse, 0) != 0)
				record.Set(ZDOVars.s_inUse, 0, false);
			return true;
		}
		//  The bag grows enough to take what the record holds.
		Fit(bag, tame, BagRecord.Read(stored, null));
		return false;
	}

	private static byte[] Saved(Inventory inventory) {
		var package = new ZPackage();
		inventory.Save(package);
		return package.GetArray();
	}

	/// <summary>Sizes the bag to the settings, grown where its contents reach further.</summary>
	private static void Fit(Container bag, Tameable tame, BagRecord.Survey record) {
		var inventory = bag.GetInventory();
		if (inventory == null || SaddleHooks.InventoryWidth == null) return;
		//  Wide enough for the farthest column filled, in the record or the inventory.
		var columns = BagRules.Columns(Settings.BagColumns.Value,
			Math.Max(record.FarthestColumn, Farthest(inventory, true)));
		// Height reset to the setting alone; the inventory's own height is set below from its
		// contents.
		bag.m_height = BagRules.Rows(Settings.BagRows.Value, -1);
		if (SaddleHooks.InventoryWidth.Invoke(inventory) != columns)
			SaddleHooks.InventoryWidth.Invoke(inventory) = columns;
		//  Tall enough for the lowest row filled.
		var rows = BagRules.Rows(Settings.BagRows.Value, Math.Max(record.LowestRow,
			Farthest(inventory, false)));
		if (inventory.GetHeight() != rows) inventory.SetHeight(rows);
	}

	private static int Farthest(Inventory inventory, bool column) {
		// -1 for an empty inventory, so Columns and Rows give just the setting.
		var far = -1;
		foreach (var item in inventory.GetAllItems())
			far = Math.Max(far, column ? item.m_gridPos.x : item.m_gridPos.y);
		return far;
	}

	/// <summary>Before the window shows a tame's bag this game owns and isn't using,
	/// the bag is loaded afresh.</summary>
	internal static void BeforeShown(InventoryGui gui) {
		var chest = SaddleHooks.CurrentChest != null ? SaddleHooks.CurrentChest.Invoke(gui) : null;
		if (chest == null || !InventoryGui.IsVisible() || !Is(chest, out _) ||
				!chest.IsOwner() || chest.IsInUse()) return;
		// The max value matches no revision, forcing the load that follows.
		SaddleHooks.ContainerLastRevision.Invoke(chest) = uint.MaxValue;
		SaddleHooks.LoadChest.Invoke(chest);
	}

	/// <summary>Settles every bag marked in use here that this game no longer owns.</summary>
	private static void ClearStale() {
		foreach (var bag in tameOf.Keys)
			if (bag != null && BagRules.Stale(bag.IsInUse(), bag.IsOwner())) Settle(bag);
	}

	/// <summary>Closes a bag: its in-use mark cleared, its revision forgotten so it loads
	/// again, and the window shut where it shows this bag.</summary>
	private static void Settle(Container bag) {
		SaddleHooks.ContainerInUse.Invoke(bag) = false;
		SaddleHooks.ContainerLastRevision.Invoke(bag) = uint.MaxValue;
		var gui = InventoryGui.instance;
		if (gui != null && SaddleHooks.CurrentChest != null &&
				SaddleHooks.CurrentChest.Invoke(gui) == (object)bag)
			//  Through the window itself, the way the game closes a chest.
			gui.Hide();
	}

	/// <summary>A use of the saddle by the local player, turned to its bag.</summary>
	/// <returns>False only where there's no bag here to handle it.</returns>
	internal static bool OpenAt(Sadle saddle, Humanoid user, bool held, out bool result) {
		result = false;
		var tame = saddle != null ? saddle.GetTameable() : null;
		// Only the local player's own use is handled; others go the game's way.
		if (tame == null || !(user is Player player) || player != Player.m_localPlayer) return false;
		var bag = SaddleParts.BagsOn ? Ensure(tame) : null;
		var view = tame.GetComponent<ZNetView>();
		var ask = view != null && view.IsValid();
		switch (BagRules.AtSaddle(SaddleParts.BagsOn,
				bag != null && bag.GetInventory() != null && ask, held, taking == (object)tame,
				ask && view.IsOwner(), BagWatch.OpensBags(ask ? view.GetZDO().GetOwner() : 0),
				tame.HaveRider())) {
		case BagOpen.NotHere:
			return false;
		case BagOpen.Held:
			return true;
		case BagOpen.InUse:
			//  Ridden by another: the game's own in-use message.
			DrareVex.Kit.Say.Center(Localization.instance != null
				? Localization.instance.Localize("$msg_inuse")
				: "In use");
			result = true;
			return true;
		case BagOpen.Take:
			//  Ownership claimed first; the bag opens once it has settled here.
			if (taking != (object)tame) {
				view.ClaimOwnership();
				taking = tame;
				takingSince = Time.time;
				lookedAfterSince = float.NaN;
			}
			DrareVex.Kit.Say.Center("Getting the saddle bag...");
			result = true;
			return true;
		}
		Open(bag, tame, player);
		result = true;
		return true;
	}

	private static void Taking(float now) {
		if (taking == null) {
			// Also clears a reference to a destroyed tame, which compares equal to null.
			taking = null;
			return;
		}
		var tame = taking;
		var player = Player.m_localPlayer;
		var view = tame.GetComponent<ZNetView>();
		var saddle = tame.m_saddle;
		var bag = SaddleParts.BagsOn ? Ensure(tame) : null;
		var tameOwned = view != null && view.IsValid() && view.IsOwner();
		//  Since when the tame has been owned here; reset while it isn't.
		if (!tameOwned) lookedAfterSince = float.NaN;
		else if (float.IsNaN(lookedAfterSince)) lookedAfterSince = now;
		//  Within reach of the saddle.
		var near = player != null && saddle != null && saddle.m_attachPoint != null &&
			Vector3.Distance(player.transform.position, saddle.m_attachPoint.position) <
			saddle.m_maxUseRange;
		switch (BagRules.AfterTake(bag != null && bag.GetInventory() != null, near, tame.HaveRider(),
				tameOwned, tameOwned ? now - lookedAfterSince : 0, now - takingSince)) {
		case TakeNext.Open:
			taking = null;
			Open(bag, tame, player);
			return;
		case TakeNext.GiveUp:
			taking = null;
			//  Said only where the wait ran out within reach.
			if (near && now - takingSince >= BagRules.TakeTimeout)
				DrareVex.Kit.Say.Center("The saddle bag couldn't be had: try again");
			return;
		}
	}

	/// <summary>From the inventory key while riding: opens the ridden tame's bag where
	/// the settings allow and there's a bag to show.</summary>
	/// <returns>Whether a chest is shown afterwards.</returns>
	internal static bool OpenWhileRiding(int activeGroup) {
		var player = Player.m_localPlayer;
		var gui = InventoryGui.instance;
		var saddle = Riding.SaddleOf(player);
		var tame = saddle != null ? saddle.GetTameable() : null;
		var bag = SaddleParts.BagsOn && tame != null ? Ensure(tame) : null;
		if (gui == null || !BagRules.OpensWithInventory(SaddleParts.InventoryKeyOn,
				SaddleParts.BagsOn, saddle != null, bag != null && bag.GetInventory() != null,
				activeGroup == 1,
				gui.IsContainerOpen())) return false;
		Open(bag, tame, player);
		// Interact may still fail, so the caller learns whether a chest really shows.
		return gui.IsContainerOpen();
	}

	private static void Open(Container bag, Tameable tame, Player player) {
		//  Named for the tame, sized to its record and placed near it.
		var inventory = bag.GetInventory();
		if (inventory != null && SaddleHooks.InventoryName != null)
			SaddleHooks.InventoryName.Invoke(inventory) = BagRules.Title(Named(tame));
		var view = tame.GetComponent<ZNetView>();
		Fit(bag, tame, BagRecord.Read(view != null && view.IsValid() ? view.GetZDO() : null));
		PlaceNear(bag, tame, player);
		//  Opened the chest's own way.
		bag.Interact(player, false, false);
	}

	/// <summary>At the tame's owner: refuses a request to open the bag from anyone but
	/// the rider while the tame is ridden.</summary>
	/// <returns>Whether the request was refused.</returns>
	internal static bool Refuses(Container bag, Tameable tame, long asker) {
		var view = tame.GetComponent<ZNetView>();
		if (view == null || !view.IsValid() || !view.IsOwner()) return false;
		if (!BagRules.RefusesOpen(tame.HaveRider(), view.GetZDO().GetLong(ZDOVars.s_user, 0), asker))
			return false;
		// The asker hears a refusal the way the chest answers.
		view.InvokeRPC(asker, "RPC_OpenResponse", false);
		return true;
	}

	/// <summary>At the tame's owner: refuses another game's request to ride while the
	/// bag is open here.</summary>
	/// <returns>Whether the request was refused.</returns>
	internal static bool RefusesRide(Sadle saddle, long asker) {
		var bag = At(saddle);
		var tame = saddle.GetTameable();
		var view = tame != null ? tame.GetComponent<ZNetView>() : null;
		if (bag == null || view == null || !view.IsValid() || !view.IsOwner()) return false;
		// The owner's own ride isn't refused; only other games are.
		if (!BagRules.RefusesRide(bag.IsInUse(), asker == ZNet.GetUID())) return false;
		view.InvokeRPC(asker, "RequestRespons", false);
		return true;
	}

	/// <summary>The saddle's hover line for its bag, with the use key.</summary>
	internal static string HoverLine(Sadle saddle) {
		var tame = saddle != null ? saddle.GetTameable() : null;
		var bag = SaddleParts.BagsOn && tame != null ? Ensure(tame) : null;
		var inventory = bag != null ? bag.GetInventory() : null;
		if (inventory == null || Localization.instance == null) return null;
		var cells = inventory.GetWidth() * inventory.GetHeight();
		return FollowRules.KeyLine(Localization.instance.Localize("$KEY_Use"),
			BagRules.HoverWords(inventory.NrOfItems(), cells));
	}

	/// <summary>Keeps a bag open here near its tame, and closes the window where bags
	/// are switched off or the bag is gone.</summary>
	private static void FollowOpen() {
		var player = Player.m_localPlayer;
		if (player == null || InventoryGui.instance == null || !InventoryGui.instance.IsContainerOpen())
			return;
		foreach (var row in tameOf) {
			var bag = row.Key;
			var tame = row.Value;
			// Only bags this game owns and has open follow the player.
			if (bag == null || tame == null || !bag.IsInUse() || !bag.IsOwner()) continue;
			if (!SaddleParts.BagsOn || !bag.gameObject.activeInHierarchy) {
				InventoryGui.instance.Hide();
				return;
			}
			PlaceNear(bag, tame, player);
		}
	}

	/// <summary>Puts the bag on the tame's collider where it's nearest the player, or
	/// at the tame itself where the collider isn't there.</summary>
	private static void PlaceNear(Container bag, Tameable tame, Player player) {
		var tameCharacter = tame.GetComponent<Character>();
		var collider = tameCharacter != null ? tameCharacter.GetCollider() : null;
		var actor = player.transform.position;
		// The closest point on the tame keeps the chest within use range of the player, so it
		// stays open.
		bag.transform.position = collider != null && collider.enabled &&
				collider.gameObject.activeInHierarchy
			? collider.ClosestPoint(actor)
			: tame.transform.position;
	}

	/// <summary>The tame's name used for the bag's title.</summary>
	internal static string Named(Tameable tame) {
		try {
			var text = tame != null ? tame.GetText() : null;
			//  Kept from being read as a localization key or as rich text.
			return string.IsNullOrEmpty(text) ? string.Empty : text.Replace('$', ' ').Replace('<', ' ');
		} catch (Exception) {
			return string.Empty;
		}
	}

	/// <summary>Before the game is entered or left: any take dropped, open bags closed,
	/// and narrowed bags given back their full width.</summary>
	internal static void MakeSafe() {
		taking = null;
		foreach (var row in tameOf) {
			var bag = row.Key;
			if (bag == null) continue;
			if (bag.IsInUse()) {
				if (bag.IsOwner() && InventoryGui.instance != null) InventoryGui.instance.Hide();
				if (SaddleHooks.ContainerInUse != null && SaddleHooks.ContainerLastRevision != null)
					Settle(bag);
			}
			//  The full width back where bag loading isn't live.
			var inventory = bag.GetInventory();
			// Width given back only while bag loading is off; while live, Fit sizes it again on
			// the next load.
			if (inventory != null && SaddleHooks.InventoryWidth != null &&
					!SaddleHooks.Live(SaddleFeature.BagLoad) && inventory.GetWidth() < BagRules.Most)
				SaddleHooks.InventoryWidth.Invoke(inventory) = BagRules.Most;
		}
	}
}
