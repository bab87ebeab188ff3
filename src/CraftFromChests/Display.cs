using System;
using System.Collections.Generic;
using HarmonyLib;
using TMPro;
using UnityEngine;

namespace CraftFromChests
{
    // The requirement counts of the crafting panel and the build menu show what the chests hold too.
    [HarmonyPatch(typeof(InventoryGui), "SetupRequirement")]
    internal static class ShowWhatTheChestsHold
    {
        private static void Postfix(bool __result, Transform elementRoot, Piece.Requirement req, Player player, bool craft, int quality, int craftMultiplier)
        {
            if (!__result || elementRoot == null || req == null || req.m_resItem == null || player == null || player != Player.m_localPlayer) return;

            Module.Guard("showing what the chests hold", () =>
            {
                // A multiplier that differs from the game's is shown as the whole need.
                var multiplier = craft && Module.IsOn ? Batches.LabelMultiplier(craftMultiplier) : craftMultiplier;
                Display.Requirement(elementRoot, req, player, craft, quality, multiplier, multiplier != craftMultiplier);
            });
        }
    }

    // The hovered piece's name shows how many of it can be placed.
    [HarmonyPatch(typeof(Hud), "SetupPieceInfo")]
    internal static class ShowHowManyCanBePlaced
    {
        [HarmonyPriority(Priority.Last)]
        private static void Postfix(Hud __instance, Piece piece)
        {
            if (piece == null || piece.m_repairPiece || piece.m_removePiece || !Building.On || !Settings.ShowBuildCount.Value) return;

            Module.Guard("showing how many can be placed", () => Display.PieceName(__instance, piece));
        }
    }

    // The labels of the two panels: the requirement counts and the build menu's piece name.
    internal static class Display
    {
        internal static void Requirement(Transform element, Piece.Requirement requirement, Player player, bool craft, int quality, int multiplier, bool ownMultiplier)
        {
            var transform = element.Find("res_amount");
            var amount = transform != null ? transform.GetComponent<TMP_Text>() : null;
            if (amount == null) return;

            // Amounts follow the open panel: the crafting panel follows crafting, the build menu
            // follows building.
            var hasInChests = Settings.ShowAmounts.Value && (InventoryGui.IsVisible() ? Crafting.On : Building.On)
                              && !ZoneSystem.instance.GetGlobalKey(craft ? GlobalKeys.NoCraftCost : GlobalKeys.NoBuildCost) && !player.NoCostCheat();
            var need = requirement.GetAmount(quality) * multiplier;

            if (!hasInChests || need <= 0)
            {
                // The text's size and the lock's badge are taken back once the chests are not counted.
                PutBack(amount);
                LockBadge.Hide(amount);

                // With a multiplier of its own, the count is the whole need, red while the carried cannot cover it.
                if (ownMultiplier && need > 0)
                {
                    amount.text = need.ToString();
                    // Blinks: a sine of time at 10 alternates red and white while the carried
                    // cannot cover the need.
                    amount.color = !(player.NoCostCheat() || ZoneSystem.instance.GetGlobalKey(craft ? GlobalKeys.NoCraftCost : GlobalKeys.NoBuildCost))
                                   && player.GetInventory().CountItems(requirement.m_resItem.m_itemData.m_shared.m_name) < need
                                   && Mathf.Sin(Time.time * 10f) > 0f ? Color.red : Color.white;
                }

                return;
            }

            var name = requirement.m_resItem.m_itemData.m_shared.m_name;
            var have = player.GetInventory().CountItems(name);
            var total = have + Stock.Of(name);
            Fit(amount);
            amount.text = Format(total, need);
            // The badge shows reserved stock only when the reserved setting is zero.
            LockBadge.Show(amount, (int)Settings.Reserved.Value == 0 ? Stock.ReservedOf(name) : 0);

            // Highlighted only when the chests are what make up the need.
            if (have < need && total >= need)
            {
                // Blinks in the last-one colour when only a chest's last ones make up the need.
                var last = LastOne.LiftedNow
                           && LastOneRule.MadeUpByLastOnes(true, have, Stock.LeavingOneOf(name), Stock.WholeOf(name), need);

                amount.color = Mathf.Sin(Time.time * 10f) > 0f ? (last ? Settings.LastOneColor.Value : Settings.FromChestsColor.Value) : Color.white;
            }
            else if (ownMultiplier)
                amount.color = total < need && Mathf.Sin(Time.time * 10f) > 0f ? Color.red : Color.white;
        }

