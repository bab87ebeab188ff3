/*
 * A plain data holder for one terrain stroke: its prefab, tool setup, TerrainOp settings and three
 * flags, with no logic.
 */
using HarmonyLib;
using UnityEngine;

namespace Terraformer
{
    internal sealed class Stroke
    {
        internal string Prefab;

        internal Tool Tool;

        internal Numbers Numbers;

        internal float Reach;

        internal TerrainOp.Settings Settings;

        internal bool Carries;

        internal bool Square;

        internal bool Applied;
    }
}
