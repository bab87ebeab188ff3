/*
 * Turns the settings, the module's state and the features marked broken into static flags that the
 * patches and ticks read, and clears a feature's leftovers on the call where its flag falls from
 * on to off. Follow recomputes the flags on each call. The was fields keep the previous call's
 * values, so each cleanup runs once per falling edge rather than on every call while off. AllOff
 * drops the flags and those remembered values together, so a Follow after it finds no falling
 * edge.
 */
using System.Reflection;
using HarmonyLib;
using HouseTrained.Fight;
using HouseTrained.Icons;
using HouseTrained.Keep;
using UnityEngine;

namespace HouseTrained
{
    /// <summary>Reads the settings and watches for a change.</summary>
    internal static class Parts
    {
        // what is on right now
        internal static bool SpareOn, CropsOn, FriendlyOn, FightBackOn, PensOn, GroundOn, BirthsOn, GrowUpsOn;
        internal static bool SightOn, LetGoOn, WanderOn, HeadsOn, EaseOutOn, FarHomeOn, HealOn, FeedOn, ModuleOn, FollowOn, KeepToGroundOn, KnifeWearOn, KnifeYoungOn, PassOn, CrowdOn, EggsOn, PenFoodOn, PenFoodKeepOn, CatchUpOn, RideAttacksOn, RideKeysOn, RideWorldOn, RideTurnOn, RideControlsOn, EggsAroundOn, FightOn, HitBackOn, DefendOn, SicOn, HuntOn, PatrolOn, RoamOn;
        static bool wasFight;
        internal static bool PathsOn, KeepOn;
        static bool wasKeep;
        internal static bool IconsOn;

        static bool wasFriendly, wasFightBack, wasPens, wasGround, wasRiding;
        static float nextTidy;

