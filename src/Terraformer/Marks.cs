using System;
using UnityEngine;
using UnityEngine.Rendering;

namespace Terraformer
{
    /// <summary>The tools' marks, drawn by line drawers made once and kept across scenes: a square tool's outline on the ground, a lift line or a dug tool's rim and posts a little above it, and a round tool's ring.</summary>
    internal static class Marks
    {
        private const float Width = 0.06f;       // high enough to show against the ground
        private const float AboveGround = 0.06f;
        private const float StepAlongEdge = 0.5f; // between points along an edge, where the ground is measured, so the line follows the land
        private const int MostStepsPerEdge = 64; // of them
        private const float RemeasureAfter = 0.25f; // seconds between re-measuring the ground under a line

        private static GameObject holder;          // holds the line drawers, kept across scenes
        private static LineRenderer ground;        // a square tool's outline, which follows the land
        private static Pair lifted;                // the lift line or a dug tool's rim, at one height over the whole square, seen through the ground
        private static LineRenderer ring;          // a round tool's edge
        private static Material material;          // a solid shader's material, as a fallback when see-through can't be made
        private static Material seenMaterial;      // what the ground shows through
        private static Material hiddenMaterial;    // which the ground hides (see SeeThrough)
        private static bool noShader;              // a solid shader wasn't found to draw with
        private static bool saidNoSeeThrough;      // the missing see-through shader has been warned about once
        private const int MostRingPoints = 256;    // of them
        private static Vector3 ringCentre;

        // caches, so a line isn't rebuilt or measured the frames it doesn't change
        private sealed class Drawn { internal (double,double)[] Corners; internal float Height;
                                     internal readonly Vector3[] Points = new Vector3[256];   // enough for a line along the ground around the longest outline
                                     internal float At = -1f; }
        private static readonly Drawn GroundDrawn = new Drawn();
        private static readonly Drawn LiftDrawn = new Drawn();
        private static readonly Color Valid = new Color(1f, 1f, 1f, 0.9f);
        private static readonly Color Invalid = new Color(1f, 0.25f, 0.2f, 0.9f);
        private static readonly Color LiftColour = new Color(0.55f, 0.85f, 1f, 0.8f);   // a tool raising or lowering, bluish like a machine's outline
        private static readonly Color DugColor = new Color(1f, 0.55f, 0.15f, 0.9f);         // a dug tool's rim and posts
        private sealed class PostsDrawn { internal (double,double)[] Corners; internal float Height;      // a dug tool's posts
                                          internal readonly (double x, double z, float up, float low)[] Posts = new (double, double, float, float)[4];
                                          internal readonly Vector3[] Ends = new Vector3[2];
                                          internal float At = -1f; }
        private static readonly PostsDrawn PostDrawn = new PostsDrawn();
        private static readonly Pair[] posts = new Pair[4];
        private static readonly Func<double, double, float> GroundAtPoint = GroundAt;

        /// <summary>A square tool's marks — its outline on the ground, and a line a little above its corners at the height its edit would raise or lower the terrain to, or a dug hole's rim and posts. True when there are marks to draw.</summary>
        internal static bool ShowSquare(Footprint square, float height, float lift, bool valid)
        {
            if (!Settings.Outline.Value || !Make()) { HideSquare(); return false; }
            var outline = square.Outline();
            Draw(ground, null, GroundDrawn, outline, 0f, valid ? Valid : Invalid, true);
            // the height's line, with a dimmer twin showing what the ground hides
            var kind = DepthLines.KindOf(lift);
            if (kind == DepthLine.None) { Hide(lifted); HidePosts(); return true; }
            float line = DepthLines.DrawnHeight(kind, DepthLines.LineHeight(height, lift), AboveGround);
            // some kinds of line are drawn to the square's points rather than its outline
            (double,double)[] onGround = DepthLines.OnPoints(kind) ? square.PointCorners() : outline;
            var color = kind == DepthLine.Dug ? DugColor : LiftColour;
            bool hidden = SeeThrough.BehindShows(hiddenMaterial != null, Settings.SeeThroughGround?.Value ?? true, true);
            Draw(lifted.Seen, lifted.Hidden, LiftDrawn, onGround, line, color, false);
            Show(lifted, hidden);
            if (kind == DepthLine.Dug) DrawPosts(onGround, line, color, hidden); else HidePosts();
            return true;
        }

