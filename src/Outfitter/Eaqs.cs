/*
 * Finds another inventory mod by its plugin id, binds three static methods of its API type by
 * reflection, and turns their answers into a row count and slot cells. Find has to run first: it
 * resets both flags, and it marks the interface usable only when all three methods exist with the
 * expected return types. VisibleRows and AddSlots return early otherwise. Any exception from a
 * later call goes through Broke, which clears Usable for the rest of the session and warns once.
 * The nested Json class parses just the flat string array and flat object those methods return.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Text;
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Logging;
using Outfitter.Loadouts;
using UnityEngine;

namespace Outfitter
{
    /// <summary>EquipmentAndQuickSlots' own slots, looked up by reflection over its public interface, so nothing depends on that mod being installed.</summary>
    internal static class Eaqs
    {
        internal const string Guid = "randyknapp.mods.equipmentandquickslots";

        /// <summary>
        /// Present means an instance is loaded. Usable means the interface was found and still
        /// answers. Broke clears Usable but leaves Present set.
        /// </summary>
        internal static bool Present { get; private set; }
        internal static bool Usable { get; private set; }

        /// <summary>
        /// Filled by Find. When the API type is missing, the null-conditional chain sets all three
        /// to null instead of throwing.
        /// </summary>
        private static MethodInfo getVisibleRows;
        private static MethodInfo getSlotIdsJson;
        private static MethodInfo getSlotInfoJson;

        internal static void Find(ManualLogSource log)
        {
            Present = false;
            Usable = false;
            // A registered plugin with no instance counts as absent.
            if (!Chainloader.PluginInfos.TryGetValue(Guid, out PluginInfo info) || info?.Instance == null) return;
            Present = true;
            try
            {
                Type api = info.Instance.GetType().Assembly.GetType("EquipmentAndQuickSlots.API", false);
                // The parameter-type arrays pick exact overloads: no parameters for the first two
                // methods, one string for the third.
                getVisibleRows = api?.GetMethod("GetVisibleRows", BindingFlags.Static | BindingFlags.Public, null, Type.EmptyTypes, null);
                getSlotIdsJson = api?.GetMethod("GetSlotIdsJson", BindingFlags.Static | BindingFlags.Public, null, Type.EmptyTypes, null);
                getSlotInfoJson = api?.GetMethod("GetSlotInfoJson", BindingFlags.Static | BindingFlags.Public, null, new[] { typeof(string) }, null);
                // Checking the return types here is what lets VisibleRows and AddSlots cast the
                // Invoke results directly.
                Usable = getVisibleRows != null && getVisibleRows.ReturnType == typeof(int)
                    && getSlotIdsJson != null && getSlotIdsJson.ReturnType == typeof(string)
                    && getSlotInfoJson != null && getSlotInfoJson.ReturnType == typeof(string);
            }
            catch (Exception error)
            {
                Usable = false;
                log?.LogWarning("EquipmentAndQuickSlots' interface couldn't be looked up (" + error.Message + ").");
            }
            // Metadata or Version may be null; the concatenation then shows nothing for the
            // version.
            if (Usable) log?.LogInfo("Found EquipmentAndQuickSlots " + info.Metadata?.Version + ": loadouts use its slots.");
            else log?.LogWarning("EquipmentAndQuickSlots " + info.Metadata?.Version + " is installed, but its interface wasn't found: "
                + "Outfitter leaves its rows alone (items saved in its slots go to free cells).");
        }

        /// <summary>How many inventory rows it draws now, or -1 when there's none to ask.</summary>
        internal static int VisibleRows()
        {
            if (!Usable) return -1;
            // A static method with no arguments is invoked with a null target and null arguments.
            // An exception thrown inside the other mod arrives wrapped in a
            // TargetInvocationException.
            try { return (int)getVisibleRows.Invoke(null, null); }
            catch (Exception error) { Broke(error); return -1; }
        }

        /// <summary>The other mod's active slots, by its own ids and cells, each that sits in the grid's rows beyond its own.</summary>
        internal static void AddSlots(Loadouts.GridShape grid)
        {
            if (!Usable) return;
            try
            {
                // Strings returns an empty list for null or malformed text, so the loop simply
                // doesn't run.
                foreach (string id in Json.Strings((string)getSlotIdsJson.Invoke(null, null)))
                {
                    if (!LoadoutText.IsSlotId(id)) continue;
                    Dictionary<string, string> info = Json.Object((string)getSlotInfoJson.Invoke(null, new object[] { id }));
                    // Every value arrives as text, so {"active":true,"gridX":3,"gridY":5} yields
                    // "true", "3" and "5". The slot is kept only when active is exactly "true" and
                    // both coordinates parse.
                    if (info == null || !info.TryGetValue("active", out string active) || active != "true"
                        || !info.TryGetValue("gridX", out string xText) || !LoadoutText.TryInt(xText, out int x)
                        || !info.TryGetValue("gridY", out string yText) || !LoadoutText.TryInt(yText, out int y)) continue;
                    // Only cells inside the width and in rows from grid.Rows up to Height - 1 are
                    // kept. With Rows 4 and Height 6, y = 4 and y = 5 pass, and y = 3 is dropped.
                    if (x < 0 || x >= grid.Width || y < grid.Rows || y >= grid.Height) continue;
                    // A repeated id overwrites the earlier cell.
                    grid.Slots[id] = new Loadouts.SlotCell
                    {
                        X = x,
                        Y = y,
                        Quick = info.TryGetValue("isQuickSlot", out string quick) && quick == "true",
                        Equipment = info.TryGetValue("isEquipmentSlot", out string equipment) && equipment == "true",
                    };
                }
            }
            catch (Exception error)
            {
                // A failure partway through clears the whole Slots map, including entries added
                // before the failure, so no partial set is left.
                grid.Slots.Clear();
                Broke(error);
            }
        }

        private static void Broke(Exception error)
        {
            Usable = false;
            // warned is never reset, not even by Find, so only the first failure in the process
            // logs anything.
            if (!warned)
            {
                warned = true;
                // GetBaseException unwraps the reflection wrapper down to the other mod's own
                // error.
                Module.Warn("EquipmentAndQuickSlots' interface stopped answering (" + error.GetBaseException().Message
                    + "); Outfitter leaves its rows alone for the rest of the session.");
            }
        }
        private static bool warned;

        /// <summary>Just the two shapes the other mod's JSON takes: an array of strings and an object of strings (numbers and booleans as their text).</summary>
        internal static class Json
        {
            /// <summary>
            /// Stops at the first element that isn't a quoted string and returns what it has read
            /// so far: ["a","b"] gives a and b, while [1,"a"] gives an empty list.
            /// </summary>
            internal static List<string> Strings(string json)
            {
                List<string> result = new List<string>();
                if (string.IsNullOrEmpty(json)) return result;
                int i = 0;
                Skip(json, ref i);
                if (i >= json.Length || json[i] != '[') return result;
                i++;
                while (true)
                {
                    Skip(json, ref i);
                    if (i >= json.Length || json[i] == ']') break;
                    string value = ReadString(json, ref i);
                    if (value == null) break;
                    result.Add(value);
                    Skip(json, ref i);
                    // The comma is optional, so elements separated only by whitespace are still
                    // read.
                    if (i < json.Length && json[i] == ',') i++;
                }
                return result;
            }

            /// <summary>
            /// Unlike Strings, any structural error returns null instead of a partial result. For a
            /// repeated key, the last value wins.
            /// </summary>
            internal static Dictionary<string, string> Object(string json)
            {
                if (string.IsNullOrEmpty(json)) return null;
                Dictionary<string, string> result = new Dictionary<string, string>();
                int i = 0;
                Skip(json, ref i);
                if (i >= json.Length || json[i] != '{') return null;
                i++;
                while (true)
                {
                    Skip(json, ref i);
                    // Text that ends before the closing brace counts as malformed.
                    if (i >= json.Length) return null;
                    if (json[i] == '}') break;
                    string key = ReadString(json, ref i);
                    Skip(json, ref i);
                    if (key == null || i >= json.Length || json[i] != ':') return null;
                    i++;
                    Skip(json, ref i);
                    if (i >= json.Length) return null;
                    string value;
                    if (json[i] == '"') value = ReadString(json, ref i);
                    else
                    {
                        // An unquoted value runs up to the next comma, brace or whitespace, so
                        // true, 3 and null come back as their text.
                        int start = i;
                        while (i < json.Length && json[i] != ',' && json[i] != '}' && !char.IsWhiteSpace(json[i])) i++;
                        value = json.Substring(start, i - start);
                    }
                    if (value == null) return null;
                    result[key] = value;
                    Skip(json, ref i);
                    if (i < json.Length && json[i] == ',') i++;
                }
                return result;
            }

            private static void Skip(string json, ref int i)
            {
                while (i < json.Length && char.IsWhiteSpace(json[i])) i++;
            }

            /// <summary>
            /// Expects i on an opening quote and leaves it just past the closing one. A backslash
            /// keeps the next character as it stands, so \" and \\ come through as a quote and a
            /// backslash.
            /// </summary>
            private static string ReadString(string json, ref int i)
            {
                if (i >= json.Length || json[i] != '"') return null;
                StringBuilder value = new StringBuilder();
                i++;
                while (i < json.Length)
                {
                    char c = json[i];
                    if (c == '"') { i++; return value.ToString(); }
                    if (c == '\\' && i + 1 < json.Length) c = json[++i];
                    value.Append(c);
                    i++;
                }
                // An unterminated string gives null, with i at the end of the text.
                return null;
            }
        }
    }
}
