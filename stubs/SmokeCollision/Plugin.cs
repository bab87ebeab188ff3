// A plain stand-in for the Smoke_Collision mod, what the pack reaches of it: its plug-in, by its id, while which is
// installed Bar None's smoke part stands aside. What the mod itself does to smoke isn't run.
using BepInEx;

namespace SmokeCollision
{
    [BepInPlugin("smoke_collision", "Smoke_Collision", "1.0.0")]
    public class Plugin : BaseUnityPlugin
    {
    }
}
