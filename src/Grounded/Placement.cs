using System;
using System.Collections.Generic;
using UnityEngine;

namespace Grounded
{
    internal static class Placement
    {
        private const float RayLength = 50f;         // the longest the hammer's ray may be
        private const float FacesUp = 0.1f;          // a surface facing more up than this counts as a floor
        private const float Level = 0.8f;            // a corner's floor counts as flat: a rug lying on a slope intends the slope, not level
        private const float CornerAbove = 0.3f;      // where the corner rays start, above the cursor's hit
        private const float CornerDepth = 0.6f;      // how far along each: enough to pass a floor over a bump or a hollow, too little to reach the floor two steps down
        private const float CornerInset = 0.05f;     // the corner rays sit this far inside the rug's edge: a floor meets another's side, and there the sides win
        private const float OverlapInset = 0.02f;    // the footprint sampled for rugs below shrinks by this much per side, so one the rug only touches at its own edge is missed
        private const float SearchBelow = 0.25f;     // a rug counts as under the one being laid up to this much further down ...
        private const float SearchAbove = 0.35f;     // ... and this much further up than the new rug

        // Reused every aim, since this runs every frame.
        private static readonly RaycastHit[] hits = new RaycastHit[64];
        private static readonly RaycastHit[] cornerHits = new RaycastHit[32];
        private static readonly Collider[] overlaps = new Collider[128];
        private static readonly List<HitKind> kinds = new List<HitKind>(64);
        private static readonly List<float> bottoms = new List<float>();
        private static readonly HashSet<int> seen = new HashSet<int>();
        private static readonly NearestFirst nearestFirst = new NearestFirst();

        private static readonly KindRules rules = new KindRules
        {
            Rugs = new NameList(() => Settings.Rugs?.Value),
            Floors = new NameList(() => Settings.Floors?.Value),
        };

        private sealed class NearestFirst : IComparer<RaycastHit>
        {
            public int Compare(RaycastHit a, RaycastHit b)
            {
                return a.distance.CompareTo(b.distance);
            }
        }

        // Whether the piece counts as a rug or a floor: by the two lists, or by its comfort group and its floor use when the settings allow.
        internal static PieceKind KindOf(Piece piece)
        {
            rules.RugGroupCounts = Settings.RugGroup.Value;
            rules.FloorTagCounts = Settings.FloorCategory.Value;
            rules.PlansCount = Settings.PlansCount.Value;
            return Kinds.Classify(piece.gameObject.name, piece.m_comfortGroup == Piece.ComfortGroup.Carpet,
                (piece.m_usage & Piece.PieceUsage.ForFloor) != 0, rules);
        }

