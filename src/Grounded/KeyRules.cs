namespace Grounded;

/// <summary>
/// The key's ways of working - held, toggled on and off, always - as pure rules.
/// </summary>
internal static class KeyRules
{
    /// <summary>
    /// Whether this frame counts: hold while the key is down, toggle while it is on, always
    /// regardless of the key.
    /// </summary>
    internal static bool IsActive(KeyMode mode, bool keySet, bool held, bool toggledOn)
    {
        switch (mode)
        {
            case KeyMode.Toggle: return keySet && toggledOn;
            case KeyMode.Always: return true;
            default: return keySet && held;
        }
    }

    /// <summary>
    /// One frame of the Toggle way: whether the state flips.
    ///
    /// A press arms the flip only while building, not typing and focused, with no other input
    /// this frame; losing focus or other input disarms it. The flip happens on the release,
    /// when the press is still armed and the player is still building and not typing.
    /// </summary>
    /// <returns>Whether the state flipped this frame, for the caller to announce it.</returns>
    internal static bool ToggleStep(ref bool armed, ref bool on, KeyMode mode, bool keySet,
        bool pressed, bool released, bool building, bool typing, bool focused, bool interrupted)
    {
        // Leaving Toggle or clearing the key turns the state off, so it never comes back on by
        // itself.
        if (mode != KeyMode.Toggle || !keySet)
        {
            armed = false;
            on = false;
            return false;
        }
        if (!focused || interrupted) armed = false;
        // A press arms again, so one press with no release before it replaces the old one.
        if (pressed) armed = building && !typing && focused && !interrupted;
        if (!released) return false;
        var flips = armed && building && !typing;
        // Any release disarms, so a release counts only for the press before it.
        armed = false;
        if (flips) on = !on;
        return flips;
    }
}
