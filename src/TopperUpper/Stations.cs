using System;
using System.Collections.Generic;
using HarmonyLib;
using DrareVex.Chests;
using TopperUpper.Logic;
using UnityEngine;
using static ItemDrop.ItemData;
using static TopperUpper.Settings;

namespace TopperUpper
{
	// The stations. What one is due, and the work of feeding one.
	internal static class Stations
	{
		internal const float HandRange = 64f;
		internal const string Kiln = "charcoal_kiln";


		// -----------------------------------------------------------------
		// The station
		// -----------------------------------------------------------------

		internal static bool Feedable(Fed fed)
			=> !fed.IsLight && !Kinds.Never.Contains(fed.Prefab) && !Kinds.Never.Contains(fed.RootPrefab)
				&& fed.PlayerBuilt;


		/// <summary>
		/// Only a smelter whose prefab asks for a roof is held back; when the roof check hook isn't
		/// there, the station counts as roofed and may be fed.
		/// </summary>
		internal static bool NeedsRoof(Fed fed)
			=> fed.Component is Smelter s && s.m_requiresRoof
				&& GameHooks.SmelterHaveRoof != null
				&& !GameHooks.Read<bool>(GameHooks.SmelterHaveRoof, s);


		// A cooking station waits until its catch-up since its start time is done.
		internal static bool CaughtUp(Fed fed)
		{
			if (!(fed.Component is CookingStation) || ZNet.instance == null) return true;
			long start = fed.Zdo.GetLong(ZDOVars.s_startTime, 0);
			return Logic.CatchUp.Done(start, ZNet.instance.GetTime().Ticks, 6.0, true);
		}


		// One station's own setting, or the shared one when it has none.
		internal static bool KindSaysFed(Fed fed)
		{
			if (fed.Component is CookingStation) return Cooking.KindSaysFed(fed);
			var own = StationKind(fed.Prefab);
			return own == null ? OtherStations.Value : own.Value;
		}


		internal static bool IsFed(Fed fed)
			=> FeedStations.Value && FeedMark.IsFed(fed.Mark, KindSaysFed(fed));


		/// <summary>
		/// Each early return sets Why (or leaves it null) in a fixed order: rivals, its own mark,
		/// the server standing aside, a pending catch-up, then the roof. The player sees the first
		/// reason that applies. Wants and the owner checks return false without giving a reason.
		/// </summary>
		internal static bool Look(Fed fed, Vector3 him, float now, out float key)
		{
			key = 0f;
			fed.Why = null;
			if (!FeedStations.Value || !Feedable(fed)) return false;
			if (Rivals.Any)
			{
				fed.Why = string.Join(" and ", Rivals.Found) + " feeds it";
				return false;
			}
			// Its own word first, what its kind says after.
			int mark = fed.Mark;
			if (!FeedMark.IsFed(mark, KindSaysFed(fed)))
			{
				// A mark of 2 means the station itself was set to be left alone. Any other refusal
				// comes from the kind's setting.
				fed.Why = mark == 2
					? "Left alone"
					: "Its kind isn't fed (a setting)";
				return false;
			}
			if (Owners.StandingAside(fed, now))
			{
				fed.Why = "The server fed it a moment ago: left alone for a minute";
				return false;
			}
			bool waiting;
			if (CatchUps.Pending(fed, out waiting))
			{
				fed.Why = waiting
					? "Waiting a moment for the server's settings"
					: "About to catch up on the time it was away";
				return false;
			}
			// A station that needs a roof makes no progress without one.
			if (NeedsRoof(fed)) { fed.Why = "It needs a roof"; return false; }

			if (!Wants(fed)) return false;

			// The owner waits for the catch-up; anybody else feeds only by hand, in range.
			if (fed.Mine && !CaughtUp(fed)) return false;
			if (!fed.Mine && !Owners.MayFeedByHand(fed, HandRange, now)) return false;

			// The key is only used to order stations by distance, so the scale only has to keep
			// the order. At 50 units away it is 2500 × 0.0001 = 0.25.
			key = (him - fed.Position).sqrMagnitude * 0.0001f;
			return true;
		}


