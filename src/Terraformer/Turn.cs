using System.Collections.Generic;
using UnityEngine;

namespace Terraformer
{
    internal static class Turn
    {
        // The game turns a build piece in steps of this many degrees.
        internal const float GameStep = 22.5f;

        // The turn to give the footprint for a number of the game's rotation steps,
        // by the setting.
        internal static float Effective(int steps)
        {
            return Effective(steps, Settings.Turn.Value);
        }

        /// <summary>
        /// TwentyTwoAndAHalfDegrees keeps every 22.5-degree step. DontTurn always gives 0. The default keeps
        /// whole pairs of steps, so the turn moves in 45-degree steps.
        /// </summary>
        internal static float Effective(int steps, TurnChoice choice)
        {
            switch (choice)
            {
                case TurnChoice.TwentyTwoAndAHalfDegrees:
                    return (float)Footprint.Normalise(steps * Turn.GameStep, 180d);
                case TurnChoice.DontTurn:
                    return 0f;
                default:
                {
                    // The steps are taken two at a time, so the turn goes by 45 degrees.
                    int pairs = steps >= 0 ? steps / 2 : -((-steps + 1) / 2);
                    return (float)Footprint.Normalise(pairs * 2 * GameStep, 180d);
                }
            }
        }

        // The same turn again, to show.
        internal static float Shown(int steps, bool rectangle)
        {
            return (float)Footprint.Steps(Effective(steps), rectangle);
        }
    }

    internal static class Grid
    {
        // How far above the ground every mark sits.
        private const float AboveGround = 0.05f;

        // How strong the fill and the lines are, at strength 1.
        private const float FillAlpha = 0.24f;
        private const float LineAlpha = 0.9f;

        // The line strength for points the stroke reaches but does not change, so the
        // whole outline stays visible.
        private const float StillAlpha = 0.14f;

        // How long a built mesh is reused for the same plan before it is remade.
        private const float RemakeAfter = 0.25f;

        private static readonly UnityEngine.Color Invalid = new UnityEngine.Color(1f, 0.3f, 0.25f);

        // One colour for each kind of work, so a dig, a raise, a level and a removal are
        // told apart at a glance.
        private static readonly UnityEngine.Color DigColour = new UnityEngine.Color(1f, 0.55f, 0.15f);
        private static readonly UnityEngine.Color RaiseColour = new UnityEngine.Color(0.45f, 1f, 0.45f);
        private static readonly UnityEngine.Color FlattenColour = new UnityEngine.Color(0.45f, 0.8f, 1f);
        private static readonly UnityEngine.Color RemoveColour = new UnityEngine.Color(1f, 0.4f, 0.85f);

        private static float madeAt = -1f;
        private static readonly List<Vector3> Vertices = new List<Vector3>();
        private static readonly List<Color> Colours = new List<Color>();
        private static readonly List<int> Cells = new List<int>();
        private static readonly List<int> Lines = new List<int>();

        /// <summary>
        /// Maps a grid point to the index of its first vertex, so neighbours can be found.
        /// </summary>
        private static readonly Dictionary<long, int> Point = new Dictionary<long, int>();

        // The colour a finish's marks are drawn in, by the paint it lays.
        internal static Color FinishOf(TerrainModifier.PaintType type)
        {
            switch (type)
            {
                case TerrainModifier.PaintType.Paved:
                    return new Color(0.78f, 0.8f, 0.86f);
                case TerrainModifier.PaintType.Cultivate:
                    return new Color(0.62f, 0.42f, 0.24f);
                case TerrainModifier.PaintType.Reset:
                case TerrainModifier.PaintType.ClearVegetation:
                    return new Color(0.5f, 0.92f, 0.35f);
                default:
                    return new Color(LineAlpha, 0.7f, 0.45f);
            }
        }

        // The key of the plan the mesh was last built for.
        private static long madeFor;
        private static bool made;

        private static bool noShader;

