using HarmonyLib;
using System;
using System.Collections.Generic;
using System.Reflection;
using UnityEngine;

namespace HouseTrained
{
    // Resolves every game member the mods read or call. The game's signatures and field names are
    // not promised to stay put between builds: an update can change a parameter list or drop a
    // member. Members that cannot be found resolve to null once, at startup, and the features that
    // rely on them are marked broken and listed.
    /// <summary>Resolution of the game's methods and fields by signature.</summary>
    internal static class GameHooks
    {
        /// <summary>
        /// Public and non-public together, since most of the members looked up here are private.
        /// </summary>
        private const BindingFlags AnyInstance = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic;
        /// <summary>
        /// Used for static methods such as IsEnemy and GetNrOfInstances.
        /// </summary>
        private const BindingFlags AnyStatic = BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic;

        // Every field the mods read, resolved with FieldRefAccess.
        /// <summary>The pieces' network view.</summary>
        internal static AccessTools.FieldRef<WearNTear, ZNetView> PieceView;

        /// <summary>The crops' network view.</summary>
        internal static AccessTools.FieldRef<Destructible, ZNetView> DestructibleView;

        /// <summary>The character a projectile was fired by.</summary>
        internal static AccessTools.FieldRef<Projectile, Character> ProjectileOwner;

        /// <summary>True when the character is resting on something.</summary>
        internal static AccessTools.FieldRef<Character, bool> GroundContact;

        /// <summary>The collider the character is resting on.</summary>
        internal static AccessTools.FieldRef<Character, Collider> GroundCollider;

        /// <summary>Where the character is resting on it.</summary>
        internal static AccessTools.FieldRef<Character, Vector3> GroundPoint;

        /// <summary>The character's body.</summary>
        internal static AccessTools.FieldRef<Character, Rigidbody> Body;

        /// <summary>Clears the recorded contact.</summary>
        internal static Action<Character> ResetGroundContact;

        /// <summary>The creature an AI drives.</summary>
        internal static AccessTools.FieldRef<BaseAI, Character> AiCharacter;
            /// <summary>The point the creature is walking to while it idles.</summary>
            internal static AccessTools.FieldRef<BaseAI, Vector3> WanderTarget;

            /// <summary>Seconds until that point is picked again.</summary>
            internal static AccessTools.FieldRef<BaseAI, float> WanderTimer;

            /// <summary>Whether the creature has arrived at that point.</summary>
            internal static AccessTools.FieldRef<BaseAI, bool> WanderReached;

            /// <summary>The last time the creature searched for a path.</summary>
            internal static AccessTools.FieldRef<BaseAI, float> LastPathTime;

            /// <summary>Seconds since the creature was last hurt.</summary>
            internal static AccessTools.FieldRef<BaseAI, float> TimeSinceHurt;
            /// <summary>The creature being chased.</summary>
            internal static AccessTools.FieldRef<MonsterAI, Character> TargetCreature;

            /// <summary>Whether a point is somewhere the creature may wander to.</summary>
            internal static Func<BaseAI, Vector3, bool> ValidWanderPoint;

            /// <summary>The creature's patrol point, if it has one.</summary>
            internal static PatrolPoint PatrolPointOf;

            /// <summary>Records the creature's target.</summary>
            internal static Action<BaseAI, ZDOID> SetTargetInfo;

            /// <summary>Puts a creature on alert.</summary>
            internal static Action<BaseAI, bool> SetAlerted;

            /// <summary>The pathfinding agent id of an agent type.</summary>
            internal static Func<Pathfinding, Pathfinding.AgentType, int> AgentId;

            /// <summary>Walks the creature toward a point.</summary>
            internal static Func<BaseAI, float, Vector3, float, bool, bool> MoveTo;

            /// <summary>The last place the target was known to be.</summary>
            internal static AccessTools.FieldRef<MonsterAI, Vector3> LastKnownTargetPos;

            /// <summary>Whether the creature has been to that place.</summary>
            internal static AccessTools.FieldRef<MonsterAI, bool> BeenAtLastPos;

