using System;
using System.Collections.Generic;
using System.Reflection;
using UnityEngine;

namespace Terraformer
{
    /// <summary>
    /// Switches off only what that piece puts down at the surface — the grass and dirt
    /// puffed up under it — and nothing that is part of the cut or the raise itself.
    /// </summary>
    internal static class Dust
    {
        /// <summary>The game pieces and the mod's own tools that have dust to switch off.</summary>
        private static Entry[] Build()
        {
            var list = new List<Entry>
            {
                new Entry { Key = "LevelGround", EnglishName = "Level ground", GamePrefab = "mud_road_v2" },
                new Entry { Key = "RaiseGround", EnglishName = "Raise ground", GamePrefab = "raise_v2" },
                new Entry { Key = "Pathen",      EnglishName = "Pathen",       GamePrefab = "path_v2" },
                new Entry { Key = "PavedRoad",   EnglishName = "Paved road",   GamePrefab = "paved_road_v2" },
                new Entry { Key = "Cultivate",   EnglishName = "Cultivate",    GamePrefab = "cultivate_v2" },
                new Entry { Key = "Grass",       EnglishName = "Grass",        GamePrefab = "replant_v2" },
            };
            foreach (Tool tool in Tool.All)
            {
                // The mod's own tools come after the game pieces and are found by their object,
                // not by a prefab name.
                list.Add(new Entry { Key = tool.Id, EnglishName = tool.EnglishName, Tool = tool });
            }
            return list.ToArray();
        }

        /// <summary>What there is to switch off.</summary>
        internal static readonly Entry[] Entries = Build();

        /// <summary>
        /// Each effect this has touched, with whether it was on when first found and what this
        /// last set it to — so a value written by something else is taken as the new original.
        /// </summary>
        private static readonly Dictionary<EffectList.EffectData, (bool Original, bool Given)> Flags =
            new Dictionary<EffectList.EffectData, (bool, bool)>();

        /// <summary>The game pieces found already, by name.</summary>
        private static readonly Dictionary<string, GameObject> GamePieces =
            new Dictionary<string, GameObject>();

        /// <summary>Whether a prefab is a dust effect, by its shape alone.</summary>
        /// <remarks>
        /// By its shape rather than its name, since the puff under it is one of the
        /// prefabs every piece shares. A particle system and no sound.
        /// </remarks>
        private static readonly Dictionary<GameObject, bool> Visual = new Dictionary<GameObject, bool>();

        /// <summary>The shallow copy of an object, looked up once.</summary>
        private static readonly MethodInfo CloneMethod =
            typeof(object).GetMethod("MemberwiseClone", BindingFlags.Instance | BindingFlags.NonPublic);

        /// <summary>Switches each entry's dust on or off as the settings say.</summary>
        internal static void Sync()
        {
            ObjectDB db = ObjectDB.instance;

            foreach (Entry entry in Entries)
            {
                GameObject piece = entry.Tool != null ? entry.Tool.Object : GamePiece(db, entry.GamePrefab);
                if (piece == null)
                {
                    continue;
                }

                // With the module off, dust is always switched on, so switching the module off
                // brings the puffs back.
                bool dust = !Module.IsOn || Settings.DustOn(entry.Key);
                Apply(piece.GetComponent<Piece>()?.m_placeEffect, dust);
                Apply(piece.GetComponent<TerrainOp>()?.m_onPlacedEffect, dust);
            }
        }

        /// <summary>Puts back what was found — so the dust comes on again when this mod is taken away.</summary>
        internal static void Restore()
        {
            foreach (var entry in Flags)
            {
                if (entry.Key != null)
                {
                    entry.Key.m_enabled = entry.Value.Original;
                }
            }
        }

        private static GameObject GamePiece(ObjectDB db, string name)
        {
            if (name == null)
            {
                return null;
            }

            // A cached piece that Unity has destroyed compares equal to null, so it is searched
            // for again.
            if (GamePieces.TryGetValue(name, out GameObject found) && found != null)
            {
                return found;
            }

            // Found by searching the game's list of terrain pieces; the first with the name is taken.
            if (db == null || db.m_terrainOps == null)
            {
                return null;
            }

            foreach (TerrainOp op in db.m_terrainOps)
            {
                if (op != null && op.gameObject.name == name)
                {
                    GamePieces[name] = op.gameObject;
                    return op.gameObject;
                }
            }

            return null;
        }

        /// <param name="dust">Whether the puff under them is wanted.</param>
        private static void Apply(EffectList list, bool dust)
        {
            if (list?.m_effectPrefabs == null)
            {
                return;
            }

            foreach (EffectList.EffectData data in list.m_effectPrefabs)
            {
                if (data == null || !IsDust(data.m_prefab))
                {
                    continue;
                }

                // Remembered per entry. `Given` is what this wrote, next to what it found:
                // when `m_enabled` no longer matches it, something else set it, and that is
                // taken as the new original.
                if (!Flags.TryGetValue(data, out var flag) || data.m_enabled != flag.Given)
                {
                    // A missing entry, or a value that no longer matches what this last wrote,
                    // resets both the original and the given value to what is found now.
                    flag = (data.m_enabled, data.m_enabled);
                }

                // Dust is only ever turned off. An effect that was off at first stays off even
                // when dust is wanted.
                bool now = flag.Original && dust;
                if (data.m_enabled != now)
                {
                    data.m_enabled = now;
                }

                // The entry is stored on first sight even if nothing changed, so later passes can
                // compare against it.
                if (flag.Given != now || !Flags.ContainsKey(data))
                {
                    Flags[data] = (flag.Original, now);
                }
            }
        }

        private static bool IsDust(GameObject prefab)
        {
            if (prefab == null)
            {
                return false;
            }

            // The result is cached per prefab, so the child component search runs once for each
            // prefab.
            if (!Visual.TryGetValue(prefab, out bool visual))
            {
                // A sound effect is left out, both by its name and by its component.
                visual = !prefab.name.StartsWith("sfx_", StringComparison.OrdinalIgnoreCase)
                    && prefab.GetComponentInChildren<ParticleSystem>(true) != null
                    && prefab.GetComponentInChildren<ZSFX>(true) == null;
                Visual[prefab] = visual;
            }

            return visual;
        }

        /// <summary>
        /// The same effects, on objects of their own, so nothing else is changed.
        /// </summary>
        /// <remarks>
        /// Each effect is a shallow copy, so switching one off leaves the original alone.
        /// </remarks>
        internal static EffectList Copy(EffectList list)
        {
            var copy = new EffectList();
            if (list?.m_effectPrefabs == null)
            {
                return copy;
            }

            var data = new EffectList.EffectData[list.m_effectPrefabs.Length];
            for (int i = 0; i < data.Length; i++)
            {
                EffectList.EffectData one = list.m_effectPrefabs[i];
                // Null slots stay null, and the copied array keeps the same length and order as
                // the original.
                data[i] = one != null ? (EffectList.EffectData)CloneMethod.Invoke(one, null) : null;
            }

            copy.m_effectPrefabs = data;
            return copy;
        }

        /// <summary>One of the tools with dust to switch off.</summary>
        internal sealed class Entry
        {
            internal string Key;
            internal string EnglishName;
            /// <summary>The name of the game's own piece it stands for.</summary>
            internal string GamePrefab;
            /// <summary>
            /// The mod's own tool, instead of the game's own piece — its effect lists go
            /// through the same rules.
            /// </summary>
            internal Tool Tool;
        }
    }
}
