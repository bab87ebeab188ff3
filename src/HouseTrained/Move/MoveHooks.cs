/*
 * Looks up BaseAI's Follow and IdleMovement methods and several of its other methods and fields by
 * reflection, turning them into delegates and field references. Resolve fills them in; when a
 * member either feature needs is absent, it marks Follow or Strays as lost in a per-feature flag
 * array and adds a line to the caller's list. Is reads those flags, and the patch classes' Prepare
 * checks them. Patching serves as those patches' Harmony Cleanup: on an error it marks the feature
 * lost, has Broken.TakeBack undo the patch, warns, and returns null so Harmony does not rethrow.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace HouseTrained.Move
{
    // Resolves the game's own AI members once, at start; a member a build
    // renamed is reported, and takes the feature that needs it down while the
    // rest go on. Delegates for the members everything here works through:
    // reflect once, call in the loop.
    internal static class MoveHooks
    {
        /// <summary>
        /// Func cannot carry an out parameter, so GetPatrolPoint's by-ref Vector3 needs this
        /// delegate type; its first parameter takes the BaseAI instance.
        /// </summary>
        internal delegate bool PatrolPoint(BaseAI ai, out Vector3 point);

        /// <summary>
        /// One flag per MoveFeature value, indexed by (int)feature, so this holds only while the
        /// enum's values are the consecutive numbers from zero.
        /// </summary>
        private static readonly bool[] lost = new bool[Enum.GetValues(typeof(MoveFeature)).Length];

        private const BindingFlags AnyInstance = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic;

        internal static MethodInfo Follow { get; private set; }
        internal static MethodInfo IdleMovement { get; private set; }
        internal static Func<BaseAI, float, Vector3, float, bool, bool> MoveTo;
        internal static Func<BaseAI, float, Vector3, float, bool, bool> MoveAndAvoid;
        internal static Func<BaseAI, Vector3, bool> ValidPoint;
        internal static PatrolPoint PatrolPointOf;
        internal static AccessTools.FieldRef<BaseAI, Character> AiCharacter;
        internal static AccessTools.FieldRef<BaseAI, bool> LastPathFound;
        internal static AccessTools.FieldRef<BaseAI, float> LastPathTime;
        internal static AccessTools.FieldRef<BaseAI, float> SinceHurt;
        internal static AccessTools.FieldRef<Character, Rigidbody> Body;

        internal static bool Is(MoveFeature feature)
        {
            return lost[(int)feature];
        }

        internal static void Resolve(List<string> missingOptional)
        {
            // Asking for exact parameter types means a changed signature gives null rather than
            // some other overload.
            Follow = typeof(BaseAI).GetMethod("Follow", AnyInstance, null,
                new[] { typeof(GameObject), typeof(float) }, null);
            IdleMovement = typeof(BaseAI).GetMethod("IdleMovement", AnyInstance, null,
                new[] { typeof(float) }, null);
            MoveTo = Delegate<Func<BaseAI, float, Vector3, float, bool, bool>>("MoveTo",
                new[] { typeof(float), typeof(Vector3), typeof(float), typeof(bool) });
            MoveAndAvoid = Delegate<Func<BaseAI, float, Vector3, float, bool, bool>>("MoveAndAvoid",
                new[] { typeof(float), typeof(Vector3), typeof(float), typeof(bool) });
            ValidPoint = Delegate<Func<BaseAI, Vector3, bool>>("IsValidRandomMovePoint",
                new[] { typeof(Vector3) });
            PatrolPointOf = Delegate<PatrolPoint>("GetPatrolPoint",
                new[] { typeof(Vector3).MakeByRefType() });
            AiCharacter = Field<BaseAI, Character>("m_character");
            LastPathFound = Field<BaseAI, bool>("m_lastFindPathResult");
            LastPathTime = Field<BaseAI, float>("m_lastFindPathTime");
            SinceHurt = Field<BaseAI, float>("m_timeSinceHurt");
            Body = Field<Character, Rigidbody>("m_body");

            // Both features walk through these members, so losing any of them takes down Follow
            // and Strays alike.
            bool walking = MoveTo != null && AiCharacter != null && LastPathFound != null
                && LastPathTime != null;
            if (Follow == null || !walking || MoveAndAvoid == null)
                Missing(MoveFeature.Follow, missingOptional,
                    "followers stopping short of you and finding their way (tames follow as in the game)");
            if (IdleMovement == null || !walking || MoveAndAvoid == null || PatrolPointOf == null)
                Missing(MoveFeature.Strays, missingOptional,
                    "strays making their way back (tames walk back as before)");
            // Only a line for the list: no feature is marked lost, so following still runs without
            // the catch-up.
            if (Body == null || ValidPoint == null)
                missingOptional?.Add("followers far behind coming to you (they still find their way)");
        }

        private static D Delegate<D>(string name, Type[] parameters) where D : System.Delegate
        {
            try
            {
                MethodInfo method = typeof(BaseAI).GetMethod(name, AnyInstance, null, parameters, null);
                // An open-instance delegate whose first argument is the BaseAI; a method whose
                // signature does not fit the delegate type throws, which the catch turns into
                // null.
                return method != null ? AccessTools.MethodDelegate<D>(method) : null;
            }
            catch (Exception)
            {
                return null;
            }
        }

        private static AccessTools.FieldRef<T, F> Field<T, F>(string name)
        {
            FieldInfo field = typeof(T).GetField(name, AnyInstance);
            // A field whose type has changed gives null here, so the feature is reported missing
            // instead of failing later.
            if (field == null || field.FieldType != typeof(F)) return null;
            try
            {
                return AccessTools.FieldRefAccess<T, F>(field);
            }
            catch (Exception)
            {
                return null;
            }
        }

        private static void Missing(MoveFeature feature, List<string> missingOptional, string what)
        {
            // A feature already lost adds its line only once, even if Resolve runs again.
            if (lost[(int)feature]) return;
            lost[(int)feature] = true;
            if (missingOptional != null) missingOptional.Add(what);
        }

        internal static Exception Patching(MoveFeature feature, Type patchClass, MethodBase original,
            Exception error, Harmony harmony)
        {
            // Harmony calls Cleanup even when patching worked; a null error means there is nothing
            // to undo.
            if (error == null) return null;
            lost[(int)feature] = true;
            Broken.TakeBack(patchClass, original, harmony);
            // A failure while writing the warning is swallowed so it cannot stop the undo; the
            // null returned below suppresses the original error.
            try
            {
                Module.Warn("House Trained couldn't change " + What(feature)
                    + " (another mod's patch on the same method may have failed first): "
                    + Consequence(feature) + " until the game is started again. The rest of House Trained is not affected.\n" + error);
            }
            catch (Exception)
            {
            }
            return null;
        }

        private static string What(MoveFeature feature)
        {
            return feature == MoveFeature.Follow
                ? "creatures following a player (BaseAI.Follow)"
                : "creatures standing about (BaseAI.IdleMovement)";
        }

        private static string Consequence(MoveFeature feature)
        {
            return feature == MoveFeature.Follow
                ? "tames follow as in the game (no stopping short, no finding their way, no coming to you)"
                : "strays walk back only as before";
        }
    }
}
