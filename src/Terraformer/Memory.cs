using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
using BepInEx.Configuration;

namespace Terraformer;

// REMEMBERING WHAT WORKED. Each tool's radius, sharpness, lift, square size and width are remembered per piece, and with "Remember after quitting" on they are kept in the configuration between sessions.
internal static class Memory
{
    /// <summary>
    /// One piece's remembered numbers; a null field means nothing is remembered for it and the
    /// piece's own default stands.
    /// </summary>
    internal sealed class Entry
    {
        internal float? Radius;
        internal float? Sharpness;
        internal float? Lift;
        /// <summary>The size for the piece's own square.</summary>
        internal int? Points;
        /// <summary>The size across, for a piece that allows a rectangle.</summary>
        internal int? Width;

        /// <summary>
        /// An entry with every field null is dropped by Format and Parse, so it never reaches the
        /// stored text.
        /// </summary>
        internal bool IsEmpty => Radius is null && Sharpness is null && Lift is null && Points is null && Width is null;
    }

    /// <summary>
    /// Keyed by prefab name; a null key is refused by every caller before it gets here.
    /// </summary>
    private static readonly Dictionary<string, Entry> Entries = new();
    /// <summary>
    /// Set by every change and cleared when a write is attempted; WriteIfDue sets it again after a
    /// failed save.
    /// </summary>
    private static bool dirty;
    private static float changedAt;
    private static bool loaded;
    /// <summary>
    /// Seconds of quiet after the last change before the memory is written, so a wheel spun over
    /// many frames causes one write, not one per step.
    /// </summary>
    internal const float WriteDelay = 3f;

    // The numbers a piece starts with: its own defaults, overridden by what is remembered for it, clamped to the current limits.
    internal static Numbers For(string prefab, Facts facts) => For(prefab, facts, Limits.Now);

    /// <summary>
    /// Each remembered field is applied only where the piece can use it, so a value remembered
    /// under other limits is clamped rather than trusted.
    /// </summary>
    internal static Numbers For(string prefab, Facts facts, Limits limits)
    {
        Numbers result = new() { Radius = facts.Radius, Sharpness = facts.Sharpness, Lift = facts.Lift, Points = facts.Points };
        if (facts.Square)
        {
            // Even a fresh square is capped by the current largest square and made odd, so the
            // default never exceeds the limits.
            result.Points = Footprint.OddWithin(Math.Min(facts.Points, limits.LargestSquare));
        }
        Entry? entry = null;
        if (prefab is not null && Entries.TryGetValue(prefab, out entry))
        {
            if (entry.Radius is { } radius && !facts.Square)
            {
                // The remembered radius includes the piece's rim; only the part beyond the rim is
                // clamped, then the rim is added back. With a rim of 1 and a largest radius of 10,
                // a remembered 15 gives 10 + 1 = 11, and a remembered 1 gives 0.5 + 1 = 1.5.
                float rim = Facts.Clamp(radius - facts.Rim, 0.5f, limits.LargestRadius);
                result.Radius = rim + facts.Rim;
                result.Chosen |= Chosen.Radius;
            }
            if (entry.Sharpness is { } sharpness && facts.CanSharpen)
            {
                result.Sharpness = Facts.Clamp(sharpness, 0f, 100f);
                result.Chosen |= Chosen.Sharpness;
            }
            if (entry.Lift is { } lift && facts.Raises && facts.Square)
            {
                // Lift may go below zero only for a piece that digs only or when the limits allow
                // digging; otherwise it is floored at 0.
                float smallest = facts.DigsOnly || limits.LiftCanDig ? -limits.LargestLift : 0f;
                // A dig-only piece is held just under zero, so a remembered lift can never make it
                // raise or stay level.
                float largest = facts.DigsOnly ? -0.01f : limits.LargestLift;
                result.Lift = Facts.Clamp(lift, smallest, largest);
                result.Chosen |= Chosen.Lift;
            }
            if (entry.Points is { } points && facts.Square && limits.SquaresResize)
            {
                result.Points = Footprint.OddWithin(Math.Min(points, limits.LargestSquare));
                result.Chosen |= Chosen.Points;
            }
        }
        // A rectangle's far side starts at its remembered width (clamped to the limits), or at its square until one is remembered.
        result.Width = result.Points;
        // entry stays null when the prefab was null or has no memory, so this reads a width only
        // from a real entry.
        if (entry is not null && entry.Width is { } width && limits.AllowsRectangle(facts))
        {
            int across = Footprint.OddWithin(Math.Min(width, limits.LargestSquare));
            // A width equal to the square is not marked as chosen, so the piece still behaves as a
            // plain square.
            if (across != result.Points)
            {
                result.Width = across;
                result.Chosen |= Chosen.Across;
            }
        }
        return result;
    }