        /// <summary>Adds how many of the piece can be placed to its name, in the can-build or cannot-build colour.</summary>
        internal static void PieceName(Hud hud, Piece piece)
        {
            var player = Player.m_localPlayer;
            if (player == null || hud.m_buildSelection == null) return;

            var count = Building.HowMany(player, piece, false);
            var color = count > 0 ? Settings.CanBuildColor.Value : Settings.CannotBuildColor.Value;

            // A count that only a chest's last ones reach blinks in the last-one colour.
            if (count > 0 && count != int.MaxValue && LastOne.LiftedNow && Building.HowMany(player, piece, true) < count && Mathf.Sin(Time.time * 10f) > 0f)
                color = Settings.LastOneColor.Value;

            var amount = count == int.MaxValue ? "∞" : count.ToString();
            hud.m_buildSelection.text += " (<color=#" + ColorUtility.ToHtmlStringRGBA(color) + ">" + amount + "</color>)";
        }

        /// <summary>What is held and what is needed in the configured format, or "{0}/{1}" when that format cannot be used.</summary>
        internal static string Format(int have, int need)
        {
            var format = Settings.AmountFormat.Value;
            // A format without a {0} would hide the held amount, so the default is used instead.
            if (string.IsNullOrEmpty(format) || !format.Contains("{0}")) format = "{0}/{1}";

            // A format with a bad placeholder such as {2} throws and falls back to the default.
            try { return string.Format(format, Short(have), need); }
            catch (FormatException) { return string.Format("{0}/{1}", Short(have), need); }
        }

        /// <summary>A count in its short form.</summary>
        internal static string Short(int number) => MealRules.Short(number);

        /// <summary>The text's original way of sizing, kept while the count is fitted and taken back afterwards.</summary>
        private static readonly Dictionary<TMP_Text, (bool, float, float)> Fitted = new Dictionary<TMP_Text, (bool, float, float)>();

        private static void Fit(TMP_Text amount)
        {
            if (Fitted.ContainsKey(amount)) return;
            // Entries for destroyed labels are removed once the map holds 64 or more.
            if (Fitted.Count >= 64) Tidy();

            Fitted[amount] = (amount.enableAutoSizing, amount.fontSizeMin, amount.fontSizeMax);
            // Auto-sizing may only shrink the text from its current size, down to at most 10.
            amount.fontSizeMax = amount.fontSize;
            amount.fontSizeMin = Mathf.Min(10f, amount.fontSize);
            amount.enableAutoSizing = true;
        }

        private static void PutBack(TMP_Text amount)
        {
            if (!Fitted.TryGetValue(amount, out var kept)) return;

            amount.enableAutoSizing = kept.Item1;
            amount.fontSizeMin = kept.Item2;
            amount.fontSizeMax = kept.Item3;
            Fitted.Remove(amount);
        }

        /// <summary>Takes every count back to its size now, and removes the lock's badges.</summary>
        internal static void PutBackAll()
        {
            // A copy is walked because PutBack removes entries; destroyed labels are skipped and
            // then cleared with the rest.
            foreach (var amount in new List<TMP_Text>(Fitted.Keys))
                if (amount != null) PutBack(amount);

            Fitted.Clear();
            LockBadge.RemoveAll();
        }

        /// <summary>Drops the entries whose labels are gone.</summary>
        internal static void Tidy()
        {
            if (Fitted.Count == 0) return;

            var gone = new List<TMP_Text>();
            // Unity's overloaded null check finds destroyed labels, whose entries remain as keys
            // until they are dropped.
            foreach (var amount in Fitted.Keys) if (amount == null) gone.Add(amount);
            foreach (var amount in gone) Fitted.Remove(amount);
        }
    }
}
