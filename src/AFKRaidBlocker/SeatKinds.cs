namespace AFKRaidBlocker
{
    /// <summary>
    /// Turns the facts about where the player is attached into one kind of seat.
    /// </summary>
    internal static class SeatKinds
    {
        /// <summary>
        /// The attach animation that marks a chair as something you lie on.
        /// </summary>
        internal const string LyingPose = "attach_bed";

        internal static Seat Of(SeatFacts facts)
        {
            // Checked in this order, so a bed wins over the helm, the helm over a saddle, and any
            // of these over a chair or emote.
            if (facts.InBed) return Seat.Bed;
            if (facts.AtHelm) return Seat.Helm;
            if (facts.Riding) return Seat.Saddle;
            if (facts.Attached)
            {
                // Attached to anything other than a chair is no seat, and an emote is then not
                // checked.
                if (!facts.Chair) return Seat.None;
                // A chair on a ship is a ship seat even if it uses the lying pose.
                if (facts.OnShip) return Seat.ShipSeat;
                return IsLyingPose(facts.ChairPose) ? Seat.Lying : Seat.Chair;
            }
            return facts.Emote ? Seat.Emote : Seat.None;
        }

        /// <returns>Whether <paramref name="pose"/> is <see cref="LyingPose"/>, ignoring case and surrounding spaces.</returns>
        internal static bool IsLyingPose(string pose)
            => string.Equals((pose ?? "").Trim(), LyingPose, System.StringComparison.OrdinalIgnoreCase);
    }
}