    /// <summary>
    /// Each setter creates the entry on first use and marks the memory dirty with the given time,
    /// which restarts the write delay.
    /// </summary>
    internal static void SetRadius(string prefab, float value, float now) => Change(prefab, now, entry => entry.Radius = value);
    internal static void SetSharpness(string prefab, float value, float now) => Change(prefab, now, entry => entry.Sharpness = value);
    internal static void SetLift(string prefab, float value, float now) => Change(prefab, now, entry => entry.Lift = value);
    internal static void SetPoints(string prefab, int value, float now) => Change(prefab, now, entry => entry.Points = value);
    internal static void SetWidth(string prefab, int? value, float now) => Change(prefab, now, entry => entry.Width = value);

    /// <summary>Forget one tool's memory.</summary>
    internal static bool Reset(string prefab, float now)
    {
        // Removing nothing leaves the dirty flag alone, so an empty reset never causes a write.
        if (prefab is null || !Entries.Remove(prefab))
        {
            return false;
        }
        dirty = true;
        changedAt = now;
        return true;
    }

    /// <summary>Forget every tool's memory.</summary>
    internal static void ForgetAll(float now)
    {
        // Nothing to forget, so no write is scheduled.
        if (Entries.Count == 0)
        {
            return;
        }
        Entries.Clear();
        dirty = true;
        changedAt = now;
    }

    private static void Change(string prefab, float now, Action<Entry> change)
    {
        if (prefab is null)
        {
            return;
        }
        if (!Entries.TryGetValue(prefab, out Entry? entry))
        {
            entry = new Entry();
            Entries[prefab] = entry;
        }
        change(entry);
        dirty = true;
        changedAt = now;
    }

    /// <summary>Load the remembered sizes from the configuration, once.</summary>
    internal static void LoadOnce()
    {
        if (loaded)
        {
            return;
        }
        // Set before the switch is read, so turning "Remember after quitting" on later in the
        // session never loads the stored text over the memory already built.
        loaded = true;
        if (!Settings.RememberAfterQuitting.Value)
        {
            return;
        }
        // Loaded entries overwrite by prefab, so any already made this session for the same piece
        // are replaced.
        foreach (KeyValuePair<string, Entry> recall in Parse(Settings.Remembered.Value))
        {
            Entries[recall.Key] = recall.Value;
        }
    }

    /// <summary>Write the remembered sizes to the configuration once <see cref="WriteDelay"/> seconds have passed since the last change, or at once when asked. A write the disk refuses is tried again on a later pass rather than thrown up as an error.</summary>
    internal static void WriteIfDue(float now, bool atOnce = false)
    {
        // With atOnce the delay is skipped, but an unchanged memory is still never written.
        if (!dirty || (!atOnce && now - changedAt < WriteDelay))
        {
            return;
        }
        // Cleared before writing, so a change made while writing marks it dirty again instead of
        // being lost.
        dirty = false;
        // The switch turned off while something came to memory: the memory stays, but nothing is written to the configuration.
        if (!Settings.RememberAfterQuitting.Value)
        {
            return;
        }
        string text = Format(Entries);
        try
        {
            // Assigning an unchanged value would save nothing; the comparison avoids a needless
            // config write.
            if (Settings.Remembered.Value != text)
            {
                Settings.Remembered.Value = text;
            }
            else if (unsaved)
            {
                // The value is already current but an earlier save failed: save the file again.
                Settings.Remembered.ConfigFile.Save();
            }
            unsaved = false;
        }
        catch (Exception caught) when (caught is IOException or UnauthorizedAccessException)
        {
            // Remembers the failure so the next pass saves the file even though the value already
            // matches.
            unsaved = true;
            // The memory is intact and still wanted: keep it and ask for it again.
            dirty = true;
            changedAt = now;
            // Warns once per session, so a disk that keeps refusing doesn't fill the log each
            // retry.
            if (!warnedUnsaved)
            {
                warnedUnsaved = true;
                Module.Log.LogWarning($"The remembered tool sizes couldn't be saved just now ({caught.Message}); trying again.");
            }
        }
    }

