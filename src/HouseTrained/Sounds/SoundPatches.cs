/*
 * Four Harmony patches, each on a method SoundHooks found by reflection. Prepare skips a patch
 * when its method is missing or its feature is flagged, and Cleanup passes any patching error to
 * SoundHooks.Patching. Each Postfix copies its arguments into static fields, runs a cached Action
 * through TameSounds.Guard, then clears the fields. The cached delegate saves making a new one on
 * every call, but the shared fields mean a nested call would overwrite them.
 */
using System;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace HouseTrained.Sounds;

// Each creature's sound lists get labelled as it wakes.
[HarmonyPatch]
internal static class SoundRegisterPatch
{
    private static Character creature;

    /// <summary>
    /// Labels are only made when the effect hook exists too.
    /// </summary>
    private static bool Prepare() => SoundHooks.CharacterAwake != null && SoundHooks.EffectCreate != null && !SoundHooks.Is(SoundFeature.Register);

    private static MethodBase TargetMethod() => SoundHooks.CharacterAwake;

    private static Exception Cleanup(MethodBase original, Exception ex, Harmony harmony) => SoundHooks.Patching(SoundFeature.Register, typeof(SoundRegisterPatch), original, ex, harmony);

    private static void Postfix(Character __instance)
    {
        if (!__instance) return;

        creature = __instance;
        // Guard gets a short label for what is being done, along with the work to run.
        TameSounds.Guard("noting a creature's sounds", work);
        creature = null;
    }

    private static void Work()
    {
        SoundBook.Register(creature);
    }

    private static readonly Action work = Work;
}

[HarmonyPatch]
internal static class SoundEffectPatch
{
    private static EffectList list;
    private static GameObject[] made;
    private static ZDOID named;

    private static bool Prepare() => SoundHooks.EffectCreate != null && !SoundHooks.Is(SoundFeature.Effects);

    private static MethodBase TargetMethod() => SoundHooks.EffectCreate;

    private static Exception Cleanup(MethodBase original, Exception ex, Harmony harmony) => SoundHooks.Patching(SoundFeature.Effects, typeof(SoundEffectPatch), original, ex, harmony);

    /// <summary>
    /// __5 is the sixth argument, the ZDOID that SoundHooks.FindCreate checks for.
    /// </summary>
    private static void Postfix(EffectList __instance, GameObject[] __result, ZDOID __5)
    {
        // Does nothing while TameSounds.On is false or when no effect objects were made.
        if (!TameSounds.On || __result == null || __result.Length == 0) return;

        list = __instance;
        made = __result;
        named = __5;
        TameSounds.Guard("a tame's sound", work);
        list = null;
        made = null;
    }

    private static void Work()
    {
        TameSounds.Made(list, made, named);
    }

    private static readonly Action work = Work;
}

[HarmonyPatch]
internal static class SoundStepPatch
{
    private static FootStep foot;
    private static FootStep.StepEffect step;

    private static bool Prepare() => SoundHooks.StepEffect != null && SoundHooks.StepInstances != null && !SoundHooks.Is(SoundFeature.Steps);

    private static MethodBase TargetMethod() => SoundHooks.StepEffect;

    private static Exception Cleanup(MethodBase original, Exception ex, Harmony harmony) => SoundHooks.Patching(SoundFeature.Steps, typeof(SoundStepPatch), original, ex, harmony);

    /// <summary>
    /// __runOriginal is false when a prefix skipped the original, so no step was made and there is
    /// nothing to handle.
    /// </summary>
    private static void Postfix(FootStep __instance, FootStep.StepEffect __0, bool __runOriginal)
    {
        if (!TameSounds.On || !__runOriginal || !__instance) return;

        foot = __instance;
        step = __0;
        TameSounds.Guard("a tame's step", work);
        foot = null;
        step = null;
    }

    private static void Work()
    {
        TameSounds.Stepped(foot, step);
    }

    private static readonly Action work = Work;
}

[HarmonyPatch]
internal static class SoundCopyPatch
{
    private static ZDO zdo;
    private static GameObject made;

    private static bool Prepare() => SoundHooks.CreateObject != null && !SoundHooks.Is(SoundFeature.Copies);

    private static MethodBase TargetMethod() => SoundHooks.CreateObject;

    private static Exception Cleanup(MethodBase original, Exception ex, Harmony harmony) => SoundHooks.Patching(SoundFeature.Copies, typeof(SoundCopyPatch), original, ex, harmony);

    /// <summary>
    /// __0 is the single ZDO argument that SoundHooks required of CreateObject.
    /// </summary>
    private static void Postfix(ZDO __0, GameObject __result)
    {
        // Does nothing while TameSounds.On is false, or when no object was made or there is no
        // ZDO.
        if (!TameSounds.On || !__result || __0 == null) return;

        zdo = __0;
        made = __result;
        TameSounds.Guard("a tame's sound sent by another game", work);
        zdo = null;
        made = null;
    }

    private static void Work()
    {
        TameSounds.Copied(zdo, made);
    }

    private static readonly Action work = Work;
}
