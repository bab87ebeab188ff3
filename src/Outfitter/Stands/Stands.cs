using System;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;
using Splatform;
using Jotunn.Managers;
using DrareVex.Kit;
using Outfitter.Equip;
using Outfitter.Loadouts;
using Outfitter.Window;

namespace Outfitter.Stands
{
    /// <summary>The loadout stands: their settings, the per-frame update, what happens when a patch fails, and the game
    /// hooks they go through, each replaceable for tests.</summary>
    internal static class Stands
    {
        private static bool wasActive;

        /// the place's settings, bound through the binder.
        internal static void Bind(SettingsBinder binder)
        {
            StandSettings.Bind(binder);

            // A change to any of these settings drops the cached hover state, so the next hover
            // builds it again.
            StandSettings.On.SettingChanged += (sender, args) => StandHover.Forget();
            StandSettings.Show.SettingChanged += (sender, args) => StandHover.Forget();
            StandSettings.HoverPersonal.SettingChanged += (sender, args) => StandHover.Forget();
        }

        /// <summary>
        /// This has nothing to resolve, so both lists stay as they were.
        /// </summary>
        internal static void Resolve(List<string> missing, List<string> missingOptional)
        {
        }

        /// every frame: ticks the claims, the job and the input while active, and cleans up once when switched off.
        internal static void Update()
        {
            if (!Active)
            {
                // Cleanup runs only on the first inactive frame after an active one, not on every
                // frame while off.
                if (wasActive) SwitchedOff();
                wasActive = false;
                return;
            }
            // wasActive is set before the ticks run, so an exception in a tick still gets the
            // cleanup when the place is switched off.
            wasActive = true;
            StandClaims.Tick();
            StandJob.Tick();
            StandInput.Update();
        }

        private static void SwitchedOff()
        {
            StandJob.SwitchedOff();
            StandClaims.Forget();
            StandHover.Forget();
        }

        /// what reverting undoes besides the settings: nothing this place watches may survive it.
        internal static IEnumerable<Action> UndoSteps
        {
            get
            {
                yield return StandJob.Forget;
                yield return StandClaims.Forget;
                yield return StandHover.Forget;
                yield return StandLoadouts.Forget;
                yield return StandInput.Forget;
                yield return StandShow.Forget;
                yield return GameShow.Forget;
            }
        }

        /// whether the place is on: the module is on, its setting is on, and no patch was lost.
        internal static bool Active => Module.IsOn && StandSettings.On != null && StandSettings.On.Value && !Lost;

        /// a patch failed to install, so the place is off.
        internal static bool Lost { get; private set; }

        /// hover lines stay off for the rest of the session after an error or a failed patch.
        internal static bool HoverLost { get; private set; }

        internal static void HoverFailed(Exception error)
        {
            if (HoverLost) return;
            HoverLost = true;
            // The warning is wrapped so a failure while logging can't pass out of the handler. The
            // flag is already set, so it logs once.
            try { Module.Warn("Loadout Stands' hover lines stopped after an error (the rest of Outfitter goes on): " + error); }
            catch (Exception) { }
        }

        internal static bool ShowLost { get; private set; }
        internal static void ShowFailed(Exception error)
        {
            if (ShowLost) return;
            ShowLost = true;
            // What was already drawn is cleared first. Each step is guarded on its own, so one
            // failing step doesn't stop the next.
            try { GameShow.Forget(); } catch (Exception) { }
            try { Module.Warn("Loadout Stands stopped drawing what a stand's loadout lacks after an error (the rest of Outfitter goes on): " + error); }
            catch (Exception) { }
        }

        internal static Exception PatchingShow(string what, System.Reflection.MethodBase original, Exception error, Harmony harmony)
        {
            if (error == null) return null;
            // A failed show patch turns off only the lacks drawing, never the whole place.
            ShowLost = true;
            return Unpatched(what, "marked stands show only what they hold", original, error, harmony);
        }

        /// takes a method's patches by this Harmony instance off after one wouldn't install, and says what was lost: the
        /// hover lines, or the whole place.
        internal static Exception Patching(string what, bool hoverOnly, System.Reflection.MethodBase original, Exception error, Harmony harmony)
        {
            if (error == null)
                return null;
            // A hover patch failure sets only HoverLost. Any other failure sets Lost, which makes
            // Active false for the session.
            if (hoverOnly) HoverLost = true; else Lost = true;
            return Unpatched(what, hoverOnly ? "marked stands show no lines of their own" : "Loadout Stands is off",
                original, error, harmony);
        }

        private static Exception Unpatched(string what, string lost, System.Reflection.MethodBase original, Exception error, Harmony harmony)
        {
            try
            {
                if (original != null && harmony != null)
                    harmony.Unpatch(original, HarmonyPatchType.All, harmony.Id);
            }
            catch (Exception) { }
            try
            {
                Module.Warn("Loadout Stands couldn't change " + what + " (a game update, or another mod's patch on it failing first): "
                    + lost + " until the game is started again. The rest of Outfitter is not affected.\n" + error);
            }
            catch (Exception) { }
            // The call always returns null, even after an unpatch failure.
            return null;
        }

        /// <summary>the stand a switch belongs to, cached per switch: the cache is cleared when it grows past 256.</summary>
        internal static IStand StandOf(Switch control)
        {
            if (control == null)
                return null;
            ArmorStand stand;
            if (!SwitchStands.TryGetValue(control, out stand))
            {
                // The whole cache is cleared past 256 entries, not trimmed, so a later lookup
                // calls GetComponentInParent again.
                if (SwitchStands.Count > 256) SwitchStands.Clear();
                SwitchStands[control] = stand = control.GetComponentInParent<ArmorStand>();
            }
            return CountedOf(stand);
        }

