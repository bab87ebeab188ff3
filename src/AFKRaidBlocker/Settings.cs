/*
 * Holds the mod's configuration entries as static properties and creates them all in one pass.
 * Bind takes a ModuleSettings, reuses its Enabled entry and binds every other entry under the
 * General section, each with a default, a label, an order number and a description. Until Bind has
 * run, every property here is null, so reading an entry or Rules before then throws a
 * NullReferenceException. Rules copies the current values of the entries that decide when a player
 * counts as away into one new object per read.
 */
using BepInEx.Configuration;
using DrareVex.Kit;

namespace AFKRaidBlocker
{
    /// <summary>
    /// The class is static and internal, so the whole assembly shares one set of entries, and the
    /// private setters leave Bind as the only place that fills them.
    /// </summary>
    internal static class Settings
    {
        /// <summary>
        /// This is the upper end of the range AwayAfterMinutes accepts. Raising it widens that
        /// range, and the default of 5 has to stay inside it.
        /// </summary>
        internal const int MostMinutes = 60;
        internal static ConfigEntry<bool> Enabled { get; private set; }
        internal static ConfigEntry<int> AwayAfterMinutes { get; private set; }
        /// <summary>
        /// InputCounts, SeatTiming and HeldOff are properties named like their own enum types, so
        /// inside this class the bare name resolves to the property. That is why Bind spells the
        /// defaults as AFKRaidBlocker.InputCounts.MovementKeysAndMouse and so on, to reach the
        /// enum.
        /// </summary>
        internal static ConfigEntry<InputCounts> InputCounts { get; private set; }
        internal static ConfigEntry<bool> EmotesCount { get; private set; }
        internal static ConfigEntry<string> Emotes { get; private set; }
        internal static ConfigEntry<bool> ChairsCount { get; private set; }
        internal static ConfigEntry<bool> BedsCount { get; private set; }
        internal static ConfigEntry<ShipSeatRule> ShipSeats { get; private set; }
        internal static ConfigEntry<bool> HelmCounts { get; private set; }
        internal static ConfigEntry<bool> SaddleCounts { get; private set; }
        internal static ConfigEntry<SeatTiming> SeatTiming { get; private set; }
        internal static ConfigEntry<HeldOff> HeldOff { get; private set; }
        internal static ConfigEntry<int> NearbyMetres { get; private set; }
        internal static ConfigEntry<bool> ShowIcon { get; private set; }
        internal static ConfigEntry<bool> ShowMessages { get; private set; }
        internal static ConfigEntry<MessagePlace> Message { get; private set; }
        internal static ConfigEntry<bool> ShowMyMark { get; private set; }
        internal static ConfigEntry<bool> SeeMarks { get; private set; }
        internal static ConfigEntry<string> MarkText { get; private set; }
        internal static ConfigEntry<bool> Log { get; private set; }

        /// <summary>
        /// Each read builds a fresh Rules from the entries' values at that moment. A caller that
        /// holds one keeps that snapshot even if the configuration changes later, and reading the
        /// property again picks up the change. Enabled, HeldOff, NearbyMetres and the display
        /// entries aren't copied into it.
        /// </summary>
        internal static Rules Rules
        {
            get
            {
                return new Rules
                {
                    Minutes = AwayAfterMinutes.Value,
                    Input = InputCounts.Value,
                    Emotes = EmotesCount.Value,
                    Chairs = ChairsCount.Value,
                    Beds = BedsCount.Value,
                    ShipSeats = ShipSeats.Value,
                    Helm = HelmCounts.Value,
                    Saddle = SaddleCounts.Value,
                    Timing = SeatTiming.Value
                };
            }
        }