		private static bool Wants(Fed fed)
		{
			ZDO zdo = fed.Zdo;
			StationTopUp topUp = StationTopUpAt.Value;
			switch (fed.Component)
			{
				case Smelter smelter:
				{
					// A sourceless smelter has no ore queue; it is only ever due for fuel.
					bool sourceless = Sourceless(smelter) != null;
					int queued = zdo.GetInt(ZDOVars.s_queued, 0);
					if (!sourceless && smelter.m_maxOre > 0
						&& Rooms.StationDue(Rooms.Queue(queued, smelter.m_maxOre), smelter.m_maxOre, topUp))
						return true;
					if (smelter.m_fuelItem == null || smelter.m_maxFuel <= 0) return false;
					// With fuel set to go in only while working, an idle smelter with nothing
					// queued wants no fuel. A sourceless one is exempt because its fuel is its
					// work.
					if (!sourceless && queued <= 0 && FuelOnlyWhileWorking.Value) return false;
					return Rooms.StationDue(Rooms.Fuel(
						zdo.GetFloat(ZDOVars.s_fuel, 0f), smelter.m_maxFuel), smelter.m_maxFuel, topUp);
				}
				case Fermenter:
					// A barrel is due only when it is empty (content 0). It takes one raw at a
					// time and is never topped up part way.
					return zdo.GetInt(ZDOVars.s_content, 0) == 0;
				case ShieldGenerator shield:
					return shield.m_fuelItems != null && shield.m_fuelItems.Count > 0 && Rooms.StationDue(
						Rooms.Fuel(zdo.GetFloat(ZDOVars.s_fuel, (float)shield.m_defaultFuel), shield.m_maxFuel),
						shield.m_maxFuel, topUp);
				case CookingStation cooking:
					return Cooking.Wants(fed, cooking, topUp);
				case Turret turret:
					return turret.m_maxAmmo > 0 && Rooms.StationDue(
						turret.m_maxAmmo - turret.GetAmmo(), turret.m_maxAmmo, topUp);
				default:
					return false;
			}
		}


		/// <summary>
		/// Feed runs the same checks as Look again, because things may have changed since the
		/// station was picked. Only an owner waits for the catch-up; anybody else needs to be
		/// within hand range.
		/// </summary>
		internal static void Feed(Fed fed)
		{
			float now = Time.time;
			if (!fed.Alive || !Feedable(fed) || Rivals.Any || !IsFed(fed)
				|| Owners.StandingAside(fed, now) || NeedsRoof(fed) || CatchUps.Pending(fed)) return;
			bool mine = fed.Mine;
			if (!mine && !Owners.MayFeedByHand(fed, HandRange, now)) return;
			if (mine && !CaughtUp(fed)) return;
			var session = new StationFeed(fed);
			try
			{
				switch (fed.Component)
				{
					case Smelter smelter:
						session.Smelter(smelter);
						break;
					case Fermenter fermenter:
						session.Fermenter(fermenter);
						break;
					case ShieldGenerator shield:
						session.Fuel(shield.m_fuelItems,
							Rooms.Fuel(fed.Zdo.GetFloat(ZDOVars.s_fuel, (float)shield.m_defaultFuel), shield.m_maxFuel),
							shield.m_maxFuel,
							(int units, WriteBook book) => Adds.ShieldFuel(fed, units, book));
						break;
					case CookingStation cooking:
						session.Cook(cooking, mine);
						break;
					case Turret turret:
						session.Turret(turret);
						break;
				}
			}
			finally { session.Finish(); }
			// Only feeding by hand starts the hand-feed clock. An owner's feed never sets it.
			if (!mine && session.Given.Count > 0) fed.HandFedAt = now;

			// Barren counts feeds in a row that gave nothing and goes back to 0 after any feed
			// that gave something.
			fed.Barren = session.Given.Count > 0 ? 0 : fed.Barren + 1;
			Feeding.Tell(fed, session.Given, session.ChestsUsed, !mine);
		}


