/*
 * Looks up by reflection the game methods and fields the features hook or read, matching each by
 * name, binding and exact signature or field type. Resolve stores each one found, or null, and
 * adds a note naming the member and what turns off to missingOptional. The Ready properties tell
 * which features have everything they need. The accessor methods read or write those fields on
 * game objects, and the mask and ray properties read static game values once and cache them.
 * Resolve has to run before anything else here. Each accessor assumes its feature's Ready property
 * is true.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using UnityEngine;
using UnityEngine.UI;

namespace BarNone
{
    // where this game version keeps what the features look at, found by name
    internal static class GameHooks
    {
        /// <summary>
        /// Public and non-public together, so private game members are found as well as public
        /// ones.
        /// </summary>
        private const BindingFlags AnyInstance = BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance;
        private const BindingFlags AnyStatic = BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static;

        internal static MethodInfo FindHoverObject { get; private set; }
        internal static MethodInfo SmokeAwake { get; private set; }
        internal static MethodInfo CheckUnderTerrain { get; private set; }
        internal static MethodInfo ProjectileOnHit { get; private set; }
        internal static MethodInfo HaveRoof { get; private set; }
        internal static MethodInfo HaveGrowSpace { get; private set; }
        internal static MethodInfo BeehiveFreeSpace { get; private set; }
        internal static MethodInfo WispFreeSpace { get; private set; }
        internal static MethodInfo WindmillCheckCover { get; private set; }
        internal static MethodInfo ItemDropAwake { get; private set; }

        private static FieldInfo interactMask;
        private static FieldInfo fireBlocked;
        private static FieldInfo fireSolidMask;
        private static FieldInfo projectileOwner;
        private static FieldInfo plantRoofMask;
        private static FieldInfo plantSpaceMask;
        private static FieldInfo windmillCover;
        private static FieldInfo coverRays;
        private static FieldInfo coverMask;
        private static Vector3[] rays;
        private static int roofMask, spaceMask, solidMask;

        /// <summary>
        /// A feature is ready only when its hooked method and every field its code touches were
        /// found. Optional mask fields are not required, because their properties fall back to
        /// fixed layer lists.
        /// </summary>
        internal static bool ReachReady      { get { return FindHoverObject != null && interactMask != null; } }
        internal static bool SmokeReady      { get { return SmokeAwake != null; } }
        internal static bool FireReady       { get { return CheckUnderTerrain != null && fireBlocked != null; } }
        internal static bool ProjectilesReady { get { return ProjectileOnHit != null && projectileOwner != null; } }
        internal static bool PlantsReady     { get { return HaveRoof != null; } }
        internal static bool SpaceReady      { get { return HaveGrowSpace != null; } }
        /// <summary>
        /// Beehives, wisp fountains and windmills all test cover with the shared Cover rays and
        /// mask, so each of their Ready checks includes this one.
        /// </summary>
        internal static bool CoverReady      { get { return coverRays != null && coverMask != null; } }
        internal static bool BeehivesReady   { get { return BeehiveFreeSpace != null && CoverReady; } }
        internal static bool WispsReady      { get { return WispFreeSpace != null && CoverReady; } }
        internal static bool WindmillsReady  { get { return WindmillCheckCover != null && windmillCover != null && CoverReady; } }
        internal static bool ItemsReady      { get { return ItemDropAwake != null; } }

        /// <summary>
        /// Overwrites every stored member on each call. A member that is missing leaves a note such
        /// as "Player.FindHoverObject (reaching through pieces is then off)".
        /// </summary>
        internal static void Resolve(List<string> missing, List<string> missingOptional)
        {
            // (GameObject&, Character&)
            FindHoverObject = typeof(Player).GetMethod("FindHoverObject", AnyInstance, null,
                new Type[] { typeof(GameObject).MakeByRefType(), typeof(Character).MakeByRefType() }, null);
            Need(FindHoverObject, "Player.FindHoverObject", "reaching through pieces is then off", missingOptional);
            // The field must be exactly int. A field with the same name but another type is
            // treated as absent.
            interactMask = Field(typeof(Player), "m_interactMask", AnyInstance, typeof(int),
                "reaching through pieces is then off", missingOptional);

            SmokeAwake = typeof(Smoke).GetMethod("Awake", AnyInstance, null, Type.EmptyTypes, null);
            Need(SmokeAwake, "Smoke.Awake", "smoke passing through pieces is then off", missingOptional);

            CheckUnderTerrain = typeof(Fireplace).GetMethod("CheckUnderTerrain", AnyInstance, null, Type.EmptyTypes, null);
            Need(CheckUnderTerrain, "Fireplace.CheckUnderTerrain", "fires under listed pieces then follow the game's own test", missingOptional);
            fireBlocked = Field(typeof(Fireplace), "m_blocked", AnyInstance, typeof(bool),
                "fires under listed pieces then follow the game's own test", missingOptional);
            // Passing a null list skips the note. When this field is missing, FireSolidMask uses
            // its built-in layer list, so the fire feature keeps working.
            fireSolidMask = Field(typeof(Fireplace), "m_solidRayMask", AnyStatic, typeof(int), null, null);

            // (Collider, Vector3, bool, Vector3)
            ProjectileOnHit = typeof(Projectile).GetMethod("OnHit", AnyInstance, null,
                new Type[] { typeof(Collider), typeof(Vector3), typeof(bool), typeof(Vector3) }, null);
            Need(ProjectileOnHit, "Projectile.OnHit", "projectiles passing through pieces is then off", missingOptional);
            projectileOwner = Field(typeof(Projectile), "m_owner", AnyInstance, typeof(Character),
                "projectiles passing through pieces is then off", missingOptional);

            // BoolMethod also rejects a parameterless HaveRoof that does not return bool, since
            // the hook depends on that return type.
            HaveRoof = BoolMethod(typeof(Plant), "HaveRoof",
                "crops then see the sky as in the game", missingOptional);
            plantRoofMask = Field(typeof(Plant), "m_roofMask", AnyStatic, typeof(int), null, null);
            HaveGrowSpace = BoolMethod(typeof(Plant), "HaveGrowSpace",
                "growing space then follows the game's own test", missingOptional);
            plantSpaceMask = Field(typeof(Plant), "m_spaceMask", AnyStatic, typeof(int), null, null);

            // Both cover fields are static on Cover and serve all three cover features at once.
            // Their notes therefore name all three.
            coverRays = Field(typeof(Cover), "m_coverRays", AnyStatic, typeof(Vector3[]),
                "beehives, windmills and wisp fountains then count cover as in the game", missingOptional);
            coverMask = Field(typeof(Cover), "m_coverRayMask", AnyStatic, typeof(int),
                "beehives, windmills and wisp fountains then count cover as in the game", missingOptional);
            BeehiveFreeSpace = BoolMethod(typeof(Beehive), "HaveFreeSpace",
                "beehives then count cover as in the game", missingOptional);
            WispFreeSpace = BoolMethod(typeof(WispSpawner), "HaveFreeSpace",
                "wisp fountains then count cover as in the game", missingOptional);
            WindmillCheckCover = typeof(Windmill).GetMethod("CheckCover", AnyInstance, null, Type.EmptyTypes, null);
            Need(WindmillCheckCover, "Windmill.CheckCover", "windmills then count cover as in the game", missingOptional);
            windmillCover = Field(typeof(Windmill), "m_cover", AnyInstance, typeof(float),
                "windmills then count cover as in the game", missingOptional);

            ItemDropAwake = typeof(ItemDrop).GetMethod("Awake", AnyInstance, null, Type.EmptyTypes, null);
            Need(ItemDropAwake, "ItemDrop.Awake", "items falling through pieces is then off", missingOptional);
        }

        /// <summary>
        /// Needs ReachReady. If interactMask is null, GetValue is called on a null reference and
        /// throws NullReferenceException.
        /// </summary>
        internal static int InteractMask(Player player)
        {
            return (int)interactMask.GetValue(player);
        }

        internal static void SetBlocked(Fireplace fire, bool blocked)
        {
            // Needs FireReady. The bool is boxed and written into the fireplace's blocked flag.
            fireBlocked.SetValue(fire, blocked);
        }

        internal static Character OwnerOf(Projectile projectile)
        {
            // Needs ProjectilesReady. A projectile with no owner gives null.
            return (Character)projectileOwner.GetValue(projectile);
        }

        internal static void SetWindmillCover(Windmill windmill, float cover)
        {
            // Needs WindmillsReady. The value must be a float to match the field type Resolve
            // checked.
            windmillCover.SetValue(windmill, cover);
        }

        // read once from the game's own field, with the game's list as the fallback when it is missing
        internal static int FireSolidMask
        {
            get
            {
                // Zero marks the cache as not yet read, so a game mask of 0 is treated like a
                // missing field and replaced by the fallback. Once a non-zero mask is cached, it
                // is never read again.
                if (solidMask == 0)
                {
                    int mask = fireSolidMask != null ? (int)fireSolidMask.GetValue(null) : 0;
                    // The fallback is built from fixed layer names. If that also comes to 0, the
                    // next call tries again.
                    solidMask = mask != 0 ? mask : LayerMask.GetMask("Default", "static_solid", "Default_small", "piece", "terrain");
                }
                return solidMask;
            }
        }
        internal static int PlantRoofMask
        {
            get
            {
                if (roofMask == 0)
                {
                    int mask = plantRoofMask != null ? (int)plantRoofMask.GetValue(null) : 0;
                    // Same caching rule as FireSolidMask, with its own fallback layer list.
                    roofMask = mask != 0 ? mask : LayerMask.GetMask("Default", "static_solid", "piece");
                }
                return roofMask;
            }
        }
        internal static int PlantSpaceMask
        {
            get
            {
                if (spaceMask == 0)
                {
                    int mask = plantSpaceMask != null ? (int)plantSpaceMask.GetValue(null) : 0;
                    // Same caching rule again. This fallback also includes non-solid pieces,
                    // because growing space is tested against those as well.
                    spaceMask = mask != 0 ? mask : LayerMask.GetMask("Default", "static_solid", "Default_small", "piece", "piece_nonsolid");
                }
                return spaceMask;
            }
        }
        internal static Vector3[] CoverRays
        {
            // Keeps the array the game's field held on the first read. If the game later assigns a
            // new array to that field, it is not picked up.
            get { return rays ?? (rays = (Vector3[])coverRays.GetValue(null)); }
        }
        /// <summary>
        /// Unlike the other masks, this one is read from the game on every call and never cached.
        /// </summary>
        internal static int CoverMask { get { return (int)coverMask.GetValue(null); } }

        private static MethodInfo BoolMethod(Type type, string name, string without, List<string> missingOptional)
        {
            MethodInfo method = type.GetMethod(name, AnyInstance, null, Type.EmptyTypes, null);
            // A method with the right name but a non-bool return type counts as missing.
            if (method != null && method.ReturnType != typeof(bool)) method = null;
            Need(method, type.Name + "." + name, without, missingOptional);
            return method;
        }

        private static void Need(MethodInfo method, string name, string without, List<string> missingOptional)
        {
            if (method == null) missingOptional.Add(name + " (" + without + ")");
        }

        private static FieldInfo Field(Type type, string name, BindingFlags flags, Type fieldType,
            string without, List<string> missingOptional)
        {
            FieldInfo field = type.GetField(name, flags);
            // A null list means the field is optional and silent. A found field of the wrong type
            // gives null, just as a missing one does.
            if (field != null && field.FieldType == fieldType) return field;
            if (missingOptional != null)
                missingOptional.Add(type.Name + "." + name + " (" + without + ")");
            return null;
        }
    }
}