        /// <summary>
        /// This has to run once before anything reads these properties. The order numbers go down
        /// by one, from 25 to 7, in the same order the entries are bound here.
        /// </summary>
        internal static void Bind(ModuleSettings settings)
        {
            Enabled = settings.Enabled;
            // The range 0 to MostMinutes rejects negative minutes. Going by its description, 0
            // turns the timer off and leaves only sitting or lying down.
            AwayAfterMinutes = settings.Bind("General", "AwayAfterMinutes", 5,
                "Away after this many minutes",
                order: 25,
                description: "After this many minutes without moving (and, with the next setting, without a key, the mouse or a gamepad either), you count as away from the keyboard, and raids no longer start on you while nobody near you is playing. 0 for never: then only sitting or lying down makes you away.",
                acceptableValues: new AcceptableValueRange<int>(0, MostMinutes));
            InputCounts = settings.Bind("General", "InputCounts", AFKRaidBlocker.InputCounts.MovementKeysAndMouse,
                "What counts as being there", order: 24,
                description: "Movement, keys and the mouse: pressing a key, a mouse button or a gamepad button, moving the mouse or a stick, or the wheel keeps you there (only while the game's window has the focus; a key left held down counts once, as it's pressed). Movement only: only moving your character does; you can then look around, open the map or type in the console and still go away.");
            EmotesCount = settings.Bind("General", "EmotesCount", true,
                "Sitting or lying down by an emote counts", order: 23,
                description: "On: sitting or lying down by an emote (the Sit key, /sit, /rest or /relax) makes you away, your way of saying you've stepped away. You're back when you stand up.");
            // The emotes are kept as one comma-separated string with a space after each comma, and
            // nothing in this method splits the names or checks them.
            Emotes = settings.Bind("General", "Emotes", "sit, rest, relax",
                "Which emotes count", order: 22,
                description: "The emotes that make you away, by their chat names, separated by commas: sit (sitting on the ground), rest and relax (lying down). An emote counts while you hold its pose: sit until you get up, rest and relax until you get up or a hit knocks you up; kneel can be added too; a short one such as wave would count only while it plays.");
            ChairsCount = settings.Bind("General", "ChairsCount", true,
                "Sitting in a chair counts", order: 21,
                description: "On: sitting in a chair, on a bench, a stool or a throne (any furniture the game seats you on) makes you away, as an emote does. A ship's seats go by \"A ship's seat counts\".");
            // MovedDefault is handed the entry that was just bound, together with false and since:
            // 1, so it has to come after that Bind call. BedsCount gets the same treatment below.
            settings.MovedDefault(ChairsCount, false, since: 1);
            BedsCount = settings.Bind("General", "BedsCount", true,
                "Lying in a bed or on furniture counts", order: 20,
                description: "On: lying in a bed, or on any furniture that lays you down, makes you away, as an emote does.");
            settings.MovedDefault(BedsCount, false, since: 1);
            // Unlike the on and off switches around it, this is a three-way choice that defaults
            // to WhileStill. HelmCounts and SaddleCounts below stay plain switches and default to
            // off.
            ShipSeats = settings.Bind("General", "ShipSeats", ShipSeatRule.WhileStill,
                "A ship's seat counts", order: 19,
                description: "When sitting on a ship's seat (its benches) makes you away. While the ship stands still (the default): once its sail is down and its oars still for a few seconds; while it's moving you count as there, since sitting on a ship that's moving is a crossing, not time away. Always: also while it moves. Never: a ship's seat never makes you away, and while the ship moves you count as there.");
            HelmCounts = settings.Bind("General", "HelmCounts", false,
                "Holding a ship's helm counts", order: 18,
                description: "On: standing at a ship's helm makes you away once the ship has stood still for a few seconds (its sail down, its oars still), as a chair does. Off: the helm never does. Steering a ship that's moving always counts as moving, so the minutes never run out while you sail.");
            SaddleCounts = settings.Bind("General", "SaddleCounts", false,
                "Riding a tame counts", order: 17,
                description: "On: sitting in a tame's saddle makes you away once the tame has stood still for a few seconds, as a chair does. Off: a saddle never does. Riding a tame that's moving always counts as moving.");
            // This defaults to AtOnce. Its description says that with 0 minutes the later choice
            // also acts at once.
            SeatTiming = settings.Bind("General", "SeatTiming", AFKRaidBlocker.SeatTiming.AtOnce,
                "Sitting or lying makes you away", order: 16,
                description: "At once: you're away as soon as you sit or lie down by a way that counts. After the same minutes: only once you've sat or lain there for the minutes above, whatever you press meanwhile (with 0 minutes, at once).");
            HeldOff = settings.Bind("General", "HeldOff", AFKRaidBlocker.HeldOff.RaidsThatNeedABase,
                "What's held off while you're away", order: 15,
                description: "Raids that need a base: the game's raids on a base (trolls, the Fuling army, the Elder's greydwarfs and the rest) don't start on you. Every random event: no random event starts on you, the wolves of the mountains and plains included (they come without a base). A raid already under way goes on.");
            // The default and the upper bound both come from Nearby. The figures 96 and 128 in the
            // description are written into the text and not read from Nearby, so they don't follow
            // a change made there.
            NearbyMetres = settings.Bind("General", "NearbyMetres", Nearby.RaidReach,
                "Someone still playing within (m) lets raids come", order: 14,
                description: "Raids are held off only while everyone near you is away too: while a player who isn't away (or who doesn't have this mod) is within this many meters of you, raids can start on you as usual, and reach them. 96 is a raid's reach. It counts the players your game has loaded around you (at the game's usual simulation distance, everyone within 128 m), and anyone farther who shares their position on the map. 0: held off whoever is near.",
                acceptableValues: new AcceptableValueRange<int>(0, Nearby.MostMetres));
            ShowIcon = settings.Bind("General", "ShowIcon", true,
                "Show the AFK sign", order: 13,
                description: "On: the whole time you're away, a small \"AFK\" sign shows at the top of your screen, over the inventory, chests, the crafting and build menus, the map and every other window, and it goes the moment you're back. It hides while you hide the game's HUD (Ctrl+F3).");
            ShowMessages = settings.Bind("General", "ShowMessages", true,
                "Show the away and back messages", order: 12,
                description: "On: a short line says that raids are held off as you go away, and that they can come again as you come back, where the next setting says. Off: no line.");
            Message = settings.Bind("General", "Message", MessagePlace.Centre,
                "Where the away and back messages show", order: 11,
                description: "Where the line going away and coming back shows: in the middle of the screen, top left, or nowhere.");
            // This defaults to off while SeeMarks below defaults to on, so out of the box a player
            // sees other players' marks but shows none of their own.
            ShowMyMark = settings.Bind("General", "ShowMyMark", false,
                "Others see you're away", order: 10,
                description: "On: while you're away, players who have this mod see a mark beside your name over your head. Players without it see nothing. Off or on, your game tells other players' copies of this mod whether you're away (for \"Someone still playing within\"); this only decides whether the mark shows.");
            SeeMarks = settings.Bind("General", "SeeMarks", true,
                "Show other players' away mark", order: 9,
                description: "On: the mark of a player who is away and lets others see it shows beside their name over their head.");
            // No list of acceptable values limits this entry, so any text, the empty string
            // included, passes this binding.
            MarkText = settings.Bind("General", "MarkText", "AFK",
                "The away mark's text", order: 8,
                description: "What the mark beside a name says, in brackets and gray. Empty for no mark.");
            Log = settings.Bind("General", "Log", false,
                "Write to the log going away and coming back", order: 7,
                description: "On: a line in BepInEx's log each time you go away or come back, and each time a player still playing comes near or leaves while you're away, saying why and what's held off.");
        }

    }
}
