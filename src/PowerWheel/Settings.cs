/*
 * Holds the wheel's settings as BepInEx config entries, each made once by Bind from the kit's
 * ModuleSettings and read elsewhere through these static properties. Bind has to run before
 * anything reads them: until then every property is null, so even Hold would throw a
 * NullReferenceException. The choice types are the ones PowerRules takes. WhichPowers and Earned
 * decide what is shown, pickable or locked, LockedLook decides whether a locked power is hidden,
 * and the three click settings give OutcomeOf its outcome. Hold is the one derived value: the hold
 * time kept within fixed bounds.
 */
using BepInEx.Configuration;
using DrareVex.Kit;
using UnityEngine;

namespace PowerWheel;

// The wheel's entries in the settings file.
internal static class Settings
{
    internal static ConfigEntry<bool> Enabled { get; private set; }

    /// <summary>
    /// Picks what opens the wheel; OwnKey only matters when this is set to OwnKey.
    /// </summary>
    internal static ConfigEntry<KeyChoice> Key { get; private set; }

    /// <summary>
    /// Its default of KeyCode.None means there is no own key until one is chosen.
    /// </summary>
    internal static ConfigEntry<BepInEx.Configuration.KeyboardShortcut> OwnKey { get; private set; }

    /// <summary>
    /// The raw value as stored; callers that want the hold time read Hold, which clamps it.
    /// </summary>
    internal static ConfigEntry<float> HoldSeconds { get; private set; }

    internal static ConfigEntry<TapChoice> Tap { get; private set; }

    /// <summary>
    /// These three are what PowerRules.OutcomeOf turns into an outcome. With the defaults, a
    /// release gives Pick, a left click gives Pick (any value but PicksAndUses does), and a right
    /// click gives Nothing.
    /// </summary>
    internal static ConfigEntry<LetGoChoice> LetGo { get; private set; }
    internal static ConfigEntry<LeftClickChoice> LeftClick { get; private set; }
    internal static ConfigEntry<RightClickChoice> RightClick { get; private set; }
    internal static ConfigEntry<NamesChoice> Names { get; private set; }
    /// <summary>
    /// Works with Earned through PowerRules.Shown and Pickable. Under EarnedOnly an unearned power
    /// isn't shown at all, under AllAnyPickable every power can be picked, and under the default
    /// AllUnearnedLocked an unearned power is shown but Locked.
    /// </summary>
    internal static ConfigEntry<ShowChoice> WhichPowers { get; private set; }
    /// <summary>
    /// In PowerRules.Earned the current power always counts. TrophyAtStone accepts a trophy seen on
    /// the stone or the power taken there, and Either falls to Earned's default branch: taken at
    /// the stone, or a boss known to be beaten.
    /// </summary>
    internal static ConfigEntry<EarnedChoice> Earned { get; private set; }

    // What an unearned icon looks like: a padlock in its place, or the icon dimmed with a padlock at its corner.
    internal static ConfigEntry<LockedLookChoice> LockedLook { get; private set; }

    /// <summary>
    /// With this off and the power cooling down, PowerRules.Decide answers CoolingDown for an
    /// earned power that isn't current; with it on, the same pick is Picked.
    /// </summary>
    internal static ConfigEntry<bool> PickWhileCooling { get; private set; }
    /// <summary>
    /// Off makes PowerRules.Subtitle return an empty string for an unlocked power, while a locked
    /// one still reads Locked.
    /// </summary>
    internal static ConfigEntry<bool> ShowCooldown { get; private set; }
    internal static ConfigEntry<bool> ShowWhatItDoes { get; private set; }

    internal static ConfigEntry<bool> MarkCurrent { get; private set; }
    internal static ConfigEntry<CursorChoice> CursorStarts { get; private set; }
    internal static ConfigEntry<MessageChoice> Message { get; private set; }
    internal static ConfigEntry<bool> Gamepad { get; private set; }
    internal static ConfigEntry<bool> LogKeys { get; private set; }

