using System;
using BepInEx.Configuration;

namespace Grounded;

/// <summary>
/// Reads a key only while the game's input can read it. A key that can't be read, or whose
/// read throws, is warned about once and counts as never held until its version changes.
/// </summary>
internal sealed class SafeKey
{
    private readonly Func<KeyboardShortcut, bool> readable;
    private readonly Action<KeyboardShortcut, string> warn;
    private bool failed;
    /// <summary>No version the caller uses, so the first read checks the key.</summary>
    private int checkedVersion = int.MinValue;

    internal SafeKey(Func<KeyboardShortcut, bool> readable, Action<KeyboardShortcut, string> warn)
    {
        this.readable = readable;
        this.warn = warn;
    }

    /// <summary>
    /// The key's <paramref name="read"/> answer when it can be made, else false - checked once
    /// per value of <paramref name="version"/>.
    /// </summary>
    internal bool Read(KeyboardShortcut key, int version, Func<KeyboardShortcut, bool> read)
    {
        if (version != checkedVersion)
        {
            checkedVersion = version;
            // A new version clears an earlier failure, so a changed key gets a fresh try and a new
            // warning.
            failed = false;
            if (!readable(key)) Fail(key, "the game's input doesn't read it (of the mouse buttons, it reads Mouse 0 to Mouse 4)");
        }
        if (failed) return false;
        try
        {
            return read(key);
        }
        catch (Exception caught)
        {
            // A read that throws would throw every frame; it is warned about once instead.
            Fail(key, caught.Message);
            return false;
        }
    }

    private void Fail(KeyboardShortcut key, string why)
    {
        failed = true;
        warn(key, why);
    }
}
