using System.Collections.Generic;
using DrareVex.ItemStands;
using UnityEngine;

namespace ItemStandIcons
{
    /// <summary>
    /// What the player is aiming at right now, read once a frame from the hover object, and whether
    /// the aimed stand takes a given item, remembered until the aim or the rule changes.
    /// </summary>
    internal static class Aim
    {
        private static int frame = -1;
        private static AimTarget target;
        private static ItemStand stand;
        private static ArmorStand armor;
        private static Switch armorSwitch;
        private static readonly Dictionary<GameObject, bool> Fits = new Dictionary<GameObject, bool>();
        private static object fitsFor;
        private static StandRule fitsRule;
        private static Component countedFor;
        private static bool countedAnswer;
        private static StandRule countedRule;

        internal static Fit Filter(Fit fit, GameObject prefab, bool yourItems)
        {
            // With aim filtering off, or nothing to mark, the marks are not touched.
            if (!Settings.WhileAiming.Value || fit == Fit.None)
            {
                return fit;
            }

            // Items that aren't the player's are narrowed only when the filter covers every place.
            if (!yourItems && Settings.AimCovers.Value != AimPlaces.EveryPlace)
            {
                return fit;
            }

            StandRule rule = Settings.CurrentRule;
            Read(rule);

            AimMarks marks = Settings.AimShows.Value;
            // The fit lookup is skipped unless this mode needs it, since it may ask the stand
            // rules.
            bool takesIt = target != AimTarget.None && marks == AimMarks.WhatFitsIt && TakesAimed(prefab, rule);

            return Choose(fit, true, true, target, marks, takesIt);
        }

        /// <summary>
        /// Narrows an icon's marks to what the player is aiming at: none with nothing aimed at, only the
        /// aimed stand's kind otherwise, and with <see cref="AimMarks.WhatFitsIt"/> only when the aimed
        /// stand takes the item.
        /// </summary>
        internal static Fit Choose(Fit fit, bool whileAiming, bool covered, AimTarget aimed, AimMarks marks, bool takesIt)
        {
            if (!whileAiming || !covered || fit == Fit.None)
            {
                return fit;
            }

            if (aimed == AimTarget.None)
            {
                return Fit.None;
            }

            if (marks == AimMarks.EveryMark)
            {
                return fit;
            }

            // An item stand keeps only its wall and flat marks, an armor stand only its armor marks;
            // marks of the other kind drop.
            Fit sent = fit & (aimed == AimTarget.ItemStand ? Fit.Both : Fit.Armor);
            if (sent == Fit.None || marks == AimMarks.ThatStandsMarks)
            {
                return sent;
            }

            // With WhatFitsIt a mark stays only when the aimed stand takes the item.
            return takesIt ? sent : Fit.None;
        }

        private static bool Counted(Component piece, StandRule rule)
        {
            // Stand rules are asked once per piece and rule; a new piece or a changed rule asks
            // again.
            if (!ReferenceEquals(piece, countedFor) || !rule.SameAs(countedRule))
            {
                countedFor = piece;
                countedRule = rule;
                ItemStand asStand = piece as ItemStand;
                // A piece that is not an ItemStand is always an ArmorStand here, since only those
                // two are passed in.
                countedAnswer = asStand != null ? StandFit.IsCounted(asStand, rule) : StandFit.IsCounted((ArmorStand)piece, rule);
            }

            return countedAnswer;
        }

        private static void Read(StandRule rule)
        {
            // Done once per frame, since every icon drawn in that frame asks again.
            int now = Time.frameCount;
            if (now == frame)
            {
                return;
            }

            frame = now;
            target = AimTarget.None;
            stand = null;
            armor = null;
            armorSwitch = null;

            Player player = Player.m_localPlayer;
            GameObject hover = player != null ? player.GetHoverObject() : null;
            TextViewer talking = TextViewer.instance;
            // Nothing is aimed at while a text viewer is open, even if a stand is under the
            // cursor.
            if (hover == null || (talking != null && talking.IsVisible()))
            {
                return;
            }

            Hoverable pointed = hover.GetComponentInParent<Hoverable>();
            ItemStand pointedStand = pointed as ItemStand;
            if (pointedStand != null)
            {
                if (Counted(pointedStand, rule) && Usable(pointedStand))
                {
                    target = AimTarget.ItemStand;
                    stand = pointedStand;
                }
            }
            else if (pointed is Switch pointedSwitch)
            {
                // an armor stand is aimed at through one of its slot switches
                ArmorStand owner = pointedSwitch.GetComponentInParent<ArmorStand>();
                if (owner != null && HoldsSlots(owner, pointedSwitch) && Counted(owner, rule) && Usable(owner))
                {
                    target = AimTarget.ArmorStand;
                    armor = owner;
                    armorSwitch = pointedSwitch;
                }
            }
        }

        private static bool Usable(Component piece)
        {
            // only a stand the player has access to
            return PrivateArea.CheckAccess(piece.transform.position, 0f, false, false);
        }

        /// <summary>
        /// Whether the hover object is one of this stand's own switches, not some other piece that
        /// happens to carry one.
        /// </summary>
        private static bool HoldsSlots(ArmorStand owner, Switch aimed)
        {
            if (owner.m_slots == null)
            {
                return false;
            }

            foreach (ArmorStand.ArmorStandSlot slot in owner.m_slots)
            {
                if (slot != null && slot.m_switch == aimed)
                {
                    return true;
                }
            }

            return false;
        }

        private static bool TakesAimed(GameObject prefab, StandRule rule)
        {
            // Armor answers are cached per switch, since each slot can take different items.
            object owner = target == AimTarget.ItemStand ? (object)stand : armorSwitch;
            // The fits cache holds one stand and one rule at a time; any change empties it.
            if (owner != fitsFor || !rule.SameAs(fitsRule))
            {
                Fits.Clear();
                fitsFor = owner;
                fitsRule = rule;
            }

            // An item with no prefab never fits.
            if (prefab == null)
            {
                return false;
            }

            bool answer;
            if (!Fits.TryGetValue(prefab, out answer))
            {
                answer = target == AimTarget.ItemStand
                    ? StandFit.TakenBy(stand, prefab, rule)
                    : ArmorTakes(prefab, rule);
                Fits[prefab] = answer;
            }

            return answer;
        }

        /// <summary>
        /// Whether the aimed slot of the aimed armor stand takes the item.
        /// </summary>
        private static bool ArmorTakes(GameObject prefab, StandRule rule)
        {
            foreach (ArmorStand.ArmorStandSlot slot in armor.m_slots)
            {
                if (slot != null && slot.m_switch == armorSwitch && StandFit.TakenBy(armor, slot, prefab, rule))
                {
                    return true;
                }
            }

            return false;
        }

        internal static void Forget()
        {
            // -1 is never a frame count, so the next Read reads again.
            frame = -1;
            target = AimTarget.None;
            stand = null;
            armor = null;
            armorSwitch = null;
            fitsFor = null;
            fitsRule = null;
            Fits.Clear();
            countedFor = null;
            countedRule = null;
        }
    }
}
