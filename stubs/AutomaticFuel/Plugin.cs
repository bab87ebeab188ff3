// A plain stand-in for AutomaticFuel, another mod and a rival of Topper-Upper: its plug-in, by the id Topper-Upper looks for, which is
// all the pack reaches of it. Its own feeding isn't run.
using BepInEx;

namespace AutomaticFuel
{
    [BepInPlugin("TastyChickenLegs.AutomaticFuel", "AutomaticFuel", "1.0.0")]
    public class Plugin : BaseUnityPlugin { }
}
