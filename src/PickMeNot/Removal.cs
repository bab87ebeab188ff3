using System.Linq;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace PickMeNot
{
    /// <summary>
    /// A locked plant isn't taken by a build tool's remove: the hammer's, and, with PlantEverything, its cultivator's.
    /// </summary>
    internal static class Removal
    {
        private const float SayEvery = 1f;

        internal static bool Removing;                // set while the game's remove is under way
        /// <summary>
        /// -1 matches no frame, so LateUpdate stays quiet until a refusal sets it.
        /// </summary>
        private static int refusedFrame = -1;         // the frame a remove was refused, so the reason is said once
        private static float saidAt = float.NegativeInfinity;

        /// <summary>Whether this piece refuses to be removed now: the option's on, a remove is going through, and the
        /// plant the piece is is locked.</summary>
        internal static bool Refuses(Piece piece)
        {
            // Plants.On, not Find, so only the piece's own object counts and a piece merely
            // parented near a plant is never refused.
            return piece != null && Plants.On(piece.gameObject, out Target target)
                && LockRules.RefusedRemoval(Module.IsOn, Settings.NoRemoving.Value, Removing, Locks.Value(target.View));
        }

        /// <summary>A remove was just refused: noted for this frame, so the reason is said once however many checks
        /// refused it.</summary>
        internal static void Refused()
        {
            refusedFrame = Time.frameCount;
        }

        /// <summary>Once a frame: if a remove was refused this frame, says why, at most once every
        /// <see cref="SayEvery"/> seconds.</summary>
        internal static void LateUpdate()
        {
            // A mark left by an earlier frame is left alone. Refused and this run must fall in the
            // same frame for the reason to be said.
            if (refusedFrame != Time.frameCount)
            {
                return;
            }
            // The mark is cleared even when the message is throttled or switched off, so it can't
            // carry over.
            refusedFrame = -1;
            if (Module.IsOn && Settings.SayWhy.Value && Time.time - saidAt >= SayEvery)
            {
                saidAt = Time.time;
                DrareVex.Kit.Say.Center("It's locked: unlock it before removing it.");
            }
        }

        /// <summary>Nothing of a remove's left: the flag and the refused frame are cleared.</summary>
        internal static void Forget()
        {
            Removing = false;
            refusedFrame = -1;
        }
    }

    /// <summary>
    /// Marks the span of the game's remove, so the checks below refuse only while a remove is under way.
    /// </summary>
    [HarmonyPatch]
    internal static class RemovingWatch
    {
        private static bool Prepare()
        {
            // When the remove method wasn't found, this patch is skipped, and without it Removing
            // never goes up, so the refusal checks never fire.
            return GameHooks.RemovePiece != null;
        }

        private static MethodBase TargetMethod()
        {
            return GameHooks.RemovePiece;
        }

        /// <summary>Runs early, so the flag is up before other prefixes ask whether the piece may go.</summary>
        [HarmonyPriority(Priority.VeryHigh)]
        private static void Prefix()
        {
            // No Postfix lowers the flag. The Finalizer does it, because it runs on a throw as
            // well.
            Removal.Removing = true;
        }

        /// <summary>However the remove ended, even by a throw, the flag goes down.</summary>
        private static System.Exception Finalizer(System.Exception __exception)
        {
            Removal.Removing = false;
            // The exception is handed back unchanged, so the game sees the same failure it would
            // have without the patch.
            return __exception;
        }
    }

    /// <summary>
    /// The game's own check whether a piece may be removed: a locked plant says no.
    /// </summary>
    [HarmonyPatch(typeof(Piece), nameof(Piece.CanBeRemoved))]
    internal static class LockedPlantStays
    {
        private static void Postfix(Piece __instance, ref bool __result)
        {
            // A remove already refused is left as it is. A call outside a remove, such as one for
            // a hover or a check, is never turned into a no.
            if (!__result || !Removal.Removing || !Module.IsOn || !Settings.NoRemoving.Value)
            {
                return;
            }
            bool refuse = false;
            // Guard keeps an error in the lock lookup from breaking the game's remove; refuse then
            // stays false and the remove goes ahead.
            Module.Guard("keeping a locked plant from being removed", () => refuse = Removal.Refuses(__instance));
            if (refuse)
            {
                __result = false;
                Removal.Refused();
            }
        }
    }

    /// <summary>
    /// PlantEverything, found at start: its cultivator removes plants by its own check, so that check is answered too.
    /// </summary>
    internal static class PlantEverything
    {
        internal const string Guid = "advize.PlantEverything";
        private const string ChecksType = "Advize_PlantEverything.PieceRemovalPatches+PlayerRemovePiece";

        /// <summary>Its remove check, as (Piece, Player) to bool; null when that isn't what's there, and then its patch
        /// is skipped.</summary>
        internal static MethodInfo CanRemove { get; private set; }

        internal static void Resolve(System.Collections.Generic.List<string> missingOptional)
        {
            CanRemove = null;
            // Without PlantEverything loaded, nothing is reported missing, since then there's
            // nothing to answer.
            if (!BepInEx.Bootstrap.Chainloader.PluginInfos.TryGetValue(Guid, out BepInEx.PluginInfo info)
                || info.Instance == null)
            {
                return;
            }
            MethodInfo method = info.Instance.GetType().Assembly.GetType(ChecksType, false)
                ?.GetMethod("CanRemove", BindingFlags.Static | BindingFlags.NonPublic | BindingFlags.Public,
                    null, new[] { typeof(Piece), typeof(Player) }, null);
            // The exact signature and a bool return are required, because the Postfix takes the
            // first argument as a Piece and writes a bool result.
            if (method == null || method.ReturnType != typeof(bool))
            {
                missingOptional.Add("PlantEverything's remove check (its cultivator can still remove a locked plant)");
                return;
            }
            CanRemove = method;
        }
    }

    /// <summary>
    /// PlantEverything's remove check: a remove it would allow is refused for a locked plant.
    /// </summary>
    [HarmonyPatch]
    internal static class PlantEverythingRemoveCheck
    {
        private static bool Prepare()
        {
            return PlantEverything.CanRemove != null;
        }

        private static MethodBase TargetMethod()
        {
            return PlantEverything.CanRemove;
        }

        /// <summary>
        /// __0 is the first argument by position, so the patch doesn't depend on that mod's
        /// parameter names.
        /// </summary>
        private static void Postfix(Piece __0, ref bool __result)
        {
            if (!__result || !Removal.Removing || !Module.IsOn || !Settings.NoRemoving.Value)
            {
                return;
            }
            bool refuse = false;
            Module.Guard("keeping a locked plant from PlantEverything's remove", () =>
                refuse = Removal.Refuses(__0));
            if (refuse)
            {
                __result = false;
                Removal.Refused();
            }
        }

        /// <summary>
        /// When patching fails, the whole patch is removed and the error is swallowed, so one mod's
        /// change can't stop the plugin from loading. The returned null tells Harmony the error was
        /// handled.
        /// </summary>
        private static System.Exception Cleanup(MethodBase original, System.Exception ex, Harmony harmony)
        {
            if (ex == null)
            {
                return null;
            }
            try
            {
                if (original != null && harmony != null)
                {
                    // Only this Harmony instance's patches on that method come off; other mods'
                    // patches stay.
                    harmony.Unpatch(original, HarmonyPatchType.All, harmony.Id);
                }
            }
            catch (System.Exception)
            {
            }
            try
            {
                Module.Log?.LogWarning("Couldn't answer PlantEverything's remove check, so its cultivator can still remove a " +
                    "locked plant until the game is started again. The rest of Pick Me Not is not affected.\n" + ex);
            }
            catch (System.Exception)
            {
            }
            return null;
        }
    }
}
