using BepInEx.Configuration;
using UnityEngine;

namespace SousChef
{
    /// <summary>
    /// The cooking station prompt's added line: what is in the station, as a count: "2/4".
    /// </summary>
    internal static class Hover
    {
        /// <summary>
        /// The switch behind the last lookup, and what it turned out to be: the prompt is asked for
        /// on every frame, usually for the same switch.
        /// </summary>
        private static Switch lastSwitch;
        private static CookingStation lastStation;
        private static bool lastIsFuel;

        /// <summary>
        /// The station this switch belongs to, as its food switch or, with <paramref name="fuel"/>
        /// set, as its fuel switch.
        /// </summary>
        internal static CookingStation StationOf(Switch door, out bool fuel)
        {
            // A cached station that Unity has destroyed compares equal to null, which forces a new
            // lookup.
            if (!ReferenceEquals(door, lastSwitch) || (!ReferenceEquals(lastStation, null) && lastStation == null))
            {
                lastSwitch = door;
                lastStation = null;
                lastIsFuel = false;

                var station = door != null ? door.GetComponentInParent<CookingStation>() : null;
                // Only the station's own food or fuel switch counts; any other switch there gives
                // null.
                if (station != null && station.m_addFoodSwitch == door)
                    lastStation = station;
                else if (station != null && station.m_addFuelSwitch == door)
                {
                    lastStation = station;
                    lastIsFuel = true;
                }
            }

            fuel = lastIsFuel;
            return lastStation;
        }

        internal static string Add(CookingStation cs, string text)
        {
            var station = Stations.Get(cs);
            var zdo = station?.Zdo;
            // Each kind of station has its own switch for the line.
            if (zdo == null || !Settings.Of(station.Kind).Hover.Value)
                return text;

            int cooking = 0, cooked = 0, burned = 0;
            // Counts run over the station's own slots, so the total matches the slot count shown.
            int slots = cs.m_slots.Length;
            for (int i = 0; i < slots; i++)
            {
                switch (Record.State(zdo, i))
                {
                    case Cook.Cooking: cooking++; break;
                    case Cook.Cooked: cooked++; break;
                    case Cook.Burned: burned++; break;
                }
            }

            // A null line means nothing is to be shown, and then the prompt stays as it was.
            string line = HoverLine.Compose(cooking, cooked, burned, slots, Look());
            return line == null ? text : text + "\n" + line;
        }

        private static HoverLook Look() => new HoverLook
        {
            Style = Settings.Style.Value,
            Label = Settings.Label.Value,
            ShowEmpty = Settings.ShowEmpty.Value,
            CookingHex = ColorUtility.ToHtmlStringRGB(Settings.CookingColor.Value),
            CookedHex = ColorUtility.ToHtmlStringRGB(Settings.CookedColor.Value),
            BurnedHex = ColorUtility.ToHtmlStringRGB(Settings.BurnedColor.Value)
        };
    }
}
