/*
 * Draws the same outline lines on the map. Each of the two map pictures gets its own View, which
 * puts a masked layer over the picture with an OutlineGraphic inside that builds the strokes as a
 * UI mesh. Show hands a View its picture only while the map is in that picture's mode, and null
 * otherwise, which hides the layer. Every refresh works out a linear world-to-picture mapping and
 * passes it to SetLines along with the lines and colours. SetLines marks the mesh for rebuilding
 * only when something has changed, and OnPopulateMesh then turns each segment into a quad.
 */
using System.Collections.Generic;
using Hoarstone.Shapes;
using UnityEngine;
using UnityEngine.UI;

namespace Hoarstone
{
    internal static class MapOutline
    {
        /// <summary>
        /// There is one View per map picture. Each keeps its layer across calls and builds it again
        /// only when its picture changes.
        /// </summary>
        private static readonly View large = new View("Hoarstone_LargeMap");
        private static readonly View small = new View("Hoarstone_SmallMap");

        internal static void Show(IReadOnlyList<OutlineLine> lines, bool wanted)
        {
            Minimap map = Minimap.instance;
            // Any missing condition makes both Views receive null, so an unwanted call, an empty
            // list or a map that isn't ready hides both layers.
            bool ready = wanted && lines.Count > 0 && map != null && GameHooks.MapReady;
            large.Refresh(map, ready && map.m_mode == Minimap.MapMode.Large ? map.m_mapImageLarge : null, lines);
            small.Refresh(map, ready && map.m_mode == Minimap.MapMode.Small ? map.m_mapImageSmall : null, lines);
        }

        internal static void Clear()
        {
            large.Remove();
            small.Remove();
        }

        private sealed class View
        {
            private readonly string name;
            private GameObject layer;
            private OutlineGraphic graphic;
            private RawImage onPicture;

            internal View(string name)
            {
                this.name = name;
            }

            internal void Refresh(Minimap map, RawImage picture, IReadOnlyList<OutlineLine> lines)
            {
                // The layer is hidden rather than destroyed, so returning to this map mode reuses
                // it.
                if (picture == null)
                {
                    if (layer != null && layer.activeSelf)
                    {
                        layer.SetActive(false);
                    }
                    return;
                }

                // A RawImage different from the one the layer was built on leaves the layer under
                // the wrong parent, so the layer is destroyed and built again on the new picture.
                if (layer == null || onPicture != picture)
                {
                    Remove();
                    Create(picture);
                }
                if (!layer.activeSelf)
                {
                    layer.SetActive(true);
                }
                // The mapping is worked out again on every refresh, so a change in how the map
                // shows the world reaches the lines, and SetLines ignores calls where nothing
                // differs.
                graphic.SetLines(lines, WorldToPicture(map, picture),
                    Settings.KeptColour.Value, Settings.OthersColour.Value);
            }

            // Where a point of the world lands inside a map picture's own corner, as a scale and an offset.
            private static Vector4 WorldToPicture(Minimap map, RawImage picture)
            {
                // Two points 1000 units apart on both axes give the scale. If the origin lands at
                // (200, 150) and (1000, 0, 1000) at (260, 210), the result is (0.06, 0.06, 200,
                // 150), and ToPicture then puts world (500, -500) at (230, 120).
                float ox, oy, sx, sy;
                GameHooks.WorldToMapPoint(map, Vector3.zero, out ox, out oy);
                GameHooks.WorldToMapPoint(map, new Vector3(1000f, 0f, 1000f), out sx, out sy);
                Vector2 origin = GameHooks.MapPointToLocalGuiPos(map, ox, oy, picture);
                Vector2 span = GameHooks.MapPointToLocalGuiPos(map, sx, sy, picture);
                return new Vector4((span.x - origin.x) / 1000f, (span.y - origin.y) / 1000f, origin.x, origin.y);
            }

            internal void Remove()
            {
                if (layer != null)
                {
                    // Destroying the layer takes the lines child with it. Unity carries out the
                    // destruction at the end of the frame, while the references are dropped here
                    // at once.
                    Object.Destroy(layer);
                }
                layer = null;
                graphic = null;
                onPicture = null;
            }

            // The picture's own UI rectangle runs from its bottom-left corner, and a line's corners coordinates are
            // measured from there. That is also where a mask cuts, so the lines are kept inside the picture.
            private void Create(RawImage picture)
            {
                RectTransform box = picture.rectTransform;
                // RectMask2D clips the strokes to this layer's rectangle, which Cover stretches
                // over the whole picture.
                layer = new GameObject(name, typeof(RectTransform), typeof(RectMask2D));
                layer.layer = box.gameObject.layer;
                RectTransform holder = (RectTransform)layer.transform;
                holder.SetParent(box, false);
                Cover(holder);
                // As the first sibling, the layer draws before the picture's other children, and
                // so beneath them.
                holder.SetAsFirstSibling();

                GameObject strokes = new GameObject(name + "_Lines", typeof(RectTransform), typeof(CanvasRenderer), typeof(OutlineGraphic));
                strokes.layer = layer.layer;
                RectTransform covering = (RectTransform)strokes.transform;
                covering.SetParent(holder, false);
                Cover(covering);

                graphic = strokes.GetComponent<OutlineGraphic>();
                // With raycastTarget off, the strokes don't take clicks away from the map.
                graphic.raycastTarget = false;
                graphic.color = Color.white;
                onPicture = picture;
            }

