using System;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using DrareVex.Kit;

namespace Terraformer
{
    internal static class GameWheel
    {
        internal static bool Off { get; private set; }

        internal static void SwitchOff(string task, Exception error)
        {
            // Only the first failure is logged and switches the handling off; later errors are
            // dropped.
            if (Off) { return; }

            Off = true;
            try
            {
                Module.Log?.LogWarning($"An error while {task}: until the game starts again, the game's wheel stays shut with the hoe " +
                    $"and the cultivator, as in the game. The rest of Terraformer is not affected.\n{error}");
            }
            catch (Exception) { }   // nothing more can go wrong than the log is closed
        }

        private const string RadialType = "Valheim.UI.RadialBase";
        private const string BlockingProperty = "InRadialBlockingPlaceMode";

        private static Func<bool> inRadial;

        /// <summary>The getter of the game's own blocking test in the wheel's class. Where the type or either member is
        /// missing, it stays null and the wheel keeps its stock behaviour.
        /// </summary>
        internal static MethodInfo Blocking { get; private set; }

        internal static void Resolve(List<string> missingOptional)
        {
            // Everything is reset first, so a second resolve starts from a clean state and clears
            // an earlier switch-off.
            Blocking = null;
            inRadial = null;
            Off = false;

            try
            {
                var radialType = typeof(Hud).Assembly.GetType(RadialType);
                var blocking = radialType?.GetProperty(BlockingProperty, BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance)?.GetGetMethod(true);
                var inRadial = typeof(Hud).GetMethod("InRadial", BindingFlags.Public | BindingFlags.Static, null, Type.EmptyTypes, null);

                // Both members are needed; with only one of them, neither is kept and the wheel
                // keeps the game's behaviour.
                if (blocking != null && blocking.ReturnType == typeof(bool) &&
                    inRadial != null && inRadial.ReturnType == typeof(bool))
                {
                    // The local variable hides the field of the same name, so the class name is
                    // needed to set the field.
                    GameWheel.inRadial = (Func<bool>)Delegate.CreateDelegate(typeof(Func<bool>), inRadial);
                    Blocking = blocking;
                    return;
                }
            }
            catch (Exception)
            {
            }

            GameWheel.inRadial = null;
            missingOptional.Add($"the game's wheel as this version knows it (the wheel stays shut with the hoe and cultivator, as in the game)");
        }

        /// <summary>
        /// False when the check could not be resolved.
        /// </summary>
        internal static bool IsOpen() => inRadial != null && inRadial();

        /// <summary>Whether the player carries the hoe or the cultivator.
        /// </summary>
        internal static bool HoeOrCultivatorInHand(Player player)
        {
            var table = player != null ? player.GetBuildTool() : null;
            var db = ObjectDB.instance;
            // No tool in hand or no item database counts as no hoe, so the block stays.
            if (table == null || db == null) { return false; }

            return table == Pieces.TableOf(db, ToolTable.Hoe) || table == Pieces.TableOf(db, ToolTable.Cultivator);
        }

        /// <summary>Whether the game's wheel stays blocked now, decided by <see cref="WheelRule"/>.
        /// </summary>
        internal static bool Blocks(bool gameBlocks)
        {
            // The block is only ever lifted and never added where the game does not block.
            if (!gameBlocks) { return false; }

            bool on = Module.IsOn && !Off;
            bool optIn = Settings.WheelWithHoe != null && Settings.WheelWithHoe.Value;

            // The hand is checked only when it can matter, so it is skipped while the module is
            // off or has not opted in.
            return WheelRule.Blocks(gameBlocks: true, on, optIn, on && optIn && HoeOrCultivatorInHand(Player.m_localPlayer));
        }
    }

    /// <summary>Runs after the game's own blocking test: only where the game blocks the wheel may Terraformer lift the
    /// block for the hoe or the cultivator. Where that throws, the wheel stays shut with them until the next start.
    /// </summary>
    [HarmonyPatch]
    internal static class GameWheelPatch
    {
        /// <summary>Only when the member resolved; otherwise the startup report already says why.
        /// </summary>
        private static bool Prepare() => GameWheel.Blocking != null;

        private static MethodBase TargetMethod() => GameWheel.Blocking;

        /// <summary>
        /// Runs last, so it sees the result after any other patches on the same getter have run.
        /// </summary>
        [HarmonyPriority(Priority.Last)]
        private static void Postfix(ref bool __result)
        {
            // nothing to decide where the game does not block, Terraformer is off, or the wheel handling was switched off
            if (!__result || !Module.IsOn || GameWheel.Off) { return; }

            // An exception keeps the game's block and switches the handling off until the next
            // start.
            try { __result = GameWheel.Blocks(__result); }
            catch (Exception error) { GameWheel.SwitchOff("opening the game's wheel with the hoe or cultivator", error); }
        }

        /// <summary>Where patching failed, removes this patch and switches the wheel handling off instead of failing the
        /// start.
        /// </summary>
        private static Exception Cleanup(Exception ex, Harmony harmony)
        {
            // Patching succeeded, so there is nothing to undo.
            if (ex == null) { return null; }

            try
            {
                if (GameWheel.Blocking != null && harmony != null) { harmony.Unpatch(GameWheel.Blocking, HarmonyPatchType.All, harmony.Id); }
            }
            catch (Exception) { }
            GameWheel.SwitchOff("patching the game's wheel", ex);
            // Returning null swallows the patch error, so the mod still starts without this patch.
            return null;
        }

    }
}
