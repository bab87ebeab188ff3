using System;
using System.Linq;
using BepInEx.Configuration;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.InputSystem.Controls;

namespace PowerWheel;

// Each frame: which key to watch (the settings), whether the mod may act now, and at the key's
// release (tap) or hold what to run. The watch itself is KeyWatch (pure logic, tested with
// sequences): which key is down this frame (the game's, its own, or the gamepad's), the hold,
// the tap.
internal static class Keys
{
    private static readonly KeyWatch Watch = new KeyWatch();

    // The frame's work, run under Module.Guard.
    private static readonly Action Work = DoFrame;

    private static Player player;

    internal static void BeforePlayerUpdate(Player localPlayer)
    {
        player = localPlayer;
        // The finally clears player even if the guarded work throws, so no later call reads a
        // stale character.
        try {
            Module.Guard("reading the power key", Work);
        }
        finally {
            player = null;
        }
    }

    // A new character: anything half caught belongs to no character here.
    internal static void Reset()
    {
        Watch.Reset();
    }

    // Whether the key the wheel opened on is still held, or Unknown when the wheel isn't open on
    // a key or the key can't be read.
    internal static KeyState WheelKey()
    {
        bool? down = Watch.WheelSource switch {
            KeySource.GameKey => Held("GP"),
            KeySource.Gamepad => Held("JoyGP"),
            KeySource.OwnKey => OwnHeld(Settings.OwnKey.Value),
            _ => null,
        };

        return down.HasValue ? (down.Value ? KeyState.Held : KeyState.Released) : KeyState.Unknown;
    }

    private static Player watchedFor;

    private static void DoFrame()
    {
        // A character the mod hasn't watched yet: the watch is reset.
        bool newCharacter = !ReferenceEquals(player, watchedFor);
        // A new character drops any half-watched press, so a tap or open never reaches a player
        // who didn't press.
        if (newCharacter) {
            watchedFor = player;
            Watch.Reset();
        }

        if (KeyLog.On) SayPatchRuns(newCharacter);

        bool useGame = Settings.Key.Value == KeyChoice.GamePowerKey;
        KeyboardShortcut own = Settings.OwnKey.Value;
        bool useOwn = !useGame && own.MainKey != KeyCode.None;
        bool useGamepad = Settings.Gamepad.Value;

        // Runs before the idle shortcut below so the published codes follow the settings every
        // frame, key pressed or not.
        Publish(useGame, useOwn, own);

        // This frame's presses of the watched keys.
        bool gameDownRaw = useGame && ZInput.GetButtonDown("GP");
        bool gamepadDownRaw = useGamepad && ZInput.GetButtonDown("JoyGP");
        bool ownDownRaw = useOwn && OwnDown(own);

        if (KeyLog.On) SayRawPress(useGame, gameDownRaw, useOwn, own, ownDownRaw);

        // Nothing to watch and nothing pressed: the frame's other checks and the log are skipped.
        if (Watch.Idle && !gameDownRaw && !gamepadDownRaw && !ownDownRaw) return;

        bool common = CommonReady();
        KeyFrame frame = new KeyFrame {
            Game = new SourceFrame {
                Down = gameDownRaw,
                Held = useGame && Held("GP").GetValueOrDefault(),
                Ready = common && useGame && Action("GP") != null && !Riding.LeavesGameKey(Action("GP")),
                PressReady = true,
                OpenReady = true,
            },
            Own = new SourceFrame {
                Down = ownDownRaw,
                Held = useOwn && OwnHeld(own).GetValueOrDefault(),
                Ready = common && useOwn && !Failed(own) && !Riding.LeavesOwnKey(own.MainKey),
                PressReady = true,
                OpenReady = true,
            },
            Pad = new SourceFrame {
                Down = gamepadDownRaw,
                Held = useGamepad && Held("JoyGP").GetValueOrDefault(),
                Ready = common && useGamepad && Action("JoyGP") != null,
                PressReady = PadInUse(),
                OpenReady = !ZInput.GetButton("JoyAltKeys"),
            },
            WheelOpen = Wheel.Shows,
            Now = Time.unscaledTime,
            HoldSeconds = Settings.Hold,
        };

        // Read before Step, since Step may Reset the watch and clear its source and press time.
        bool wasIdle = Watch.Idle;
        KeySource was = Watch.Source;
        float heldFor = frame.Now - Watch.PressedAt;
        KeyStep step = Watch.Step(frame);
        if (KeyLog.On) SayStep(frame, step, wasIdle, was, heldFor, useGame, useOwn, useGamepad);
        // The step's Take goes to the game as unpressed, so the game's own handling of the button
        // doesn't fire as well.
        if (step.Take == KeySource.GameKey) ZInput.ResetButtonStatus("GP");
        else if (step.Take == KeySource.Gamepad) ZInput.ResetButtonStatus("JoyGP");

        switch (step.Event) {
            case KeyEvent.Tap:
                // A tap uses the game's own power, with its own refusals, unless the setting
                // says a tap does nothing.
                if (Settings.Tap.Value != TapChoice.UsesPower) break;
                // The player is only set during BeforePlayerUpdate, which is where DoFrame runs.
                player.StartGuardianPower();
                break;
            case KeyEvent.Open:
                bool opened = Wheel.Open(player, out string why);
                KeyLog.Line(opened ? "The wheel opened: " + why : "The wheel didn't open: " + why + ". Nothing more until the key is let go.");
                // Without this the watch would stay in Wheel and wait for a wheel that never
                // opened.
                if (!opened) Watch.OpenFailed();
                break;
        }
    }

