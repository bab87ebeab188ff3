namespace AFKRaidBlocker
{
    /// <summary>
    /// The settings that decide when you count as away.
    /// </summary>
    internal struct Rules
    {
        /// <summary>Minutes without being there before you count as away; 0 turns that test off.</summary>
        internal int Minutes;
        internal InputCounts Input;
        internal bool Emotes;
        internal bool Chairs;
        internal bool Beds;
        internal ShipSeatRule ShipSeats;
        internal bool Helm;
        internal bool Saddle;
        /// <summary>
        /// Whether a seat that counts makes you away at once or only after <see cref="Minutes"/> in it.
        /// </summary>
        internal SeatTiming Timing;

        /// <summary>
        /// For example 15 minutes gives 900 seconds.
        /// </summary>
        internal double Seconds => Minutes * 60d;
    }

    /// <summary>
    /// Whether you count as away: no movement (or input, if the setting says so) for the set minutes, or
    /// sitting in a seat the rules count.
    /// </summary>
    internal sealed class AwayRules
    {
        /// <summary>
        /// How many seconds a carrier (ship seat, helm, saddle) has to be still before it counts as still.
        /// </summary>
        internal const double StillGrace = 5d;

        /// <summary>
        /// The last time you counted as there: moved, or gave input when the setting counts input.
        /// </summary>
        private double lastThere;
        /// <summary>
        /// NegativeInfinity makes the grace test pass at once when you are not on a carrier.
        /// </summary>
        private double carrierMovedAt = double.NegativeInfinity;
        private double seatedSince;
        private Seat seatedOn;
        private bool started;

        /// <summary>Whether the last sample counts as away.</summary>
        internal bool Away { get; private set; }

        /// <summary>Why the last sample counts as away, or <see cref="Why.Present"/>.</summary>
        internal Why Reason { get; private set; }

        /// <summary>Starts counting from <paramref name="now"/>, as though you'd been there at the time.</summary>
        internal void Reset(double now)
        {
            lastThere = now;
            seatedOn = Seat.None;
            carrierMovedAt = double.NegativeInfinity;
            Away = false;
            Reason = Why.Present;
            started = true;
        }

        /// <returns>Whether the standing changed.</returns>
        internal bool Step(Sample sample, Rules rules)
        {
            // The first sample starts the clock from its own time, so you are never away at once
            // on load.
            if (!started) this.Reset(sample.Now);

            bool carrying = Carries(sample.Seat);
            // Any movement of the carrier restarts the grace, so a ship has to be still for a full
            // 5 seconds before it counts as still.
            if (!carrying) carrierMovedAt = double.NegativeInfinity;
            else if (!sample.Still) carrierMovedAt = sample.Now;

            bool still = sample.Still && (!carrying || sample.Now - carrierMovedAt >= StillGrace);
            bool counts = Counts(sample.Seat, still, rules);
            // Steering or riding while the carrier moves, in a seat that doesn't count, also
            // counts as being there.
            if (sample.Moved || (rules.Input == InputCounts.MovementKeysAndMouse && sample.Input) || (carrying && !still && !counts))
                lastThere = sample.Now;

            Seat seat = counts ? sample.Seat : Seat.None;
            // A change of counting seat, including leaving one, restarts the seated time.
            if (seat != seatedOn) { seatedSince = sample.Now; seatedOn = seat; }

            // Minutes of 0 turns off only this idle test; a counting seat in AtOnce timing
            // still makes you away.
            bool fromLongEnough = rules.Minutes > 0 && sample.Now - lastThere >= rules.Seconds;
            bool seatedLongEnough = seat != Seat.None && (rules.Timing == SeatTiming.AtOnce || sample.Now - seatedSince >= rules.Seconds);
            bool away = fromLongEnough || seatedLongEnough;
            // When both tests hold, the seat is given as the reason.
            Why reason = away ? (seatedLongEnough ? WhyOf(seat) : Why.NoMovement) : Why.Present;

            bool changed = away != Away;
            Away = away;
            Reason = reason;
            return changed;
        }

        /// <summary>Whether a seat counts as away under the rules in force.</summary>
        internal static bool Counts(Seat seat, bool still, Rules rules)
        {
            switch (seat)
            {
                case Seat.Emote: return rules.Emotes;
                case Seat.Chair: return rules.Chairs;
                case Seat.Bed:
                // Lying down on a chair that uses the bed pose follows the same setting as a bed.
                case Seat.Lying: return rules.Beds;
                case Seat.ShipSeat: return rules.ShipSeats == ShipSeatRule.Always || (rules.ShipSeats == ShipSeatRule.WhileStill && still);
                case Seat.Helm: return rules.Helm && still;
                case Seat.Saddle: return rules.Saddle && still;
                default: return false;
            }
        }

        /// <summary>Seats that move with what carries them: a ship's seat, its helm, and a saddle.</summary>
        internal static bool Carries(Seat seat) => seat == Seat.ShipSeat || seat == Seat.Helm || seat == Seat.Saddle;

        private static Why WhyOf(Seat seat)
        {
            switch (seat)
            {
                case Seat.Emote: return Why.Emote;
                case Seat.Chair: return Why.Chair;
                case Seat.Bed: return Why.Bed;
                case Seat.Lying: return Why.Lying;
                case Seat.ShipSeat: return Why.ShipSeat;
                case Seat.Helm: return Why.Helm;
                case Seat.Saddle: return Why.Saddle;
                // Only reached from a seat that counts, which never includes Seat.None.
                default: throw new System.ArgumentOutOfRangeException(nameof(seat));
            }
        }
    }
}
