// A plain stand-in for ExtraSlots, another mod and a rival of Outfitter: its plug-in, by the id Outfitter looks for, which is
// all the pack reaches of it. Its own slots aren't made.
using BepInEx;

namespace ExtraSlots
{
    [BepInPlugin("shudnal.ExtraSlots", "ExtraSlots", "1.0.0")]
    public class Plugin : BaseUnityPlugin { }
}