		// A conversion that takes no input: the station works from its fuel alone.
		internal static Smelter.ItemConversion Sourceless(Smelter smelter)
		{
			foreach (var each in smelter.m_conversion)
			{
				if (each != null && each.m_from == null && each.m_to != null) return each;
			}
			return null;
		}


		internal static List<Lane> InputLanes(Fed fed, Smelter smelter)
		{
			var all = new List<Smelter.ItemConversion>();
			var named = new HashSet<string>(StringComparer.Ordinal);
			foreach (var each in smelter.m_conversion)
			{
				// The first conversion for each input prefab wins, so a duplicate input makes only
				// one lane.
				if (each?.m_from != null && each.m_to != null && named.Add(each.m_from.gameObject.name)) all.Add(each);
			}
			// The kiln follows the wood order when that list has entries; every other station, and
			// a kiln with an empty list, uses its own firsts list.
			var ordered = fed.Prefab == Kiln && RuleLists.KilnWoods.Count > 0
				? RuleLists.KilnWoods.Order(all, (Smelter.ItemConversion each) => each.m_from.gameObject.name, true)
				: RuleLists.FirstsOf(fed.Prefab).Order(all, (Smelter.ItemConversion each) => each.m_from.gameObject.name, false);
			var lanes = new List<Lane>();
			foreach (var each in ordered)
				lanes.Add(new Lane {
					Input = each.m_from.m_itemData.m_shared.m_name,
					Prefab = each.m_from.gameObject.name,
					Product = each.m_to.m_itemData.m_shared.m_name });
			return lanes;
		}


		internal static List<Lane> FermenterLanes(Fed fed, Fermenter fermenter)
		{
			var all = new List<Fermenter.ItemConversion>();
			foreach (var each in fermenter.m_conversion)
			{
				if (each?.m_from != null && each.m_to != null) all.Add(each);
			}

			var lanes = new List<Lane>();
			foreach (var each in RuleLists.FirstsOf(fed.Prefab).Order(all,
				(Fermenter.ItemConversion each) => each.m_from.gameObject.name, false))
				// A barrel makes a whole batch from one raw, so a rule priced in
				// its products is priced with that.
				lanes.Add(new Lane {
					Input = each.m_from.m_itemData.m_shared.m_name,
					Prefab = each.m_from.gameObject.name,
					Product = each.m_to.m_itemData.m_shared.m_name,
					ProductsPerBatch = Mathf.Max(1, each.m_producedItems) });
			return lanes;
		}


		// The conversion that takes a given input.
		internal static Smelter.ItemConversion ConversionOf(Smelter smelter, string inputPrefab)
		{
			foreach (var each in smelter.m_conversion)
			{
				if (each?.m_from != null && each.m_from.gameObject.name == inputPrefab) return each;
			}
			return null;
		}


		internal static Fermenter.ItemConversion ConversionOf(Fermenter fermenter, int contentHash)
		{
			foreach (var each in fermenter.m_conversion)
			{
				if (each?.m_from != null
					&& each.m_from.gameObject.name.GetStableHashCode() == contentHash) return each;
			}
			return null;
		}


		// The game's own answer; an exception counts as the pot busy.
		internal static bool HasUncooked(CookingStation cooking)
		{
			try { return GameHooks.Call<bool>(GameHooks.CookingHasUncooked, cooking); }
			catch (Exception) { return true; }
		}


		// What a station makes, by shared name.
		internal static HashSet<string> ProductsOf(Fed fed)
		{
			var made = new HashSet<string>(StringComparer.Ordinal);
			switch (fed.Component)
			{
				case Smelter smelter:
					foreach (var each in smelter.m_conversion)
					{
						if (each?.m_to != null) made.Add(each.m_to.m_itemData.m_shared.m_name);
					}
					break;
				case Fermenter fermenter:
					foreach (var each in fermenter.m_conversion)
					{
						if (each?.m_to != null) made.Add(each.m_to.m_itemData.m_shared.m_name);
					}
					break;
				case Beehive hive:
					if (hive.m_honeyItem != null) made.Add(hive.m_honeyItem.m_itemData.m_shared.m_name);
					break;
				case SapCollector sap:
					if (sap.m_spawnItem != null) made.Add(sap.m_spawnItem.m_itemData.m_shared.m_name);
					break;
			}
			return made;
		}


