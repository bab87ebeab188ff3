/*
 * Looks up the game's parameterless WearNTear Awake and OnDestroy methods by reflection, public or
 * not, so hooks can target them. Each one not found is named in missing, and the optional list is
 * left as it is.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace ZFighter
{
    internal static class GameHooks
    {
        private const BindingFlags AnyInstance =
            BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic;

        internal static MethodInfo Awake { get; private set; }
        internal static MethodInfo OnDestroy { get; private set; }

        internal static void Resolve(List<string> missing, List<string> missingOptional)
        {
            Awake = typeof(WearNTear).GetMethod("Awake", AnyInstance, null, Type.EmptyTypes, null);
            if (Awake == null) missing.Add("WearNTear.Awake");
            OnDestroy = typeof(WearNTear).GetMethod("OnDestroy", AnyInstance, null, Type.EmptyTypes, null);
            if (OnDestroy == null) missing.Add("WearNTear.OnDestroy");
        }
    }
}