        /// <summary>Hides a square tool's marks.</summary>
        internal static void HideSquare()
        {
            if (ground != null) ground.enabled = false;
            Hide(lifted);
            HidePosts();
        }

        /// <summary>The posts at a dug hole's corners, each from its top down to its low end, drawn as the lift line is.</summary>
        private static void DrawPosts((double x, double z)[] corners, float line, Color color, bool hidden)
        {
            float now = Time.unscaledTime;
            bool cached = PostDrawn.At >= 0f && now - PostDrawn.At < RemeasureAfter && PostDrawn.Height == line
                          && SameCorners(PostDrawn.Corners, corners);
            // A cached draw keeps the last measured post count, at most the four post drawers.
            int count = PostDrawn.Corners != null ? Math.Min(PostDrawn.Corners.Length, posts.Length) : 0;
            if (!cached)
            {
                // The number of posts filled in, which sets how many drawers are shown below.
                count = DepthLines.Posts(corners, GroundAtPoint, AboveGround, line, DepthLine.Dug, PostDrawn.Posts);
                PostDrawn.Corners = corners; PostDrawn.Height = line; PostDrawn.At = now;
                for (int i = 0; i < count; i++)
                {
                    var post = PostDrawn.Posts[i];
                    PostDrawn.Ends[0] = new Vector3((float)post.x, post.up, (float)post.z);
                    PostDrawn.Ends[1] = new Vector3((float)post.x, post.low, (float)post.z);
                    Place(posts[i].Seen, PostDrawn.Ends);
                    if (posts[i].Hidden != null) Place(posts[i].Hidden, PostDrawn.Ends);
                }
            }
            // Posts past the count are hidden, so a smaller hole leaves no stale posts from a
            // larger one.
            for (int i = 0; i < posts.Length; i++)
                if (i < count) { SetColor(posts[i].Seen, color); SetColor(posts[i].Hidden, color); Show(posts[i], hidden); }
                else Hide(posts[i]);
        }

        private static float GroundAt(double x, double z) =>
            ZoneSystem.instance != null ? ZoneSystem.instance.GetGroundHeight(new Vector3((float)x, 0f, (float)z)) : 0f;

        private static void Place(LineRenderer line, Vector3[] ends)
        {
            line.positionCount = ends.Length;
            line.SetPositions(ends);
        }

        private static void HidePosts()
        {
            foreach (var post in posts) Hide(post);
            // Forgets the measure, so the next show re-measures instead of trusting a cache the
            // hidden posts didn't keep.
            PostDrawn.At = -1f;
        }

        private static void Show(Pair pair, bool hidden)
        {
            pair.Seen.enabled = true;
            // The dim twin is shown only when the ground should show through, and is only touched
            // when its state changes.
            if (pair.Hidden != null && pair.Hidden.enabled != hidden) pair.Hidden.enabled = hidden;
        }

        private static void Hide(Pair pair)
        {
            if (pair == null) return;
            if (pair.Seen != null) pair.Seen.enabled = false;
            if (pair.Hidden != null) pair.Hidden.enabled = false;
        }

        private static void SetColor(LineRenderer line, Color color)
        {
            // The start colour alone is compared, since the end colour is always set to match it.
            if (line == null || line.startColor == color) return;
            line.startColor = color;
            line.endColor = color;
        }

