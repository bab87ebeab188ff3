// A plain stand-in for Dalnono's performance overhaul mod, the members the pack reaches by reflection: its plug-in
// with its GC Control setting, its GC patches' switch and the time of their last asset unload, its memory
// manager's switch and running instance, and its network optimizer's switch for sending nearest first. Its
// clean-ups and its sending themselves aren't run.
using BepInEx;
using BepInEx.Configuration;
using UnityEngine;

namespace ValheimEngineOptimizer
{
    [BepInPlugin("com.Dalnono.ValheimPerformanceOverhaul", "Valheim Performance Overhaul", "8.2.5")]
    public class Plugin : BaseUnityPlugin
    {
        public static ConfigEntry<bool> GcControlEnabled;

        private void Awake()
        {
            GcControlEnabled = Config.Bind("GC Control", "Enabled", true, "Whether the GC patches run.");
            Modules.GCPatches.Enabled = GcControlEnabled.Value;
            GcControlEnabled.SettingChanged += (sender, args) => Modules.GCPatches.Enabled = GcControlEnabled.Value;
        }
    }
}

namespace ValheimEngineOptimizer.Modules
{
    public static class GCPatches
    {
        public static bool Enabled = true;
        /// <summary>When the last timed unload of unused assets was, in unscaled seconds.</summary>
        public static float _lastProactiveUnloadTime;
    }

    public class VPOMemoryManager : MonoBehaviour
    {
        public static bool Enabled = true;
        public static VPOMemoryManager Instance { get; private set; }

        private void Awake() => Instance = this;
        private void OnDestroy() { if (Instance == this) Instance = null; }
    }

    /// <summary>Its network optimizer: while this switch is on, what the game sends goes nearest first.</summary>
    public static class NetworkOptimizer
    {
        public static bool PriorityZDOSorting = true;
    }
}
