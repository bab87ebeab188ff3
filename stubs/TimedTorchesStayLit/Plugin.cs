// A plain stand-in for the TimedTorchesStayLit mod, what the pack reaches of it: its plug-in and its config entries,
// a master switch and one switch for each kind of light it keeps lit, and a line of other pieces to keep lit. The
// keeping lit itself isn't run. The defaults are the stand-in's own.
using BepInEx;
using BepInEx.Configuration;

namespace TimedTorchesStayLit
{
    [BepInPlugin("TorchKeeper.TimedTorchesStayLit", "TimedTorchesStayLit", "1.0.0")]
    public class Plugin : BaseUnityPlugin
    {
        private static readonly string[] Lights =
        {
            "Wall Torch", "Metal Torch", "Wood Torch", "Green Torch", "Blue Torch", "Floor Brazier", "Ceiling Brazier", "Jackoturnip",
        };

        private void Awake()
        {
            Config.Bind("", "Mod Enabled", true, "Keeps the lights below lit.");
            foreach (string light in Lights) Config.Bind("Stay Lit", light + " Stay Lit", true, "Keeps every " + light + " lit.");
            Config.Bind("Custom", "Custom Items Stay Lit", "", "Other pieces to keep lit, by prefab name, separated by commas.");
        }
    }
}
