using System.Collections.Generic;
using System.Linq;

namespace PowerWheel;

// "Log the key the power is bound to": a read-only look at what the game receives versus what
// the mod reads. Off by default. Safe keeps a failure of the writing itself away from the mod:
// the log turns itself off for the session instead.
internal static class KeyLog
{
    private static bool wasOn;
    private static bool broken;
    private static string lastWatching;
    private static bool sayPatchRuns;

    internal static bool On => !broken && Settings.LogKeys != null && Settings.LogKeys.Value;

    // A log line, headed with the frame count.
    internal static void Line(string text)
    {
        if (!On) return;
        Module.Log.LogInfo("[frame " + UnityEngine.Time.frameCount + "] " + text);
    }

    // Runs work of this log's writing, saying once if it fails, and turning the log off for the
    // session so one broken path doesn't repeat itself.
    internal static void Safe(System.Action work)
    {
        if (!On) return;
        try {
            work();
        } catch (System.Exception error) {
            // Set before the warning so On turns false even if the warning itself throws.
            broken = true;

            try {
                Module.Log.LogWarning("The key log stopped after an error of its own; the mod works on without it.\n" + error);
            } catch (System.Exception) {
            }
        }
    }

    // Notes when the log turns on, and when the watched settings change while it's on.
    internal static void Follow()
    {
        bool on = On;
        if (!on) {
            wasOn = false;
            return;
        }

        // Wrapped in Safe, yet wasOn below still updates if it fails, so the opening line isn't
        // retried every frame.
        Safe(() => {
            string watching = Watching();
            if (!wasOn) {
                Line("The key log is on. " + watching + " " + PatchCheck.Listed() + (Module.IsOn
                    ? " The next line says that the mod sees your character's frames; if it never comes, its patch on Player.Update isn't running."
                    : " The mod is switched off (Enabled), so it watches nothing."));
                // Asks PatchRuns to confirm the patch once on the next frame it sees.
                sayPatchRuns = true;
            } else if (watching != lastWatching) {
                Line("Its settings changed. " + watching);
            }

            lastWatching = watching;
        });
        wasOn = on;
    }

    // Says that the patch runs, once after the log turned on and for each character new to it.
    internal static void PatchRuns(bool newCharacter)
    {
        // A new character is reported even without a fresh log turn-on.
        if (!sayPatchRuns && !newCharacter) return;
        sayPatchRuns = false;
        Line("It sees your character's frames (its patch on Player.Update runs" + (newCharacter ? ", for a character new to it" : string.Empty) + "). " + Watching());
    }

    internal static string Watching()
    {
        string key = Settings.Key.Value == KeyChoice.GamePowerKey
            ? "Key: the game's power key (" + Keys.GamePowerKeyPath() + ")"
            : "Key: its own key (" + (Settings.OwnKey.Value.MainKey == UnityEngine.KeyCode.None ? "none set" : Settings.OwnKey.Value.ToString()) + ")";
        return key + "; a hold is " + Seconds(Settings.Hold) + "; a tap " + (Settings.Tap.Value == TapChoice.UsesPower ? "uses the power" : "does nothing") + "; "
            + "the gamepad's power button " + (Settings.Gamepad.Value ? "is watched" : "is the game's") + ".";
    }

    internal static string NameOf(KeySource source)
    {
        string name = NameInSentence(source);
        // Assumes NameInSentence never returns an empty string, which holds for every case it has.
        return char.ToUpperInvariant(name[0]) + name.Substring(1);
    }

    internal static string NameInSentence(KeySource source) => source switch {
        KeySource.GameKey => "the game's power key (" + Keys.GamePowerKeyPath() + ")",
        KeySource.OwnKey => "its own key (" + Settings.OwnKey.Value + ")",
        KeySource.Gamepad => "the gamepad's power button",
        _ => "the key",
    };

    internal static string Seconds(float seconds) => seconds.ToString("0.00") + " s";

    // What a frame's reasons join to in a line (empty: no reason found and the frame numbers may
    // tell more).
    internal static string Because(List<string> reasons) =>
        reasons.Count > 0 ? string.Join("; ", reasons) : "no reason found (the frame numbers may tell more)";
}