    private static bool unsaved;
    private static bool warnedUnsaved;

    /// <summary>The stored text of a set of entries. Empty entries and pieces whose names hold a separator are left out.</summary>
    internal static string Format(Dictionary<string, Entry> entries)
    {
        StringBuilder text = new();
        foreach (KeyValuePair<string, Entry> pair in entries)
        {
            // A name holding ':', ';', ',' or '=' would split wrongly in Parse, so such pieces are
            // never stored.
            if (pair.Value.IsEmpty || pair.Key.IndexOfAny(new[] { ':', ';', ',', '=' }) >= 0)
            {
                continue;
            }
            List<string> parts = new();
            if (pair.Value.Radius is { } radius)
            {
                // Invariant culture with at most three decimals: 2.5 is stored as "r=2.5" in any
                // locale, and 1.23456 as "r=1.235".
                parts.Add("r=" + radius.ToString("0.###", CultureInfo.InvariantCulture));
            }
            if (pair.Value.Sharpness is { } sharpness)
            {
                parts.Add("s=" + sharpness.ToString("0.###", CultureInfo.InvariantCulture));
            }
            if (pair.Value.Lift is { } lift)
            {
                parts.Add("l=" + lift.ToString("0.###", CultureInfo.InvariantCulture));
            }
            if (pair.Value.Points is { } points)
            {
                parts.Add("p=" + points.ToString(CultureInfo.InvariantCulture));
            }
            if (pair.Value.Width is { } width)
            {
                parts.Add("w=" + width.ToString(CultureInfo.InvariantCulture));
            }
            if (text.Length > 0)
            {
                text.Append(';');
            }
            // Layout is "prefab:r=…,s=…;prefab:…", matching what Parse splits on.
            text.Append(pair.Key).Append(':').Append(string.Join(",", parts));
        }
        return text.ToString();
    }

    /// <summary>The entries in a stored text. Anything that doesn't read cleanly is skipped rather than turned into a wrong width, lift or sharpness.</summary>
    internal static Dictionary<string, Entry> Parse(string text)
    {
        Dictionary<string, Entry> entries = new();
        if (string.IsNullOrEmpty(text))
        {
            return entries;
        }
        foreach (string entry in text.Split(';'))
        {
            int colon = entry.IndexOf(':');
            // A missing colon, or one at the start leaving no name, skips the whole piece.
            if (colon <= 0)
            {
                continue;
            }
            string prefab = entry.Substring(0, colon).Trim();
            Entry value = new();
            foreach (string measure in entry.Substring(colon + 1).Split(','))
            {
                int equals = measure.IndexOf('=');
                // A part with no key before '=' is skipped; the rest of the piece still reads.
                if (equals <= 0)
                {
                    continue;
                }
                string key = measure.Substring(0, equals).Trim();
                string number = measure.Substring(equals + 1).Trim();
                if (key == "p" || key == "w")
                {
                    // A size that isn't a whole number is skipped, never rounded into a width or
                    // square.
                    if (int.TryParse(number, NumberStyles.Integer, CultureInfo.InvariantCulture, out int size))
                    {
                        if (key == "p")
                        {
                            value.Points = size;
                        }
                        else
                        {
                            value.Width = size;
                        }
                    }
                }
                else if (float.TryParse(number, NumberStyles.Float, CultureInfo.InvariantCulture, out float measured) && !float.IsNaN(measured) && !float.IsInfinity(measured))
                {
                    // Unknown keys are ignored, so text with extra fields still loads.
                    switch (key)
                    {
                        case "r": value.Radius = measured; break;
                        case "s": value.Sharpness = measured; break;
                        case "l": value.Lift = measured; break;
                    }
                }
            }
            // A later duplicate of the same prefab replaces the earlier one.
            if (prefab.Length > 0 && !value.IsEmpty)
            {
                entries[prefab] = value;
            }
        }
        return entries;
    }

    /// <summary>The stored text of one piece's memory, or "" when it has none.</summary>
    internal static string Describe(string prefab)
    {
        if (prefab is null || !Entries.TryGetValue(prefab, out Entry? entry))
        {
            return string.Empty;
        }
        // Uses the same format as the stored text, so what is shown matches what is saved.
        return Format(new Dictionary<string, Entry> { [prefab] = entry });
    }
}
