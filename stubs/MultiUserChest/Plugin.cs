// A plain stand-in for the MultiUserChest mod (it lets two players have one chest open, each with a copy), what the
// pack reaches of it: its plug-in, by which Store Stash knows it is installed and leaves chests unsorted.
using BepInEx;

namespace MultiUserChest
{
    [BepInPlugin(Guid, "MultiUserChest", "1.0.0")]
    public class Plugin : BaseUnityPlugin
    {
        public const string Guid = "com.maxsch.valheim.MultiUserChest";
    }
}
