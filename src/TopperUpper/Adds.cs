using System;
using BepInEx;
using HarmonyLib;
using Jotunn.Entities;
using Jotunn.Managers;
using TopperUpper.Logic;
using UnityEngine;

namespace TopperUpper;

/// <summary>
/// One small write per station kind, each following its kind's own rules.
/// </summary>
internal static class Adds
{
	/// <summary>
	/// Set after the first failed effect, so the warning appears only once per session.
	/// </summary>
	private static bool toldEffect;

	// --- ore ---------------------------------------------------------------

	internal static void Ore(Fed fed, string prefab, int units, WriteBook book)
	{
		if (units <= 0) return;
		var furnace = (Smelter)fed.Component;
		// The direct queue is used only when this player owns the furnace, the hook was found and
		// the furnace converts this prefab. Otherwise it falls back to one network message per
		// unit.
		if (fed.Mine && GameHooks.QueueOre is not null
			&& Stations.ConversionOf(furnace, prefab) is not null)
		{
			for (int i = 0; i < units; i++) GameHooks.QueueOre.Invoke(furnace, prefab, false);
			book.Wrote(AddKind.Ore, units);
			return;
		}
		// The book is not written on this path, so Effects plays nothing for ore sent this way.
		for (int i = 0; i < units; i++) fed.View.InvokeRPC("RPC_AddOre", prefab, false);
	}

	// --- smelter fuel ------------------------------------------------------

	internal static void SmelterFuel(Fed fed, int units, WriteBook book)
	{
		if (units <= 0) return;
		if (fed.Mine)
		{
			var zdo = fed.Zdo;
			// The fuel value is written directly and no cap is applied here. For example, stored
			// fuel 3 plus 4 units gives 7.
			zdo.Set(ZDOVars.s_fuel, zdo.GetFloat(ZDOVars.s_fuel) + units);
			book.Wrote(AddKind.Fuel, units);
		}
		else for (int i = 0; i < units; i++) fed.View.InvokeRPC("RPC_AddFuel");
	}

	// --- fire fuel ---------------------------------------------------------

	/// <summary>
	/// The owner sends the whole amount in one message; everyone else sends
	/// one fuel message per unit.
	/// </summary>
	internal static void FireFuel(Fed fed, int units)
	{
		if (units <= 0) return;
		// This takes no book, so Effects never plays anything for fires.
		if (fed.Mine) fed.View.InvokeRPC("RPC_AddFuelAmount", (float)units);
		else for (int i = 0; i < units; i++) fed.View.InvokeRPC("RPC_AddFuel");
	}

	internal static void CookingFuel(Fed fed, int units, WriteBook book)
	{
		if (units <= 0) return;
		if (fed.Mine)
		{
			var zdo = fed.Zdo;
			zdo.Set(ZDOVars.s_fuel, zdo.GetFloat(ZDOVars.s_fuel) + units);
			book.Wrote(AddKind.Fuel, units);
		}
		else for (int i = 0; i < units; i++) fed.View.InvokeRPC("RPC_AddFuel");
	}

	internal static void ShieldFuel(Fed fed, int units, WriteBook book)
	{
		if (units <= 0) return;
		if (fed.Mine)
		{
			var shield = (ShieldGenerator)fed.Component;
			// An unset value counts as the generator's default fuel. The new total goes through
			// RPC_SetFuel instead of a direct write.
			float amount = fed.Zdo.GetFloat(ZDOVars.s_fuel, shield.m_defaultFuel) + units;
			fed.View.InvokeRPC("RPC_SetFuel", amount);
			book.Wrote(AddKind.Fuel, units);
		}
		else for (int i = 0; i < units; i++) fed.View.InvokeRPC("RPC_AddFuel");
	}

	// --- arrows ------------------------------------------------------------

	/// <summary>
	/// The owner raises the stored ammo count and sets the ammo prefab;
	/// everyone else sends one add message per unit.
	/// </summary>
	internal static void Ammo(Fed fed, string prefab, int units, WriteBook book)
	{
		if (units <= 0) return;
		if (fed.Mine)
		{
			var zdo = fed.Zdo;
			zdo.Set(ZDOVars.s_ammo, zdo.GetInt(ZDOVars.s_ammo) + units);
			// The ammo type is overwritten, so any ammo already stored is counted under this
			// prefab.
			zdo.Set(ZDOVars.s_ammoType, prefab);
			book.Wrote(AddKind.Ammo, units);
		}
		else for (int i = 0; i < units; i++) fed.View.InvokeRPC("RPC_AddAmmo", prefab);
	}

	// --- what each kind plays for what it took -----------------------------

	/// <summary>
	/// Plays the station's own added effects for every kind the run wrote.
	/// </summary>
	internal static void Effects(Fed fed, WriteBook book)
	{
		// The try is per kind, so one failing effect does not stop the others.
		foreach (AddKind owed in book.EffectsOwed()) try
		{
			Transform t = fed.Component.transform;
			switch (fed.Component)
			{
				case Smelter s:
					if (owed == AddKind.Ore) s.m_oreAddedEffects.Create(t.position, t.rotation);
					else s.m_fuelAddedEffects.Create(t.position, t.rotation, t);
					break;
				case CookingStation c:
					c.m_fuelAddedEffects.Create(t.position, t.rotation, t);
					break;
				case ShieldGenerator g:
					g.m_fuelAddedEffects.Create(t.position, t.rotation, t);
					break;
				case Turret turret:
					// The cast makes Unity's null check also treat a destroyed body as missing.
					Transform vis = (UnityEngine.Object)turret.m_turretBody != null ? turret.m_turretBody.transform : t;
					turret.m_addAmmoEffect?.Create(vis.position, vis.rotation);
					GameHooks.TurretUpdateVisualBolt?.Invoke(turret, null);
					break;
			}
		}
		catch (Exception e)
		{
			if (!toldEffect)
			{
				toldEffect = true;
				Module.Warn("A station's added effect couldn't play (what was added is in it): " + e.Message);
			}
		}
	}
}