            /// <summary>Seconds since the target was last sensed.</summary>
            internal static AccessTools.FieldRef<MonsterAI, float> TimeSinceSensed;

            /// <summary>Seconds since the creature last attacked.</summary>
            internal static AccessTools.FieldRef<MonsterAI, float> TimeSinceAttacking;

            /// <summary>The static target the creature is after.</summary>
            internal static AccessTools.FieldRef<MonsterAI, StaticTarget> TargetStatic;

            /// <summary>Records the creature's target, for the ground target.</summary>
            internal static Action<BaseAI, ZDOID> GroundTargetInfo;

            /// <summary>Puts a creature on alert, for the ground target.</summary>
            internal static Action<BaseAI, bool> GroundAlerted;

            /// <summary>The creature being chased, for the ground target.</summary>
            internal static AccessTools.FieldRef<MonsterAI, Character> GroundTargetCreature;

            /// <summary>Seconds since the creature was last hurt, for the ground target.</summary>
            internal static AccessTools.FieldRef<BaseAI, float> GroundTimeSinceHurt;
        // Weapon swings, for the knife.
        /// <summary>Who is swinging.</summary>
        internal static AccessTools.FieldRef<Attack, Humanoid> AttackCharacter;

        /// <summary>And with what.</summary>
        internal static AccessTools.FieldRef<Attack, ItemDrop.ItemData> AttackWeapon;

        // What the player's eye is resting on, for the ride prompt.
        /// <summary>The thing under the cursor.</summary>
        internal static AccessTools.FieldRef<Player, GameObject> Hovering;

        /// <summary>Its creature, if it is one.</summary>
        internal static AccessTools.FieldRef<Player, Character> HoveringCreature;

        /// <summary>The physics mask used for interaction.</summary>
        internal static AccessTools.FieldRef<Player, int> InteractMask;

        internal static MethodInfo WearNTearDamage { get; private set; }
        internal static MethodInfo WearNTearRpcDamage { get; private set; }
        internal static MethodInfo DestructibleDamage { get; private set; }
        internal static MethodInfo DestructibleRpcDamage { get; private set; }
        internal static MethodInfo CharacterDamage { get; private set; }
        internal static MethodInfo AttackStart { get; private set; }
        internal static MethodInfo AoeSetup { get; private set; }
        internal static MethodInfo ProjectileDoAoe { get; private set; }
        internal static MethodInfo ProjectileSetup { get; private set; }
        internal static MethodInfo MonsterOnDamaged { get; private set; }
        internal static MethodInfo IsEnemy { get; private set; }
        internal static MethodInfo UpdateGroundContact { get; private set; }
        internal static MethodInfo Procreate { get; private set; }
        internal static MethodInfo SetQuality { get; private set; }
        internal static MethodInfo SetLevel { get; private set; }
        internal static MethodInfo GrowupGrowUpdate { get; private set; }
        internal static MethodInfo EggGrowUpdate { get; private set; }
        internal static MethodInfo CanSeeTarget { get; private set; }
        internal static MethodInfo StartAttack { get; private set; }
        internal static MethodInfo FindEnemy { get; private set; }
        internal static MethodInfo UpdateTarget { get; private set; }
        internal static MethodInfo IdleMovement { get; private set; }
        internal static MethodInfo GetPatrolPoint { get; private set; }
        internal static MethodInfo TameableUseItem { get; private set; }
        /// <summary>
        /// The type is named as the game names it.
        /// </summary>
        internal static MethodInfo SadleUseItem { get; private set; }
        internal static MethodInfo TameableInteract { get; private set; }
        internal static MethodInfo TameableHover { get; private set; }
        internal static MethodInfo SadleInteract { get; private set; }
        internal static MethodInfo SadleHover { get; private set; }
        internal static MethodInfo TameableRpcCommand { get; private set; }
        internal static MethodInfo Follow { get; private set; }
        internal static MethodInfo AttackTrigger { get; private set; }
        internal static MethodInfo HumanoidBlock { get; private set; }
        internal static MethodInfo KnifeDamage { get; private set; }
        internal static MethodInfo CharacterRpcDamage { get; private set; }
        internal static MethodInfo CrowdProcreate { get; private set; }
        internal static MethodInfo NrOfInstances { get; private set; }
        internal static MethodInfo TimedDestruction { get; private set; }
        // Catch-up.
        internal static MethodInfo ProcreationAwake { get; private set; }
        internal static MethodInfo CatchUpProcreate { get; private set; }
        internal static MethodInfo CatchUpConsume { get; private set; }
        internal static MethodInfo EggGrowStart { get; private set; }
        internal static MethodInfo FireplaceAwake { get; private set; }

