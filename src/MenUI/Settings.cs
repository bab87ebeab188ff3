/*
 * Binds the module's settings through the kit's ModuleSettings and keeps each entry in a static
 * property that MenuFit and FitMath's caller read while fitting the menus. Module.BindSettings
 * calls Bind, and nothing may read these properties before that, since until then each one is
 * null. The order values give each entry its place in the settings menu, from 7 down to 1.
 */
using BepInEx.Configuration;
using DrareVex.Kit;

namespace MenUI
{
    /// <summary>
    /// MenUI settings, shown in the game's own settings menu.
    /// </summary>
    internal static class Settings
    {
        /// <summary>
        /// Only Bind assigns these, through the private setters.
        /// </summary>
        internal static ConfigEntry<bool> Enabled { get; private set; }
        internal static ConfigEntry<bool> InGameMenu { get; private set; }
        internal static ConfigEntry<FitMode> HowToFit { get; private set; }
        internal static ConfigEntry<int> SmallestSize { get; private set; }
        internal static ConfigEntry<int> SpaceBelow { get; private set; }
        internal static ConfigEntry<int> HighestPoint { get; private set; }
        internal static ConfigEntry<bool> ArrowKeysReachAll { get; private set; }
        internal static ConfigEntry<bool> ChestsOpenAtTop { get; private set; }

        internal static void Bind(ModuleSettings settings)
        {
            // Enabled is not bound here. It is taken from the settings object, so it is the switch
            // the kit already made.
            Enabled = settings.Enabled;

            // MenuFit combines this with the mod's on state. Turning it off releases the in-game
            // menu on the next frame, while the main menu keeps being fitted.
            InGameMenu = settings.Bind("General", "InGameMenu", true,
                                       "Also fit the in-game menu (Esc)",
                                       order: 7,
                                       description: "On: the menu Esc opens in game is fitted the same way when its "
                                                    + "buttons reach past the window (other mods add buttons there too), shrunk around its middle. Off: only the "
                                                    + "main menu is fitted.");

            // This is passed to FitMath.Solve as its mode. ShrinkThenMoveUp has no case of its own
            // there, so it takes the default branch: shrink about the anchored point down to the
            // smallest size, and only then move.
            HowToFit = settings.Bind("General", "HowToFit", FitMode.ShrinkThenMoveUp,
                                     "How to fit",
                                     order: 6,
                                     description: "Shrink, then move up (the default): the buttons shrink, their top "
                                                  + "staying where it is, until the last one is on screen or they reach the smallest size; then the list also moves "
                                                  + "up, no higher than the highest point. Move up, then shrink: the list moves up first, then shrinks. Shrink only: "
                                                  + "the list never moves; it shrinks as far as it takes. The in-game menu shrinks around its middle, and moves "
                                                  + "toward the middle of the window when it must. Whatever is chosen, every button ends up on screen.");

            // MenuFit divides this by 100 before FitMath.Solve, which clamps it to 0.05-1, so the
            // range 30 to 100 never reaches that clamp. For example, 70 becomes 0.7. If the
            // anchored point allows only 0.6, the buttons are scaled to min(0.7, room/height)
            // instead and then moved.
            SmallestSize = settings.Bind("General", "SmallestSize", 70,
                                         "Smallest size (%)",
                                         order: 5,
                                         description: "How small the buttons may get, as a percentage of their own size, "
                                                      + "before the list moves up instead (with \"Shrink, then move up\"). If even that can't fit them, they shrink "
                                                      + "further, so no button is ever left off screen.",
                                         acceptableValues: new AcceptableValueRange<int>(30, 100));

            // This is a share of the window's height. At 2, with a window 1000 units tall, the
            // lowest edge sits 20 above the window's bottom. The main menu keeps the gap only
            // below its buttons; the in-game menu keeps it above them too.
            SpaceBelow = settings.Bind("General", "SpaceBelow", 2,
                                       "Space below the last button (% of the window)",
                                       order: 4,
                                       description: "The gap kept between the last button and the bottom of the window, "
                                                    + "as a percentage of the window's height. The in-game menu keeps the same gap above its first button too.",
                                       acceptableValues: new AcceptableValueRange<int>(0, 20));

            // Only the main menu reads this, as max(top, low + room * value / 100), capped at the
            // window's top. With a window 1000 tall starting at 0, the list may rise to 600 unless
            // its top is already higher.
            HighestPoint = settings.Bind("General", "HighestPoint", 60,
                                         "Highest the main menu may reach (% of the window)",
                                         order: 3,
                                         description: "How far up the main menu's list may move, as a percentage of the "
                                                      + "window's height from its bottom: 60 keeps it below the game's logo at most window shapes. A list that "
                                                      + "already starts higher stays where it starts.",
                                         acceptableValues: new AcceptableValueRange<int>(30, 95));

            // This is acted on only while a main menu is shown and GameHooks found the game's
            // button field. Turning it off hands the game's own list back on the next frame.
            ArrowKeysReachAll = settings.Bind("General", "ArrowKeysReachAll", true,
                                              "Arrow keys reach every button",
                                              order: 2,
                                              description: "On: the main menu's up and down arrow keys reach the buttons "
                                                           + "other mods add, in the order they are shown; the game only knows the buttons it had when it started. Off: the "
                                                           + "game's own list. (A gamepad moves between the buttons its own way, which this leaves alone.)");

            ChestsOpenAtTop = settings.Bind("General", "ChestsOpenAtTop", true,
                                            "Chests open at their top row",
                                            order: 1,
                                            description: "On: a chest's window (any container's: a chest, a cart, a ship's "
                                                         + "hold) opens showing its top row, with its scroll bar at the top, every time; a gamepad starts on the top "
                                                         + "row too. Once it's open, scrolling is yours. Off: a chest opens where the last one left the window, as the "
                                                         + "game does, so a chest too tall for the window can open part-way down.");
        }
    }
}
