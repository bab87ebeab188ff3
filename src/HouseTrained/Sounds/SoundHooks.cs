/*
 * Finds by reflection the game methods and the static step queue that the sound patches need, and
 * keeps one lost flag for each SoundFeature. Resolve runs before patching: each feature whose
 * hooks are not found is flagged and described in missingOptional. Patching handles a feature
 * whose patch threw: it flags the feature, undoes the patch through Broken.TakeBack and logs a
 * warning. Each patch's Prepare checks these flags, so a flagged feature is skipped.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace HouseTrained.Sounds;

// The patched methods are looked up by name, so a game version without one only loses that feature.
internal static class SoundHooks
{
    internal static MethodInfo CharacterAwake { get; private set; }
    internal static MethodInfo EffectCreate { get; private set; }
    internal static MethodInfo StepEffect { get; private set; }
    internal static MethodInfo CreateObject { get; private set; }

    internal static Queue<GameObject> StepInstances { get; private set; }

    /// <summary>
    /// Indexed by casting the enum to int, so the SoundFeature values must run from 0 to one less
    /// than their count.
    /// </summary>
    private static readonly bool[] lost = new bool[Enum.GetValues(typeof(SoundFeature)).Length];

    internal static bool Is(SoundFeature feature)
    {
        return lost[(int)feature];
    }

    internal static void Resolve(List<string> missingOptional)
    {
        CharacterAwake = AccessTools.Method(typeof(Character), "Awake");
        EffectCreate = FindCreate();
        StepEffect = AccessTools.Method(typeof(FootStep), "DoEffect");
        CreateObject = AccessTools.Method(typeof(ZNetScene), "CreateObject", new[] { typeof(ZDO) });
        // An overload that doesn't return GameObject is rejected, because the copy patch reads its
        // result as one.
        if (CreateObject != null && CreateObject.ReturnType != typeof(GameObject)) CreateObject = null;

        try
        {
            // GetValue(null) reads a static field; any reflection error counts the same as the
            // field not being there.
            StepInstances = AccessTools.Field(typeof(FootStep), "s_stepInstances")?.GetValue(null) as Queue<GameObject>;
        }
        catch (Exception)
        {
            StepInstances = null;
        }

        // The register patch's Prepare requires both methods as well, so both missing cases
        // disable it.
        if (CharacterAwake == null || EffectCreate == null)
            Missing(SoundFeature.Register, missingOptional, "tames' sounds (every sound but the steps)");

        // The step postfix reads its first argument as the step effect, so the method must take
        // exactly two parameters.
        if (StepEffect == null || StepInstances == null || StepEffect.GetParameters().Length != 2)
            Missing(SoundFeature.Steps, missingOptional, "tames' sounds: their steps");

        if (CreateObject == null)
            Missing(SoundFeature.Copies, missingOptional, "tames' sounds: those other players' games send");
    }

    private static MethodInfo FindCreate()
    {
        foreach (MethodInfo method in typeof(EffectList).GetMethods(BindingFlags.Public | BindingFlags.Instance))
        {
            ParameterInfo[] parameters = method.GetParameters();

            // Matched by shape: the first public Create that returns GameObject[] and takes six
            // parameters with a ZDOID last, which the effect patch reads as __5.
            if (method.Name == "Create" && method.ReturnType == typeof(GameObject[])
                && parameters.Length == 6 && parameters[5].ParameterType == typeof(ZDOID))
            {
                return method;
            }
        }

        return null;
    }

    private static void Missing(SoundFeature feature, List<string> missingOptional, string what)
    {
        lost[(int)feature] = true;
        // missingOptional may be null; the flag is set anyway.
        missingOptional?.Add(what);
    }

    internal static Exception Patching(SoundFeature feature, Type patchClass, MethodBase original, Exception error, Harmony harmony)
    {
        // This is Harmony's Cleanup: a null error means patching worked. Returning null swallows
        // the error so the other patches still go ahead.
        if (error == null) return null;

        lost[(int)feature] = true;
        Broken.TakeBack(patchClass, original, harmony);

        try
        {
            // Caught so that failing to warn can't throw out of Cleanup.
            Module.Warn($"House Trained couldn't change {What(feature)} (another mod's patch on the same method may have failed first): {Consequence(feature)} until the game is started again. The rest of House Trained is not affected.\n{error}");
        }
        catch (Exception)
        {
        }

        return null;
    }

    /// <summary>
    /// The default branch covers Steps.
    /// </summary>
    private static string What(SoundFeature feature) => feature switch
    {
        SoundFeature.Register => "creatures being made (Character.Awake)",
        SoundFeature.Effects => "effects being made (EffectList.Create)",
        SoundFeature.Copies => "objects sent by other games (ZNetScene.CreateObject)",
        _ => "creatures' steps (FootStep.DoEffect)",
    };

    private static string Consequence(SoundFeature feature) => feature switch
    {
        SoundFeature.Register => "tames sound as in the game but for their steps",
        SoundFeature.Effects => "tames sound as in the game but for their steps",
        SoundFeature.Copies => "tames' sounds other players' games send you sound as in the game",
        _ => "tames' steps sound as in the game",
    };
}
