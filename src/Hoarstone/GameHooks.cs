/*
 * Resolves the game's private fields and methods by reflection and checks each one exactly: fields
 * by type, methods by parameter list and return type. Each one not found is recorded by its dotted
 * name in one of two lists the caller supplies, missing for what the mod cannot run without and
 * missingOptional for what it can. Resolve must run before anything else here. It fills the static
 * fields that the thin wrappers below call straight through, and those wrappers make no null
 * checks of their own. The optional groups, players-inside handling and the minimap conversions,
 * are first gathered in local lists so each group is reported as a whole.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using UnityEngine;
using UnityEngine.UI;

namespace Hoarstone
{
    internal static partial class GameHooks
    {
        /// <summary>
        /// Find adds BindingFlags.Static to this set, so a method is matched whether it is an
        /// instance or a static method.
        /// </summary>
        private const BindingFlags AnyInstance = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic;
        private const BindingFlags AnyStatic = BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic;

        // Reads Valheim already holds: the game's ZDO sectors, the wards it keeps, and the
        // spawners and systems it works through.
        private static FieldInfo objectsBySector;
        private static FieldInfo allWards;
        private static FieldInfo spawnSystems;

        /// <summary>
        /// This is an open delegate, so the player to run on is passed as its first argument. It
        /// stays null when the method was not found.
        /// </summary>
        private static Action<Player> updateKnownRecipesList;

        /// <summary>
        /// Each FieldRef gives per-instance ref access to a private field. It is null when Field
        /// could not match the field's name and exact type.
        /// </summary>
        internal static AccessTools.FieldRef<CreatureSpawner, ZNetView> SpawnerView { get; private set; }
        internal static AccessTools.FieldRef<CreatureSpawner, bool> SpawnerCheckedLocation { get; private set; }
        internal static AccessTools.FieldRef<CreatureSpawner, Location> SpawnerLocation { get; private set; }
        internal static AccessTools.FieldRef<PrivateArea, ZNetView> WardView { get; private set; }

        // Optional: all of these are what "Leave players inside alone" needs, and it is optional as a whole.
        internal static AccessTools.FieldRef<BaseAI, ZNetView> AiView { get; private set; }                          // a creature's net view
        internal static AccessTools.FieldRef<MonsterAI, Character> TargetCreature { get; private set; }              // the target a creature is holding
        /// <summary>
        /// Only the overload taking Humanoid, float and two bools by reference is matched.
        /// </summary>
        internal static MethodInfo UpdateTarget { get; private set; }
        internal static MethodInfo FindEnemy { get; private set; }
        internal static MethodInfo Damage { get; private set; }
        internal static MethodInfo RpcDamage { get; private set; }                                                    // the server's form of the same hit

        // Where the minimap places world points, resolved by reflection.
        private static WorldToMapPointMethod worldToMapPoint;
        /// <summary>
        /// Both delegates stay null unless found with exactly the parameter and return types given
        /// in Resolve.
        /// </summary>
        private static Func<Minimap, float, float, RawImage, Vector2> mapPointToLocalGuiPos;

        // The ghost the player is holding while placing.
        internal static AccessTools.FieldRef<Player, GameObject> PlacementGhost { get; private set; }

        /// <summary>
        /// Callers should check this before using WorldToMapPoint or MapPointToLocalGuiPos, which
        /// invoke the delegates directly and would throw on null.
        /// </summary>
        internal static bool MapReady => worldToMapPoint != null && mapPointToLocalGuiPos != null;

        internal static void Resolve(List<string> missing, List<string> missingOptional)
        {
            // A field with this name but another type counts as missing and is set back to null,
            // so Sectors never casts a value of the wrong type.
            objectsBySector = typeof(ZDOMan).GetField("m_objectsBySector", AnyInstance);
            if (objectsBySector == null || objectsBySector.FieldType != typeof(List<ZDO>[]))
            {
                missing.Add("ZDOMan.m_objectsBySector");
                objectsBySector = null;
            }
            // The field is static, so it is looked up with AnyStatic and later read with
            // GetValue(null).
            allWards = typeof(PrivateArea).GetField("m_allAreas", AnyStatic);
            if (allWards == null || allWards.FieldType != typeof(List<PrivateArea>))
            {
                missing.Add("PrivateArea.m_allAreas");
                allWards = null;
            }

            SpawnerView = Field<CreatureSpawner, ZNetView>("m_nview", missing);
            SpawnerCheckedLocation = Field<CreatureSpawner, bool>("m_checkedLocation", missing);
            SpawnerLocation = Field<CreatureSpawner, Location>("m_location", missing);
            spawnSystems = typeof(SpawnSystem).GetField("m_instances", AnyStatic);
            if (spawnSystems == null || spawnSystems.FieldType != typeof(List<SpawnSystem>))
            {
                missing.Add("SpawnSystem.m_instances");
                spawnSystems = null;
            }
            WardView = Field<PrivateArea, ZNetView>("m_nview", missing);

            // The void return type is passed because Find compares it with the method's
            // ReturnType.
            updateKnownRecipesList = Delegate<Action<Player>>(typeof(Player), "UpdateKnownRecipesList", missing, typeof(void));

            // Require keeps no result. It only adds the name to missing when no method has exactly
            // these parameter types and this return type. MakeByRefType matches a ref or out
            // Vector3.
            Require(typeof(SpawnSystem), "IsSpawnPointGood", typeof(bool), missing, typeof(SpawnSystem.SpawnData), typeof(Vector3).MakeByRefType());
            Require(typeof(CreatureSpawner), "UpdateSpawner", typeof(void), missing);
            Require(typeof(SpawnArea), "FindSpawnPoint", typeof(bool), missing, typeof(GameObject), typeof(Vector3).MakeByRefType());
            Require(typeof(Player), "PlacePiece", typeof(void), missing, typeof(Piece), typeof(Vector3), typeof(Quaternion), typeof(bool), typeof(bool));
            Require(typeof(PrivateArea), "Setup", typeof(void), missing, typeof(string));
            Require(typeof(PrivateArea), "GetHoverText", typeof(string), missing);
            Require(typeof(PrivateArea), "GetHoverName", typeof(string), missing);
            Require(typeof(PrivateArea), "Interact", typeof(bool), missing, typeof(Humanoid), typeof(bool), typeof(bool));
            Require(typeof(Piece), "DropResources", typeof(void), missing, typeof(HitData));
            Require(typeof(WearNTear), "Remove", typeof(void), missing, typeof(bool));
            Require(typeof(Piece), "Awake", typeof(void), missing);

            // Optional, one fact for the lot, and never silent about which it was.
            var local = new List<string>();
            // All six lookups record into this local list first. If, say, only RPC_Damage is gone,
            // missingOptional gets one entry, "Leave players inside alone" (Character.RPC_Damage).
            AiView = Field<BaseAI, ZNetView>("m_nview", local);
            TargetCreature = Field<MonsterAI, Character>("m_targetCreature", local);
            UpdateTarget = Find(typeof(MonsterAI), "UpdateTarget", typeof(void), local, typeof(Humanoid), typeof(float), typeof(bool).MakeByRefType(), typeof(bool).MakeByRefType());
            FindEnemy = Find(typeof(BaseAI), "FindEnemy", typeof(Character), local);
            Damage = Find(typeof(Character), "Damage", typeof(void), local, typeof(HitData));
            RpcDamage = Find(typeof(Character), "RPC_Damage", typeof(void), local, typeof(long), typeof(HitData));
            if (local.Count > 0)
            {
                missingOptional.Add("\"Leave players inside alone\" (" + String.Join(", ", local) + ")");
                // This is called once after all six lookups, not once for each missing piece.
                Hoarstone.PlayersInside.Lost.Lose("find what it needs in the game", null);
            }

            // The placement ghost is reported on its own, straight into missingOptional.
            PlacementGhost = Field<Player, GameObject>("m_placementGhost", missingOptional);

            // The minimap's point conversions, optional together.
            var map = new List<string>();
            // The two conversions' names are added to missingOptional separately. Losing either
            // one makes MapReady false.
            worldToMapPoint = Delegate<WorldToMapPointMethod>(typeof(Minimap), "WorldToMapPoint", map,
                typeof(void), typeof(Vector3), typeof(float).MakeByRefType(), typeof(float).MakeByRefType());
            mapPointToLocalGuiPos = Delegate<Func<Minimap, float, float, RawImage, Vector2>>(typeof(Minimap), "MapPointToLocalGuiPos",
                map, typeof(Vector2), typeof(float), typeof(float), typeof(RawImage));
            missingOptional.AddRange(map);
        }

        /// <summary>
        /// Returns null for a null manager. Otherwise it reads the field on that instance, so
        /// Resolve must have found it.
        /// </summary>
        internal static List<ZDO>[] Sectors(ZDOMan man) => man == null ? null : (List<ZDO>[])objectsBySector.GetValue(man);
        /// <summary>
        /// A null list becomes a fresh empty one, so callers can iterate without checking. Items
        /// added to that fresh list never reach the game.
        /// </summary>
        internal static List<SpawnSystem> SpawnSystems() => (List<SpawnSystem>)spawnSystems.GetValue(null) ?? new List<SpawnSystem>();
        internal static List<PrivateArea> Wards() => (List<PrivateArea>)allWards.GetValue(null) ?? new List<PrivateArea>();

        /// <summary>
        /// This calls the game's method on the given player and needs Resolve to have found it.
        /// </summary>
        internal static void UpdateKnownRecipesList(Player player) => updateKnownRecipesList(player);

        // Asks the map where it drew a point, the same way the game does.
        internal static void WorldToMapPoint(Minimap map, Vector3 point, out float mapX, out float mapY)
            => worldToMapPoint(map, point, out mapX, out mapY);

        internal static Vector2 MapPointToLocalGuiPos(Minimap map, float mapX, float mapY, RawImage image)
            => mapPointToLocalGuiPos(map, mapX, mapY, image);

        /// <summary>
        /// Func and Action cannot express out parameters, so the conversion needs its own delegate
        /// type.
        /// </summary>
        private delegate void WorldToMapPointMethod(Minimap map, Vector3 point, out float mapX, out float mapY);

        /// <summary>
        /// A miss is recorded as owner and field name, for example "CreatureSpawner.m_nview", and
        /// returns null. The caller decides which list that name goes to.
        /// </summary>
        private static AccessTools.FieldRef<TOwner, TField> Field<TOwner, TField>(string name, List<string> missing)
        {
            var field = typeof(TOwner).GetField(name, AnyInstance);
            if (field == null || field.FieldType != typeof(TField))
            {
                missing.Add(typeof(TOwner).Name + "." + name);
                return null;
            }
            return AccessTools.FieldRefAccess<TOwner, TField>(field);
        }

        private static void Require(Type type, string name, Type returns, List<string> missing, params Type[] parameters)
            => Find(type, name, returns, missing, parameters);

        /// <summary>A game method bound as an open delegate (its first argument the object it runs on), found only with
        /// these parameters and this return type.</summary>
        private static TDelegate Delegate<TDelegate>(Type type, string name, List<string> missing, Type returns, params Type[] parameters)
            where TDelegate : System.Delegate
        {
            var method = Find(type, name, returns, missing, parameters);
            // Creating the delegate with no target makes it open, so the delegate's first
            // parameter must be the declaring type. A delegate whose signature does not fit throws
            // here instead of being recorded as missing.
            return method == null ? null : (TDelegate)System.Delegate.CreateDelegate(typeof(TDelegate), method);
        }

        private static MethodInfo Find(Type type, string name, Type returns, List<string> missing, params Type[] parameters)
        {
            // Explicit parameter types select one exact overload. GetMethod does not match on
            // return type, so that is checked separately just after.
            var method = type.GetMethod(name, AnyInstance | BindingFlags.Static, null, parameters, null);
            if (method == null || method.ReturnType != returns)
            {
                missing.Add(type.Name + "." + name);
                return null;
            }
            return method;
        }
    }
}