    /// <summary>
    /// Binds every entry under the General section, with order values that run down from 41 to 23
    /// in the order the entries are listed.
    /// </summary>
    internal static void Bind(ModuleSettings settings)
    {
        // Enabled is not bound here; the entry ModuleSettings already holds is kept as it is.
        Enabled = settings.Enabled;
        Key = settings.Bind("General", "Key", KeyChoice.GamePowerKey,
            "Key",
            order: 41,
            description: "GamePowerKey: the game's \"Forsaken power\" key, F unless you rebound it in the"
                         + " game's controls (a rebind carries over). Tap it to use your power, hold it for the"
                         + " wheel. OwnKey: the key in \"Own key\" opens the wheel instead, and F works exactly"
                         + " as in the game.");

        OwnKey = settings.Bind("General", "OwnKey", new BepInEx.Configuration.KeyboardShortcut(KeyCode.None),
            "Own key",
            order: 40,
            description: "The key that opens the wheel when \"Key\" is OwnKey (none at first). Choose one"
                         + " the game doesn't use: W, A, S, D, E, R, Q, C, X, F, V, G, T, M, Tab, Space,"
                         + " Enter, F5, 1 to 8, Left Shift and Left Ctrl are the game's own. A tap of it does"
                         + " what \"A tap of the key\" says.");

        // Passes the same bounds as Hold's clamp as the acceptable range, and gives its
        // description positionally rather than by name.
        HoldSeconds = settings.Bind("General", "HoldSeconds", 0.33f,
            "How long is a hold (seconds)",
            order: 39,
            "How long the key must be held for the wheel; let go sooner and it's a tap. 0.33 is the game's"
            + " own hold for its gamepad's wheel. With \"A tap of the key\" at UsesPower, a tap uses your"
            + " power when you let go, rather than as you press.",
            new AcceptableValueRange<float>(ShortestHold, LongestHold));

        Tap = settings.Bind("General", "Tap", TapChoice.UsesPower,
            "A tap of the key",
            order: 38,
            description: "UsesPower: a tap uses your forsaken power, as F does in the game. Nothing: the key"
                         + " only opens the wheel.");

        // Closes is the case that falls to OutcomeOf's default branch for a release, so it yields
        // Nothing.
        LetGo = settings.Bind("General", "LetGo", LetGoChoice.Picks,
            "Letting go of the key",
            order: 37,
            description: "With the wheel open. Picks: the power under the pointer becomes yours. PicksAndUses:"
                         + " it becomes yours and is used at once. Closes: the wheel closes without a change; click"
                         + " a power while still holding the key to pick it. Letting go on the power you already"
                         + " have, in the middle of the wheel, or without moving the mouse never changes or"
                         + " uses anything, with any of the three: holding the key just to look is safe"
                         + " (a tap does what \"A tap of the key\" says).");

        LeftClick = settings.Bind("General", "LeftClick", LeftClickChoice.Picks,
            "Left click",
            order: 36,
            description: "With the wheel open. Picks: the power clicked becomes yours. PicksAndUses: it"
                         + " becomes yours and is used at once. The gamepad's confirm button does the same.");

        RightClick = settings.Bind("General", "RightClick", RightClickChoice.Closes,
            "Right click",
            order: 35,
            description: "With the wheel open. Closes: the wheel closes without a change, as in the game's"
                         + " own wheel. PicksAndUses: the power under the pointer becomes yours and is used"
                         + " at once. Escape always closes without a change.");

        Names = settings.Bind("General", "Names", NamesChoice.OnHover,
            "Names",
            order: 34,
            description: "OnHover: a power's name shows in the middle of the wheel while the pointer is on it."
                         + " Always: under every icon as well.");

        WhichPowers = settings.Bind("General", "WhichPowers", ShowChoice.AllUnearnedLocked,
            "Which powers show",
            order: 33,
            description: "AllUnearnedLocked: every forsaken power; those you haven't earned are locked (how"
                         + " they look: \"How a locked power looks\") and can't be picked. EarnedOnly:"
                         + " only the powers you have earned. AllAnyPickable: every power, and any can be"
                         + " picked; the game then counts a power picked as yours for good, as if"
                         + " taken at its stone.");

        // PadlockOnly is the only look under which PowerRules.Hidden counts a locked power as
        // hidden; DimmedWithPadlock leaves it shown with its name.
        LockedLook = settings.Bind("General", "LockedLook", LockedLookChoice.PadlockOnly,
            "How a locked power looks",
            order: 32,
            description: "PadlockOnly: a padlock in its place, with no boss icon and no name; the middle of"
                         + " the wheel says \"Locked\" and why. DimmedWithPadlock: its icon dimmed with a"
                         + " small padlock at its corner, and its name.");

        // Under BossBeatenInWorld, a power whose name PowerRules.BossKeyOf doesn't know has no
        // boss key, so no boss fact can be looked up for it. Earned then falls back on
        // taken-at-stone, as the description says.
        Earned = settings.Bind("General", "Earned", EarnedChoice.TrophyAtStone,
            "What counts as earned",
            order: 31,
            description: "TrophyAtStone: its boss's trophy is on its sacrificial stone in this world, whoever"
                         + " placed it; the game keeps no record of that away from the stones, so the mod remembers"
                         + " each stone it has seen with its trophy (on your character, for each world), and a"
                         + " power you took at its stone counts too. TakenAtStone: you took the power"
                         + " at its stone with this character (the game's own record, kept on the character, so it"
                         + " counts in every world). BossBeatenInWorld: its boss has been beaten in this"
                         + " world. Either: taken at its stone or its boss beaten. The power you have"
                         + " always counts. Under BossBeatenInWorld, Either or TrophyAtStone, a power you pick"
                         + " that you never took at its stone becomes this character's own for good, as if taken"
                         + " there (the game records every power picked), and stays so whatever this setting says"
                         + " later. Another mod's power, whose boss isn't known, counts under"
                         + " BossBeatenInWorld once taken at its stone.");
        settings.MovedDefault(Earned, EarnedChoice.TakenAtStone, 1);

        // Decide checks cooling only after the current and locked checks, so a locked power
        // answers Locked even while cooling.
        PickWhileCooling = settings.Bind("General", "PickWhileCooling", true,
            "Picking while it cools down",
            order: 30,
            description: "On: you can switch powers while your power cools down; the new one waits for the"
                         + " same time (one timer for every power, as at the stones). Off: the wheel won't"
                         + " switch until your power is ready.");

        // The Ready and time-left words come from Subtitle, which picks the time-left text only
        // while the cooldown is above zero.
        ShowCooldown = settings.Bind("General", "ShowCooldown", true,
            "Show the cooldown",
            order: 29,
            description: "On: \"Ready\", or the time left, under the name in the middle of the wheel.");

        ShowWhatItDoes = settings.Bind("General", "ShowWhatItDoes", false,
            "Show what it does",
            order: 28,
            description: "On: beside the wheel, what the power under the pointer does, as its stone tells it.");

        MarkCurrent = settings.Bind("General", "MarkCurrent", true,
            "Mark the power you have",
            order: 27,
            description: "On: the power you have is marked in the wheel the way the game's own wheel marks the"
                         + " hammer in your hand.");

        CursorStarts = settings.Bind("General", "CursorStarts", CursorChoice.OnCurrentPower,
            "Pointer starts",
            order: 26,
            description: "OnCurrentPower: the mouse pointer starts on the power you have."
                         + " InTheCentre: in the middle of the wheel. Either way, letting go without moving"
                         + " the mouse keeps the power you have and never uses it.");

        Message = settings.Bind("General", "Message", MessageChoice.Centre,
            "Message",
            order: 25,
            description: "Where a message says which power you picked, or why a power can't be picked: Centre,"
                         + " TopLeft (with the power's icon, except for a power shown as a padlock)"
                         + " or None.");

        Gamepad = settings.Bind("General", "Gamepad", true,
            "Gamepad: hold the power button",
            order: 24,
            description: "On: with a gamepad in the classic layout, hold D-pad down for the wheel and aim"
                         + " with the right stick; let go of D-pad down while the stick still points at a"
                         + " power (a stick at rest picks nothing), or press RT. A tap does what \"A tap of"
                         + " the key\" says. The wheel waits while LT is held. Off: the gamepad's power"
                         + " button works as in the game. In the other layouts the power stays on both"
                         + " sticks pressed together, as in the game.");

        LogKeys = settings.Bind("General", "LogKeys", false,
            "Write what it sees of the key to the log",
            order: 23,
            description: "For troubleshooting: a line in BepInEx\\LogOutput.log each time the key goes down,"
                         + " is held long enough or is let go, saying what the mod made of it: a tap, the wheel"
                         + " opening, or why it left the key to the game or didn't open the wheel. Off: no lines.");
    }

    // The bounds on a hold: Hold never reads past them whatever the
    // settings file says.
    internal const float ShortestHold = 0.15F;
    /// <summary>
    /// With these bounds, Hold reads 0.15 for a file value of 0.05 and 1.0 for 2.5, while the
    /// default 0.33 passes unchanged.
    /// </summary>
    internal const float LongestHold = 1.0F;

    /// <summary>
    /// Clamps on every read, so a value set out of range while the game runs still lands within the
    /// bounds.
    /// </summary>
    internal static float Hold => Mathf.Clamp(HoldSeconds.Value, ShortestHold, LongestHold);
}
