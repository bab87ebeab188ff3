using PerformanceBoosts.Pure;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;
using UnityEngine.Rendering;
using static PerformanceBoosts.Settings;

namespace PerformanceBoosts
{
    // Turns shadow casting off on built pieces, and optionally on plants, that lie beyond
    // the configured distance lines from the camera, and gives each renderer its own mode
    // back when the piece comes nearer again.
    internal static class FarShadows
    {
        // Pieces are looked at a slice per frame, the whole list over about this many frames.
        private const int SweepFrames = 30;
        /// <summary>
        /// For example, a list of 9000 pieces over about 30 frames is 300 a frame. The range 100 to
        /// 600 keeps small lists moving and caps the work on large ones.
        /// </summary>
        private const int LeastPerFrame = 100;
        private const int MostPerFrame = 600;
        // How many pieces may have their renderers read, and how many may be switched, in
        // one frame.
        private const int ReadsPerFrame = 64;
        private const int SwitchesPerFrame = 150;
        private const int TidyPerFrame = 200;
        /// <summary>
        /// Putting back is charged per renderer, not per piece.
        /// </summary>
        private const int PutBackPerFrame = 2000;
        // Frames without a main camera before shadows start being put back.
        private const int CameraGraceFrames = 30;

        /// <summary>
        /// This is ShadowCastingMode.Off.
        /// </summary>
        private const int CastsNoShadow = 0;

        private static readonly Dictionary<Component, Tracked> byOwner
            = new Dictionary<Component, Tracked>(ByReference<Component>.Instance);
        private static readonly List<Tracked> all = new List<Tracked>();
        private static readonly List<Component> plantings = new List<Component>();
        private static readonly HashSet<string> grownNames = new HashSet<string>();
        private static readonly List<Renderer> buffer = new List<Renderer>();

        private static ZNetScene namesFrom;
        private static ZNetScene sceneSeen;
        private static int pieceCursor;
        private static int plantingCursor;

        private static int tidyCursor;
        private static int putBackCursor;
        private static int held;
        private static int framesWithoutCamera;

        private static int ghostLayer = int.MinValue;

        // The pass's inputs, read once per frame.
        private static Vector3 camera;
        private static Vector3 forward;
        private static float farLine;
        private static float smallLine;
        private static float smallUnder;
        private static bool plantingsToo;
        private static bool round;
        private static int reads;
        private static int switches;

        internal static void Tick(bool on)
        {
            ZNetScene scene = ZNetScene.instance;
            // A new scene, or none, means the old objects are gone. Shadows are put back and
            // everything is forgotten before any tracking starts again.
            if (!ReferenceEquals(scene, sceneSeen))
            {
                PutBackAll();
                ForgetAll();
                sceneSeen = scene;
            }
            if (!on)
            {
                if (held > 0)
                {
                    PutBackAll();
                }
                return;
            }
            farLine = FarShadowsBeyond.Value;
            smallLine = SmallShadowsEndAt.Value;
            // When there is no scene, shadows aren't ready, or both lines are zero or less,
            // turned-off pieces are let go a budget at a time rather than all in one frame.
            if (scene == null || !GameHooks.ShadowsReady || farLine <= 0f && smallLine <= 0f)
            {
                PutBackSome();
                return;
            }
            Camera main = Utils.GetMainCamera();
            if (main == null)
            {
                // A short camera loss is waited out, so shadows don't flicker back and off.
                if (++framesWithoutCamera > CameraGraceFrames)
                {
                    PutBackSome();
                }
                return;
            }
            framesWithoutCamera = 0;
            Transform camTransform = main.transform;
            camera = camTransform.position;
            forward = camTransform.forward;
            smallUnder = SmallMeansUnder.Value;
            plantingsToo = PlantingsToo.Value;
            round = RoundDistances.Value;
            // The read and switch budgets are reset once per frame, and the piece and planting
            // passes share them.
            reads = ReadsPerFrame;
            switches = SwitchesPerFrame;
            List<Piece> pieces = GameHooks.AllPieces;
            int count = pieces.Count;
            int perFrame = Slicer.Budget(count, SweepFrames, LeastPerFrame, MostPerFrame);
            int start = Slicer.Start(pieceCursor, count);
            for (int done = 0; done < perFrame; ++done)
            {
                Piece p = pieces[Slicer.Index(start, done, count)];
                if (p != null)
                {
                    Look(p, false);
                }
            }
            bool wrapped;
            // The cursor carries over to the next frame, so the sweep resumes where it stopped.
            pieceCursor = Slicer.Next(start, perFrame, count, out wrapped);
            LookAtPlantings();
            Tidy();
        }

