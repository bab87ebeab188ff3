/*
 * One enum, FedType, with eight values running from Fire at zero to Sap at seven.
 */
using System.Reflection.Emit;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using Jotunn.Entities;
using Jotunn.Managers;
using UnityEngine;

namespace TopperUpper {
	internal enum FedType {
		Fire,
		Smelter,
		Fermenter,
		Shield,
		Cooking,
		Turret,
		Beehive,
		Sap
	}
}
