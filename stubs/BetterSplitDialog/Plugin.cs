// A plain stand-in for BetterSplitDialog, another mod and a rival of Portion Control: its plug-in, by the id Portion Control looks for, which is
// all the pack reaches of it. Its own split window buttons aren't made.
using BepInEx;

namespace BetterSplitDialog
{
    [BepInPlugin("Turbero.BetterSplitDialog", "BetterSplitDialog", "1.0.0")]
    public class Plugin : BaseUnityPlugin { }
}
