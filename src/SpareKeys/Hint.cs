/*
 * Holds one key hint with its source setting, Combo, words and display flags.
 */
using System.Linq;

namespace SpareKeys
{
    internal sealed class Hint
    {
        internal string Module;
        internal string Setting;

        internal Combo Combo;
        internal string Words;
        internal int Order;
        internal bool Anywhere;
        internal bool Heading;
        internal bool More;

        internal string Keys => Combo.Text;

        /// <summary>
        /// True only when the combo is set and the main key and each modifier are catalog keys
        /// marked as gamepad; an unknown key makes it false.
        /// </summary>
        internal bool OnGamepad => !Combo.IsNone
            && KeyCatalog.Get(Combo.Main)?.IsGamepad == true
            && Combo.Mods.All(mod => KeyCatalog.Get(mod)?.IsGamepad == true);
    }
}