        // Riding is steered by sending the player's controls to the creature.
        internal static MethodInfo PlayerUpdate { get; private set; }
        internal static MethodInfo PlayerSetControls { get; private set; }
        internal static MethodInfo SadleApplyControlls { get; private set; }
        internal static MethodInfo PlayerUpdateHover { get; private set; }

        // Picking up an item, for eggs.
        internal static MethodInfo ItemDropInteract { get; private set; }

        /// <summary>
        /// Resolves the members, adding each one that is missing to the list, with what its absence
        /// costs.
        /// </summary>
        internal static void Resolve(List<string> missingOptional)
        {
            // Cleared first so that running Resolve twice lists each field once rather than
            // doubling the entries.
            FieldsFound.Clear();

            var hit = typeof(HitData);
            var item = typeof(ItemDrop.ItemData);

            // Pieces and crops.
            WearNTearDamage = Method(typeof(WearNTear), "Damage", AnyInstance, new[] { hit },
                Feature.SpareSend, missingOptional);
            WearNTearRpcDamage = Method(typeof(WearNTear), "RPC_Damage", AnyInstance,
                new[] { typeof(long), hit }, Feature.SpareLand, missingOptional);
            PieceView = Field<WearNTear, ZNetView>("m_nview", Feature.SpareLand, missingOptional);

            DestructibleDamage = Method(typeof(Destructible), "Damage", AnyInstance, new[] { hit },
                Feature.CropsSend, missingOptional);
            DestructibleRpcDamage = Method(typeof(Destructible), "RPC_Damage", AnyInstance,
                new[] { typeof(long), hit }, Feature.CropsLand, missingOptional);
            DestructibleView = Field<Destructible, ZNetView>("m_nview", Feature.CropsLand, missingOptional);

            // Characters.
            CharacterDamage = Method(typeof(Character), "Damage", AnyInstance, new[] { hit },
                Feature.FriendlyJudge, missingOptional);
            AttackStart = Method(
                typeof(Attack), "Start", AnyInstance,
                new[] { typeof(Humanoid), typeof(Rigidbody), typeof(ZSyncAnimation), typeof(CharacterAnimEvent),
                    typeof(VisEquipment), item, typeof(Attack), typeof(float), typeof(float) },
                Feature.FriendlyAttacks, missingOptional);

            // Areas and projectiles, which share the setup signature.
            var setup = new[] { typeof(Character), typeof(Vector3), typeof(float), hit, item, item };
            AoeSetup = Method(typeof(Aoe), "Setup", AnyInstance, setup,
                Feature.FriendlyAreaObjects, missingOptional);
            // The two bool flags are passed by reference, so the lookup needs by-ref types to
            // match.
            ProjectileDoAoe = Method(typeof(Projectile), "DoAOE", AnyInstance,
                new[] { typeof(Vector3), typeof(bool).MakeByRefType(), typeof(bool).MakeByRefType() },
                Feature.FriendlyBlasts, missingOptional);
            ProjectileOwner = Field<Projectile, Character>("m_owner", Feature.FriendlyBlasts, missingOptional);
            ProjectileSetup = Method(typeof(Projectile), "Setup", AnyInstance, setup,
                Feature.FriendlyProjectiles, missingOptional);

            // MonsterAI's own override of OnDamaged.
            MonsterOnDamaged = Method(
                typeof(MonsterAI), "OnDamaged", AnyInstance | BindingFlags.DeclaredOnly,
                new[] { typeof(float), typeof(Character) }, Feature.FightBackHurt, missingOptional);

            // The AI's judgement of enemy versus friend.
            IsEnemy = Method(typeof(BaseAI), "IsEnemy", AnyStatic, new[] { typeof(Character), typeof(Character) },
                Feature.FightBackEnemy, missingOptional);

            // Ground contact, for the pens.
            UpdateGroundContact = Method(typeof(Character), "UpdateGroundContact", AnyInstance, new[] { typeof(float) },
                Feature.PensGround, missingOptional);
            GroundContact = Field<Character, bool>("m_groundContact", Feature.PensGround, missingOptional);
            GroundCollider = Field<Character, Collider>("m_lowestContactCollider", Feature.PensGround, missingOptional);
            GroundPoint = Field<Character, Vector3>("m_groundContactPoint", Feature.PensGround, missingOptional);
            Body = Field<Character, Rigidbody>("m_body", Feature.PensGround, missingOptional);
            ResetGroundContact = Delegate<Action<Character>>(typeof(Character), "ResetGroundContact", AnyInstance,
                Type.EmptyTypes, Feature.PensGround, missingOptional);

            // Nesting.
            Procreate = Method(typeof(Procreation), "Procreate", AnyInstance, Type.EmptyTypes,
                Feature.PensBirths, missingOptional);
            SetQuality = Method(typeof(ItemDrop), "SetQuality", AnyInstance, new[] { typeof(int) },
                Feature.PensEggs, missingOptional);
            SetLevel = Method(typeof(Character), "SetLevel", AnyInstance, new[] { typeof(int) },
                Feature.PensSetLevel, missingOptional);
            GrowupGrowUpdate = Method(typeof(Growup), "GrowUpdate", AnyInstance, Type.EmptyTypes,
                Feature.PensGrowUps, missingOptional);
            EggGrowUpdate = Method(typeof(EggGrow), "GrowUpdate", AnyInstance, Type.EmptyTypes,
                Feature.PensHatching, missingOptional);

            // Sight, via each AI's private character.
            CanSeeTarget = Method(typeof(BaseAI), "CanSeeTarget", AnyInstance, new[] { typeof(Character) },
                Feature.PensSight, missingOptional);
            AiCharacter = Field<BaseAI, Character>("m_character", Feature.PensSight, missingOptional);
            StartAttack = Method(typeof(Humanoid), "StartAttack", AnyInstance,
                new[] { typeof(Character), typeof(bool) }, Feature.PensAttack, missingOptional);

            // What it pursues.
            FindEnemy = Method(typeof(BaseAI), "FindEnemy", AnyInstance, Type.EmptyTypes, Feature.PensFindEnemy,
                missingOptional);

            // Letting go of a target.
            UpdateTarget = Method(
                typeof(MonsterAI), "UpdateTarget", AnyInstance,
                new[] { typeof(Humanoid), typeof(float), typeof(bool).MakeByRefType(), typeof(bool).MakeByRefType() },
                Feature.PensLetGo, missingOptional);
            TargetCreature = Field<MonsterAI, Character>("m_targetCreature", Feature.PensLetGo, missingOptional);
            // The same field is resolved again below for the ground target, so each feature
            // records its own miss.
            TimeSinceHurt = Field<BaseAI, float>("m_timeSinceHurt", Feature.PensLetGo, missingOptional);
            SetTargetInfo = Delegate<Action<BaseAI, ZDOID>>(typeof(BaseAI), "SetTargetInfo", AnyInstance,
                new[] { typeof(ZDOID) }, Feature.PensLetGo, missingOptional);
            SetAlerted = Delegate<Action<BaseAI, bool>>(typeof(BaseAI), "SetAlerted", AnyInstance,
                new[] { typeof(bool) }, Feature.PensLetGo, missingOptional);

            // Idling: with no target, IdleMovement picks a point and walks there.
            IdleMovement = Method(typeof(BaseAI), "IdleMovement", AnyInstance, new[] { typeof(float) },
                Feature.PensWander, missingOptional);
            WanderTarget = Field<BaseAI, Vector3>("m_randomMoveTarget", Feature.PensWander, missingOptional);
            WanderTimer = Field<BaseAI, float>("m_randomMoveUpdateTimer", Feature.PensWander, missingOptional);
            WanderReached = Field<BaseAI, bool>("m_reachedRandomMoveTarget", Feature.PensWander, missingOptional);
            // Optional: the time of the last path search.
            LastPathTime = Field<BaseAI, float>("m_lastFindPathTime", Feature.PensWander, missingOptional, false);
            ValidWanderPoint = Delegate<Func<BaseAI, Vector3, bool>>(typeof(BaseAI), "IsValidRandomMovePoint",
                AnyInstance, new[] { typeof(Vector3) }, Feature.PensWander, missingOptional);
            AgentId = Delegate<Func<Pathfinding, Pathfinding.AgentType, int>>(typeof(Pathfinding), "GetAgentID",
                AnyInstance, new[] { typeof(Pathfinding.AgentType) }, Feature.PensWander, missingOptional);
            // The point is passed by reference, so the lookup uses the by-ref Vector3 type.
            GetPatrolPoint = Method(typeof(BaseAI), "GetPatrolPoint", AnyInstance, new[] { typeof(Vector3).MakeByRefType() },
                Feature.PensFarHome, missingOptional);
            // The same method as a delegate, to read the point.
            PatrolPointOf = Delegate<PatrolPoint>(typeof(BaseAI), "GetPatrolPoint", AnyInstance,
                new[] { typeof(Vector3).MakeByRefType() }, Feature.PensWander, missingOptional);

            // A tamed creature fed by hand or through the saddle, interacted with, hovered over and
            // commanded.
            TameableUseItem = Method(typeof(Tameable), "UseItem", AnyInstance, new[] { typeof(Humanoid), item },
                Feature.FeedHand, missingOptional);
            SadleUseItem = Method(typeof(Sadle), "UseItem", AnyInstance, new[] { typeof(Humanoid), item },
                Feature.FeedSaddle, missingOptional);
            TameableInteract = Method(typeof(Tameable), "Interact", AnyInstance,
                new[] { typeof(Humanoid), typeof(bool), typeof(bool) }, Feature.TameInteract, missingOptional);
            TameableHover = Method(typeof(Tameable), "GetHoverText", AnyInstance, Type.EmptyTypes,
                Feature.TameHover, missingOptional);
            SadleInteract = Method(typeof(Sadle), "Interact", AnyInstance,
                new[] { typeof(Humanoid), typeof(bool), typeof(bool) }, Feature.SaddleInteract, missingOptional);
            SadleHover = Method(typeof(Sadle), "GetHoverText", AnyInstance, Type.EmptyTypes,
                Feature.SaddleHover, missingOptional);
            TameableRpcCommand = Method(typeof(Tameable), "RPC_Command", AnyInstance,
                new[] { typeof(long), typeof(ZDOID), typeof(bool) }, Feature.TameStayMark, missingOptional);

            // Following: walking a creature toward a point, or after something.
            MoveTo = Delegate<Func<BaseAI, float, Vector3, float, bool, bool>>(typeof(BaseAI), "MoveTo", AnyInstance,
                new[] { typeof(float), typeof(Vector3), typeof(float), typeof(bool) }, Feature.GroundIdle,
                missingOptional);
            // A missing MoveTo is reported once, under the idle feature, and following is marked
            // broken here without a second line in the list.
            if (MoveTo == null)
            {
                Broken.Missing(Feature.GroundFollow);
            }

            Follow = Method(typeof(BaseAI), "Follow", AnyInstance, new[] { typeof(GameObject), typeof(float) },
                Feature.GroundFollow, missingOptional);

            // The ground target.
            GroundTargetCreature = Field<MonsterAI, Character>("m_targetCreature", Feature.GroundTarget, missingOptional);
            LastKnownTargetPos = Field<MonsterAI, Vector3>("m_lastKnownTargetPos", Feature.GroundTarget, missingOptional);
            BeenAtLastPos = Field<MonsterAI, bool>("m_beenAtLastPos", Feature.GroundTarget, missingOptional);
            TimeSinceSensed = Field<MonsterAI, float>("m_timeSinceSensedTargetCreature", Feature.GroundTarget,
                missingOptional);
            TimeSinceAttacking = Field<MonsterAI, float>("m_timeSinceAttacking", Feature.GroundTarget, missingOptional);
            TargetStatic = Field<MonsterAI, StaticTarget>("m_targetStatic", Feature.GroundTarget, missingOptional);
            GroundTimeSinceHurt = Field<BaseAI, float>("m_timeSinceHurt", Feature.GroundTarget, missingOptional);
            // These repeat SetTargetInfo and SetAlerted under the ground target so that a miss
            // breaks both features, each listed once.
            GroundTargetInfo = Delegate<Action<BaseAI, ZDOID>>(typeof(BaseAI), "SetTargetInfo", AnyInstance,
                new[] { typeof(ZDOID) }, Feature.GroundTarget, missingOptional);
            GroundAlerted = Delegate<Action<BaseAI, bool>>(typeof(BaseAI), "SetAlerted", AnyInstance,
                new[] { typeof(bool) }, Feature.GroundTarget, missingOptional);

            // The ground target's own fields can all be present while UpdateTarget, reported under
            // the pens, is absent; without it the target cannot be driven, so the feature is
            // marked broken without a new entry.
            if (UpdateTarget == null)
            {
                Broken.Missing(Feature.GroundTarget);
            }

            // The ground idle feature needs all of these together; any one of them missing
            // resolves to null and would leave the idle behaviour half-driven, so the feature is
            // marked broken even though each was reported under its own feature.
            if (IdleMovement == null || WanderTarget == null || WanderTimer == null
                || WanderReached == null || PatrolPointOf == null)
            {
                Broken.Missing(Feature.GroundIdle);
            }

            // The knife's swing, and the block, which is looked up as declared on Humanoid.
            AttackTrigger = Method(typeof(Attack), "OnAttackTrigger", AnyInstance, Type.EmptyTypes,
                Feature.KnifeWear, missingOptional);
            AttackCharacter = Field<Attack, Humanoid>("m_character", Feature.KnifeWear, missingOptional);
            AttackWeapon = Field<Attack, ItemDrop.ItemData>("m_weapon", Feature.KnifeWear, missingOptional);
            // DeclaredOnly keeps the lookup on Humanoid's own BlockAttack, not one inherited from
            // Character.
            HumanoidBlock = Method(typeof(Humanoid), "BlockAttack", AnyInstance | BindingFlags.DeclaredOnly,
                new[] { hit, typeof(Character) }, Feature.KnifeBlock, missingOptional);

            // The knife's two damage paths, sending and landing.
            KnifeDamage = Method(typeof(Character), "Damage", AnyInstance, new[] { hit },
                Feature.KnifeSend, missingOptional);
            CharacterRpcDamage = Method(typeof(Character), "RPC_Damage", AnyInstance,
                new[] { typeof(long), hit }, Feature.KnifeLand, missingOptional);

            // Crowding: breeding and the count of instances nearby.
            CrowdProcreate = Method(typeof(Procreation), "Procreate", AnyInstance, Type.EmptyTypes,
                Feature.Crowding, missingOptional);
            NrOfInstances = Method(typeof(SpawnSystem), "GetNrOfInstances", AnyStatic,
                new[] { typeof(GameObject), typeof(Vector3), typeof(float), typeof(bool), typeof(bool) },
                Feature.CrowdingEggs, missingOptional);
            // Egg crowding counts instances around a breeding event, so it cannot work without
            // Procreate even when the count method was found; the miss is already listed under
            // crowding.
            if (CrowdProcreate == null)
            {
                Broken.Missing(Feature.CrowdingEggs);
            }

            TimedDestruction = Method(typeof(ItemDrop), "TimedDestruction", AnyInstance, Type.EmptyTypes,
                Feature.PenFoodDespawn, missingOptional);

            // Catch-up.
            ProcreationAwake = Method(typeof(Procreation), "Awake", AnyInstance | BindingFlags.DeclaredOnly,
                Type.EmptyTypes, Feature.CatchUpTames, missingOptional);
            EggGrowStart = Method(typeof(EggGrow), "Start", AnyInstance | BindingFlags.DeclaredOnly,
                Type.EmptyTypes, Feature.CatchUpEggs, missingOptional);
            FireplaceAwake = Method(typeof(Fireplace), "Awake", AnyInstance | BindingFlags.DeclaredOnly,
                Type.EmptyTypes, Feature.CatchUpFires, missingOptional);
            // A third resolve of Procreate, charged to catch-up for tames alongside Awake.
            CatchUpProcreate = Method(typeof(Procreation), "Procreate", AnyInstance, Type.EmptyTypes,
                Feature.CatchUpTames, missingOptional);

            // The eating check, which has to return whether something was eaten.
            CatchUpConsume = AccessTools.Method(typeof(MonsterAI), "UpdateConsumeItem");
            // A method that exists but no longer returns bool is treated as missing, because
            // catch-up relies on the result to know whether anything was eaten; the field is
            // nulled so no caller can use the wrong shape.
            if (CatchUpConsume == null || CatchUpConsume.ReturnType != typeof(bool))
            {
                CatchUpConsume = null;
                Lose(Feature.CatchUpEating, "MonsterAI.UpdateConsumeItem", missingOptional);
            }

            // Riding.
            PlayerUpdate = Method(typeof(Player), "Update", AnyInstance | BindingFlags.DeclaredOnly,
                Type.EmptyTypes, Feature.RideKeys, missingOptional);
            // Twelve parameters, a direction and eleven flags, must match exactly or riding
            // controls are listed as lost.
            PlayerSetControls = Method(typeof(Player), "SetControls", AnyInstance,
                new[] { typeof(Vector3), typeof(bool), typeof(bool), typeof(bool), typeof(bool), typeof(bool),
                    typeof(bool), typeof(bool), typeof(bool), typeof(bool), typeof(bool), typeof(bool) },
                Feature.RideControls, missingOptional);
            // The name is spelled as the game spells it; correcting the spelling here would make
            // the lookup miss.
            SadleApplyControlls = Method(typeof(Sadle), "ApplyControlls", AnyInstance,
                new[] { typeof(Vector3), typeof(Vector3), typeof(bool), typeof(bool), typeof(bool) },
                Feature.RideTurn, missingOptional);
            PlayerUpdateHover = Method(typeof(Player), "UpdateHover", AnyInstance | BindingFlags.DeclaredOnly,
                Type.EmptyTypes, Feature.RideHover, missingOptional);
            Hovering = Field<Player, GameObject>("m_hovering", Feature.RideHover, missingOptional);
            HoveringCreature = Field<Player, Character>("m_hoveringCreature", Feature.RideHover, missingOptional);
            // Optional like the path time: the hover prompt works without the mask, and its
            // absence is not listed.
            InteractMask = Field<Player, int>("m_interactMask", Feature.RideHover, missingOptional, false);

            ItemDropInteract = Method(typeof(ItemDrop), "Interact", AnyInstance,
                new[] { typeof(Humanoid), typeof(bool), typeof(bool) }, Feature.EggsPickup, missingOptional);

            // Without the AI's character, none of the features that drive the creature can work.
            if (AiCharacter == null)
            {
                // Each of these reads the AI's creature through AiCharacter; a miss there was
                // reported only under sight, so the rest are marked broken here without being
                // listed again.
                foreach (var feature in new[]
                {
                    Feature.PensWander, Feature.PensFindEnemy, Feature.PensLetGo, Feature.PensAttack,
                    Feature.PensFarHome, Feature.FightBackHurt,
                    Feature.GroundIdle, Feature.GroundTarget, Feature.GroundFollow,
                })
                {
                    Broken.Missing(feature);
                }
            }
        }

