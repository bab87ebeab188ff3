using System;
using System.Linq;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.InputSystem.Controls;

namespace PowerWheel;

// Which key the mod reads for one frame. Down and Held are literal: the key went down / is held
// now. Ready is the shared gate: focus, TakesInput, no radial, no build menu, no build tool, and
// the key's own conditions. PressReady says whether a press may be taken at all (for a gamepad:
// the classic layout, a gamepad in use and AltKeys not held); OpenReady whether a hold may open
// the wheel now (for a gamepad: AltKeys not held).
internal struct SourceFrame
{
    internal bool Down;
    internal bool Held;
    internal bool Ready;
    internal bool PressReady;
    internal bool OpenReady;
}

// What the mod observed this frame: each key's frame, whether the wheel is open now, the game's
// clock, and the hold the settings ask for. The tests read it as supplied, so they can feed a
// frame without a keyboard or a game.
internal struct KeyFrame
{
    internal SourceFrame Game;
    internal SourceFrame Own;
    internal SourceFrame Pad;
    internal bool WheelOpen;
    internal float Now;
    internal float HoldSeconds;

    // The frame the named source carries.
    internal SourceFrame Of(KeySource source) => source switch {
        KeySource.Gamepad => Pad,
        KeySource.OwnKey => Own,
        KeySource.GameKey => Game,
        _ => default,
    };
}

// What one frame makes the mod do: use the power, open the wheel, or nothing, and which key the
// game should not also act on.
internal struct KeyStep
{
    internal KeyEvent Event;
    internal KeySource Source;

    // Whose key goes to the game as unpressed this frame. None for none.
    internal KeySource Take;
}

// What a frame meant for the watched key, for the key log.
internal enum KeyNote
{
    None,
    // This key went down, its hold not yet told apart from a tap.
    Waiting,
    // Let go within the hold: a tap, which may still use the power.
    Tap,
    // Found let go only after the game had no frame for some time.
    NoTapAway,
    // Let go, but only after the hold already crossed its time: no tap at all.
    NoTapAfterWaiting,
    // The press was dropped before the hold ran out.
    Dropped,
    // Its hold waits for LT to be let go.
    WaitsForLT,
    // Its hold ran out: the wheel opens.
    Open,
    // A held key whose wheel closed, left until the key is let go.
    ClosedKeyHeld,
}

// What the mod does with a frame: a tap uses the power, a hold opens the wheel.
internal enum KeyEvent
{
    None,
    Tap,
    Open,

    // The wheel is open and the frame is left to it.
    Empty,
}

// Watches the key the settings name, and says when to use the power and when to open the wheel.
// Pure logic: each frame's state is fed in (Step), so the tests drive it with sequences instead
// of a keyboard or a game.
//
// A key that goes down starts a wait. Let go within the hold it is a tap; held past the hold it
// opens the wheel, unless the hold can't open it yet (LT held), in which case the release is no
// tap. After the wheel opened, or failed to, nothing more happens until the key is let go.
//
// A hold is dropped when no frame was seen for longer than the hold (or half a second, whichever
// is longer), for instance while another window had the focus: the release is then no tap.
internal sealed class KeyWatch
{
    /// <summary>
    /// Lower bound for the away gap, so a short hold setting doesn't count ordinary frame hitches
    /// as time away.
    /// </summary>
    internal const float AwaySeconds = 0.5f;

    private enum State { Idle, Waiting, Wheel, Spent }

    private State state = State.Idle;
    private KeySource source = KeySource.None;
    private float pressedAt;
    private float lastSeen;
    private bool overdue;

    internal bool Idle => state == State.Idle;

    // The key the wheel opened on, while it is open on it. None otherwise.
    internal KeySource WheelSource => state == State.Wheel ? source : KeySource.None;

    // Whether a press is being watched and its hold not yet decided.
    internal bool IsWaiting => state == State.Waiting;

    // The pressed source while the mod is watching one (Idle: none). Read before Step releases
    // the state.
    internal KeySource Source => state == State.Idle ? KeySource.None : source;
    internal float PressedAt => pressedAt;

    // What the frame just stepped meant, for the key log.
    internal KeyNote Note { get; private set; }

    internal void Reset()
    {
        state = State.Idle;
        source = KeySource.None;
    }

    // The wheel didn't open even though it was asked for: the rest of the hold is left to the
    // game.
    internal void OpenFailed()
    {
        // Only from Wheel: Spent keeps the rest of the hold from starting anything until the key
        // is let go.
        if (state == State.Wheel) state = State.Spent;
    }