		// Where a station's finished products land.
		internal static Transform OutputOf(Fed fed)
		{
			switch (fed.Component)
			{
				case Smelter smelter: return smelter.m_outputPoint;
				case Fermenter fermenter: return fermenter.m_outputPoint;
				case Beehive hive: return hive.m_spawnPoint;
				case SapCollector sap: return sap.m_spawnPoint;
				default: return null;
			}
		}


		// What a station holds or has made but not yet handed over: units queued in
		// it, the batch it is spawning, a sourceless one's fuel, and products lying
		// at its output.
		internal static void CountMade(Fed fed, Dictionary<string, int> made)
		{
			ZDO zdo = fed.Zdo;
			switch (fed.Component)
			{
				case Smelter smelter:
				{
					int queued = zdo.GetInt(ZDOVars.s_queued, 0);
					// The 1000 bound stops a corrupt or huge queue count from looping for a long
					// time. Queue slots are read from "item0" onward.
					for (int i = 0; i < queued && i < 1000; i++)
					{
						Smelter.ItemConversion conversion = ConversionOf(smelter, zdo.GetString("item" + i, ""));
						if (conversion?.m_to != null) Tally.Add(made, conversion.m_to.m_itemData.m_shared.m_name, 1);
					}
					int spawning = zdo.GetInt(ZDOVars.s_spawnAmount, 0);
					if (spawning > 0)
					{
						string source = zdo.GetString(ZDOVars.s_spawnOre, "");
						// When the spawning ore matches no conversion, the sourceless conversion
						// is used, since such a station spawns with no ore.
						Smelter.ItemConversion conversion = ConversionOf(smelter, source) ?? Sourceless(smelter);
						if (conversion?.m_to != null) Tally.Add(made, conversion.m_to.m_itemData.m_shared.m_name, spawning);
					}
					// A sourceless one's fuel stands for products not yet made.
					Smelter.ItemConversion feeding = Sourceless(smelter);
					if (feeding != null && smelter.m_fuelPerProduct > 0)
						Tally.Add(made, feeding.m_to.m_itemData.m_shared.m_name,
							FeedRule.Pending(zdo.GetFloat(ZDOVars.s_fuel, 0f), smelter.m_fuelPerProduct));
					break;
				}
				case Fermenter fermenter:
				{
					Fermenter.ItemConversion conversion = ConversionOf(fermenter, zdo.GetInt(ZDOVars.s_content, 0));
					// A barrel's content counts as one whole batch of its products.
					if (conversion?.m_to != null) Tally.Add(made, conversion.m_to.m_itemData.m_shared.m_name, conversion.m_producedItems);
					break;
				}
				case CookingStation cooking:
					Cooking.CountMade(fed, cooking, made);
					break;
			}
			// Products lying at its output, not yet picked up.
			Transform where = OutputOf(fed);
			if (where != null)
			{
				HashSet<string> products = ProductsOf(fed);
				// Items within 1.5 of the output point are counted, but only those the station
				// makes, so other drops lying nearby are left out.
				foreach (ItemDrop item in Lying.At(where.position, 1.5f))
				{
					if (item.m_itemData?.m_shared != null && products.Contains(item.m_itemData.m_shared.m_name))
						Tally.Add(made, item.m_itemData.m_shared.m_name, item.m_itemData.m_stack);
				}
			}
		}


		// -----------------------------------------------------------------
		// Feeding one
		// -----------------------------------------------------------------
		private sealed class StationFeed
		{
			private readonly Fed fed;
			private readonly Tally tally;
			private readonly List<Container> linkedInputs;
			private readonly List<Container> linkedOutputs;
			private Taking inputs, nearby, noChests;
			private Func<string, bool> mayMake;
			private readonly WriteBook book = new WriteBook();
			internal readonly List<Given> Given = new List<Given>();