        // The drawing itself: a mesh over the ground, kept while the plan is unchanged.
        private static GameObject holder;
        private static Mesh mesh;
        private static MeshRenderer renderer;
        private static Material material;

        // Shows the grid, rebuilding it from the changes when the plan wants it. Returns
        // whether the grid could be drawn at all.
        internal static bool Show(long key, List<PointChange> changes, GridLook look, Color finish, bool valid)
        {
            if (!Make())
            {
                return false;
            }
            if (Wants(key))
            {
                Build(changes, look, finish, valid);
                madeFor = key;
                made = true;
                madeAt = Time.unscaledTime;
            }
            renderer.enabled = true;
            return true;
        }

        // Whether the mesh has to be built again for this plan.
        internal static bool Wants(long key)
        {
            // Also true every quarter second for an unchanged key, so ground that changes under a
            // still cursor shows up. Always false once no shader was found.
            return !noShader && (!made || key != madeFor || madeAt < 0f || Time.unscaledTime - madeAt >= RemakeAfter);
        }

        internal static void Hide()
        {
            if (renderer != null)
            {
                renderer.enabled = false;
            }
            // Clearing made forces a rebuild the next time the grid is shown.
            made = false;
        }

        internal static void Clear()
        {
            if (holder != null)
            {
                UnityEngine.Object.Destroy(holder);
            }
            if (mesh != null)
            {
                UnityEngine.Object.Destroy(mesh);
            }
            if (material != null)
            {
                UnityEngine.Object.Destroy(material);
            }
            holder = null;
            mesh = null;
            renderer = null;
            material = null;
            made = false;
        }

        // The height a point is drawn at: for a flatten or a slope the higher of the
        // ground now and after, otherwise the ground now.
        internal static float DrawHeight(PointChange change, GridLook look)
        {
            if (look == GridLook.Flatten || look == GridLook.Slope)
            {
                return Mathf.Max(change.Height, change.After);
            }
            return change.Height;
        }

        // A slope's points are coloured by which way they move: raised or dug.
        internal static Color ColourOf(PointChange change, GridLook look, Color colour)
        {
            if (look == GridLook.Slope)
            {
                // A slope point that doesn't move gets the dig colour, since After is not above
                // Height.
                return change.After > change.Height ? RaiseColour : DigColour;
            }
            return colour;
        }

        // Whether the point lies in the stroke's own reach, or is only part of what it keeps.
        internal static bool Lit(PointChange change, GridLook look)
        {
            switch (look)
            {
                case GridLook.Remove:
                    return change.Moves || change.Painted;
                case GridLook.Finish:
                    // The squares a finish touches are its mark, whether the ground moves
                    // or is only painted.
                    return change.Moves || change.Painted;
                default:
                    return change.Moves;
            }
        }