        // Every piece this has turned off gets its shadows back.
        internal static void PutBackAll()
        {
            foreach (Tracked tracked in all)
            {
                if (tracked.Off)
                {
                    PutBack(tracked);
                }
            }
        }

        // Puts pieces back a budget of renderers per frame.
        private static void PutBackSome()
        {
            int cost = PutBackPerFrame;
            // Each tracked entry is visited at most once per call, and the call stops once nothing
            // is held or the renderer budget is used up.
            for (int done = 0; done < all.Count && held > 0 && cost > 0; ++done)
            {
                if (putBackCursor >= all.Count)
                {
                    putBackCursor = 0;
                }
                Tracked tracked = all[putBackCursor++];
                if (!tracked.Off)
                {
                    continue;
                }
                // A piece with no renderers still costs 1, so the loop can't run without spending
                // budget.
                cost -= Mathf.Max(1, tracked.Renderers?.Length ?? 0);
                PutBack(tracked);
            }
        }

        // Notes a pickable that is a vine or something a plant grows into, so it is handled
        // as a planting.
        internal static void NotePickable(Pickable pickable)
        {
            if (pickable == null)
            {
                return;
            }
            if (pickable.GetComponent<Vine>() != null
                || GrownNames().Contains(Utils.GetPrefabName(pickable.gameObject)))
            {
                // The same pickable can be added more than once; Look finds its single Tracked
                // entry through byOwner.
                plantings.Add(pickable);
            }
        }

        // The names of the pickable prefabs the game's plants grow into, read once per scene.
        private static HashSet<string> GrownNames()
        {
            ZNetScene scene = ZNetScene.instance;
            // The names are rebuilt only when the scene object changes.
            if (scene == null || ReferenceEquals(scene, namesFrom))
            {
                return grownNames;
            }
            namesFrom = scene;
            grownNames.Clear();
            foreach (GameObject prefab in scene.m_prefabs)
            {
                Plant plant = prefab != null ? prefab.GetComponent<Plant>() : null;
                if (plant?.m_grownPrefabs == null)
                {
                    continue;
                }
                foreach (GameObject grown in plant.m_grownPrefabs)
                {
                    if (grown != null && grown.GetComponent<Pickable>() != null)
                    {
                        grownNames.Add(grown.name);
                    }
                }
            }
            return grownNames;
        }

        // Looks at a slice of the noted plantings per frame, dropping those that are gone.
        private static void LookAtPlantings()
        {
            int count = plantings.Count;
            if (count == 0)
            {
                return;
            }
            int perFrame = Slicer.Budget(count, SweepFrames, LeastPerFrame, MostPerFrame);
            int start = Slicer.Start(plantingCursor, count);
            for (int done = 0; done < perFrame && plantings.Count > 0; ++done)
            {
                if (start >= plantings.Count)
                {
                    start = 0;
                }
                Component owner = plantings[start];
                if (owner == null)
                {
                    // Swap-remove keeps this constant time. The moved entry lands at start and is
                    // looked at next, so start is not advanced.
                    plantings[start] = plantings[plantings.Count - 1];
                    plantings.RemoveAt(plantings.Count - 1);
                    continue;
                }
                Look(owner, true);
                ++start;
            }
            plantingCursor = start;
        }