        /// <summary>Where the piece in hand should go under the hammer's ray; null when the game's own placement should stay.</summary>
        internal static Aim Find(Player player, bool water, Vector3 gamePoint)
        {
            GameObject ghost = GameHooks.PlacementGhost(player);
            if (ghost == null) return null;                      // about to place, or not placing at all
            Piece inHand = ghost.GetComponent<Piece>();
            if (inHand == null) return null;
            bool rugInHand = KindOf(inHand) == PieceKind.Rug;    // a rug in your hand always counts

            // Any other piece only with "any piece" set and the hammer in hand.
            if (!(rugInHand || (Settings.Pieces.Value == WhichPieces.AnyPiece && HammerInHand(player)))) return null;

            GameCamera camera = GameCamera.instance;             // the camera the hammer casts from
            if (camera == null) return null;

            // The hammer's ray: the game's mask, and its reach with the piece's extra distance.
            int mask = GameHooks.RayMask(player, water);
            Transform view = camera.transform;
            float maxDistance = player.m_maxPlaceDistance + inHand.m_extraPlacementDistance;
            Vector3 eye = player.m_eye != null ? player.m_eye.position : view.position;  // what the distance is measured from
            // Long enough to reach from the camera past the eye's full reach.
            float length = Mathf.Min(RayLength, Vector3.Distance(view.position, eye) + maxDistance + 0.5f);
            int hitCount = Physics.RaycastNonAlloc(view.position, view.forward, hits, length, mask);
            if (hitCount <= 0) return null;
            // Physics.RaycastNonAlloc returns hits in no set order, so they are sorted by distance
            // before the walk below relies on "nearest first"; more hits than the buffer's 64 are
            // dropped.
            Array.Sort(hits, 0, hitCount, nearestFirst);

            // The hits, nearest first, each classified once.
            kinds.Clear();
            // Classified once here so the walk and the ground check below read the same kind for
            // the same index.
            for (int index = 0; index < hitCount; index++) kinds.Add(KindOf(hits[index]));
            Choice choice = HitWalk.Choose(kinds, Settings.GroundIsFloor.Value, Settings.WithoutFloor.Value);
            if (choice.Outcome == Outcome.GameOwn) return null;
            RaycastHit hit = hits[choice.Index];
            // Behind means the walk settled on something that isn't a floor: the piece goes on
            // that hit as it is, without the floor's height work.
            Aim result = choice.Outcome == Outcome.Behind ? AsHit(hit)
                : OnFloor(player, ghost, inHand, rugInHand, hit, kinds[choice.Index] == HitKind.Ground, gamePoint, mask);
            // Out of the player's reach: the game's own placement stays.
            return result != null && Vector3.Distance(eye, result.Point) < maxDistance ? result : null;
        }

        private static bool HammerInHand(Player player)
        {
            ItemDrop.ItemData item = ((Humanoid)player).RightItem;
            return item != null && item.m_shared != null && item.m_shared.m_name == "$item_hammer";
        }

        /// <summary>The hit's class: a rug, a floor, the ground, something else, or one to skip.</summary>
        private static HitKind KindOf(RaycastHit hit)
        {
            Collider collider = hit.collider;
            if (collider == null || collider.attachedRigidbody != null) return HitKind.Skip;     // nothing there, or a loose object
            if (collider.gameObject.layer == GameHooks.WaterLayer) return HitKind.Other;
            if (collider.GetComponent<Heightmap>() != null) return HitKind.Ground;
            Piece piece = collider.GetComponentInParent<Piece>();
            if (piece == null) return HitKind.Other;                                            // anything that isn't a piece
            switch (KindOf(piece))
            {
                case PieceKind.Rug: return HitKind.Rug;
                case PieceKind.Floor: return HitKind.Floor;
                default: return HitKind.Other;
            }
        }

        private static Aim AsHit(RaycastHit hit)
        {
            Collider collider = hit.collider;
            return new Aim
            {
                Point = hit.point,
                Normal = hit.normal,
                Piece = collider.GetComponentInParent<Piece>(),
                Heightmap = collider.GetComponent<Heightmap>(),
                WaterSurface = collider.gameObject.layer == GameHooks.WaterLayer ? collider : null,
            };
        }