    private static void SayPatchRuns(bool newCharacter)
    {
        KeyLog.Safe(() => KeyLog.PatchRuns(newCharacter));
    }

    private static void SayRawPress(bool useGame, bool gameDown, bool useOwn, KeyboardShortcut own, bool ownDown)
    {
        KeyLog.Safe(() => LogRawPress(useGame, gameDown, useOwn, own, ownDown));
    }

    private static void SayStep(KeyFrame frame, KeyStep step, bool wasIdle, KeySource before, float heldFor, bool useGame, bool useOwn, bool usePad)
    {
        KeyLog.Safe(() => Report(in frame, step, wasIdle, before, heldFor, useGame, useOwn, usePad));
    }

    // What the frame meant for the watched key, for the key log: a press left to the game and
    // why, a press being watched, a tap, a dropped press, or the wheel opening.
    private static void Report(in KeyFrame frame, KeyStep step, bool wasIdle, KeySource before, float heldFor, bool useGame, bool useOwn, bool usePad)
    {
        // An idle watch with no new wait means every key down this frame was refused, so each one
        // gets its reasons.
        if (wasIdle && Watch.Note != KeyNote.Waiting) {
            foreach (var source in new[] { KeySource.GameKey, KeySource.OwnKey, KeySource.Gamepad }) {
                if (frame.Of(source).Down) SayBlocked(source, frame.Of(source), useGame, useOwn, usePad);
            }

            return;
        }
        // A press ended this frame leaves the watch Idle, so the key comes from the source read
        // before Step.
        var key = before != KeySource.None ? before : step.Source;
        string name = KeyLog.NameOf(key);
        switch (Watch.Note) {
            case KeyNote.Waiting:
                var pressed = Watch.Source;
                KeyLog.Line(KeyLog.NameOf(pressed) + " went down: waiting " + KeyLog.Seconds(frame.HoldSeconds) + " to tell a tap from a hold" + (pressed == KeySource.OwnKey ? " (the game doesn't read this key)." : " (taken from the game, so it doesn't use the power as you press)."));
                break;
            case KeyNote.Tap:
                KeyLog.Line(name + " let go after " + KeyLog.Seconds(heldFor) + ": a tap, " + (Settings.Tap.Value == TapChoice.UsesPower ? "so it uses the power (the game's own, with its own refusals)." : "which does nothing (\"A tap of the key\" is Nothing)."));
                break;
            case KeyNote.NoTapAway:
                KeyLog.Line(name + " let go, found only after the game had no frame for longer than half a second or the hold (another window had the focus, or a long hitch): no tap.");
                break;
            case KeyNote.NoTapAfterWaiting:
                KeyLog.Line(name + " let go after a hold that waited for LT: no tap.");
                break;
            case KeyNote.Dropped:
                KeyLog.Line(name + ": the press was dropped after " + KeyLog.Seconds(heldFor) + ", with no tap, because: " + KeyLog.Because(WhyNot(before, frame.Of(before), useGame, useOwn, usePad)) + ".");
                break;
            case KeyNote.WaitsForLT:
                KeyLog.Line(name + " held " + KeyLog.Seconds(heldFor) + ": the wheel waits until LT is let go.");
                break;
            case KeyNote.Open:
                KeyLog.Line(name + " held " + KeyLog.Seconds(heldFor) + ": opening the wheel.");
                break;
            case KeyNote.ClosedKeyHeld:
                KeyLog.Line("The wheel closed with " + KeyLog.NameInSentence(key) + " still held: nothing more until it's let go.");
                break;
        }
    }

