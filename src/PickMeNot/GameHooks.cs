/*
 * Looks up, through reflection, the game methods the module hooks or calls, matching each by name
 * and signature. Each lookup lands in one of three places: Found, missing for a required method,
 * or missingOptional with what stops working. A method that fails its check leaves its property
 * null, so callers test for null before using it. Resolve clears Found first, so calling it again
 * lists each method once.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace PickMeNot;

/// <summary>
/// The game methods the module hooks or calls, looked up once, and the names of those found.
/// </summary>
internal static class GameHooks
{
    /// <summary>
    /// Matches public and non-public instance methods alike, so a lookup finds a method whatever
    /// its access.
    /// </summary>
    private const BindingFlags AnyInstance = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic;

    internal static MethodInfo RpcPick { get; private set; }
    internal static MethodInfo SetCreator { get; private set; }
    internal static MethodInfo RemovePiece { get; private set; }
    internal static MethodInfo PickableAwake { get; private set; }
    internal static MethodInfo PlantAwake { get; private set; }

    /// <summary>
    /// Padlocks over locked plants need both Awake methods.
    /// </summary>
    internal static bool CanShowPadlocks => PickableAwake != null && PlantAwake != null;

    internal static void Resolve(List<string> missing, List<string> missingOptional)
    {
        Found.Clear();

        // Pickable.Interact is only checked for, never kept: a missing one, or one not returning
        // bool, goes to the required list.
        var interact = typeof(Pickable).GetMethod(
            "Interact", AnyInstance, null, new[] { typeof(Humanoid), typeof(bool), typeof(bool) }, null);
        if (interact == null || interact.ReturnType != typeof(bool))
            missing.Add("Pickable.Interact");
        else
            Found.Add("Pickable.Interact");

        RpcPick = typeof(Pickable).GetMethod("RPC_Pick", AnyInstance, null, new[] { typeof(long), typeof(int) }, null);
        // A method found with another return type is nulled too, so a non-null RpcPick always has
        // the looked-for signature.
        if (RpcPick == null || RpcPick.ReturnType != typeof(void))
        {
            RpcPick = null;
            missingOptional.Add("Pickable.RPC_Pick (a plant your game looks after then can still be picked by a friend without the mod)");
        }
        else
            Found.Add("Pickable.RPC_Pick");

        // Takes the first void SetCreator whose first parameter is a long; more parameters are
        // allowed, so the method found may take more than one argument.
        SetCreator = typeof(Piece).GetMethods(AnyInstance).FirstOrDefault(method =>
            method.Name == "SetCreator"
            && method.ReturnType == typeof(void)
            && method.GetParameters().Length >= 1
            && method.GetParameters()[0].ParameterType == typeof(long));
        if (SetCreator == null)
            missingOptional.Add("Piece.SetCreator (plants you plant then never start locked)");
        else
            Found.Add("Piece.SetCreator");

        RemovePiece = typeof(Player).GetMethod("RemovePiece", AnyInstance, null, Type.EmptyTypes, null);
        if (RemovePiece == null || RemovePiece.ReturnType != typeof(bool))
        {
            RemovePiece = null;
            missingOptional.Add("Player.RemovePiece (locked plants can then be removed)");
        }
        else
            Found.Add("Player.RemovePiece");

        PickableAwake = typeof(Pickable).GetMethod("Awake", AnyInstance, null, Type.EmptyTypes, null);
        // DeclaredOnly takes Plant's own Awake, not one inherited from a base class.
        PlantAwake = typeof(Plant).GetMethod("Awake", AnyInstance | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
        // The two Awake methods are kept or dropped as a pair, which is what CanShowPadlocks
        // tests; the early return keeps both out of Found.
        if (PickableAwake == null || PlantAwake == null)
        {
            PickableAwake = null;
            PlantAwake = null;
            missingOptional.Add("Pickable.Awake and Plant.Awake (no padlocks over locked plants)");
            return;
        }
        Found.Add("Pickable.Awake");
        Found.Add("Plant.Awake");
    }

    internal static readonly List<string> Found = new List<string>();
}