        /// <summary>Where the piece lands on the hit floor: at the floor's height, raised by the corners' floors when the whole rug is looked under, lowered as the settings say, and kept a step off the rugs already there.</summary>
        private static Aim OnFloor(Player player, GameObject ghost, Piece inHand, bool rugInHand, RaycastHit hit, bool ground, Vector3 gamePoint, int mask)
        {
            Collider surface = hit.collider;
            if (hit.normal.y <= FacesUp) return null;       // a wall: the game's own placement keeps it

            Vector3 at = hit.point;
            Vector3 normal = hit.normal;
            // Starting a little above the higher of the two points keeps the downward ray from
            // starting inside the floor's surface, where it would miss it.
            float original = Mathf.Max(gamePoint.y, hit.point.y) + CornerInset;   // the higher of the two points, nudged above
            Ray slicing = new Ray(new Vector3(gamePoint.x, original, gamePoint.z), Vector3.down);
            // The floor's own surface straight down from the game's point, when that faces up too.
            if (surface.Raycast(slicing, out RaycastHit sliced, original - hit.point.y + 1f) && sliced.normal.y > FacesUp)
            {
                at = sliced.point;
                normal = sliced.normal;
            }

            // A heightmap has no piece, so the ground leaves the aim's piece null and sets its
            // heightmap instead.
            Piece onFloor = ground ? null : surface.GetComponentInParent<Piece>();   // null on the ground
            float height = at.y;                            // the floor's top, raised by the corners' floors
            // The drawn faces' top: the level a rug compares the floor against.
            float visible = ground ? height : Heights.VisibleTop(height, Drawn.Top(onFloor));
            float yaw = GameHooks.PlaceYaw(player, ghost);
            Footprint footprint = Drawn.FootprintOf(ghost);
            // The floor under the whole rug: its corners sample the floors under its sides, and the highest wins.
            if (Settings.Look.Value == LookUnder.WholeRug && !footprint.IsEmpty)
            {
                // The corners come as x,z offset pairs, so the loop steps by two and reads index
                // and index + 1.
                float[] corners = footprint.Corners(yaw, CornerInset);
                for (int index = 0; index < corners.Length; index += 2)
                {
                    if (CornerFloor(new Vector3(at.x + corners[index], at.y + CornerAbove, at.z + corners[index + 1]), mask, out float top, out float seen))
                    {
                        // Both heights take the highest corner separately: with floors at 1.0 and
                        // 1.2 under two corners, the rug sits at 1.2 and doesn't sink into the
                        // higher floor.
                        height = Mathf.Max(height, top);
                        visible = Mathf.Max(visible, seen);
                    }
                }
            }
            HowLow high = Settings.Height.Value;
            float lowerBy = Settings.LowerBy.Value / 100f;                            // the setting's centimeters, in meters
            bool keepPickable = Settings.KeepPickable.Value;
            float pickTop = footprint.PickTop;                                        // how low the rug may go and still be pointed at
            // A piece the game lets sink into what's under it: placed by its lowest drawn part.
            if (inHand.m_clipEverything || ((inHand.m_groundPiece || inHand.m_clipGround) && ground))
            {
                // An empty footprint treats the pivot as the lowest point.
                float pivotLow = footprint.IsEmpty ? 0f : footprint.MinY;
                float pivot = Heights.BasePivot(high, height, visible, pivotLow, lowerBy, keepPickable, pickTop);
                // A rug laid over rugs keeps the step from those drawn at nearly its height.
                if (rugInHand && Settings.Step.Value > 0f && !footprint.IsEmpty)
                {
                    // The search for rugs below is done at the new rug's lowest drawn part, and
                    // the pivot is shifted back by the same offset after stacking, keeping pivot
                    // and drawn bottom apart.
                    float from = pivot + pivotLow;                        // the new rug's lowest drawn part
                    RugsUnder(new Vector3(at.x, from, at.z), yaw, footprint, mask);
                    // The step setting is in centimeters: 0.5 becomes 0.005 m.
                    pivot = Heights.Stack(from, bottoms, Settings.Step.Value / 100f, Settings.Overlapping.Value) - pivotLow;
                }
                return new Aim { Point = new Vector3(at.x, pivot, at.z), Normal = normal, Piece = onFloor, Heightmap = ground ? surface.GetComponent<Heightmap>() : null, WaterSurface = null };
            }

            float surfaceY = Heights.BaseSurface(high, height, visible, lowerBy);
            return new Aim { Point = new Vector3(at.x, surfaceY, at.z), Normal = normal, Piece = onFloor, Heightmap = ground ? surface.GetComponent<Heightmap>() : null, WaterSurface = null };
        }

