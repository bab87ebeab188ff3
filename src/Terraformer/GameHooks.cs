/*
 * Looks up private members of the game's Player, ObjectDB, TerrainOp, TerrainComp, Heightmap,
 * GameCamera and Location types by reflection, and keeps them as MethodInfo properties, Harmony
 * field references or typed delegates. Resolve has to run before anything else here is used. Each
 * failed lookup adds a "Type.member" entry to the missing list and leaves its member null, so a
 * caller can report every gap at once instead of stopping at the first. The small wrappers near
 * the end invoke their stored delegate directly, so they depend on Resolve having found it.
 * AllLocations reads the game's static location list lazily and keeps it once found.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace Terraformer
{
    /// <summary>
    /// The game's own methods, fields and delegates Terraformer reaches into, resolved once against the running game.
    /// </summary>
    internal static class GameHooks
    {
        private const BindingFlags AnyInstance = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic;
        private const BindingFlags AnyStatic = BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic;

        /// <summary>
        /// These handles are only stored here for other code to use; each one is null when no
        /// method with exactly the listed parameter types was found.
        /// </summary>
        internal static MethodInfo UpdatePlacement { get; private set; }
        internal static MethodInfo UpdatePlacementGhost { get; private set; }
        internal static MethodInfo TryPlacePiece { get; private set; }
        internal static MethodInfo CanRotatePiece { get; private set; }
        internal static MethodInfo UpdateRegisters { get; private set; }
        internal static MethodInfo TerrainOpAwake { get; private set; }
        internal static MethodInfo Serialize { get; private set; }
        internal static MethodInfo Deserialize { get; private set; }
        internal static MethodInfo ApplyOperation { get; private set; }
        internal static MethodInfo RpcApplyOperation { get; private set; }
        internal static MethodInfo DoOperation { get; private set; }
        internal static MethodInfo InternalDoOperation { get; private set; }
        internal static MethodInfo UpdateCamera { get; private set; }
        internal static MethodInfo GetCameraPosition { get; private set; }

        /// <summary>
        /// A FieldRef returns the named field of the given object by reference, so a caller can
        /// read it or assign through it, as in PlaceRotation(player) = 2.
        /// </summary>
        internal static AccessTools.FieldRef<Player, int> PlaceRotation { get; private set; }
        internal static AccessTools.FieldRef<Player, GameObject> PlacementGhost { get; private set; }
        internal static AccessTools.FieldRef<Player, Player.PlacementStatus> PlacementStatus { get; private set; }

        internal static AccessTools.FieldRef<TerrainComp, int> Width { get; private set; }
        internal static AccessTools.FieldRef<TerrainComp, float[]> LevelDelta { get; private set; }
        internal static AccessTools.FieldRef<TerrainComp, float[]> SmoothDelta { get; private set; }
        internal static AccessTools.FieldRef<TerrainComp, bool[]> ModifiedHeight { get; private set; }
        internal static AccessTools.FieldRef<TerrainComp, Color[]> PaintMask { get; private set; }
        internal static AccessTools.FieldRef<TerrainComp, bool[]> ModifiedPaint { get; private set; }
        internal static AccessTools.FieldRef<TerrainComp, Heightmap> HeightmapOf { get; private set; }
        internal static AccessTools.FieldRef<TerrainComp, int> Operations { get; private set; }
        internal static AccessTools.FieldRef<TerrainComp, Vector3> LastOpPoint { get; private set; }
        internal static AccessTools.FieldRef<TerrainComp, float> LastOpRadius { get; private set; }
        internal static AccessTools.FieldRef<Heightmap, List<float>> Heights { get; private set; }

        internal static AccessTools.FieldRef<GameCamera, float> CameraDistance { get; private set; }
        internal static AccessTools.FieldRef<TerrainComp, int> LastHash { get; private set; }

        /// <summary>
        /// Open instance delegates: the first argument is the object the game method runs on, and
        /// the rest are that method's own parameters.
        /// </summary>
        private static Action<Player, bool> setPlacementGhostValid;
        private static Action<Player> updateKnownRecipesList;
        private static Action<Player, bool> updatePlacementGhost;
        private static Action<TerrainComp, bool> save;
        private static Func<TerrainComp, int> paintMaskHash;

        /// <summary>The game's static list of all locations, found once and read on first use.
        /// </summary>
        private static FieldInfo allLocationsField;

        /// <summary>
        /// Cache for AllLocations; once it holds a list, the reflected field is not read again.
        /// </summary>
        private static List<Location> allLocations;

        /// <summary>
        /// If the field was not found, or its value is not yet a List&lt;Location&gt;, this returns
        /// null and leaves the cache empty, so the next access tries again.
        /// </summary>
        internal static List<Location> AllLocations =>
            allLocations ??= allLocationsField?.GetValue(null) as List<Location>;

        /// <summary>Resolves every member; each one that cannot be found is named in <paramref name="missing"/> and left
        /// null.
        /// </summary>
        internal static void Resolve(List<string> missing, List<string> missingOptional)
        {
            // The parameter types pick one exact overload; a method with the same name but other
            // parameters does not match and counts as missing.
            UpdatePlacement = Method(typeof(Player), "UpdatePlacement", missing, typeof(bool), typeof(float));
            UpdatePlacementGhost = Method(typeof(Player), "UpdatePlacementGhost", missing, typeof(bool));
            TryPlacePiece = Method(typeof(Player), "TryPlacePiece", missing, typeof(Piece));
            CanRotatePiece = Method(typeof(Player), "CanRotatePiece", missing);
            UpdateRegisters = Method(typeof(ObjectDB), "UpdateRegisters", missing);

            TerrainOpAwake = Method(typeof(TerrainOp), "Awake", missing);
            Serialize = Method(typeof(TerrainOp.Settings), nameof(TerrainOp.Settings.Serialize), missing, typeof(ZPackage), typeof(GameObject));
            // Deserialize is static, and the Method helper searches only instance members, so this
            // lookup is written out with static binding.
            Deserialize = typeof(TerrainOp.Settings).GetMethod(
                nameof(TerrainOp.Settings.Deserialize), BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static,
                null, new[] { typeof(ZPackage) }, null);
            // A method found under this name that returns anything other than TerrainOp.Settings
            // is treated as not found.
            if (Deserialize == null || Deserialize.ReturnType != typeof(TerrainOp.Settings))
            {
                // Clearing the handle keeps callers from getting a method with an unexpected
                // return type.
                Deserialize = null;
                missing.Add("TerrainOp.Settings.Deserialize");
            }
            ApplyOperation = Method(typeof(TerrainComp), nameof(TerrainComp.ApplyOperation), missing, typeof(TerrainOp));
            RpcApplyOperation = Method(typeof(TerrainComp), "RPC_ApplyOperation", missing, typeof(long), typeof(ZPackage));
            DoOperation = Method(typeof(TerrainComp), "DoOperation", missing, typeof(Vector3), typeof(Vector3), typeof(TerrainOp.Settings));
            InternalDoOperation = Method(typeof(TerrainComp), "InternalDoOperation", missing, typeof(Vector3), typeof(Vector3), typeof(TerrainOp.Settings));

            UpdateCamera = Method(typeof(GameCamera), "UpdateCamera", missing, typeof(float));
            // MakeByRefType matches the two ref or out parameters; plain Vector3 and Quaternion
            // types would find no method.
            GetCameraPosition = Method(typeof(GameCamera), "GetCameraPosition", missing,
                                       typeof(float), typeof(Vector3).MakeByRefType(), typeof(Quaternion).MakeByRefType());

            // The Field helper also requires the field's type to equal the requested type exactly;
            // a field with the right name but another type counts as missing and yields null.
            PlaceRotation = Field<Player, int>("m_placeRotation", missing);
            PlacementGhost = Field<Player, GameObject>("m_placementGhost", missing);
            PlacementStatus = Field<Player, Player.PlacementStatus>("m_placementStatus", missing);

            // The Delegate helper checks the return type as well as the parameters, so a
            // same-named method returning a value is rejected.
            setPlacementGhostValid = Delegate<Action<Player, bool>>(typeof(Player), "SetPlacementGhostValid", missing,
                                                                   typeof(void), typeof(bool));
            updateKnownRecipesList = Delegate<Action<Player>>(typeof(Player), "UpdateKnownRecipesList", missing, typeof(void));
            updatePlacementGhost = Delegate<Action<Player, bool>>(typeof(Player), "UpdatePlacementGhost", missing,
                                                                  typeof(void), typeof(bool));
            Width = Field<TerrainComp, int>("m_width", missing);
            LevelDelta = Field<TerrainComp, float[]>("m_levelDelta", missing);
            SmoothDelta = Field<TerrainComp, float[]>("m_smoothDelta", missing);
            ModifiedHeight = Field<TerrainComp, bool[]>("m_modifiedHeight", missing);
            PaintMask = Field<TerrainComp, Color[]>("m_paintMask", missing);
            ModifiedPaint = Field<TerrainComp, bool[]>("m_modifiedPaint", missing);
            HeightmapOf = Field<TerrainComp, Heightmap>("m_hmap", missing);
            Operations = Field<TerrainComp, int>("m_operations", missing);
            LastOpPoint = Field<TerrainComp, Vector3>("m_lastOpPoint", missing);
            LastOpRadius = Field<TerrainComp, float>("m_lastOpRadius", missing);
            // The game's Save takes one bool; the Save wrapper below always passes false for it.
            save = Delegate<Action<TerrainComp, bool>>(typeof(TerrainComp), "Save", missing, typeof(void), typeof(bool));
            Heights = Field<Heightmap, List<float>>("m_heights", missing);

            CameraDistance = Field<GameCamera, float>("m_distance", missing);

            LastHash = Field<TerrainComp, int>("m_lastHash", missing);
            paintMaskHash = Delegate<Func<TerrainComp, int>>(typeof(TerrainComp), "ComputePaintMaskHash", missing, typeof(int));
            // Static field, looked up directly rather than through the instance-only Field helper,
            // and only read later by AllLocations.
            allLocationsField = typeof(Location).GetField("s_allLocations",
                                    BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static);
            if (allLocationsField == null || allLocationsField.FieldType != typeof(List<Location>))
            {
                allLocationsField = null;
                missing.Add($"{nameof(Location)}.s_allLocations");
            }
        }

        /// <summary>
        /// The wrappers below hide the stored delegates from callers; each forwards its arguments
        /// unchanged, apart from Save.
        /// </summary>
        internal static void SetPlacementGhostValid(Player player, bool valid) => setPlacementGhostValid(player, valid);

        internal static void UpdateKnownRecipesList(Player player) => updateKnownRecipesList(player);

        internal static void PlaceGhost(Player player, bool flashGuardStone) => updatePlacementGhost(player, flashGuardStone);

        /// <summary>
        /// Fixes the game's bool argument to false, so callers cannot choose it.
        /// </summary>
        internal static void Save(TerrainComp compiler) => save(compiler, false);

        internal static int PaintMaskHash(TerrainComp compiler) => paintMaskHash(compiler);

        /// <summary>
        /// Searches only instance members, public or not. With no parameter types given, only a
        /// parameterless overload matches.
        /// </summary>
        private static MethodInfo Method(Type type, string name, List<string> missing, params Type[] parameters)
        {
            var m = type.GetMethod(name, BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance, null, parameters, null);
            // The entry records the type's short name, so methods on different types with the same
            // name stay distinct in the report.
            if (m == null) { missing.Add($"{type.Name}.{name}"); }
            return m;
        }

        /// <summary>
        /// Builds a typed accessor instead of returning the FieldInfo, so callers can get and set
        /// the field without reflection on each use.
        /// </summary>
        private static AccessTools.FieldRef<TOwner, TField> Field<TOwner, TField>(string name, List<string> missing)
        {
            var field = typeof(TOwner).GetField(name, BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
            // An exact type match is required; a field declared as a base or derived type of
            // TField is rejected.
            if (field == null || field.FieldType != typeof(TField))
            {
                missing.Add($"{typeof(TOwner).Name}.{name}");
                return null;
            }
            // The accessor from FieldRefAccess is built once here and reused for every later read
            // or write.
            return AccessTools.FieldRefAccess<TOwner, TField>(field);
        }

        /// <summary>A game method bound as a delegate, present only where a method with these parameters and this
        /// return type exists.
        /// </summary>
        private static TDelegate Delegate<TDelegate>(Type type, string name, List<string> missing, Type returns,
                                                    params Type[] parameters) where TDelegate : Delegate
        {
            // The parameter list excludes the instance; for an open instance delegate, TDelegate
            // carries it as its own first parameter.
            var method = type.GetMethod(name, BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance, null, parameters, null);
            // The return type is compared exactly, so TDelegate's return must equal the one passed
            // in.
            if (method == null || method.ReturnType != returns) { missing.Add($"{type.Name}.{name}"); return null; }
            // Only reached after the name, parameters and return type have been checked against
            // the game's method.
            return (TDelegate)System.Delegate.CreateDelegate(typeof(TDelegate), method);
        }
    }
}
