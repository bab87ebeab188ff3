using System;
using System.Linq;
using BepInEx.Configuration;
using UnityEngine;

namespace StoreStash
{
    /// <summary>
    /// Keyboard shortcuts. Nothing is done while another dialog takes the keyboard, or when no window
    /// wants keys. If several shortcuts are down, the one with the most modifiers wins.
    /// </summary>
    internal static class Keys
    {
        internal enum Which { None, QuickStack, Personal, Mine, Sort, Setup, Tidy, OneStack }

        /// <summary>The key test.</summary>
        internal static Func<KeyboardShortcut, bool> IsPressed = Settings.Pressed;

        /// <summary>Whether a window wants keys at all.</summary>
        internal static Func<bool> TakingKeys = QuickStack.TakesKeys;

        /// <summary>Whether a dialog is taking the keyboard.</summary>
        internal static Func<bool> Asking = () => TrashDialog.IsOpen;

        internal static void Update()
        {
            if (!Module.IsOn) return;

            // Somebody else is taking the keyboard: a pressed key is theirs.
            if (Asking.Invoke()) return;

            Which pressed = Pressed();
            // Pressed is worked out first, but nothing runs unless some window takes keys.
            if (pressed == Which.None || !TakingKeys.Invoke()) return;

            // Setup has no case here: it is found so its keys can win over a shorter shortcut, yet
            // this update runs nothing for it.
            switch (pressed)
            {
                case Which.QuickStack:
                    QuickStack.Ask();
                    break;
                case Which.Personal:
                    QuickStack.Ask(personal: true);
                    break;
                case Which.Mine:
                    Mine.Press();
                    break;
                case Which.Sort:
                    Sorting.KeyPressed();
                    break;
                case Which.Tidy:
                    Tidy.KeyPressed();
                    break;
                case Which.OneStack:
                    OneStack.Press();
                    break;
            }
        }

        /// <summary>The shortcut that is down with the most modifiers; of equals, the one considered first.</summary>
        internal static Which Pressed()
        {
            var best = Which.None;
            int most = -1;

            // Considered first, so it wins ties with any shortcut of the same modifier count.
            if (OneStack.Ready())
                Consider(Settings.OneStackKey.Value, Which.OneStack, ref best, ref most, OneStack.Pointing);

            Consider(Settings.Key.Value, Which.QuickStack, ref best, ref most);
            Consider(Settings.PersonalKey.Value, Which.Personal, ref best, ref most);
            Consider(Settings.MineKey.Value, Which.Mine, ref best, ref most);
            if (Sorting.KeyLive())
                Consider(SortSettings.Key.Value, Which.Sort, ref best, ref most);
            // Set-up's own keys: copying and pasting count as they are while a chest window is open,
            // otherwise their pointing versions count only while a chest is pointed at.
            if (SetupSettings.Active)
            {
                Consider(SetupSettings.Key.Value, Which.Setup, ref best, ref most);

                if (SetupKeys.ChestWindowOpen())
                {
                    Consider(SetupSettings.CopyKey.Value, Which.Setup, ref best, ref most);
                    Consider(SetupSettings.PasteKey.Value, Which.Setup, ref best, ref most);
                }
                else if (!SetupKeys.PointingOff)
                {
                    Consider(SetupSettings.CopyKeyPointing.Value, Which.Setup, ref best, ref most, SetupKeys.PointingAtChest);
                    Consider(SetupSettings.PasteKeyPointing.Value, Which.Setup, ref best, ref most, SetupKeys.PointingAtChest);
                }
            }
            if (OverflowSettings.Active)
                Consider(OverflowSettings.Key.Value, Which.Tidy, ref best, ref most);

            return best;
        }

        private static void Consider(KeyboardShortcut key, Which which, ref Which best, ref int most,
            Func<bool> only = null)
        {
            if (!IsPressed(key)) return;
            // The extra condition is tested only after the key is down, so pointing checks run
            // only on a press.
            if (only != null && !only()) return;

            int modifiers = key.Modifiers.Count();
            // Strictly greater, so on a tie the shortcut considered earlier keeps its place.
            if (modifiers <= most) return;

            best = which;
            most = modifiers;
        }
    }
}