			internal StationFeed(Fed fed)
			{
				this.fed = fed;
				this.tally = Counts.For(fed);
				Links.Resolve(fed, out linkedInputs, out linkedOutputs);
			}

			// How many of the station's chests were changed.
			internal int ChestsUsed => (inputs?.ChangedCount ?? 0) + (nearby?.ChangedCount ?? 0);

			// The station's input chests when its index has any, otherwise the chests
			// around it. Counted once; the two floors share it.
			private Taking Inputs()
				=> inputs ?? (inputs = linkedInputs.Count > 0
					? new Taking(linkedInputs, LinkedKeepOne.Value,
						Reserved.Value == ReservedChests.UsedLikeAnyOther)
					: Nearby());

			private Taking Nearby()
			{
				if (nearby == null)
				{
					var rules = Rules(StationReach);
					nearby = new Taking(ChestFinder.Find(fed.Position, rules, false), rules.LeaveOne, rules.UseReserved);
				}
				return nearby;
			}

			// Only the linked input chests, or none at all when there are none.
			private Taking LinkedOnly()
			{
				if (linkedInputs.Count > 0) return Inputs();
				return noChests ?? (noChests = new Taking(new List<Container>(), false, false));
			}

			// Fuel from the linked chests, or from the chests near it when the setting
			// allows and the linked ones hold none of it.
			private Taking FuelFrom(IList<Lane> lanes)
			{
				Taking linked = Inputs();
				// With no linked chests, or fuel set to come only from linked ones, the linked
				// source is used as it is, even if it is empty.
				if (linkedInputs.Count == 0 || FuelWhenLinkedEmpty.Value == LinkedFuel.OnlyFromTheLinkedChests)
					return linked;
				foreach (Lane each in lanes)
				{
					// The nearby chests are used only when no linked chest holds any of the fuels.
					if (linked.CanGive(each.Input) > 0) return linked;
				}
				return Nearby();
			}

			// Closes the chests that were used, then plays the effects and counts what
			// was given, once for the whole station.
			internal void Finish()
			{
				try
				{
					inputs?.Finish();
					if (nearby != null && nearby != inputs) nearby.Finish();
				}
				finally
				{
					Adds.Effects(fed, book);
					Feeding.Count(Given);
				}
			}

			// Input when the queue has room, fuel when the fuel has. A sourceless
			// station has only its fuel.
			internal void Smelter(Smelter smelter)
			{
				ZDO zdo = fed.Zdo;
				StationTopUp topUp = StationTopUpAt.Value;
				Smelter.ItemConversion sourceless = Stations.Sourceless(smelter);
				if (sourceless == null && smelter.m_maxOre > 0)
				{
					int room = Rooms.Queue(zdo.GetInt(ZDOVars.s_queued, 0), smelter.m_maxOre);
					if (Rooms.StationDue(room, smelter.m_maxOre, topUp))
						Run(room, InputLanes(smelter), Inputs(),
							(grant, units) => Adds.Ore(fed, grant.Lane.Prefab, units, book));
				}
				if (smelter.m_fuelItem == null || smelter.m_maxFuel <= 0) return;
				float fuel = zdo.GetFloat(ZDOVars.s_fuel, 0f);
				int fuelRoom = Rooms.Fuel(fuel, smelter.m_maxFuel);
				if (!Rooms.StationDue(fuelRoom, smelter.m_maxFuel, topUp)) return;
				var lanes = new List<Lane>();
				if (sourceless != null)
					// Its fuel is priced in the product it makes.
					lanes.Add(new Lane {
						Input = smelter.m_fuelItem.m_itemData.m_shared.m_name,
						Prefab = smelter.m_fuelItem.gameObject.name,
						Product = sourceless.m_to.m_itemData.m_shared.m_name,
						UnitsPerProduct = Mathf.Max(1, smelter.m_fuelPerProduct),
						// What's already in the tank counts against the cap.
						PendingUnits = fuel });
				else
				{
					// Fuel only while something is queued, when so set.
					if (FuelOnlyWhileWorking.Value && zdo.GetInt(ZDOVars.s_queued, 0) <= 0)
					{
						// A reason set earlier, or fuel given earlier in this feed, is kept rather
						// than overwritten.
						if (fed.Why == null && Given.Count == 0) fed.Why = "Nothing in it to process: no fuel";
						return;
					}
					lanes.Add(new Lane {
						Input = smelter.m_fuelItem.m_itemData.m_shared.m_name,
						Prefab = smelter.m_fuelItem.gameObject.name });
				}
				Run(fuelRoom, lanes, FuelFrom(lanes),
					(grant, units) => Adds.SmelterFuel(fed, units, book));
			}


