using System;
using BepInEx.Logging;

namespace DrareVex.Chests
{
    /// <summary>
    /// One mod's part in the shared chest code: its name, its log, the guard its work runs under, its
    /// switch, its chest range, and its own switches for far chests and for logging chest problems. Each
    /// is read through a function on every use, so settings bound later are seen.
    /// </summary>
    internal sealed class ChestUser
    {
        private readonly Func<ManualLogSource> log;
        private readonly Action<string, Action> guard;
        private readonly Func<bool> isOn;
        private readonly Func<float> range;
        private readonly Func<SwitchHere> far;
        private readonly Func<SwitchHere> logProblems;

        /// <param name="unused">Every caller passes null here; kept for their argument order.</param>
        internal ChestUser(string name, Func<ManualLogSource> log, Action<string, Action> guard, Func<bool> isOn,
            object unused = null, Func<float> range = null, Func<SwitchHere> far = null, Func<SwitchHere> logProblems = null)
        {
            Name = name ?? string.Empty;
            this.log = log;
            this.guard = guard;
            this.isOn = isOn;
            this.range = range;
            this.far = far;
            this.logProblems = logProblems;
        }

        internal string Name { get; }

        /// <summary>The mod's log, or null before it has one.</summary>
        internal ManualLogSource Log => log?.Invoke();

        internal bool IsOn => isOn == null || isOn();

        /// <summary>How far the mod takes chests from: its own range function, else the shared range.</summary>
        internal float Range => range != null ? range() : ChestSettings.SharedRange;

        /// <summary>Whether chest problems go to the log for this mod: its own switch, else the shared one.</summary>
        internal bool Logs => ChestSettings.Decide(Here(logProblems), ChestSettings.Logs);

        /// <summary>Whether this mod claims chests beyond the server's reach: its own switch, else the shared one.</summary>
        internal bool ClaimsFar => ChestSettings.Decide(Here(far), ChestSettings.ClaimsFar);

        /// <summary>True when the mod's own switch, not the shared one, turned far chests off.</summary>
        internal bool FarOffHere => Here(far) == SwitchHere.Off;

        /// <summary>Runs the work under the mod's guard, or plainly when it has none.</summary>
        internal void Guard(string task, Action work)
        {
            if (guard != null) guard(task, work);
            else work();
        }

        private static SwitchHere Here(Func<SwitchHere> own) => own != null ? own() : SwitchHere.FollowChestsEveryMod;
    }
}
