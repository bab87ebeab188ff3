// A plain stand-in for CurrencyPocket, another mod: its plug-in, by the id Portion Control looks for, whose one-click
// split buttons then follow the setting "With CurrencyPocket installed". That is all the pack reaches of it; its own
// coin pocket isn't made.
using BepInEx;

namespace CurrencyPocket
{
    [BepInPlugin("Azumatt.CurrencyPocket", "CurrencyPocket", "1.0.0")]
    public class Plugin : BaseUnityPlugin { }
}