    internal KeyStep Step(in KeyFrame frame)
    {
        Note = KeyNote.None;
        switch (state) {
            case State.Waiting:
                return Waiting(frame);
            case State.Wheel:
                // The wheel has opened: stop watching while it is open. Once it has closed, a
                // still-held key waits until it is let go; otherwise a fresh press may start.
                if (frame.WheelOpen) return default;
                // Down is excluded so a fresh press on the same frame starts a new watch instead
                // of being taken for the old hold.
                if (frame.Of(source).Held && !frame.Of(source).Down) {
                    state = State.Spent;
                    Note = KeyNote.ClosedKeyHeld;
                    return default;
                }
                // Reset before Fresh so a press on this same frame can start a new wait at once.
                Reset();
                return Fresh(frame);
            case State.Spent:
                // An attempt whose wheel didn't open (OpenFailed): the rest of the hold belongs
                // to the game. Fresh keys may start watching once that key is up.
                if (frame.Of(source).Held && !frame.Of(source).Down) {
                    return default;
                }
                Reset();
                return Fresh(frame);
            default:
                return Fresh(frame);
        }
    }

    private KeyStep Waiting(in KeyFrame frame)
    {
        var key = frame.Of(source);
        var step = new KeyStep();
        // The gap since the last seen frame, checked before lastSeen moves on: with a 0.3 s hold,
        // a 0.6 s gap counts as away, a 0.4 s gap doesn't.
        bool away = frame.Now - lastSeen > Math.Max(frame.HoldSeconds, AwaySeconds);
        lastSeen = frame.Now;
        if (!key.Ready) {
            Reset();
            Note = KeyNote.Dropped;
            return step;
        }
        if (key.Down) {
            // A second press while still waiting means the release fell between frames: the old
            // press ends as a tap (unless away or overdue) and the new one restarts the wait
            // below.
            step.Event = away || overdue ? KeyEvent.None : KeyEvent.Tap;
            step.Source = source;
            Note = NoteOfRelease(away);
            // A new press of the same key: the press restarts watching from this frame, if it
            // may be taken at all.
            if (!key.PressReady) {
                Reset();
                return step;
            }

            step.Take = TakenFromGame(source);
            pressedAt = frame.Now;
            overdue = false;
            return step;
        }
        if (!key.Held) {
            step.Event = away || overdue ? KeyEvent.None : KeyEvent.Tap;
            step.Source = source;
            Note = NoteOfRelease(away);
            Reset();
            return step;
        }
        // Checked only after the key is known to be held and not freshly pressed, so a release on
        // the frame the hold runs out is still a tap.
        if (frame.Now - pressedAt >= frame.HoldSeconds) {
            // The hold has run out, but the wheel can't open yet: wait, and the release is
            // no tap.
            if (!key.OpenReady) {
                // Note only on the first overdue frame, so the log says it once while the key
                // stays held.
                if (!overdue) Note = KeyNote.WaitsForLT;
                // Overdue stays set until the release or a new press, so a hold that waited for LT
                // never ends in a tap even if LT is let go first.
                overdue = true;
                return step;
            }
            step.Event = KeyEvent.Open;
            step.Source = source;
            // From here Step returns nothing until the wheel closes; OpenFailed turns this into
            // Spent when the open fails.
            state = State.Wheel;
            Note = KeyNote.Open;
        }
        return step;
    }

    private KeyNote NoteOfRelease(bool away)
    {
        if (!away) return overdue ? KeyNote.NoTapAfterWaiting : KeyNote.Tap;
        return KeyNote.NoTapAway;
    }

    private KeyStep Fresh(in KeyFrame frame)
    {
        // The order sets priority when several keys go down in one frame: the game's key, then the
        // own key, then the gamepad.
        KeySource pressed = Pick(frame, KeySource.GameKey)
            ?? Pick(frame, KeySource.OwnKey)
            ?? Pick(frame, KeySource.Gamepad)
            ?? KeySource.None;
        if (pressed == KeySource.None) {
            return default;
        }

        state = State.Waiting;
        source = pressed;
        pressedAt = frame.Now;
        lastSeen = frame.Now;
        overdue = false;
        Note = KeyNote.Waiting;
        // No Event yet; the game's key or gamepad button is taken from the game at once so it
        // doesn't use the power while the hold is undecided.
        return new KeyStep { Take = TakenFromGame(pressed), Source = pressed };
    }

    private static KeySource? Pick(in KeyFrame frame, KeySource candidate)
    {
        var key = frame.Of(candidate);
        // Held alone never starts a watch: only a key that went down this frame does.
        return key.Down && key.Ready && key.PressReady ? candidate : null;
    }

    // The game doesn't read the mod's own key, so there is nothing to take from it there; the
    // game's key and the gamepad button are taken.
    private static KeySource TakenFromGame(KeySource pressed) => pressed switch {
        KeySource.OwnKey => KeySource.None,
        _ => pressed,
    };
}