			private List<Lane> InputLanes(Smelter smelter) => Stations.InputLanes(fed, smelter);


			internal void Fermenter(Fermenter fermenter)
			{
				if (fed.Zdo.GetInt(ZDOVars.s_content, 0) != 0) return;
				// The barrel's own checks: a roof, and not out in the open.
				if (!GameHooks.Read<bool>(GameHooks.FermenterRoof, fermenter))
				{ fed.Why = "It needs a roof"; return; }
				if (GameHooks.Read<bool>(GameHooks.FermenterExposed, fermenter))
				{ fed.Why = "It's out in the open"; return; }
				// Behind a ward the game's own add does nothing, so the chests are left be.
				if (!PrivateArea.CheckAccess(fermenter.transform.position, 0f, false, false))
				{ fed.Why = "Behind a ward you aren't on"; return; }
				List<Lane> lanes = Stations.FermenterLanes(fed, fermenter);
				// The room is 1 because a barrel takes one raw per batch.
				Run(1, lanes, Inputs(),
					(grant, units) =>
					{
						for (int i = 0; i < units; i++)
							fed.View.InvokeRPC("RPC_AddItem", grant.Lane.Prefab.GetStableHashCode(), false);
					});
			}


			// A cooking station fills its own slots with raw food, and burns fuel
			// the way the game does.
			internal void Cook(CookingStation cooking, bool mine)
			{
				CookRole role = Cooking.RoleOf(fed);
				if (mine && role.FeedsRaw)
				{
					if (Cooking.FireOut(cooking)) fed.Why = "Its fire is out";
					else if (Cooking.HoldsLeftIn(fed, cooking)) fed.Why = "Done food with nowhere to go is in it";
					else
					{
						int room = CookRules.FreeSlots(Cooking.Slots(fed, cooking));
						if (Rooms.StationDue(room, Cooking.SlotCount(cooking), Settings.StationTopUpAt.Value))
						{
							// Once any chest is linked, only linked chests feed it raw.
							bool linkedOnly = LinkText.CountOf(Links.Of(fed), false) > 0;
							Taking source = linkedOnly ? LinkedOnly() : Nearby();
							// mayMake is only set for the length of this Run, and the finally
							// clears it so later fuel lanes aren't judged against cooking output.
							mayMake = (string name) => Cooking.MayTakeOut(fed, cooking, RuleLists.ItemByShared(name));
							try { Run(room, Cooking.Lanes(fed, cooking), source,
									null, grants => CookCarry.Out(grants,
											() => Cooking.HasFreeSlot(fed, cooking),
											source.TakeOne,
											(Grant grant) => Cooking.AddRaw(fed, grant.Lane.Prefab))); }
							finally { mayMake = null; }
						}
					}
				}
				if (!Cooking.FuelWanted(fed, cooking, role)) return;
				// Fuel only while something is cooking, when so set.
				if (FuelOnlyWhileWorking.Value && !Stations.HasUncooked(cooking))
				{
					if (fed.Why == null && Given.Count == 0) fed.Why = "Nothing in it to bake or cast";
					return;
				}

				Fuel(new List<ItemDrop> { cooking.m_fuelItem },
					Rooms.Fuel(fed.Zdo.GetFloat(ZDOVars.s_fuel, 0f), cooking.m_maxFuel),
					cooking.m_maxFuel,
					(units, book) => Adds.CookingFuel(fed, units, book));
			}


