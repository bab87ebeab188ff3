/*
 * Holds the pack's name, identifier and version as compile-time constants, so they can be used
 * anywhere a constant is required, such as attribute arguments.
 */
using System;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using Jotunn;
using Jotunn.Entities;
using Jotunn.Managers;
using Jotunn.Utils;
using UnityEngine;
using UnityEngine.Events;

namespace DrareVex.Kit {
	internal static class Bundle {
		internal const string Name = "telsalix's QoL Pack";
		internal const string Guid = "obtetia.drarevex";
		internal const string Version = "1.0.0";
	}
}
