/*
 * Declares Place, eight states with no explicit values. NoWorld comes first, so it is zero and the
 * default.
 */
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using Jotunn;
using Jotunn.Entities;
using Jotunn.Managers;
using Jotunn.Utils;
using UnityEngine;
using UnityEngine.Events;

namespace DrareVex.Serving {
	internal enum Place {
		NoWorld,
		Own,
		OwnUnheard,
		OwnServerHalf,
		Asking,
		ServerRuns,
		ServerWithout,
		NoAnswer
	}
}
