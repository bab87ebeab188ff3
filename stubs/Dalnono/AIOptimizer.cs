// Stand-in for Dalnono's mod's AI brakes, which the pack turns off on a tame walking home: the AI throttle (a
// creature far from every player thinks about once a second) and the tame sleep (an idle tame stops thinking).
// Each is a component on the creature, on or off; what they brake isn't run here.
using UnityEngine;

namespace ValheimEngineOptimizer.Modules
{
    public class AIOptimizer : MonoBehaviour { }

    public class TamedIdleOptimizer : MonoBehaviour { }
}