            /// <summary>
            /// This stretches the box to fill its parent exactly, with no margins, and sets the
            /// pivot at the bottom-left corner.
            /// </summary>
            private static void Cover(RectTransform box)
            {
                box.anchorMin = Vector2.zero;
                box.anchorMax = Vector2.one;
                box.pivot = Vector2.zero;
                box.offsetMin = Vector2.zero;
                box.offsetMax = Vector2.zero;
            }
        }
    }

    internal sealed class OutlineGraphic : MaskableGraphic
    {
        private const float Width = 2f;
        /// <summary>
        /// This caps the number of quads in one mesh. Segments skipped for lying outside the
        /// picture don't count toward it.
        /// </summary>
        private const int MostSegments = 15000;
        private IReadOnlyList<OutlineLine> lines;
        private Vector4 view;
        private Color32 kept;
        private Color32 other;

        internal void SetLines(IReadOnlyList<OutlineLine> next, Vector4 nextView, Color keptColour, Color otherColour)
        {
            // A 32-bit colour is exact, and compares a channel at a time, which Color's own equality doesn't keep from
            // a tint that started somewhere else.
            Color32 keepIt = keptColour;
            Color32 others = otherColour;
            // The list is compared by reference and the view exactly, so a refresh with nothing
            // new leaves the mesh alone and causes no rebuild.
            if (next == lines && nextView == view && Same(keepIt, kept) && Same(others, other))
            {
                return;
            }
            lines = next;
            view = nextView;
            kept = keepIt;
            other = others;
            SetVerticesDirty();
        }

        private static bool Same(Color32 a, Color32 b)
        {
            return a.r == b.r && a.g == b.g && a.b == b.b && a.a == b.a;
        }

        protected override void OnPopulateMesh(VertexHelper mesh)
        {
            mesh.Clear();
            if (lines == null)
            {
                return;
            }

            Rect drawn = rectTransform.rect;
            int drew = 0;
            foreach (OutlineLine line in lines)
            {
                Color32 colour = line.Kept ? kept : other;
                for (int i = 1; i < line.Points.Count && drew < MostSegments; i++)
                {
                    Vector2 from = ToPicture(line.Points[i - 1]);
                    Vector2 to = ToPicture(line.Points[i]);
                    // A segment is skipped only when its bounding box lies wholly outside the
                    // picture's rectangle. One that crosses an edge is drawn, and the mask trims
                    // it.
                    if (Mathf.Max(from.x, to.x) < drawn.xMin || Mathf.Min(from.x, to.x) > drawn.xMax ||
                        Mathf.Max(from.y, to.y) < drawn.yMin || Mathf.Min(from.y, to.y) > drawn.yMax)
                    {
                        continue;
                    }

                    AddLine(mesh, from, to, colour);
                    drew++;
                }
            }
        }

        private Vector2 ToPicture(Flat world)
        {
            // Only X and Z are used, since the map shows the world from above; view.x and view.y
            // scale, and view.z and view.w offset.
            return new Vector2((float)world.X * view.x + view.z, (float)world.Z * view.y + view.w);
        }

        private static void AddLine(VertexHelper mesh, Vector2 from, Vector2 to, Color32 colour)
        {
            Vector2 along = to - from;
            // A segment shorter than 0.01 picture units has no usable direction to normalize, so
            // it is dropped.
            if (along.sqrMagnitude < 0.0001f)
            {
                return;
            }

            // For a segment from (0,0) to (10,0), across is (1,0) and side is (0,1), so the quad's
            // corners are (-1,-1), (-1,1), (11,1) and (11,-1).
            Vector2 across = along.normalized * (Width / 2f);
            Vector2 side = new Vector2(-across.y, across.x);
            // Each end is pushed out by half the width, so where two segments meet at a corner
            // their quads overlap instead of leaving a notch.
            from -= across;
            to += across;
            int first = mesh.currentVertCount;
            mesh.AddVert(from - side, colour, Vector2.zero);
            mesh.AddVert(from + side, colour, Vector2.zero);
            mesh.AddVert(to + side, colour, Vector2.zero);
            mesh.AddVert(to - side, colour, Vector2.zero);
            // The two triangles share the diagonal from the first corner to the third and together
            // fill the quad.
            mesh.AddTriangle(first, first + 1, first + 2);
            mesh.AddTriangle(first, first + 2, first + 3);
        }
    }

    /// <summary>
    /// The points are taken in order, and each neighbouring pair forms one segment. Kept picks the
    /// kept colour, and on the ground it also picks the closer spacing.
    /// </summary>
    internal sealed class OutlineLine
    {
        internal List<Flat> Points;
        internal bool Kept;
    }
}