        // Looks a method up by its exact parameter list. A miss is reported, named so that whoever
        // reads the output ties it to its cause.
        private static MethodInfo Method(Type type, string name, BindingFlags flags, Type[] parameters,
            Feature feature, List<string> missing)
        {
            MethodInfo found = null;
            try
            {
                // Passing the exact parameter list means an overload with a changed signature
                // resolves to null instead of the wrong method.
                found = type.GetMethod(name, flags, null, parameters, null);
            }
            catch (AmbiguousMatchException)
            {
                // An ambiguous match counts as a miss.
            }

            // Both a plain miss and an ambiguous match land here, so each is listed the same way.
            if (found == null)
            {
                Lose(feature, type.Name + "." + name, missing);
            }

            // Null when the method was not found; callers must check before patching it.
            return found;
        }

        // Looks a field up by name and type, records whether it was found, and builds the access to
        // it. A field that is not needed is not reported when missing.
        private static AccessTools.FieldRef<T, F> Field<T, F>(string name, Feature feature, List<string> missing,
            bool needed = true)
        {
            var info = typeof(T).GetField(name, AnyInstance);
            // A field with the right name but a different type counts as absent, since a FieldRef
            // of the wrong type would read garbage or fail.
            var present = info != null && info.FieldType == typeof(F);
            // Every field is recorded, found or not, including optional ones that are never listed
            // as missing.
            FieldsFound.Add(new KeyValuePair<string, bool>(typeof(T).Name + "." + name, present));

            if (present)
            {
                try
                {
                    return AccessTools.FieldRefAccess<T, F>(info);
                }
                catch (Exception)
                {
                    // A field whose access cannot be built counts as missing.
                }
            }

            // Optional fields fail silently: the field ref is still null, and callers have to
            // check it before use.
            if (needed)
            {
                Lose(feature, typeof(T).Name + "." + name, missing);
            }

            return null;
        }