        private static void Look(Component owner, bool planting)
        {
            Tracked tracked;
            if (!byOwner.TryGetValue(owner, out tracked))
            {
                tracked = new Tracked { Owner = owner, Transform = owner.transform };
                tracked.Planting = planting || owner.GetComponent<Plant>() != null;
                // Networking is checked once, when the entry is created; a skipped object stays
                // skipped.
                tracked.Skip = !Networked(owner);
                byOwner[owner] = tracked;
                all.Add(tracked);
            }
            if (tracked.Skip)
            {
                return;
            }
            // Once its renderers are read, a piece is measured from their centre.
            Vector3 d = (tracked.Read
                    ? tracked.Transform.TransformPoint(tracked.LocalCentre)
                    : tracked.Transform.position) - camera;
            if (!tracked.Read)
            {
                float closest = Bands.Distance(round, d.x, d.y, d.z, forward.x, forward.y, forward.z, 0f);
                float line = Bands.NearestLine(tracked.Planting, plantingsToo, farLine, smallLine);
                // A piece not beyond the nearest line in use is not read yet.
                if (line <= 0f || closest <= line)
                {
                    return;
                }
                // Reads are capped per frame; the rest wait their turn.
                if (reads <= 0)
                {
                    return;
                }
                --reads;
                ReadRenderers(tracked);
                if (tracked.Skip)
                {
                    return;
                }
                d = tracked.Transform.TransformPoint(tracked.LocalCentre) - camera;
            }
            // Half the size is passed in, so a piece is measured from its near edge.
            float distance = Bands.Distance(round, d.x, d.y, d.z, forward.x, forward.y, forward.z, tracked.Size * 0.5f);
            bool small = Bands.IsSmall(tracked.Size, smallUnder);
            float pieceLine = Bands.LineFor(tracked.Planting, plantingsToo, small, farLine, smallLine);
            // WantOff gets the current state, so the turning point can differ by direction.
            bool want = Bands.WantOff(tracked.Off, distance, pieceLine);
            if (want == tracked.Off || switches <= 0)
            {
                // The choice is made again on the next pass.
                return;
            }
            --switches;
            if (want)
            {
                TurnOff(tracked);
            }
            else
            {
                PutBack(tracked);
            }
        }

        // Only networked objects are handled; placement ghosts are not.
        private static bool Networked(Component owner)
        {
            if (ghostLayer == int.MinValue)
            {
                // A result of -1 means there is no such layer; the sentinel keeps this from being
                // looked up again.
                ghostLayer = LayerMask.NameToLayer("ghost");
            }
            if (ghostLayer >= 0 && owner.gameObject.layer == ghostLayer)
            {
                return false;
            }
            ZNetView view = owner.GetComponent<ZNetView>();
            return view != null && view.IsValid();
        }

        // Collects a piece's mesh renderers once and measures the bounds of the visible
        // ones: the largest side is its size, the centre is kept in the piece's own frame.
        private static void ReadRenderers(Tracked tracked)
        {
            buffer.Clear();
            // Inactive children are included, so renderers enabled later are still switched; only
            // visible ones count toward the size.
            tracked.Owner.GetComponentsInChildren(true, buffer);
            List<Renderer> renderers = new List<Renderer>(buffer.Count);
            bool any = false;
            Bounds measured = new Bounds();
            foreach (Renderer renderer in buffer)
            {
                if (!(renderer is MeshRenderer || renderer is SkinnedMeshRenderer))
                {
                    continue;
                }
                renderers.Add(renderer);
                if (renderer.enabled && renderer.gameObject.activeInHierarchy)
                {
                    if (any)
                    {
                        measured.Encapsulate(renderer.bounds);
                    }
                    else
                    {
                        measured = renderer.bounds;
                        any = true;
                    }
                }
            }
            buffer.Clear();
            tracked.Read = true;
            tracked.Renderers = renderers.ToArray();
            tracked.Slots = new Held[tracked.Renderers.Length];
            // With no visible renderer, Size stays 0 and the centre stays at the origin of the
            // object's own frame.
            if (any)
            {
                Vector3 s = measured.size;
                tracked.Size = Mathf.Max(s.x, Mathf.Max(s.y, s.z));
                tracked.LocalCentre = tracked.Transform.InverseTransformPoint(measured.center);
            }
            // A piece with no renderers has no shadow to lose.
            if (tracked.Renderers.Length == 0)
            {
                tracked.Skip = true;
            }
        }

