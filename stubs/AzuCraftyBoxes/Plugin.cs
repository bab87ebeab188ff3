// A plain stand-in for the AzuCraftyBoxes mod, another mod that crafts and builds from nearby chests: what the pack
// reaches of it is its plug-in id alone (Craft from Chests stands down while it is installed). Its own work isn't run.
using BepInEx;

namespace AzuCraftyBoxes
{
    [BepInPlugin("Azumatt.AzuCraftyBoxes", "AzuCraftyBoxes", "1.0.0")]
    public class Plugin : BaseUnityPlugin
    {
    }
}
