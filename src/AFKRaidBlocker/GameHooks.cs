/*
 * Resolve uses reflection to find three game members by parameter list and return type: a network
 * sync sender, a static player event data reader, and the enemy hud's UpdateHuds together with the
 * dictionary and HudData fields behind its name labels. The first two are added to missing when
 * absent, the hud group to missingOptional, and every match to Found. NameLabel reads through the
 * hud fields Resolve cached, which holds when CanShowMarks is true.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using TMPro;
using UnityEngine;

namespace AFKRaidBlocker {
	/// Everything the mod needs from the game, looked up once so a changed build can leave the core half of the mod working and only switch off what it names.
	internal static class GameHooks {
		internal static MethodInfo SendReport { get; private set; }
		internal static MethodInfo ReadReport { get; private set; }
		/// <summary>
		/// True only when the whole hud group resolved, since UpdateHuds is set last and left null
		/// on any failure.
		/// </summary>
		internal static bool CanShowMarks { get { return UpdateHuds != null; } }
		internal static MethodInfo UpdateHuds { get; private set; }
		internal static readonly List<string> Found = new List<string>();
		private const BindingFlags AnyInstance = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic;
		private const BindingFlags AnyStatic = BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic;
		private static FieldInfo huds;
		private static FieldInfo hudCharacter;
		private static FieldInfo hudName;

		internal static void Resolve(List<string> missing, List<string> missingOptional) {
			// Cleared first, so repeated calls list only the current matches.
			Found.Clear();
			SendReport = typeof(ZNet).GetMethod("SendServerSyncPlayerData", AnyInstance, null, new[] { typeof(ZNetPeer) }, null);
			if (SendReport == null || SendReport.ReturnType != typeof(void)) {
				SendReport = null;
				missing.Add("ZNet.SendServerSyncPlayerData");
			} else Found.Add("ZNet.SendServerSyncPlayerData");
			// The third parameter is passed by reference, hence MakeByRefType.
			ReadReport = typeof(RandEventSystem).GetMethod("RetrievePlayerEventData", AnyStatic, null, new[] { typeof(Dictionary<string, string>), typeof(Vector3), typeof(RandEventSystem.PlayerEventData).MakeByRefType() }, null);
			if (ReadReport == null || ReadReport.ReturnType != typeof(bool)) {
				ReadReport = null;
				missing.Add("RandEventSystem.RetrievePlayerEventData");
			} else Found.Add("RandEventSystem.RetrievePlayerEventData");
			MethodInfo updateHuds = typeof(EnemyHud).GetMethod("UpdateHuds", AnyInstance, null, new[] { typeof(Player), typeof(Sadle), typeof(float) }, null);
			huds = typeof(EnemyHud).GetField("m_huds", AnyInstance);
			Type hudData = typeof(EnemyHud).GetNestedType("HudData", BindingFlags.Public | BindingFlags.NonPublic);
			hudCharacter = hudData?.GetField("m_character", AnyInstance);
			hudName = hudData?.GetField("m_name", AnyInstance);
			// Field types are checked too, so a field that exists with another type disables the
			// marks just like a missing one.
			if (updateHuds == null || huds == null || !typeof(IDictionary).IsAssignableFrom(huds.FieldType) || hudCharacter == null || !typeof(Character).IsAssignableFrom(hudCharacter.FieldType) || hudName == null || !typeof(TMP_Text).IsAssignableFrom(hudName.FieldType)) {
				UpdateHuds = null;
				missingOptional.Add("EnemyHud.UpdateHuds and its name labels (other players' away marks then don't show)");
				return;
			}
			UpdateHuds = updateHuds;
			Found.Add("EnemyHud.UpdateHuds");
		}
		/// The tag the game itself puts under a player, or null when there's none to borrow the look from yet.
		internal static TMP_Text NameLabel(EnemyHud hud, Character character) {
			if (!(huds.GetValue(hud) is IDictionary all) || !all.Contains(character)) return null;
			object data = all[character];
			// Returns null unless the stored entry's character is this very object.
			return data == null || hudCharacter.GetValue(data) != character ? null : hudName.GetValue(data) as TMP_Text;
		}
	}
}
