// A plain stand-in for AdvancedTerrainModifiers, another mod and a rival of Terraformer: its plug-in, by the id Terraformer looks for, which is
// all the pack reaches of it. Its own terrain tools aren't made.
using BepInEx;

namespace AdvancedTerrainModifiers
{
    [BepInPlugin("Searica.Valheim.TerrainTools", "AdvancedTerrainModifiers", "1.0.0")]
    public class Plugin : BaseUnityPlugin { }
}