        private static void Build(List<PointChange> changes, GridLook look, Color finish, bool valid)
        {
            Vertices.Clear();
            Colours.Clear();
            Cells.Clear();
            Lines.Clear();
            Point.Clear();

            Color paintColour = Invalid;
            if (valid)
            {
                switch (look)
                {
                    case GridLook.Remove:
                        paintColour = RemoveColour;
                        break;
                    case GridLook.Flatten:
                        paintColour = FlattenColour;
                        break;
                    case GridLook.Raise:
                        paintColour = RaiseColour;
                        break;
                    case GridLook.Dig:
                        paintColour = DigColour;
                        break;
                    default:
                        paintColour = finish;
                        break;
                }
            }

            foreach (PointChange change in changes)
            {
                bool lit = Lit(change, look);
                float strength = Mathf.Clamp01(change.Strength);
                Color colour = valid ? ColourOf(change, look, paintColour) : paintColour;
                // Every point gets two vertices at the same place. The first carries the fill
                // alpha and the second the line alpha. This is why the lines use index + 1.
                Vector3 at = new Vector3(change.X, DrawHeight(change, look) + AboveGround, change.Z);
                Point[Key(change.X, change.Z)] = Vertices.Count;
                Vertices.Add(at);
                // Unlit points get no fill, but keep a faint line.
                Colours.Add(new Color(colour.r, colour.g, colour.b, lit ? FillAlpha * strength : 0f));
                Vertices.Add(at);
                Colours.Add(new Color(colour.r, colour.g, colour.b,
                    lit ? Mathf.Max(StillAlpha, LineAlpha * strength) : StillAlpha));
            }

            foreach (PointChange change in changes)
            {
                // Each point indexes only its right, upper and diagonal neighbours, so every edge
                // and cell is added once.
                int index = Point[Key(change.X, change.Z)];

                // The edges only join points that are both drawn, so an irregular outline
                // still shows only the cells that are there.
                int right, up;
                bool hasRight = Point.TryGetValue(Key(change.X + 1, change.Z), out right);
                bool hasUp = Point.TryGetValue(Key(change.X, change.Z + 1), out up);
                if (hasRight) { Lines.Add(index + 1); Lines.Add(right + 1); }
                if (hasUp) { Lines.Add(index + 1); Lines.Add(up + 1); }

                // A cell is filled only when all four corners are present. Its two triangles are
                // wound in the same direction.
                if (hasRight && hasUp && Point.TryGetValue(Key(change.X + 1, change.Z + 1), out int diagonal))
                {
                    Cells.Add(index); Cells.Add(up); Cells.Add(right);
                    Cells.Add(right); Cells.Add(up); Cells.Add(diagonal);
                }
            }

            mesh.Clear();
            mesh.SetVertices(Vertices);
            mesh.SetColors(Colours);
            // The fill and the edges are two submeshes over the same vertices.
            mesh.subMeshCount = 2;
            // Triangles use the even vertices (fill) and lines use the odd ones (line alpha). Both
            // share one material.
            mesh.SetIndices(Cells, MeshTopology.Triangles, 0, false, 0);
            mesh.SetIndices(Lines, MeshTopology.Lines, 1, false, 0);
            mesh.RecalculateBounds();
        }

        private static long Key(int x, int z)
        {
            // x goes in the high 32 bits and z in the low. z is cast to uint so a negative z
            // doesn't sign-extend and clobber x.
            return ((long)x << 32) ^ (uint)z;
        }

        private static bool Make()
        {
            if (holder != null)
            {
                return true;
            }
            // After a failed shader search, later calls return at once and don't search again.
            if (noShader)
            {
                return false;
            }

            // The first of these shaders that can be found is used.
            Shader shader = null;
            foreach (string name in new[] {
                "Sprites/Default",
                "Legacy Shaders/Particles/Alpha Blended",
                "Particles/Standard Unlit",
                "UI/Default" })
            {
                shader = Shader.Find(name);
                if (shader != null)
                {
                    break;
                }
            }
            if (shader == null)
            {
                noShader = true;
                Module.Log.LogWarning("No shader for the preview grid was found, so terrain tools show the game's round marker.");
                return false;
            }
            material = new Material(shader) { name = "Terraformer_Grid" };

            holder = new GameObject("Terraformer_Grid");
            // Kept across scene loads. Clear is the only place it is destroyed.
            UnityEngine.Object.DontDestroyOnLoad(holder);

            mesh = new Mesh { name = "Terraformer_Grid" };
            mesh.MarkDynamic();
            holder.AddComponent<MeshFilter>().sharedMesh = mesh;

            renderer = holder.AddComponent<MeshRenderer>();
            renderer.sharedMaterials = new Material[] { material, material };
            renderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            renderer.receiveShadows = false;
            renderer.lightProbeUsage = UnityEngine.Rendering.LightProbeUsage.Off;
            renderer.reflectionProbeUsage = UnityEngine.Rendering.ReflectionProbeUsage.Off;
            renderer.enabled = false;
            return true;
        }
    }
}
