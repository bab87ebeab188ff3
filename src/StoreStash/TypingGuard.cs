using System;

namespace StoreStash;

/// <summary>
/// Keeps the game's keys from firing while the player types in one of the setup window's boxes: held from the moment
/// a box is selected, and let go once nothing has been typed into for a frame.
/// </summary>
internal sealed class TypingGuard
{
    private readonly Action<bool> block;
    private bool held;
    private int lastSeen = -1;

    internal TypingGuard(Action<bool> block)
    {
        this.block = block;
    }

    /// <summary>Called every frame with whether a box has the keys; lets go a frame after typing stops.</summary>
    internal void Tick(bool typing, int frame)
    {
        if (typing)
        {
            if (!held) Hold();
            lastSeen = frame;
            return;
        }
        // A box just selected takes a frame to have the keys: the guard waits that frame out.
        if (held && lastSeen >= 0 && frame > lastSeen + 1) Release();
        else if (held && lastSeen < 0) lastSeen = frame;
    }

    /// <summary>A box was selected: the game's keys stop now.</summary>
    internal void Hold()
    {
        if (held) return;
        held = true;
        lastSeen = -1;
        block(true);
    }

    /// <summary>The game's keys work again.</summary>
    internal void Release()
    {
        if (!held) return;
        held = false;
        lastSeen = -1;
        block(false);
    }
}