        // Looks a method up by its exact parameter list and binds it to a delegate that takes the
        // instance as its first argument.
        private static D Delegate<D>(Type type, string name, BindingFlags flags, Type[] parameters,
            Feature feature, List<string> missing) where D : Delegate
        {
            try
            {
                var method = type.GetMethod(name, flags, null, parameters, null);
                if (method != null)
                {
                    // Binding with the instance as first argument lets one delegate serve every
                    // creature; the method itself is not a virtual-dispatch target here, so calls
                    // go straight to the declaring type's body.
                    return AccessTools.MethodDelegate<D>(method, null, true);
                }
            }
            catch (Exception)
            {
            }

            // Any failure, whether the method is absent or cannot be bound to this delegate shape,
            // reaches the same report and returns null.
            Lose(feature, type.Name + "." + name, missing);
            return default(D);
        }

        // The feature is marked broken, and the member is named in the list with what its absence
        // costs.
        private static void Lose(Feature feature, string member, List<string> missing)
        {
            // The feature is marked broken before the entry is added, so the broken state holds
            // even if listing fails.
            Broken.Missing(feature);
            // The consequence text is trimmed of a trailing comma so it reads as one clause inside
            // the brackets; e.g. "Sadle.Interact (riding prompt)".
            missing.Add(member + " (" + Broken.Consequence(feature).TrimEnd(',') + ")");
        }

        // Which fields were looked for, and whether each was found; cleared at the start of every
        // resolve so that a second run does not double it up.
        internal static readonly List<KeyValuePair<string, bool>> FieldsFound =
            new List<KeyValuePair<string, bool>>();

        /// <summary>Reads a creature's patrol point; false when it has none.</summary>
        internal delegate bool PatrolPoint(BaseAI ai, out Vector3 point);
    }
}
