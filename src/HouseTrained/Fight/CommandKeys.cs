using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace HouseTrained.Fight
{
    /// <summary>
    /// The command key presses, decided once per frame, and kept from reaching what the game does on the same keys.
    /// </summary>
    internal static class CommandKeys
    {
        /// <summary>The Player patches, each of which may fail to apply.</summary>
        internal enum Piece
        {
            Presses,
            AutoRun,
        }

        /// <summary>
        /// One flag per Piece, so a new Piece value gets its own slot without further changes.
        /// </summary>
        private static readonly bool[] lost = new bool[System.Enum.GetValues(typeof(Piece)).Length];

        /// <summary>The frame the last decision was made for.</summary>
        private static int frame = -1;
        /// <summary>
        /// Separate from frame, so SetControls tracks its own frame while both patches share the
        /// one decision of the frame.
        /// </summary>
        private static int fixedFrame = -1;

        /// <summary>What the presses of this frame decided.</summary>
        internal struct Outcome
        {
            internal FightRules.Press Attack;
            internal Character AttackAt;
            internal bool AttackNobody;
            internal Tameable Patrol;
            internal Tameable Return;
            internal Tameable Keep;
        }

        private static Outcome now;
        private static Outcome fixedNow;

        /// <summary>A key kept from the game.</summary>
        private struct Kept
        {
            internal KeyCode Key;
            /// <summary>Frames to keep (RideRules.Swallow).</summary>
            internal int Frames;
        }

        private static readonly List<Kept> Keeping = new List<Kept>();
        private static readonly List<KeyCode> Acting = new List<KeyCode>();

        /// <summary>Whether that patch failed.</summary>
        internal static bool Lost(Piece piece) => lost[(int)piece];

        /// <summary>The frame's, decided once.</summary>
        internal static Outcome ThisFrame()
        {
            // Decided at most once per frame. Decide reads key presses and may have side effects,
            // so calling it twice in a frame could act twice.
            if (Time.frameCount != frame)
            {
                frame = Time.frameCount;
                now = Decide(Player.m_localPlayer);
            }
            return now;
        }

        /// <summary>The frame's, decided once for the controls.</summary>
        private static Outcome FixedThisFrame()
        {
            if (Time.frameCount != fixedFrame)
            {
                fixedFrame = Time.frameCount;
                fixedNow = ThisFrame();
            }
            return fixedNow;
        }

        private static Outcome Decide(Player player)
        {
            var none = new Outcome { Attack = FightRules.Press.Nothing };
            // An empty Outcome is returned when there is no player, the module is off, or keys are
            // not being taken, so nothing is kept.
            if (player == null || !Parts.ModuleOn || !Keys.TakesKeys()) return none;

            return new Outcome
            {
                Attack = SicHeel.Decide(player, Keys.PressedStrictly(Settings.SicKey.Value),
                    out var attackAt, out var nobody),
                AttackAt = attackAt,
                AttackNobody = nobody,
                Patrol = Patrols.Decide(player, Keys.PressedStrictly(Settings.PatrolKey.Value)),
                Return = Ground.ReturnDecide(player, Keys.PressedStrictly(Settings.GroundReturnKey.Value)),
                Keep = Keep.Kept.Decide(player, Keys.PressedStrictly(Settings.KeepKey.Value)),
            };
        }

        /// <summary>The tame under the player's cursor (tameable or saddle); null if it is not one.</summary>
        internal static Tameable TameAt(Player player)
        {
            var hovered = (player != null ? player.GetHoverObject() : null);
            if (hovered == null) return null;

            var saddle = hovered.GetComponentInParent<Sadle>();
            return (saddle != null ? saddle.GetTameable() : hovered.GetComponentInParent<Tameable>());
        }

        /// <summary>The main keys of the commands that acted.</summary>
        private static List<KeyCode> ActedKeys(Outcome outcome)
        {
            // Acting is a shared list, so the result is only valid until the next call.
            Acting.Clear();
            if (outcome.Attack != FightRules.Press.Nothing) Acting.Add(Settings.SicKey.Value.MainKey);
            if (outcome.Patrol != null) Acting.Add(Settings.PatrolKey.Value.MainKey);
            if (outcome.Return != null) Acting.Add(Settings.GroundReturnKey.Value.MainKey);
            if (outcome.Keep != null) Acting.Add(Settings.KeepKey.Value.MainKey);
            return Acting;
        }

        /// <summary>
        /// Before each Player.Update: keeps the keys of the commands that acted from the game for as long as they are kept.
        /// </summary>
        internal static void BeforePlayerUpdate(Player player)
        {
            // Keys that acted this frame are (re)started before counting, so a fresh press is
            // never dropped by the same pass.
            foreach (var key in ActedKeys(ThisFrame()))
                Hold(key);

            for (int i = Keeping.Count - 1; i >= 0; i--)
            {
                var kept = Keeping[i];
                // Swallow decides from the remaining frames, whether the key is still held, and
                // whether a game button is down. keep false ends it.
                kept.Frames = RideRules.Swallow(kept.Frames, Keys.MainHeld(kept.Key), GameButtons.AnyDown(kept.Key), out bool keep);

                if (keep)
                {
                    // Kept is a struct, so the updated copy has to be written back.
                    Keeping[i] = kept;
                    GameButtons.KeepFrom(kept.Key);
                }
                else Keeping.RemoveAt(i);
            }
        }

        /// <summary>Starts keeping the key for two frames.</summary>
        private static void Hold(KeyCode key)
        {
            if (key == KeyCode.None) return;

            // A key already kept is restarted at 2 frames rather than added twice.
            for (int i = 0; i < Keeping.Count; i++)
            {
                if (Keeping[i].Key == key)
                {
                    Keeping[i] = new Kept { Key = key, Frames = 2 };
                    return;
                }
            }
            Keeping.Add(new Kept { Key = key, Frames = 2 });
        }

        /// <summary>
        /// Whether a key kept or acted on this frame is also the game's auto-run key.
        /// </summary>
        internal static bool KeepsAutoRun()
        {
            // Still-kept keys are checked first, then keys acting in this frame's control
            // decision.
            foreach (var kept in Keeping)
                if (CommandRules.KeepsAutoRun(false, true, GameButtons.Shares(kept.Key, "AutoRun"))) return true;
            foreach (var key in ActedKeys(FixedThisFrame()))
                if (CommandRules.KeepsAutoRun(true, false, GameButtons.Shares(key, "AutoRun"))) return true;
            return false;
        }

        internal static void Forget()
        {
            // Counters are reset to -1 so the first frame of the next world decides anew.
            Keeping.Clear();     // no world, no keys
            frame = -1;
            fixedFrame = -1;
            now = default;
            fixedNow = default;
        }

        /// <summary>A patch that failed: marks it lost, takes it back and warns.</summary>
        internal static System.Exception Patching(Piece piece, System.Type patchClass, System.Reflection.MethodBase original,
            System.Exception error, Harmony harmony)
        {
            // Harmony calls Cleanup even when patching succeeded, in which case error is null and
            // there is nothing to do.
            if (error == null) return null;

            // Marked before taking the patch back, so Prepare skips this piece on any later patch
            // pass.
            lost[(int)piece] = true;
            Broken.TakeBack(patchClass, original, harmony);
            try
            {
                Module.Warn("House Trained couldn't change " + (piece == Piece.Presses ? "the player's keys each frame (Player.Update)" : "the player's controls (Player.SetControls)")
                    + " (another mod's patch on the same method may have failed first): a press of the Attack, Patrol, \"Return to base\" or keep key may also do what the game does on that key (its auto-run on Q) until the game is started again. The rest of House Trained is "
                    + string.Format("not affected.\n{0}", (object)error));
            }
            catch (System.Exception) { }
            // Returning null swallows the error, so one failed patch does not stop the mod from
            // loading.
            return null;
        }
    }

    /// <summary>
    /// Before Player.Update: keeps a command key's press from the game.
    /// </summary>
    [HarmonyPatch]
    internal static class CommandPressPatch
    {
        private static Player player;

        private static bool Prepare() => GameHooks.PlayerUpdate != null && !CommandKeys.Lost(CommandKeys.Piece.Presses);
        private static System.Reflection.MethodBase TargetMethod() => GameHooks.PlayerUpdate;
        private static System.Exception Cleanup(System.Reflection.MethodBase original, System.Exception ex, Harmony harmony) => CommandKeys.Patching(CommandKeys.Piece.Presses, typeof(CommandPressPatch), original, ex, harmony);

        private static void Prefix(Player __instance)
        {
            // Only the local player's update is handled, since other players' input is not this
            // game's.
            if (!Parts.ModuleOn || __instance == null || __instance != Player.m_localPlayer) return;
            // Passed through a static because Guard's Action has no parameters, and cleared so the
            // player is not kept alive.
            player = __instance;
            Module.Guard("keeping a command key's press from the game", work);
            player = null;
        }

        private static readonly System.Action work = Work;
        private static void Work() => CommandKeys.BeforePlayerUpdate(player);
    }

    /// <summary>
    /// Before Player.SetControls: turns off auto-run when the press was a command key's.
    /// </summary>
    [HarmonyPatch]
    internal static class CommandAutoRunPatch
    {
        private static bool keep;

        private static bool Prepare() => GameHooks.PlayerSetControls != null && !CommandKeys.Lost(CommandKeys.Piece.AutoRun);
        private static System.Reflection.MethodBase TargetMethod() => GameHooks.PlayerSetControls;
        private static System.Exception Cleanup(System.Reflection.MethodBase original, System.Exception ex, Harmony harmony) => CommandKeys.Patching(CommandKeys.Piece.AutoRun, typeof(CommandAutoRunPatch), original, ex, harmony);

        private static void Prefix(Player __instance, ref bool __10)
        {
            // Only an auto-run press that is on is looked at. keep is reset so an earlier call's
            // result cannot leak in.
            if (!__10 || !Parts.ModuleOn || __instance == null || __instance != Player.m_localPlayer) return;
            keep = false;
            Module.Guard("keeping a command key's press from the game's auto-run", work);
            // The flag is cleared only when the press was a command key's, so the game never
            // starts auto-run from it.
            if (keep) __10 = false;
        }

        private static readonly System.Action work = Work;
        private static void Work() => keep = CommandKeys.KeepsAutoRun();
    }

    /// <summary>
    /// The rules behind both of those patches, without Unity.
    /// </summary>
    internal static class CommandRules
    {
        internal static bool CallsBackAnywhere(bool setting, bool placing) => setting && !placing;

        /// <summary>
        /// The Attack key's press: nothing when there is nobody near to send, and then says so unless the key is also a game button.
        /// </summary>
        internal static FightRules.Press Attack(FightRules.Press press, bool followersNear, bool keyHasGameButton, out bool sayNobody)
        {
            sayNobody = false;
            // Anything but a Sic press, or a Sic press with followers near, passes through
            // unchanged.
            if (press != FightRules.Press.Sic || followersNear) return press;

            // When the key is also a game button the silence is kept, since the press still did
            // something in the game.
            sayNobody = !keyHasGameButton;
            return FightRules.Press.Nothing;
        }

        internal static bool ReturnYields(bool rideTakesPress, bool rideTameIsThisTame) => rideTakesPress && rideTameIsThisTame;

        /// <summary>
        /// Whether a key that acts now or is still kept keeps the game's auto-run, which it does when auto-run is on that key.
        /// </summary>
        internal static bool KeepsAutoRun(bool actsNow, bool keptStill, bool autoRunOnThatKey) =>
            (actsNow || keptStill) && autoRunOnThatKey;
    }
}