        /// <summary>A round tool's marks — a ring on the ground about its target at a fixed height over it. True when there is a ring to draw.</summary>
        internal static bool ShowRing(Vector3 centre, float radius, bool valid)
        {
            if (!Make()) { HideRing(); return false; }
            float now = Time.unscaledTime;
            // The radius is compared with a small tolerance so float noise doesn't force a
            // re-measure every frame.
            bool cached = ringAt >= 0f && now - ringAt < RemeasureAfter && ringCentre == centre && Mathf.Abs(ringRadius - radius) < 0.0001f;
            // re-measured when the centre or radius changes, or after a while
            if (!cached)
            {
                // One point about every half metre of circumference, at least 24 so small rings
                // stay round and at most the ring array's 256; a 5 m radius gives ceil(31.4 / 0.5)
                // = 63 points.
                int count = Mathf.Clamp(Mathf.CeilToInt(2f * Mathf.PI * radius / StepAlongEdge), 24, MostRingPoints);
                for (int i = 0; i < count; i++)
                {
                    float a = 2f * Mathf.PI * i / count;
                    var point = new Vector3(centre.x + radius * Mathf.Cos(a), centre.y, centre.z + radius * Mathf.Sin(a));
                    // Each point sits just above the ground measured under it.
                    if (ZoneSystem.instance != null) point.y = ZoneSystem.instance.GetGroundHeight(point) + AboveGround; // a flat ring would
                    RingPoints[i] = point;                                                                               // float above, or
                }                                                                                                        // half-buried on, a slope
                ring.positionCount = count;
                ring.SetPositions(RingPoints);
                ringCentre = centre; ringRadius = radius; ringAt = now;
            }
            var color = valid ? Valid : Invalid;
            if (ring.startColor != color) { ring.startColor = color; ring.endColor = color; }
            ring.enabled = true;
            return true;
        }

        internal static void HideRing()
        {
            if (ring != null) ring.enabled = false;
            // Forgets the measure so the ring is measured afresh when it is shown again.
            ringAt = -1f;
        }

        internal static void Hide() { HideSquare(); HideRing(); }

        /// <summary>The mark drawers and their materials, destroyed; Make builds them again when they are next needed.</summary>
        internal static void Clear()
        {
            // Destroying the holder takes its line drawers with it, so the fields are only nulled
            // after.
            if (holder != null) UnityEngine.Object.Destroy(holder);
            holder = null; ground = null; lifted = null;
            for (int i = 0; i < posts.Length; i++) posts[i] = null;
            ring = null;
            // Every cache is forgotten, or new drawers would keep empty points until a cached
            // shape changed.
            GroundDrawn.At = -1f; LiftDrawn.At = -1f; PostDrawn.At = -1f; ringAt = -1f;
            // Materials aren't children of the holder and must be destroyed on their own.
            foreach (var drawn in new[] { material, seenMaterial, hiddenMaterial })
                if (drawn != null) UnityEngine.Object.Destroy(drawn);
            material = null; seenMaterial = null; hiddenMaterial = null;
        }

        /// <summary>Scales the ghost's particle marker to the tool's own times a factor, keeping the marker's direct mesh children at the tool's own size.</summary>
        internal static void ScaleRing(GameObject ghost, Piece tool, float factor)
        {
            Transform toolGhost = ghost.transform.Find("_GhostOnly");
            Transform reference = tool.transform.Find("_GhostOnly");
            if (toolGhost == null || reference == null) return;
            ParticleSystem marker = toolGhost.GetComponentInChildren<ParticleSystem>(true);
            ParticleSystem mine = reference.GetComponentInChildren<ParticleSystem>(true);
            if (marker == null || mine == null) return;
            Vector3 overall = mine.transform.localScale * factor;
            if (marker.transform.localScale != overall) marker.transform.localScale = overall;
            foreach (var shard in marker.GetComponentsInChildren<MeshRenderer>(true))
            {
                Transform piece = shard.transform;
                // The shard's path under the ghost finds its counterpart on the tool, matched by
                // name.
                Transform counterpart = reference.Find(PathFrom(toolGhost, piece));
                // Only the marker's direct children are counter-scaled; deeper ones already
                // inherit the parent's correction. Dividing by the factor undoes the marker's
                // scale, so a shard keeps the tool's own size.
                if (counterpart != null && piece.parent == marker.transform && factor > 0f)
                    piece.localScale = counterpart.localScale / factor;
            }
        }