        /// <summary>The floor straight down from a corner, looking through rugs; false when anything else comes first.</summary>
        private static bool CornerFloor(Vector3 from, int mask, out float top, out float visible)
        {
            top = 0f;
            visible = 0f;
            // The corner ray starts 0.3 above the hit and runs 0.6, so it sees floors from 0.3
            // above to 0.3 below the cursor's hit.
            int count = Physics.RaycastNonAlloc(from, Vector3.down, cornerHits, CornerDepth, mask);
            // Sorted for the same reason as the main ray: the first non-rug hit decides.
            Array.Sort(cornerHits, 0, count, nearestFirst);
            bool ground = Settings.GroundIsFloor.Value;
            for (int index = 0; index < count; index++)
            {
                RaycastHit hit = cornerHits[index];
                Collider collider = hit.collider;
                // Loose objects are passed over, not taken as a blocker.
                if (collider == null || collider.attachedRigidbody != null) continue;
                bool faces = hit.normal.y >= Level;
                if (collider.GetComponent<Heightmap>() != null)
                {
                    // The ground ends the search either way: a floor under the ground can't count.
                    if (!ground || !faces) return false;            // a steep floor, or the ground the player doesn't count: keep the game's placement
                    top = hit.point.y;
                    visible = top;
                    return true;
                }
                Piece piece = collider.GetComponentInParent<Piece>();
                switch (piece != null ? KindOf(piece) : PieceKind.Other)
                {
                    case PieceKind.Rug: continue;                    // a rug stands on its floor: look through it
                    case PieceKind.Floor:
                        if (!faces) return false;                    // a steep piece counts as nothing
                        top = hit.point.y;
                        visible = Heights.VisibleTop(top, Drawn.Top(piece));
                        return true;
                    default: return false;                           // a wall, a chest, the water: keep the game's placement
                }
            }
            // Only rugs, loose objects or nothing within reach: this corner adds no height.
            return false;
        }

        /// <summary>The drawn bottoms of the rugs the new rug's footprint overlaps, into <see cref="bottoms"/>.</summary>
        private static void RugsUnder(Vector3 at, float yaw, Footprint footprint, int mask)
        {
            bottoms.Clear();
            seen.Clear();
            footprint.Middle(yaw, out float cx, out float cz);
            // The box spans 0.25 below to 0.35 above the new rug's bottom, 0.6 in all, centered
            // 0.05 above it.
            float low = at.y - SearchBelow;                    // the new rug's whole vertical range is searched, as far down as where it'd go
            float high = at.y + SearchAbove;
            Vector3 center = new Vector3(at.x + cx, (low + high) / 2f, at.z + cz);
            Vector3 halfExtents = new Vector3(footprint.HalfX(OverlapInset), (high - low) / 2f, footprint.HalfZ(OverlapInset));
            int count = Physics.OverlapBoxNonAlloc(center, halfExtents, overlaps, Quaternion.Euler(0f, yaw, 0f), mask);
            for (int index = 0; index < count; index++)
            {
                Collider collider = overlaps[index];
                Piece piece = collider != null ? collider.GetComponentInParent<Piece>() : null;    // null for anything without a piece component
                // Each piece is counted once by instance id, so a rug with several colliders adds
                // one bottom, not several.
                if (piece == null || !seen.Add(piece.GetInstanceID())) continue;                  // one rug can have its pieces in more than one collider
                if (KindOf(piece) != PieceKind.Rug) continue;                                     // a floor under it isn't a rug already lying there
                float bottom = Drawn.Bottom(piece);
                // A NaN bottom means no drawn bottom was found; such a rug is left out of the
                // stacking.
                if (!float.IsNaN(bottom)) bottoms.Add(bottom);
            }
        }

        /// <summary>Forgets the buffers' contents, so the hits' collider references don't outlive the world they came from.</summary>
        internal static void Forget()
        {
            kinds.Clear();
            bottoms.Clear();
            seen.Clear();
            // Cleared over their whole length, not just the last count, since older entries past
            // it still hold colliders.
            Array.Clear(overlaps, 0, overlaps.Length);
            Array.Clear(hits, 0, hits.Length);
            Array.Clear(cornerHits, 0, cornerHits.Length);
        }
    }
}