    private static void SayBlocked(KeySource source, in SourceFrame view, bool useGame, bool useOwn, bool usePad)
    {
        KeyLog.Line(KeyLog.NameOf(source) + " went down; left to the game, because: " + KeyLog.Because(WhyNot(source, view, useGame, useOwn, usePad)) + ".");
    }

    private static System.Collections.Generic.List<string> WhyNot(KeySource source, SourceFrame view, bool useGame, bool useOwn, bool usePad)
    {
        var reasons = new System.Collections.Generic.List<string>();
        switch (source) {
            case KeySource.GameKey:
                if (!useGame) reasons.Add("\"Key\" is OwnKey");
                else if (Action("GP") == null) reasons.Add("the game has no power button");
                else if (Riding.LeavesGameKey(Action("GP"))) reasons.Add("House Trained's riding keys take it here (at a saddle, or while riding)");
                break;
            case KeySource.OwnKey:
                if (!useOwn) reasons.Add(Settings.Key.Value == KeyChoice.GamePowerKey ? "\"Key\" is GamePowerKey" : "no key is set in \"Own key\"");
                else if (Failed(Settings.OwnKey.Value)) reasons.Add("the key in \"Own key\" can't be read");
                else if (Riding.LeavesOwnKey(Settings.OwnKey.Value.MainKey)) reasons.Add("House Trained's riding keys take it here (at a saddle, or while riding)");
                break;
            case KeySource.Gamepad:
                if (!usePad) reasons.Add("\"Gamepad\" is off");
                else if (Action("JoyGP") == null) reasons.Add("the game has no gamepad power button");
                else if (view.Down && !view.PressReady) reasons.Add("no gamepad in use, a layout other than the classic one, or LT held as it was pressed");
                break;
        }
        if (!Application.isFocused) reasons.Add("the game window doesn't have the focus");
        if (!GameHooks.TakesInput(player)) reasons.Add("the game isn't taking your input (a window, the map, chat or the console is open, or you're dead, teleporting or in a cutscene)");
        if (Hud.InRadial()) reasons.Add("a wheel is open");
        if (Hud.IsPieceSelectionVisible()) reasons.Add("the build menu is open");
        if (player.InPlaceMode()) reasons.Add("a hammer, hoe, cultivator or other build tool is in your hand (the key stays the game's there)");
        var missing = Wheel.MissingPart();
        if (missing != null) reasons.Add("the game's wheel isn't there yet (" + missing + " is missing)");
        return reasons;
    }

    // One gate for every key: focus, the game taking input, no radial or build menu, no build
    // tool in hand, and a wheel that can open.
    private static bool CommonReady()
    {
        return Application.isFocused
            && GameHooks.TakesInput(player)
            && !Hud.InRadial()
            && !Hud.IsPieceSelectionVisible()
            && !player.InPlaceMode()
            && Wheel.CanOpen;
    }

    // A gamepad press may be taken only with the classic layout, a gamepad in use, and AltKeys
    // (LT) not held.
    private static bool PadInUse()
    {
        // The same AltKeys check as OpenReady: LT held at the press refuses it, LT held later only
        // delays the wheel.
        return ZInput.InputLayout == InputLayout.Default && ZInput.IsGamepadActive() && !ZInput.GetButton("JoyAltKeys");
    }

    // The game's input action for a button, or null when the game has no such button. A missing
    // "GP" is warned about once.
    private static InputAction Action(string button)
    {
        var action = ZInput.instance?.GetButtonDef(button)?.ButtonAction;
        // Only "GP" warns, and only once, as this is read every frame.
        if (action == null && button == "GP" && !saidNoButton) {
            saidNoButton = true;
            Module.Log.LogWarning("The game has no \"" + button + "\" button, so F can't open the wheel; \"Own key\" still can (the setting \"Key\").");
        }
        return action;
    }

    private static bool saidNoButton;

    private static bool? Held(string button)
    {
        var action = Action(button);
        return action == null ? null : action.IsPressed();
    }

    // Whether the mod's own key went down this frame with all its modifiers held; false if the
    // key can't be read, which is reported once.
    private static bool OwnDown(KeyboardShortcut key)
    {
        if (Failed(key)) return false;
        try {
            return ZInput.GetKeyDown(key.MainKey, false) && key.Modifiers.All(modifier => ZInput.GetKey(modifier, false));
        }
        catch (Exception error) {
            Fail(key, error);
            return false;
        }
    }