        // half the particle marker's largest start size, by its scale
        internal static float MarkerRadius(Piece tool)
        {
            Transform ghost = tool != null ? tool.transform.Find("_GhostOnly") : null;
            ParticleSystem particles = ghost != null ? ghost.GetComponentInChildren<ParticleSystem>(true) : null;
            if (particles == null) return 0f;
            // A start size of 2 at scale 1.5 gives a radius of 2 / 2 * 1.5 = 1.5.
            return particles.main.startSize.constantMax / 2f * Mathf.Abs(particles.transform.localScale.x);
        }

        private static string PathFrom(Transform root, Transform child)
        {
            string path = child.name;
            for (Transform up = child.parent; up != null && up != root; up = up.parent) path = up.name + "/" + path;
            return path;
        }

        private static bool Make()
        {
            if (holder != null) return true;
            // Once no shader was found, later calls give up at once instead of searching every
            // frame.
            if (noShader) return false;
            Shader shader = null;
            // The first shader found in this order is used.
            foreach (var name in new[] { "Sprites/Default", "Legacy Shaders/Particles/Alpha Blended", "Particles/Standard Unlit", "Unlit/Color", "UI/Default" })
            {
                shader = Shader.Find(name);
                if (shader != null) break;
            }
            if (shader == null)
            {
                noShader = true;
                Module.Log.LogWarning("No shader for the square tools' outline was found, so squares show no outline.");
                return false;
            }
            material = new Material(shader) { name = "Terraformer_Outline" };
            // The see-through materials must exist before Twin builds the lines that use them.
            MakeSeeThrough();
            holder = new GameObject("Terraformer_Marks");
            // Kept across scenes, so Clear is the only thing that removes it.
            UnityEngine.Object.DontDestroyOnLoad(holder);
            ground = Line("Terraformer_Square", material);
            lifted = Twin("Terraformer_Lift", true);
            for (int i = 0; i < posts.Length; i++) posts[i] = Twin("Terraformer_Post" + i, false);
            ring = Line("Terraformer_Ring", material);
            return true;
        }

        /// <summary>Two colour materials for the precision tools' lines — one a pass that draws only where the point is in front of what would hide it, one where it's behind what would hide it — and falls back to one either way when the game's shader, with its depth test, is not there</summary>
        private static void MakeSeeThrough()
        {
            seenMaterial = hiddenMaterial = null;
            var shader = Shader.Find("Hidden/Internal-Colored");
            var seen = shader != null ? new Material(shader) { name = "Terraformer_OutlineSeen" } : null;
            // Without a usable depth-test shader both materials stay null and lines fall back to
            // the solid material, drawn without a twin.
            if (!SeeThrough.Usable(seen != null, name => seen.HasProperty(name)))
            {
                if (seen != null) UnityEngine.Object.Destroy(seen);
                // said once rather than each time the drawers are made
                if (!saidNoSeeThrough)
                {
                    saidNoSeeThrough = true;
                    Module.Log.LogWarning($"The game's shader \"Hidden/Internal-Colored\" with its depth test wasn't found, so the precision tools' lift line and dug outline show only where nothing hides them.");
                }
                return;
            }
            var hidden = new Material(shader) { name = "Terraformer_OutlineHidden" };
            // In front of what lies before it: full strength. Behind it: at 0.45 alpha, so a
            // hidden part reads as dimmer.
            Pass(seen, CompareFunction.LessEqual, 1f);
            Pass(hidden, CompareFunction.Greater, 0.45f);
            // drawn after the ground, so it doesn't have to stop the ground from hiding it
            hidden.renderQueue = 3100;
            (seenMaterial, hiddenMaterial) = (seen, hidden);
        }

        private static void Pass(Material pass, CompareFunction test, float alpha)
        {
            pass.SetInt("_SrcBlend", (int)BlendMode.SrcAlpha);
            pass.SetInt("_DstBlend", (int)BlendMode.OneMinusSrcAlpha);
            pass.SetInt("_Cull", (int)CullMode.Off);
            // Depth isn't written, so the lines never hide each other or the ground.
            pass.SetInt("_ZWrite", 0);
            pass.SetInt("_ZTest", (int)test);
            pass.SetColor("_Color", new Color(1f, 1f, 1f, alpha));
        }

