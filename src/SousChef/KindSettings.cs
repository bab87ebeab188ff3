/*
 * Holds a set of bound configuration entries together: a hover switch, an eject mode, a
 * burned-food choice, a slot count and two smoke switches.
 */
using BepInEx.Configuration;
using DrareVex.Kit;
using DrareVex.ListPicker;
using UnityEngine;

namespace SousChef
{
    internal sealed class KindSettings
    {
        internal ConfigEntry<bool> Hover;
        internal ConfigEntry<EjectMode> Eject;
        internal ConfigEntry<BurnedFood> Burned;
        internal ConfigEntry<int> Slots;
        internal ConfigEntry<bool> Chimney;
        internal ConfigEntry<bool> FoodSmoke;
    }
}