        private static GameStand CountedOf(ArmorStand stand)
        {
            if (stand == null)
                return null;
            GameStand counted;
            // A cached wrapper that is no longer Valid is rebuilt instead of being returned.
            if (Counted.TryGetValue(stand, out counted) && counted.Valid)
                return counted;
            if (Counted.Count > 256) Counted.Clear();
            var fresh = GameStand.Of(stand);
            // When no wrapper can be made, the stale entry is removed so it isn't handed out
            // again.
            if (fresh != null) Counted[stand] = fresh; else Counted.Remove(stand);
            return fresh;
        }

        // ---- what the game gives the plugin, each behind a door a test can replace ----

        private static IStand GameHovered()
        {
            var player = Player.m_localPlayer;
            var target = player != null ? player.GetHoverObject() : null;
            return CountedOf(target != null ? target.GetComponentInParent<ArmorStand>() : null);
        }

        private static List<IStand> GameNearby(Vector3 point, float range)
        {
            var counted = new List<KeyValuePair<float, IStand>>();
            foreach (var stand in UnityEngine.Object.FindObjectsByType<ArmorStand>(FindObjectsSortMode.None))
            {
                // Nearby lookups build fresh wrappers and don't use the Counted cache.
                var mine = GameStand.Of(stand);
                if (mine == null) continue;
                float distance = Vector3.Distance(point, mine.Position);
                if (distance <= range) counted.Add(new KeyValuePair<float, IStand>(distance, mine));
            }
            // The nearest stands come first.
            counted.Sort((a, b) => a.Key.CompareTo(b.Key));
            return counted.ConvertAll(each => each.Value);
        }

        /// <summary>the loadout to save from the local player: the cells of what's equipped plus the hidden hand items, or the
        /// picked cells when there are any, else everything.</summary>
        private static Loadout GameCapture(StandSaves saves, string name)
        {
            var player = Player.m_localPlayer;
            if (player == null)
                return null;
            switch (saves)
            {
                case StandSaves.WhatIWear:
                    var cells = new List<Vector2i>();
                    var hiddenRight = GameHooks.HiddenRight(player);
                    var hiddenLeft = GameHooks.HiddenLeft(player);
                    foreach (var piece in player.GetInventory().GetAllItems())
                        if (player.IsItemEquiped(piece) || piece == hiddenRight || piece == hiddenLeft)
                            cells.Add(piece.m_gridPos);
                    return Capture.Cells(player, name, cells);
                case StandSaves.TheCellsIPicked:
                    if (Picks.Count > 0)
                        return Capture.Cells(player, name, Picks.All());
                    // With nothing picked, the method falls through to capturing everything.
                    break;
            }
            return Capture.Everything(player, name);
        }

        /// the keys apply when they could: a living player, and no console, menus, chat, popups or map in the way.
        private static bool GameCanUseKeys()
        {
            var player = Player.m_localPlayer;
            if (player == null || player.IsDead() || player.InCutscene() || player.IsTeleporting() || player.InPlaceMode())
                return false;
            if (Popup.Showing || LoadoutWindow.Open)
                return false;
            if (Chat.instance != null && Chat.instance.HasFocus())
                return false;
            if (Console.IsVisible() || TextInput.IsVisible() || StoreGui.IsVisible() || Menu.IsVisible() || InventoryGui.IsVisible())
                return false;
            if (TextViewer.instance != null && TextViewer.instance.IsVisible())
                return false;
            if (Minimap.IsOpen() || GameCamera.InFreeFly() || Hud.IsPieceSelectionVisible())
                return false;
            return true;
        }

        // ---- the doors ----

        private static readonly Dictionary<Switch, ArmorStand> SwitchStands = new Dictionary<Switch, ArmorStand>();

        private static readonly Dictionary<ArmorStand, GameStand> Counted = new Dictionary<ArmorStand, GameStand>();

        internal static Func<float> Clock = () => Time.time;
        internal static Func<IStand> Hovered = GameHovered;
        internal static Func<Vector3, float, List<IStand>> Nearby = GameNearby;
        /// <summary>
        /// Without a local player, the id is 0 and the name is empty.
        /// </summary>
        internal static Func<long> Me = () => Player.m_localPlayer != null ? Player.m_localPlayer.GetPlayerID() : 0;
        internal static Func<string> MyName = () => Player.m_localPlayer != null ? Player.m_localPlayer.GetPlayerName() : string.Empty;
        internal static Action<string, bool> Say = (text, centre) =>
        {
            // Empty text and a missing player are ignored, so no message shows.
            if (Player.m_localPlayer == null || string.IsNullOrEmpty(text))
                return;
            DrareVex.Kit.Say.To(centre ? MessageHud.MessageType.Center : MessageHud.MessageType.TopLeft, text, 0, null, false);
        };
        internal static Func<string, string, string, Action<bool>, int> Ask = Popup.Ask;
        internal static Func<string, string, Action<string>, int> Name = Popup.Name;
        internal static Func<string, string, Action<string>, string, int> NameOrEmpty = Popup.Name;
        internal static Action<int> Dismiss = Popup.CloseIf;
        internal static Func<StandSaves, string, Loadout> CaptureFor = GameCapture;
        internal static Func<IStand, string> GameName = stand =>
        {
            var grounded = stand as GameStand;
            // When the stand isn't a game stand or localization isn't ready, the name falls back
            // to "Armor stand".
            return grounded != null && grounded.Stand != null && Localization.instance != null
                ? Localization.instance.Localize(grounded.Stand.m_name) : "Armor stand";
        };
        internal static Func<bool> CanUseKeys = GameCanUseKeys;
    }
}
