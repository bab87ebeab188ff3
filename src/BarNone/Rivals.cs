using BepInEx;
using BepInEx.Bootstrap;

namespace BarNone
{
    /// <summary>
    /// Other mods that do the same as one of this module's parts, by their GUIDs: while one
    /// is loaded, the matching part stands aside. Checked at set-up and once at the first frame.
    /// </summary>
    internal static class Rivals
    {
        /// <summary>
        /// These are looked up as keys in Chainloader.PluginInfos, so they must match the other
        /// mods' GUIDs exactly.
        /// </summary>
        internal const string SmokeCollision = "smoke_collision";
        internal const string ProjectileCollision = "projectile_collision";

        private static bool checkedAtFirstFrame;

        internal static bool SmokeStandsAside { get; private set; }
        internal static bool ProjectilesStandAside { get; private set; }

        internal static void Check()
        {
            // Each flag only ever goes from false to true, so each warning is written at most
            // once, however often Check runs.
            if (!SmokeStandsAside && Loaded(SmokeCollision))
            {
                SmokeStandsAside = true;
                Module.Warn("Smoke_Collision (ExampleAuthor) is installed, so Bar None's smoke part stands aside: smoke and fires follow that mod. Uninstall it to use Bar None's smoke part instead.");
            }

            if (!ProjectilesStandAside && Loaded(ProjectileCollision))
            {
                ProjectilesStandAside = true;
                Module.Warn("Projectile_Collision (ExampleAuthor) is installed, so Bar None's projectile part stands aside: projectiles follow that mod. Uninstall it to use Bar None's projectile part instead.");
            }
        }

        /// <summary>Runs the check once, the first time it is called.</summary>
        internal static void CheckOnceAtFirstFrame()
        {
            if (checkedAtFirstFrame)
            {
                return;
            }

            // The flag is set before the check, so a check that throws is not tried again on every
            // frame.
            checkedAtFirstFrame = true;
            Check();
        }

        private static bool Loaded(string guid)
        {
            PluginInfo info;
            // A plugin that is listed but has no instance does not count as loaded.
            return Chainloader.PluginInfos.TryGetValue(guid, out info) && info != null && info.Instance != null;
        }
    }
}