			// A station's floor of fuel, fed only when it is due.
			internal void Fuel(IList<ItemDrop> fuels, int room, int capacity, Action<int, WriteBook> add)
			{
				if (fuels == null) return;
				StationTopUp topUp = StationTopUpAt.Value;
				if (!Rooms.StationDue(room, capacity, topUp)) return;

				// Missing fuels are skipped; the rest go in the station's order.
				var named = new List<ItemDrop>();
				foreach (ItemDrop each in fuels)
				{
					if (each != null) named.Add(each);
				}

				var lanes = new List<Lane>();
				foreach (ItemDrop each in RuleLists.FirstsOf(fed.Prefab).Order(named, (ItemDrop each) => each.gameObject.name, false))
					lanes.Add(new Lane {
						Input = each.m_itemData.m_shared.m_name,
						Prefab = each.gameObject.name });

				Run(room, lanes, FuelFrom(lanes),
					(grant, units) => add(units, book));
			}


			internal void Turret(Turret turret)
			{
				int current = turret.GetAmmo();
				int room = turret.m_maxAmmo - current;
				if (!Rooms.StationDue(room, turret.m_maxAmmo, StationTopUpAt.Value)) return;
				// An empty turret has no kind loaded, so every allowed kind is tried.
				string kind = current > 0 ? turret.GetAmmoType() : null;
				// Only the kind already loaded, else every kind it takes.
				var named = new List<ItemDrop>();
				foreach (Turret.AmmoType each in turret.m_allowedAmmo)
				{
					if (each.m_ammo == null) continue;
					if (kind == null || each.m_ammo.gameObject.name == kind) named.Add(each.m_ammo);
				}

				// One kind at a time in the station's order; the first that goes in ends it.
				Taking source = Inputs();
				foreach (ItemDrop each in RuleLists.FirstsOf(fed.Prefab).Order(named, (ItemDrop each) => each.gameObject.name, false))
				{
					var lanes = new List<Lane> { new Lane {
						Input = each.m_itemData.m_shared.m_name,
						Prefab = each.gameObject.name } };
					// A kind that puts anything in ends the loop, so a turret never gets two ammo
					// kinds in one feed.
					if (Run(room, lanes, source,
						(grant, units) => Adds.Ammo(fed, grant.Lane.Prefab, units, book)) > 0) return;
				}
			}


			// Plans the grants for a floor's room and carries them out, either through
			// `add` per grant or through `carry` over the whole plan. Returns the units
			// that went in.
			private int Run(int room, List<Lane> lanes, Taking taking, Action<Grant, int> add,
				Func<List<Grant>, List<Given>> carry = null)
			{
				if (lanes.Count == 0 || room <= 0) return 0;
				// The plan is bounded by room, by stock above reserve, by product caps and by what
				// the chests can give, and leaves out items on the never list.
				List<Grant> plan = FeedRule.Plan(room, lanes, AboveReserve, Wanted, taking.CanGive, RuleLists.Never);
				// Nothing planned: say why, unless something already has.
				if (plan.Count == 0)
				{
					// The first reason found stays. A later floor doesn't replace an earlier one's
					// message.
					if (fed.Why == null) fed.Why = WhyNothing(lanes, taking);
					return 0;
				}

				List<Given> given = carry != null ? carry(plan) : Feeding.Carry(plan, taking, add);
				Given.AddRange(given);
				int total = 0;
				foreach (Given each in given) total += each.Amount;
				// Anything going in clears a reason left by an earlier floor in the same feed.
				if (total > 0) fed.Why = null;
				return total;
			}


