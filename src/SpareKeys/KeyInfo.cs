/*
 * Holds one key's fixed data: an id, three text fields, a region and an optional NotOffered text,
 * plus an Order field that stays writable. Code casts Id straight to Unity's KeyCode, so Id is
 * expected to be a KeyCode number.
 */
using System;
using HarmonyLib;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UI;
using Object = UnityEngine.Object;

namespace SpareKeys
{
    internal sealed class KeyInfo
    {
        internal readonly int Id;
        internal readonly string Cap, Name, Control;
        internal readonly Region Region;
        internal readonly string NotOffered;
        /// <summary>
        /// Order is the only field that isn't readonly, so it can be set after construction.
        /// </summary>
        internal int Order;

        internal KeyInfo(int id, string cap, string name, string control, Region region, string notOffered = null)
        {
            Id = id;
            Cap = cap;
            Name = name;
            Control = control;
            Region = region;
            NotOffered = notOffered;
        }

        internal KeyCode Code { get { return (KeyCode)Id; } }
        internal bool IsGamepad { get { return Region == Region.Gamepad; } }
    }
}
