/*
 * Lists where summoning bowls and locked doors take an item, from a fixed table of built-in places
 * plus places learned as the game loads bowl and door components. Facts turns the table into
 * PlaceFact rows by resolving each item and boss through ObjectDB and ZNetScene. Loaded records
 * each new bowl or door in a static list that outlives any one index and pushes it to
 * Index.Current; Relearn replays that list into a fresh index. Both paths share one SeenKey form,
 * "bowl:<name>@<prefab>" or "door:<prefab>", which is how a loaded object is matched against the
 * table and against earlier loads.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using DrareVex.Catalogue;
using UnityEngine;

namespace UseCase
{
    /// <summary>The places in the game that use something, where the game is the whole truth.</summary>
    internal static class Places
    {
        /// <summary>
        /// One row of the built-in table; SeenKey must be spelled exactly as Loaded builds it for
        /// the same object, or that object is learned a second time as a new place.
        /// </summary>
        private readonly struct Fixed
        {
            internal readonly UseKind Kind;
            internal readonly string Location;
            internal readonly string ItemPrefab;
            /// <summary>
            /// -1 means no count; UseBuilder turns any Count of zero or below into an Amount of -1.
            /// </summary>
            internal readonly int Count;
            /// <summary>
            /// Prefab name looked up in ZNetScene; it is empty for doors, which skips the lookup.
            /// </summary>
            internal readonly string Boss;
            internal readonly string SeenKey;
            internal readonly string Token;
            internal readonly string Note;

            internal Fixed(UseKind kind, string location, string itemPrefab, int count, string boss, string seenKey, string token, string note = "")
            {
                Kind = kind; Location = location; ItemPrefab = itemPrefab; Count = count;
                Boss = boss; SeenKey = seenKey; Token = token; Note = note;
            }
        }

        /// <summary>
        /// The two DN_Bossroom rows share location and item, so their Sort keys are equal, but
        /// their Kind and SeenKey differ and both become rows.
        /// </summary>
        private static readonly Fixed[] GameOwn =
        {
            new Fixed(UseKind.Summoning, "Eikthyrnir", "TrophyDeer", 2, "Eikthyr", "bowl:$piece_offerbowl_eikthyr@offeraltar_deer", "$enemy_eikthyr"),
            new Fixed(UseKind.Summoning, "GDKing", "AncientSeed", 3, "gd_king", "bowl:$prop_eldersummoningbowl_name@fire_button", "$enemy_gdking"),
            new Fixed(UseKind.Summoning, "Bonemass", "WitheredBone", 10, "Bonemass", "bowl:$piece_offerbowl_bonemass@offeraltar", "$enemy_bonemass"),
            new Fixed(UseKind.Summoning, "Dragonqueen", "DragonEgg", 3, "Dragon", "bowl:$prop_dragonsummoningbowl_name@offeraltar_dragon", "$enemy_dragon"),
            new Fixed(UseKind.Summoning, "GoblinKing", "GoblinTotem", 5, "GoblinKing", "bowl:$piece_offerbowl_yagluth@offeraltar_goblinking", "$enemy_goblinking"),
            new Fixed(UseKind.Summoning, "FaderLocation", "Bell", 3, "Fader", "bowl:$piece_offerbowl_fader@offeraltar_fader", "$enemy_fader"),

            new Fixed(UseKind.LockedDoors, "DN_Bossroom", "HatefulBlood", 3, string.Empty, "bowl:$piece_offerbowl_frozenking@offeraltar_FrozenKing", "$location_dnbossroomnew"),
            new Fixed(UseKind.Summoning, "DN_Bossroom", "HatefulBlood", 3, "FrozenKing", "bowl:$piece_offerbowl_frozenking@offeraltar_FrozenKing_bossroom", "$enemy_frozenking"),

            new Fixed(UseKind.LockedDoors, "SunkenCrypt4", "CryptKey", -1, string.Empty, "door:sunken_crypt_gate", "$piece_irongate"),
            new Fixed(UseKind.LockedDoors, "Mistlands_DvergrBossEntrance1", "DvergrKey", -1, string.Empty, "door:dungeon_queen_door", "$piece_queendoor"),
            new Fixed(UseKind.LockedDoors, "MorkBorg", "BloodGoldKey", -1, string.Empty, "door:Morkhalla_jotun_gate", "$piece_jotungate", note: "used up"),
        };

        /// <summary>
        /// Static, so places learned in a session persist and can be replayed into each new
        /// UseIndex by Relearn.
        /// </summary>
        private static readonly List<PlaceFact> learned = new List<PlaceFact>();

        internal static List<PlaceFact> Facts()
        {
            var facts = new List<PlaceFact>();
            var db = ObjectDB.instance;
            var scene = ZNetScene.instance;
            // Only rows actually added bump this, so GameOrder runs 0, 1, 2 over the kept rows
            // even when table entries are skipped.
            var exploring = 0;
            foreach (var place in GameOwn)
            {
                var itemObject = db != null ? db.GetItemPrefab(place.ItemPrefab) : null;
                var drop = itemObject != null ? itemObject.GetComponent<ItemDrop>() : null;
                // With ObjectDB not yet up, or an item prefab missing, the entry is dropped;
                // before the database exists the result is an empty list.
                if (drop == null) { continue; }
                // When the boss prefab resolves, its own m_name replaces the table token for
                // summoning rows and its defeat key becomes BeatenKey; for doors or an unresolved
                // boss, the table token stays and BeatenKey is empty.
                var boss = place.Boss.Length > 0 && scene != null
                    ? scene.GetPrefab(place.Boss)?.GetComponent<Character>()
                    : null;
                var itemName = GameReader.NameOf(drop);
                facts.Add(new PlaceFact
                {
                    Kind = place.Kind,
                    Token = boss != null && place.Kind == UseKind.Summoning ? boss.m_name : place.Token,
                    Prefab = place.Location,
                    Item = itemName,
                    Count = place.Count,
                    Note = place.Note,
                    SeenKey = place.SeenKey,
                    BeatenKey = boss != null ? (boss.m_defeatSetGlobalKey ?? string.Empty) : string.Empty,
                    AlwaysKnown = place.Kind == UseKind.GuardianStones,
                    Sort = new Listing
                    {
                        Shelf = Shelf.Take,
                        Key = "place:" + place.Location + ":" + place.ItemPrefab,
                        Name = GameFacts.Localize(place.Token),
                        Biome = Biomes.LabelOf(itemName),
                        GameOrder = exploring++,
                    },
                });
            }
            return facts;
        }

        /// <summary>
        /// Bowls and doors are not listed up front: one is learned the
        /// first time the game loads it.
        /// </summary>
        internal static void Loaded(OfferingBowl bowl)
        {
            if (bowl == null) { return; }
            // Same shape as the table's SeenKey: a bowl named $piece_offerbowl_eikthyr on prefab
            // offeraltar_deer gives bowl:$piece_offerbowl_eikthyr@offeraltar_deer, which matches
            // the first table row and so is not added twice.
            var key = "bowl:" + bowl.m_name + "@" + Utils.GetPrefabName(bowl.gameObject);
            // The fact is read inside a lambda, so the bowl's fields are only touched when the key
            // is new.
            Learn(key, () =>
            {
                var boss = bowl.m_bossPrefab != null ? bowl.m_bossPrefab.GetComponent<Character>() : null;
                // Bowls that use item stands get Count -1, so no amount is shown; otherwise the
                // count is m_bossItems.
                return new PlaceFact
                {
                    Kind = UseKind.Summoning,
                    Token = boss != null ? boss.m_name : bowl.m_name,
                    Prefab = Utils.GetPrefabName(bowl.gameObject),
                    Item = bowl.m_bossItem != null ? GameReader.NameOf(bowl.m_bossItem) : string.Empty,
                    Count = bowl.m_useItemStands ? -1 : bowl.m_bossItems,
                    BeatenKey = boss != null ? (boss.m_defeatSetGlobalKey ?? string.Empty) : string.Empty,
                    SeenKey = key,
                };
            });
        }

        internal static void Loaded(Door door)
        {
            // Doors with no key item use nothing and are ignored.
            if (door == null || door.m_keyItem == null) { return; }
            var key = "door:" + Utils.GetPrefabName(door.gameObject);
            Learn(key, () => new PlaceFact
            {
                Kind = UseKind.LockedDoors,
                Token = door.m_name,
                Prefab = Utils.GetPrefabName(door.gameObject),
                Item = GameReader.NameOf(door.m_keyItem),
                Note = door.m_consumeKey ? "used up" : string.Empty,
                SeenKey = key,
            });
        }

        /// <summary>
        /// Hands every place learned so far to a new index.
        /// </summary>
        internal static void Relearn(UseIndex index)
        {
            foreach (var place in learned) { index.Learn(place); }
        }

        private static void Learn(string key, Func<PlaceFact> read)
        {
            // The sighting is recorded before the duplicate check, so a built-in or already
            // learned place still gets marked as seen for this character; only its fact is
            // skipped.
            var seen = CharacterName();
            // With no name yet there is nobody to record the sighting for, but the fact can still
            // be learned.
            if (seen.Length > 0)
            {
                Seen.Learn(seen, key, m => Module.Log.LogWarning(m));
            }
            if (GameOwn.Any(place => place.SeenKey == key) || learned.Any(place => place.SeenKey == key)) { return; }

            var place = read();
            // A bowl with no boss item yields an empty Item and is dropped; nothing is stored, so
            // a later load of the same object reads it again.
            if (place.Item.Length == 0) { return; }
            // GameOrder starts at 1000 so learned places sort after the eleven table rows, whose
            // orders count from 0.
            place.Sort = new Listing
            {
                Shelf = Shelf.Take,
                Key = "place:" + key,
                Name = GameFacts.Localize(place.Token),
                Biome = Biomes.LabelOf(place.Item),
                GameOrder = 1000 + learned.Count,
            };
            // The place goes into the static list first, so an index built later still gets it
            // through Relearn even when no index is current now.
            learned.Add(place);
            Index.Current?.Learn(place);
        }

        private static string CharacterName()
        {
            // The spawned player's name is preferred; before one spawns the chosen profile's name
            // is used, and with neither the result is empty.
            if (Player.m_localPlayer != null) { return Player.m_localPlayer.GetPlayerName() ?? string.Empty; }
            return Game.instance?.GetPlayerProfile()?.GetName() ?? string.Empty;
        }
    }
}
