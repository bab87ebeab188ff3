using System;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.InputSystem.Controls;

namespace AFKRaidBlocker
{
    /// <summary>
    /// Whether you touched anything this frame: a key, a mouse button, the wheel, enough mouse movement,
    /// or a gamepad button, trigger, stick or dpad. The devices are read directly through the input system.
    /// </summary>
    internal static class InputSeen
    {
        /// <summary>
        /// How far the mouse has to travel, added up within about a second, before it counts as used, so
        /// small drift is ignored.
        /// </summary>
        internal const float MouseTravel = 60f;

        /// <summary>
        /// Once set, input is never read again this session and only movement counts as being
        /// there.
        /// </summary>
        private static bool broken;
        private static Vector2 travel;
        private static double travelSince;

        /// <param name="now">The current time in seconds.</param>
        internal static bool ThisFrame(double now)
        {
            // Nothing counts while the game window isn't focused.
            if (broken || !Application.isFocused)
            {
                // The sum is dropped while unfocused so movement from before losing focus cannot
                // add to movement after it.
                travel = Vector2.zero;
                return false;
            }
            try
            {
                // Stops at the first device that shows use, so later devices are not read that
                // frame.
                return KeyPressed() || MouseUsed(now) || AnyGamepad();
            }
            catch (Exception ex)
            {
                broken = true;
                Module.Log.LogWarning("Can't read the keys and the mouse, so from now on only movement keeps you"
                    + " there this session. " + ex.GetType().Name + ": " + ex.Message);
                return false;
            }
        }

        /// <summary>Any keyboard key that went down this frame.</summary>
        private static bool KeyPressed()
        {
            Keyboard keyboard = Keyboard.current;
            if (keyboard == null) return false;
            foreach (KeyControl key in keyboard.allKeys)
                if (key != null && key.wasPressedThisFrame) return true;
            return false;
        }

        /// <summary>A mouse button pressed this frame, the wheel turned, or enough mouse travel.</summary>
        private static bool MouseUsed(double now)
        {
            Mouse mouse = Mouse.current;
            if (mouse == null) return false;
            if (Pressed(mouse.leftButton) || Pressed(mouse.rightButton) || Pressed(mouse.middleButton)
                || Pressed(mouse.forwardButton) || Pressed(mouse.backButton) || mouse.scroll.ReadValue() != Vector2.zero)
                return true;

            Vector2 delta = mouse.delta.ReadValue();
            return Travelled(ref travel, ref travelSince, delta, now);
        }

        /// <summary>Adds the movement up and says whether the sum has reached <see cref="MouseTravel"/>. The sum
        /// starts over once more than a second has passed since it last started, and whenever it has tripped.</summary>
        internal static bool Travelled(ref Vector2 sum, ref double since, Vector2 delta, double now)
        {
            // A window starts when the last one is over a second old: e.g. 40 units at t=0.0, then
            // 30 at t=1.2 restarts at 30 and does not trip.
            if (now - since > 1.0)
            {
                sum = Vector2.zero;
                since = now;
            }
            sum += delta;
            // Compared as straight-line length, so 36 across and 48 down (length 60) trips it.
            if (sum.magnitude < MouseTravel) return false;

            // Cleared after tripping so one long sweep counts again only after another 60 units of
            // travel.
            sum = Vector2.zero;
            since = now;
            return true;
        }

        private static bool AnyGamepad()
        {
            foreach (Gamepad gamepad in Gamepad.all)
                if (gamepad != null && GamepadUsed(gamepad)) return true;
            return false;
        }

        /// <summary>Any of a pad's buttons, triggers, stick clicks, start and select pressed this frame, or its
        /// sticks or dpad pushed in a direction this frame.</summary>
        private static bool GamepadUsed(Gamepad pad)
        {
            return Pressed(pad.buttonSouth) || Pressed(pad.buttonEast) || Pressed(pad.buttonWest) || Pressed(pad.buttonNorth)
                || Pressed(pad.leftShoulder) || Pressed(pad.rightShoulder)
                || Pressed(pad.leftTrigger) || Pressed(pad.rightTrigger)
                || Pressed(pad.startButton) || Pressed(pad.selectButton)
                || Pressed(pad.leftStickButton) || Pressed(pad.rightStickButton)
                || Turned(pad.dpad) || Turned(pad.leftStick) || Turned(pad.rightStick);
        }

        /// <summary>Whether a <see cref="StickControl"/> or <see cref="DpadControl"/> was pushed up, down, left or
        /// right this frame; any other control counts as not turned.</summary>
        private static bool Turned(Vector2Control stick)
        {
            // Uses direction presses rather than the vector value, so a stick held steady over
            // many frames counts only on the frame it is pushed.
            if (stick is StickControl s) return Pressed(s.up) || Pressed(s.down) || Pressed(s.left) || Pressed(s.right);
            if (stick is DpadControl d) return Pressed(d.up) || Pressed(d.down) || Pressed(d.left) || Pressed(d.right);
            return false;
        }

        private static bool Pressed(ButtonControl button) => button != null && button.wasPressedThisFrame;
    }
}
