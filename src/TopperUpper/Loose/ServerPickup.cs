namespace TopperUpper.Loose
{
    /// <summary>
    /// Whether to log and whether to announce the host's loose-item pickup setting.
    /// </summary>
    /// <remarks>
    /// The log line is wanted once after the first reply seen, the announcement
    /// once after the first reply that has the pickup on; <see cref="Reset"/>
    /// starts over.
    /// </remarks>
    internal sealed class ServerPickup
    {
        private bool logged;
        private bool shown;

        // What to do for a reply: log the first one seen, announce the first one
        // with the pickup on.
        internal (bool log, bool say) Next(bool seen, bool pickupOn)
        {
            // A call with no reply seen changes nothing, so the first seen reply is still logged
            // later.
            if (!seen) return (false, false);
            bool log = !logged;
            bool say = pickupOn && !shown;
            logged = true;
            // Once announced, never again until Reset; a reply with the pickup off does not use up
            // the announcement.
            shown |= say;
            return (log, say);
        }

        internal void Reset()
        {
            logged = false;
            shown = false;
        }
    }
}