        /// <summary>A line drawn twice: visible where it's in view, and again where it's behind what would hide it, dimmed</summary>
        private static Pair Twin(string name, bool loop)
        {
            // Made after MakeSeeThrough, so the null check on hiddenMaterial decides whether the
            // twin exists.
            var pair = new Pair { Seen = Line(name, seenMaterial ?? material, loop) };
            if (hiddenMaterial != null) pair.Hidden = Line(name + "Hidden", hiddenMaterial, loop);
            return pair;
        }

        private sealed class Pair { internal LineRenderer Seen; internal LineRenderer Hidden; }

        private static LineRenderer Line(string name, Material with, bool loop = true)
        {
            var drawn = new GameObject(name);
            // Parented without keeping world position; the points are in world space anyway.
            drawn.transform.SetParent(holder.transform, false);
            var line = drawn.AddComponent<LineRenderer>();
            line.sharedMaterial = with;
            line.useWorldSpace = true;
            line.loop = loop;
            line.widthMultiplier = Width;
            // More corner vertices would round the outline's sharp corners.
            line.numCornerVertices = 2; // a bevel or two where the line turns, without it rounding the outline's corners the way more would
            line.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            line.receiveShadows = false;
            line.enabled = false;
            return line;
        }

        /// <summary>Draws a line over the given corners at a height, or along the ground, measured at each step along every edge, into its own point array. Reused when the same shape is asked for again and hasn't been re-measured since, so it isn't measured again the frames it doesn't change.</summary>
        private static void Draw(LineRenderer line, LineRenderer twin, Drawn drawn, (double x, double z)[] corners, float height, Color colour, bool alongGround)
        {
            float now = Time.unscaledTime;
            bool cached = drawn.At >= 0f && now - drawn.At < RemeasureAfter && drawn.Height == height && SameCorners(drawn.Corners, corners);
            if (!cached)
            {
                int count = 0;
                // Corners are joined in order, the last back to the first, so the closed outline
                // needs no repeated end point.
                for (int i = 0; i < corners.Length; i++)
                {
                    var a = corners[i];
                    var b = corners[(i + 1) % corners.Length];
                    double length = Math.Sqrt((b.x - a.x) * (b.x - a.x) + (b.z - a.z) * (b.z - a.z));
                    // Along the ground an edge gets one point per half metre, 1 to 64 of them; a 3
                    // m edge gets 6. At a fixed height only the corners are needed, since the line
                    // is straight between them.
                    int steps = alongGround ? Math.Max(1, Math.Min(MostStepsPerEdge, (int)Math.Ceiling(length / StepAlongEdge))) : 1;
                    for (int step = 0; step < steps; step++)
                    {
                        // Each edge stops short of its far end, which is the next edge's first
                        // point, so no corner is listed twice.
                        double t = (double)step / steps;
                        var point = new Vector3((float)(a.x + (b.x - a.x) * t), height, (float)(a.z + (b.z - a.z) * t));
                        if (alongGround && ZoneSystem.instance != null)
                            point.y = ZoneSystem.instance.GetGroundHeight(point) + AboveGround; // its own sample of the land
                        drawn.Points[count++] = point;
                    }
                }
                drawn.Corners = corners; drawn.Height = height; drawn.At = now;
                line.positionCount = count;
                // The whole array is passed, but positionCount limits the line to the points just
                // written.
                line.SetPositions(drawn.Points);
                if (twin != null) { twin.positionCount = count; twin.SetPositions(drawn.Points); }
            }
            SetColor(line, colour);
            SetColor(twin, colour);
            line.enabled = true;
        }

        private static bool SameCorners((double x, double z)[] a, (double x, double z)[] b)
        {
            // A null on either side counts as different, so a first draw always measures.
            if (a == null || b == null || a.Length != b.Length) return false;
            for (int i = 0; i < a.Length; i++)
                if (a[i].x != b[i].x || a[i].z != b[i].z) return false;
            return true;
        }
        private static float ringRadius = -1f;
        private static float ringAt = -1f;
        private static readonly Vector3[] RingPoints = new Vector3[MostRingPoints];
    }
}