    // Whether the mod's own main key is held now, or null when none is set or it can't be read.
    private static bool? OwnHeld(KeyboardShortcut key)
    {
        if (key.MainKey == KeyCode.None || Failed(key)) return null;
        try {
            return ZInput.GetKey(key.MainKey, false);
        }
        catch (Exception error) {
            Fail(key, error);
            return null;
        }
    }

    /// <summary>
    /// A failure marks only that exact shortcut; changing the setting makes the key readable again.
    /// </summary>
    private static bool Failed(KeyboardShortcut key) => ownFailed && key.Equals(failedKey);

    private static bool ownFailed;
    private static KeyboardShortcut failedKey;

    private static void Fail(KeyboardShortcut key, Exception error)
    {
        ownFailed = true;
        failedKey = key;
        Module.Log.LogWarning("The key " + key + " in \"Own key\" can't be read (" + error.Message + "); it does nothing until it's changed.");
    }

    // Publishes the watched keys' codes: the first two keys bound to the game's power button and
    // the mod's own main key.
    private static void Publish(bool useGame, bool useOwn, KeyboardShortcut own)
    {
        int game = 0, second = 0;
        var action = useGame ? ZInput.instance?.GetButtonDef("GP")?.ButtonAction : null;
        if (action != null) {
            // Keeps the first key code and the first different one after it; non-keyboard controls
            // are skipped.
            foreach (var control in action.controls) {
                if (control is KeyControl key) {
                    int code = CodeOf(key.keyCode);
                    if (game == 0) game = code;
                    else if (second == 0 && code != game) second = code;
                }
            }
        }

        // Zero stands for no key in each slot, here as in CodeOf.
        Watches.Fill(Watches.Published(), Time.frameCount, game, second, useOwn ? (int)own.MainKey : 0);
    }

    private static readonly System.Collections.Generic.Dictionary<Key, int> CodeOfKey = new();

    private static int CodeOf(Key key)
    {
        // A TryGetValue, not a getter: 0 is no key (TARGET_NONE), so a stored 0 wouldn't be told apart.
        if (!CodeOfKey.TryGetValue(key, out int code)) {
            // The name's constant, or 0 (TARGET_NONE) for a key the target's keycodes don't name.
            string name = Watches.KeyCodeName(key.ToString());
            code = name != null && Enum.TryParse(name, true, out KeyCode got) ? (int)got : 0;
            CodeOfKey[key] = code;
        }

        return code;
    }

    // The game's power key as the log names it: its first binding's path.
    internal static string GamePowerKeyPath()
    {
        var action = ZInput.instance?.GetButtonDef("GP")?.ButtonAction;
        if (action == null) return "the game has no such button";
        // Only the first binding is named, even with several bound.
        var path = action.bindings.Count > 0 ? action.bindings[0].effectivePath : null;
        return string.IsNullOrEmpty(path) ? "not bound" : path;
    }

    // Says whether the device reports the key going down, next to what the game or the mod
    // reads for it.
    private static void LogRawPress(bool useGame, bool gameDown, bool useOwn, KeyboardShortcut own, bool ownDown)
    {
        if (useGame) {
            var action = Action("GP");
            bool rawDown = action != null && action.WasPressedThisFrame();
            if (rawDown || gameDown) {
                KeyLog.Line((rawDown ? "The key " + GamePowerKeyPath() + " went down" : "The key didn't go down in this frame") + "; the game's power button " + (gameDown ? "reports a press" : "reports no press (yet)") + ".");
            }
        }

        if (useOwn) {
            bool rawDown = KeyboardDown(own.MainKey, out string keyName);
            if (rawDown || ownDown) {
                KeyLog.Line("Its own key " + own + ": the keyboard's " + keyName + " " + (rawDown ? "went down" : "didn't go down") + "; the mod reads " + (ownDown ? "a press" : "no press") + (own.Modifiers.Any() ? " (with " + String.Join(" + ", own.Modifiers) + " needed held: " + (own.Modifiers.All(m => ZInput.GetKey(m, false)) ? "held" : "not all held") + ")" : string.Empty) + ".");
            }
        }
    }

    // Whether the keyboard device reports the key going down this frame.
    private static bool KeyboardDown(KeyCode code, out string keyName)
    {
        keyName = code.ToString();
        var device = Keyboard.current;
        if (device == null) {
            keyName += " (no keyboard found)";
            return false;
        }

        // The KeyCode name must parse as an Input System Key; Key.None counts as no match.
        if (!Enum.TryParse(code.ToString(), true, out Key key) || key == Key.None) {
            keyName += " (no keyboard key of that name)";
            return false;
        }

        keyName = key.ToString();
        return device[key].wasPressedThisFrame;
    }
}