        internal static void Follow(float now)
        {
            // Each flag below includes module, directly or through a parent flag, so with the
            // module off they all come out false.
            bool module = Module.IsOn;
            SpareOn = module && Settings.Spare.Value;
            CropsOn = SpareOn && Settings.SpareCrops.Value;
            FriendlyOn = module && Settings.Friendly.Value && !Broken.Is(Feature.FriendlyJudge);
            FightBackOn = FriendlyOn && Settings.FfFightBack.Value
                && !Broken.Is(Feature.FightBackHurt) && !Broken.Is(Feature.FightBackEnemy);
            PensOn = module && Settings.Pens.Value;
            // On when pens are on and either no-stacking or no-climbing is chosen; GroundPatch
            // does nothing without it.
            GroundOn = PensOn && (Settings.NoStacking.Value || Settings.NoClimbing.Value);
            BirthsOn = PensOn && Settings.Births.Value && !Broken.Is(Feature.PensSetLevel);
            GrowUpsOn = PensOn && Settings.GrowUps.Value && !Broken.Is(Feature.PensSetLevel);
            SightOn = PensOn && Settings.NoSight.Value;
            LetGoOn = PensOn && Settings.LetGo.Value;
            WanderOn = PensOn && Settings.Wander.Value;
            HeadsOn = PensOn && Settings.Heads.Value;
            EaseOutOn = HeadsOn && Settings.EaseOut.Value;
            FarHomeOn = PensOn && Settings.FarHome.Value;
            HealOn = module && Settings.Heal.Value;
            FeedOn = module && Settings.Feed.Value && !Broken.Is(Feature.FeedHand);
            ModuleOn = module;
            FollowOn = module && Settings.Follow.Value && !Broken.Is(Feature.TameInteract);
            KeepToGroundOn = module && Settings.Ground.Value;
            // Also needs the external ground state to be On, so Ground.Live can fall while
            // KeepToGroundOn stays true.
            Ground.Live = KeepToGroundOn && global::DrareVex.HoarstoneGround.Ground.Now == global::DrareVex.HoarstoneGround.Ground.Standing.On;
            KnifeWearOn = module && Settings.KnifeNoWear.Value;
            KnifeYoungOn = module && Settings.KnifeSparesYoung.Value;
            PassOn = module && (Settings.PassEachOther.Value || Settings.PassPlayers.Value);
            CrowdOn = module;
            EggsOn = module && Settings.BreedEggs.Value && !Broken.Is(Feature.CrowdingEggs);
            PenFoodOn = module && Settings.PenFood.Value;
            PenFoodKeepOn = module && Settings.PenFoodNoDespawn.Value;
            CatchUpOn = module && Settings.CatchUp.Value && !Broken.Is(Feature.CatchUpTames);
            // Shared by three ride flags; RideKeysOn leaves it out, so RideControlsOn adds it
            // back. Example: keys set, RideControls broken, attacks and turn off gives RideKeysOn
            // true and RideControlsOn false.
            bool controls = !Broken.Is(Feature.RideControls);
            RideAttacksOn = module && Settings.RideAttacks.Value && controls;
            RideKeysOn = module && Settings.RideKeys.Value && !Broken.Is(Feature.RideKeys);
            RideWorldOn = module && Settings.RideWorld.Value && !Broken.Is(Feature.RideHover);
            RideTurnOn = module && Settings.RideTurn.Value && controls
                && !Broken.Is(Feature.RideTurn) && !Broken.Is(Feature.RideKeys);
            RideControlsOn = RideAttacksOn || RideTurnOn || (RideKeysOn && controls);
            EggsAroundOn = module && Settings.EggsAround.Value && !Broken.Is(Feature.EggsPickup);
            FightOn = module && !Broken.Is(Feature.FightTarget);
            HitBackOn = FightOn && Settings.FightBack.Value && !Broken.Is(Feature.FightHurt);
            DefendOn = FightOn && Settings.Defend.Value;
            SicOn = FightOn && Settings.Sic.Value;
            HuntOn = FightOn && Settings.Hunt.Value && !Broken.Is(Feature.FightHunt);
            PatrolOn = module && Settings.Patrol.Value;
            RoamOn = module && !Broken.Is(Feature.FightIdle);
            // Fighting.Forget runs once, on the call where FightOn goes from true to false.
            if (wasFight && !FightOn)
            { Fighting.Forget(); }
            wasFight = FightOn;
            PathsOn = module && Settings.PathsAround.Value;
            KeepOn = module && Settings.KeepTames.Value;
            if (wasKeep && !KeepOn)
            { Kept.Forget(); }
            wasKeep = KeepOn;
            IconsOn = module && !IconDraw.Lost;

            // wasRiding is the or of the four ride flags, not RideControlsOn, so Riding.Forget
            // runs when the last of them turns off.
            if (wasRiding && !RideAttacksOn && !RideKeysOn && !RideWorldOn && !RideTurnOn)
            { Riding.Forget(); }
            wasRiding = RideAttacksOn || RideKeysOn || RideWorldOn || RideTurnOn;

            // FightBackOn requires FriendlyOn, so both can fall on one call; then only PutBack
            // runs.
            if (wasFriendly && !FriendlyOn)
            { Friendly.PutBack(); }
            else if (wasFightBack && !FightBackOn)
            { Friendly.ForgetGrudges(); }

            // The four friendly-fire settings are handed over on every call while friendly is on,
            // not only when they change.
            if (FriendlyOn)
            { Friendly.Follow(Settings.FfAreaAttacks.Value, Settings.FfMelee.Value, Settings.FfAreaObjects.Value, Settings.FfProjectiles.Value); }

            if (wasPens && !PensOn)
            {
                Tames.ForgetAllPens();
                Pens.Forget();
            }
            // Keyed to Ground.Live, so this also runs when the external ground state leaves On
            // while the setting stays set.
            if (wasGround && !Ground.Live)
            { Ground.Forget(); }

            // Written only after every edge test above, so those tests compare with the previous
            // call.
            wasFriendly = FriendlyOn;
            wasFightBack = FightBackOn;
            wasPens = PensOn;
            wasGround = Ground.Live;

            // nextTidy starts at zero, so the first call tidies; after that it tidies at most once
            // per second of now, whether or not friendly is on. Example: a tidy at 10.3 sets 11.3,
            // so a call at 10.8 skips.
            if (now >= nextTidy)
            {
                nextTidy = now + 1f;
                Friendly.Tidy(now);
            }
        }

        /// <summary>
        /// Besides the flags, clears Knife.Swinging, Crowding.EggsLeftOut and the was fields, so
        /// the next Follow treats each feature as previously off; nextTidy is kept.
        /// </summary>
        internal static void AllOff()
        {
            GrowUpsOn = BirthsOn = GroundOn = PensOn = FightBackOn = FriendlyOn = CropsOn = SpareOn = false;
            FeedOn = HealOn = FarHomeOn = EaseOutOn = HeadsOn = WanderOn = LetGoOn = SightOn = false;
            Ground.Live = KeepToGroundOn = FollowOn = ModuleOn = false;
            CatchUpOn = PassOn = CrowdOn = EggsOn = PenFoodOn = PenFoodKeepOn = KnifeWearOn = KnifeYoungOn = Knife.Swinging = false;
            EggsAroundOn = RideAttacksOn = RideKeysOn = RideWorldOn = RideTurnOn = RideControlsOn = false;
            FightOn = HitBackOn = DefendOn = SicOn = HuntOn = PatrolOn = RoamOn = wasFight = false;
            wasRiding = false;
            PathsOn = KeepOn = wasKeep = IconsOn = false;
            Crowding.EggsLeftOut = null;
            wasFriendly = wasFightBack = wasPens = wasGround = false;
        }
    }
}
