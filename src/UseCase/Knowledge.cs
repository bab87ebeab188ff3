/*
 * Gives the panel a per-frame view of what the local player knows and what the world holds.
 * ThisFrame builds one and reuses it for every call in that frame. Recipe, material and unlock
 * checks go to Player and ZoneSystem, and places seen go to Seen under the player's name. Stamp
 * folds these counts into one number, taking the caller's number for any field Resolve could not
 * bind.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace UseCase
{
    /// <summary>
    /// What the player knows and what the world holds: known recipes and materials, places seen and
    /// the world's global keys. The private Player fields resolve once at load; missing ones are reported.
    /// </summary>
    internal sealed class Knowledge : IKnowledge
    {
        private readonly Player player;
        private readonly string character;
        internal string Character { get { return character; } }

        private Knowledge(Player player)
        {
            this.player = player;
            character = player.GetPlayerName();
        }

        // One identity for the locked and seen lookups, so that they count the same thing.
        internal int Stamp(int second)
        {
            // A field that did not resolve adds the caller's number instead of a count, so the
            // stamp moves whenever that number does.
            var recipes = knownRecipes == null ? second : knownRecipes(player).Count;
            var materials = knownMaterial == null ? second : knownMaterial(player).Count;
            var keys = ZoneSystem.instance == null ? 0 : ZoneSystem.instance.GetGlobalKeys().Count;
            // Example: Seen version 1, 2 recipes, 3 materials, no keys and neither switch give
            // (((1*961+2)*31+3)*31+0)*31 = 28691616; the recipes switch adds 1, the pieces switch
            // 2.
            return ((((Seen.Version * 31 * 31) + recipes) * 31 + materials) * 31 + keys) * 31
                + (GameShowsAllRecipes ? 1 : 0) + (GameShowsAllPieces ? 2 : 0);
        }

        internal static void Resolve(System.Collections.Generic.List<string> missingOptional)
        {
            knownRecipes = Field("m_knownRecipes", missingOptional);
            knownMaterial = Field("m_knownMaterial", missingOptional);
        }

        private static AccessTools.FieldRef<Player, HashSet<string>> Field(string name, List<string> missingOptional)
        {
            // Instance fields are searched, public or not, and one is accepted only if its type is
            // exactly HashSet<string>; anything else is recorded as missing and yields null.
            var field = typeof(Player).GetField(name,
                BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public);
            if (field == null || field.FieldType != typeof(HashSet<string>))
            {
                missingOptional.Add("Player." + name + " (a panel is then made again once a second)");
                return null;
            }
            return AccessTools.FieldRefAccess<Player, HashSet<string>>(field);
        }
        private static AccessTools.FieldRef<Player, HashSet<string>> knownRecipes, knownMaterial;

        // One snapshot per frame and local player.
        private static Knowledge thisFrame;
        private static int madeAt = -1;
        internal static Knowledge ThisFrame()
        {
            var local = Player.m_localPlayer;
            if (local == null) { return null; }
            // A snapshot is rebuilt on a new frame or when the local player changes; with no local
            // player the result is null.
            if (thisFrame == null || madeAt != Time.frameCount || thisFrame.player != local)
            {
                thisFrame = new Knowledge(local);
                madeAt = Time.frameCount;
            }
            return thisFrame;
        }

        public bool KnowsRecipe(string name)
        {
            return !string.IsNullOrEmpty(name) && player.IsRecipeKnown(name);
        }
        public bool KnowsMaterial(string name)
        {
            return !string.IsNullOrEmpty(name) && player.IsKnownMaterial(name);
        }
        public bool HasSeen(string key)
        {
            return Seen.HasSeen(character, key);
        }
        public bool WorldHas(string key)
        {
            if (string.IsNullOrEmpty(key)) { return false; }
            // A key counts when the world holds it as a global key or the player holds it as a
            // unique key; an empty key never counts.
            return (ZoneSystem.instance != null && ZoneSystem.instance.GetGlobalKey(key))
                || player.HaveUniqueKey(key);
        }
        // The game's own switches that unlock every recipe or every piece; the no-cost cheat counts too.
        public bool GameShowsAllRecipes
        {
            get { return player.NoCostCheat() || (ZoneSystem.instance != null
                && ZoneSystem.instance.GetGlobalKey(GlobalKeys.AllRecipesUnlocked)); }
        }
        public bool GameShowsAllPieces
        {
            get { return player.NoCostCheat() || (ZoneSystem.instance != null
                && ZoneSystem.instance.GetGlobalKey(GlobalKeys.AllPiecesUnlocked)); }
        }
    }
}