			// What is held of an input above its reserve, less what this feed
			// already gave.
			private int AboveReserve(string input)
			{
				int carried = 0;
				foreach (Given each in Given)
				{
					if (each.Grant.Input == input) carried += each.Amount;
				}
				// Subtracting what this feed already carried stops one feed from taking the same
				// stock twice across floors.
				return FeedRule.AboveReserve(tally.HeldOf(input) - carried, RuleLists.ReserveOf(input));
			}


			// How many of a product are still wanted under its cap, counting what this
			// feed already queued.
			private int Wanted(string product)
			{
				if (mayMake != null && product != null && !mayMake(product)) return 0;
				int carried = 0;
				foreach (Given each in Given)
				{
					if (each.Grant.Product == product) carried += each.Products;
				}
				// Beyond the count's range a capped product can't be counted, so none is made.
				if (RuleLists.MaximumOf(product) is int cap && !Counts.Covers(tally, fed)) return 0;
				int wanted = FeedRule.Wanted(tally.CountedOf(product) + carried, RuleLists.MaximumOf(product));
				// A full linked output chest stops the station, when so set.
				if (Settings.LinkedOutputFull.Value == FullOutputChoice.StopFeedingTheStation
					&& linkedOutputs.Count > 0)
				{
					int room = Products.LinkedRoom(linkedOutputs, product);
					// The output chest check comes after the cap check, so either one can stop the
					// feed.
					if (OutputChoice.Paused(true, room, FullOutputChoice.StopFeedingTheStation)) return 0;
				}
				return wanted;
			}


			// Why a plan came out empty, in words for the player.
			private string WhyNothing(List<Lane> lanes, Taking taking)
			{
				// Any source other than nearby is taken to be linked, and that includes the empty
				// source.
				bool linked = taking != nearby;
				string where = linked ? "its linked chests" : "the chests near it";
				// No chests to take from; reserved ones are named first.
				if (taking.Chests.Count == 0)
				{
					if (taking.ReservedLeftOut > 0)
						return linked ? "Its linked input chests are reserved (Reserve Stock; see Reserved chests)"
							: "The chests near it are reserved (Reserve Stock; see Reserved chests)";
					return linked ? "No linked input chest your game holds is loaded" : "No chest your game holds is near it";
				}

				foreach (Lane each in lanes)
				{
					// Lanes the chests can't give are skipped, so the reason given is about an
					// input that is actually there.
					if (RuleLists.Never(each.Input) || taking.CanGive(each.Input) <= 0) continue;
					string what = Names.Item(each.Input);
					if (RuleLists.ReserveOf(each.Input) is int at && tally.HeldOf(each.Input) <= at)
						return string.Format("{0} kept: {1} near you, {2} kept", what, tally.HeldOf(each.Input), at);
					if (each.Product != null && mayMake != null && !mayMake(each.Product))
						return "Nowhere to put its " + Names.Item(each.Product);
					if (each.Product != null)
					{
						int? cap = RuleLists.MaximumOf(each.Product);
						if (cap.HasValue && !Counts.Covers(tally, fed))
							return "Farther than the count range from you: its " + Names.Item(each.Product) + " can't be counted against its most";
						int held = tally.CountedOf(each.Product);
						if (cap.HasValue && FeedRule.MostUnits(FeedRule.Wanted(held, cap), each.UnitsPerProduct,
								each.ProductsPerBatch, each.PendingUnits) <= 0)
						{
							string of = each.ProductsPerBatch > 1
								? string.Format(" (one makes {0})", each.ProductsPerBatch) : string.Empty;
							return string.Format("{0} at its most: {1}/{2}{3}", Names.Item(each.Product), held, cap.Value, of);
						}
						// A full output chest the station is pausing over.
						if (Settings.LinkedOutputFull.Value == FullOutputChoice.StopFeedingTheStation
							&& linkedOutputs.Count > 0
							&& Products.LinkedRoom(linkedOutputs, each.Product) <= 0)
							return "Its output chest is full";
					}
				}
				// Reached when every lane was skipped or none matched a reason: nothing the
				// station takes is there.
				return "Nothing it takes in " + where;
			}
		}
	}
}