        private static void TurnOff(Tracked tracked)
        {
            if (!tracked.Off)
            {
                tracked.Off = true;
                ++held;
            }
            Renderer[] renderers = tracked.Renderers;
            for (int i = 0; i < renderers.Length; ++i)
            {
                Renderer renderer = renderers[i];
                if (renderer == null)
                {
                    // A destroyed renderer drops its kept mode, so nothing is later written for
                    // it.
                    tracked.Slots[i].Forget();
                    continue;
                }
                // The slot keeps the renderer's own mode and says whether ours is written.
                if (tracked.Slots[i].Take((int)renderer.shadowCastingMode, CastsNoShadow))
                {
                    renderer.shadowCastingMode = (ShadowCastingMode)CastsNoShadow;
                }
            }
        }

        // Gives each renderer back the mode its slot kept, where the slot says so.
        private static void PutBack(Tracked tracked)
        {
            Renderer[] renderers = tracked.Renderers;
            for (int i = 0; renderers != null && i < renderers.Length; ++i)
            {
                Renderer renderer = renderers[i];
                if (renderer == null)
                {
                    tracked.Slots[i].Forget();
                    continue;
                }
                // Give compares the current mode with ours, so a mode changed by something else in
                // the meantime is left alone.
                if (tracked.Slots[i].Give((int)renderer.shadowCastingMode, CastsNoShadow))
                {
                    renderer.shadowCastingMode = (ShadowCastingMode)tracked.Slots[i].Own;
                }
            }
            // held counts the pieces that are Off, and must go down exactly once for each one that
            // went up.
            if (tracked.Off)
            {
                tracked.Off = false;
                --held;
            }
        }

        // Drops, a slice per frame, the tracked objects that have been destroyed.
        private static void Tidy()
        {
            for (int done = 0; done < TidyPerFrame && all.Count > 0; ++done)
            {
                if (tidyCursor >= all.Count)
                {
                    tidyCursor = 0;
                }
                Tracked tracked = all[tidyCursor];
                if (tracked.Owner != null)
                {
                    ++tidyCursor;
                    continue;
                }
                // A destroyed object has nothing left to put anything back on.
                if (tracked.Off)
                {
                    tracked.Off = false;
                    --held;
                }
                // Removal works by reference, because a destroyed key now equals null.
                byOwner.Remove(tracked.Owner);
                // Swap-remove with the cursor held, so the moved entry is checked next.
                all[tidyCursor] = all[all.Count - 1];
                all.RemoveAt(all.Count - 1);
            }
        }

        // Forgets everything tracked; a scene change calls this.
        private static void ForgetAll()
        {
            byOwner.Clear();
            all.Clear();
            plantings.Clear();
            int zero = 0;
            putBackCursor = zero;
            tidyCursor = zero;
            plantingCursor = zero;
            pieceCursor = zero;
            held = 0;
        }

        private sealed class Tracked
        {
            internal Component Owner;
            internal Transform Transform;
            internal bool Planting;
            internal bool Skip;
            // Whether its renderers have been read, and how big they are.
            internal bool Read;
            internal float Size;
            // Where the renderers' measured centre lies, in the object's own frame.
            internal Vector3 LocalCentre;
            // The renderers, and per renderer the shadow mode put aside for it.
            internal Renderer[] Renderers;
            internal Held[] Slots;
            internal bool Off;
        }
    }

    // Compares by reference, so an object that has been destroyed can still be found and
    // removed.
    internal sealed class ByReference<T> : IEqualityComparer<T> where T : class
    {
        internal static readonly ByReference<T> Instance = new ByReference<T>();

        public bool Equals(T x, T y)
        {
            return ReferenceEquals(x, y);
        }

        public int GetHashCode(T obj)
        {
            return RuntimeHelpers.GetHashCode(obj);
        }
    }
}
