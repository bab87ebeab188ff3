/*
 * Looks up the running game's private methods and fields for the fight features by reflection, and
 * keeps them as MethodInfo properties, FieldRef accessors and typed delegates. Resolve has to run
 * before any of these members is read. A lookup that fails leaves its static null, passes its
 * feature to Broken.Missing, and adds a "Type.member (consequence)" entry to the caller's list.
 * After the lookups, Resolve also marks features whose dependencies were recorded under a
 * different feature. Callers should test each member for null before using it.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace HouseTrained.Fight
{
    /// <summary>
    /// Every member the feature touches, resolved once against the game that is running.
    ///
    /// A method or field this game no longer has loses nothing but itself: its feature is declared
    /// broken, its patch stays off, and the missing member is listed with the consequence.
    /// </summary>
    internal static class FightHooks
    {
        /// <summary>
        /// Matches public and non-public instance members only, so a static member with the same
        /// name is never found.
        /// </summary>
        private const BindingFlags AnyInstance = BindingFlags.Instance | BindingFlags.Public
                                               | BindingFlags.NonPublic;
        /// <summary>
        /// Reads BaseAI.m_character. If it is null, Resolve also marks the hunt, hurt, idle and
        /// patrol-point features missing.
        /// </summary>
        internal static AccessTools.FieldRef<BaseAI, Character> AiCharacter;

        /// <summary>The target on foot. Null if the field is gone.</summary>
        internal static AccessTools.FieldRef<MonsterAI, Character> Target;

        /// <summary>A structure being targeted.</summary>
        internal static AccessTools.FieldRef<MonsterAI, StaticTarget> TargetStatic;

        /// <summary>Last place the target was seen, and whether it has been reached.</summary>
        internal static AccessTools.FieldRef<MonsterAI, Vector3> LastKnown;
        internal static AccessTools.FieldRef<MonsterAI, bool> BeenThere;

        /// <summary>How long it has gone without sensing the target, and since it last attacked.</summary>
        internal static AccessTools.FieldRef<MonsterAI, float> SinceSensed;
        internal static AccessTools.FieldRef<MonsterAI, float> SinceAttacking;

        /// <summary>How long since the creature last took a hit.</summary>
        internal static AccessTools.FieldRef<BaseAI, float> SinceHurt;
        /// <summary>
        /// Optional accessor. It is resolved with needed set to false, so if the field is absent it
        /// stays null without any loss being recorded.
        /// </summary>
        internal static AccessTools.FieldRef<BaseAI, float> LastPathTime;

        /// <summary>The wander clock and "the point has been reached".</summary>
        internal static AccessTools.FieldRef<BaseAI, float> WanderTimer;
        internal static AccessTools.FieldRef<BaseAI, bool> WanderReached;

        /// <summary>
        /// These are open-instance delegates, so the first argument is the BaseAI instance the
        /// method runs on.
        /// </summary>
        internal static Action<BaseAI, ZDOID> SetTargetInfo;
        internal static Action<BaseAI, bool> SetAlerted;
        /// <summary>
        /// This is the same BaseAI.GetPatrolPoint that the GetPatrolPoint property looks up. It is
        /// resolved twice: once as a callable delegate charged to FightTarget, and once as a
        /// MethodInfo charged to FightPatrolPoint.
        /// </summary>
        internal static PatrolPoint PatrolPointOf;

        /// <summary>Whether there is a point worth walking to, and what it is.</summary>
        internal delegate bool PatrolPoint(BaseAI ai, out Vector3 point);

        /// <summary>
        /// A null value in any of these properties means the method was not found under the exact
        /// parameter list given in Resolve.
        /// </summary>
        internal static MethodInfo UpdateTarget { get; private set; }
        internal static MethodInfo OnDamaged    { get; private set; }
        internal static MethodInfo PlayerHit    { get; private set; }
        internal static MethodInfo IdleMovement { get; private set; }
        internal static MethodInfo GetPatrolPoint { get; private set; }
        internal static MethodInfo Command      { get; private set; }
        internal static MethodInfo TameHover    { get; private set; }
        internal static MethodInfo SaddleHover  { get; private set; }
        internal static MethodInfo Crosshair    { get; private set; }

        /// <summary>
        /// Every member is reassigned on each call, so calling it again re-resolves everything.
        /// missingOptional must not be null, because Lose appends to it.
        /// </summary>
        internal static void Resolve(List<string> missingOptional)
        {
            // The two bool parameters are by-ref, so they need MakeByRefType for the parameter
            // list to match the game's signature exactly.
            UpdateTarget  = Method(typeof(MonsterAI), "UpdateTarget", new[] { typeof(Humanoid), typeof(float), typeof(bool).MakeByRefType(), typeof(bool).MakeByRefType() },
                                   Feature.FightTarget, missingOptional);
            AiCharacter   = Field<BaseAI, Character>("m_character",   Feature.FightTarget, missingOptional);
            Target        = Field<MonsterAI, Character>("m_targetCreature", Feature.FightTarget, missingOptional);
            TargetStatic  = Field<MonsterAI, StaticTarget>("m_targetStatic", Feature.FightTarget, missingOptional);
            LastKnown     = Field<MonsterAI, Vector3>("m_lastKnownTargetPos", Feature.FightTarget, missingOptional);
            BeenThere     = Field<MonsterAI, bool>("m_beenAtLastPos", Feature.FightTarget, missingOptional);
            SinceSensed   = Field<MonsterAI, float>("m_timeSinceSensedTargetCreature", Feature.FightTarget, missingOptional);
            SinceAttacking= Field<MonsterAI, float>("m_timeSinceAttacking", Feature.FightTarget, missingOptional);
            SinceHurt     = Field<BaseAI, float>("m_timeSinceHurt", Feature.FightTarget, missingOptional);
            SetTargetInfo = Delegate<Action<BaseAI, ZDOID>>(typeof(BaseAI), "SetTargetInfo",
                                                            new[] { typeof(ZDOID) }, Feature.FightTarget, missingOptional);
            SetAlerted    = Delegate<Action<BaseAI, bool>>(typeof(BaseAI), "SetAlerted",
                                                           new[] { typeof(bool) }, Feature.FightTarget, missingOptional);
            PatrolPointOf = Delegate<PatrolPoint>(typeof(BaseAI), "GetPatrolPoint",
                                                  new[] { typeof(Vector3).MakeByRefType() },
                                                  Feature.FightTarget, missingOptional);

            // Optional: without it no feature is declared broken.
            LastPathTime = Field<BaseAI, float>("m_lastFindPathTime", Feature.FightTarget, missingOptional,
                                                needed: false);
            // A missing UpdateTarget is charged to FightTarget by Method. Hunting depends on the
            // same method, so FightHunt is marked as well.
            if (UpdateTarget == null)
                Broken.Missing(Feature.FightHunt);

            // declaredOnly finds an OnDamaged only if MonsterAI declares it itself. A method
            // inherited from BaseAI counts as missing.
            OnDamaged     = Method(typeof(MonsterAI), "OnDamaged", new[] { typeof(float), typeof(Character) },
                                   Feature.FightHurt, missingOptional, declaredOnly: true);
            PlayerHit     = Method(typeof(Character), "RPC_Damage", new[] { typeof(long), typeof(HitData) },
                                   Feature.FightPlayerHit, missingOptional);

            IdleMovement  = Method(typeof(BaseAI), "IdleMovement", new[] { typeof(float) },
                                   Feature.FightIdle, missingOptional);
            WanderTimer   = Field<BaseAI, float>("m_randomMoveUpdateTimer", Feature.FightIdle, missingOptional);
            WanderReached = Field<BaseAI, bool>("m_reachedRandomMoveTarget", Feature.FightIdle, missingOptional);
            GetPatrolPoint= Method(typeof(BaseAI), "GetPatrolPoint", new[] { typeof(Vector3).MakeByRefType() },
                                   Feature.FightPatrolPoint, missingOptional);

            Command       = Method(typeof(Tameable), "RPC_Command", new[] { typeof(long), typeof(ZDOID), typeof(bool) },
                                   Feature.FightCommand, missingOptional);
            TameHover     = Method(typeof(Tameable), "GetHoverText", Type.EmptyTypes,
                                   Feature.FightTameHover, missingOptional);
            // Sadle is the game's own type name and is used as it stands.
            SaddleHover   = Method(typeof(Sadle), "GetHoverText", Type.EmptyTypes,
                                   Feature.FightSaddleHover, missingOptional);
            Crosshair     = Method(typeof(Hud), "UpdateCrosshair", new[] { typeof(Player), typeof(float) },
                                   Feature.FightCrosshair, missingOptional);

            // Without the creature's character, every feature that acts on it is lost.
            if (AiCharacter == null)
                foreach (var c in new[] { Feature.FightHunt, Feature.FightHurt, Feature.FightIdle, Feature.FightPatrolPoint })
                    Broken.Missing(c);
            // Idle behaviour also needs the target accessor and the patrol-point delegate. Both
            // were charged to FightTarget when they failed, so FightIdle is marked here too.
            if (Target == null || PatrolPointOf == null)
                Broken.Missing(Feature.FightIdle);
        }

        private static MethodInfo Method(Type type, string name, Type[] parameters, Feature feature,
                                         List<string> missing, bool declaredOnly = false)
        {
            MethodInfo found = null;
            // GetMethod with a parameter list throws AmbiguousMatchException when more than one
            // method matches. That exception is caught, so an ambiguous match is treated as
            // missing.
            try { found = type.GetMethod(name, AnyInstance | (declaredOnly ? BindingFlags.DeclaredOnly : 0),
                                         null, parameters, null); }
            catch (AmbiguousMatchException) { }
            if (found == null) Lose(feature, type.Name + "." + name, missing);
            return found;
        }

        /// <summary>
        /// Returns a by-reference accessor for a field of T with type F, or null.
        /// </summary>
        private static AccessTools.FieldRef<T, F> Field<T, F>(string name, Feature feature,
                                                              List<string> missing, bool needed = true)
        {
            var f = typeof(T).GetField(name, AnyInstance);
            // The field type must equal F exactly; for example, a float field requested as double
            // fails. Any exception from FieldRefAccess is swallowed and falls through to the loss
            // below.
            if (f != null && f.FieldType == typeof(F))
                try { return AccessTools.FieldRefAccess<T, F>(f); } catch (Exception) { }
            // When needed is false, absence is silent: no Broken.Missing call and no list entry.
            if (needed) Lose(feature, typeof(T).Name + "." + name, missing);
            return null;
        }

        private static D Delegate<D>(Type type, string name, Type[] parameters, Feature feature,
                                     List<string> missing) where D : System.Delegate
        {
            try
            {
                // GetMethod is called inside the try here, so an AmbiguousMatchException or any
                // other exception from the lookup ends in a loss rather than a throw.
                var m = type.GetMethod(name, AnyInstance, null, parameters, null);
                // MethodDelegate binds the instance method as an open delegate. If D's signature
                // does not fit the method, the exception is caught and the member is recorded as
                // lost.
                if (m != null) return AccessTools.MethodDelegate<D>(m);
            }
            catch (Exception) { }
            Lose(feature, type.Name + "." + name, missing);
            return null;
        }

        /// <summary>
        /// This is the shared failure path for Method, Field and Delegate (when needed is true).
        /// </summary>
        private static void Lose(Feature feature, string member, List<string> missing)
        {
            Broken.Missing(feature);
            // Trailing commas are trimmed from the consequence text before it goes in parentheses.
            // For example, a missing UpdateTarget is listed as "MonsterAI.UpdateTarget (…)" with
            // FightTarget's consequence inside.
            missing.Add(member + " (" + Broken.Consequence(feature).TrimEnd(',') + ")");
        }
    }
}
