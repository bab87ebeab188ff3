using System.Collections.Generic;
using UnityEngine;

namespace Terraformer
{
    internal static class Ghost
    {
        /// <summary>
        /// A whole-footprint ward check is reused for this long, in unscaled seconds, while the
        /// square stays the same, so the per-cell scan doesn't run every frame.
        /// </summary>
        private const float RecheckAfter = 0.25f;

        /// <summary>
        /// Below zero means nothing has been checked yet, which forces the first check.
        /// </summary>
        private static float checkedAt = -1f;
        private static Footprint checkedSquare;

        // Added to a round stroke's radius when wards are checked, so the feathered rim
        // past the nominal radius is covered as well.
        internal const float RoundStrokeSlack = 1.42f;

        /// <summary>
        /// The last whole-square result and the point that failed it. The point lets a cached
        /// NoBuildZone result still flash the ward that blocks it.
        /// </summary>
        private static Player.PlacementStatus checkedStatus;
        private static Vector3 blockedPoint;

        /// <summary>
        /// The aimed point and turn from the last preview frame. The click reads these so it acts
        /// on what was last shown.
        /// </summary>
        private static Vector3 slopeAim;
        private static float slopeTurn;

        /// <summary>
        /// Shared buffers, cleared and refilled by each preview, so a frame makes no new lists.
        /// </summary>
        private static readonly List<PointChange> Changes = new List<PointChange>();
        private static readonly List<float> Heights = new List<float>();

        /// <summary>
        /// Runs after the game has placed its ghost each frame. Shapes the preview for a slope, a
        /// square, or a round stroke. With no active terrain ghost, every mark is hidden.
        /// </summary>
        internal static void After(Player player, bool flash)
        {
            GameObject ghost = GameHooks.PlacementGhost(player);
            Piece selected = player.GetBuildTool()?.GetSelectedPiece();
            TerrainOp op = selected != null ? selected.GetComponent<TerrainOp>() : null;
            if (ghost == null || !ghost.activeSelf || op == null)
            {
                Marks.Hide();
                Grid.Hide();
                return;
            }

            string prefab = selected.gameObject.name;
            Tool tool = Tool.Named(prefab);
            Facts facts = new Facts(op.m_settings, tool, Settings.DigDepth.Value);
            Numbers numbers = Strokes.NumbersFor(prefab, tool, facts);
            Player.PlacementStatus status = GameHooks.PlacementStatus(player);

            bool grid = Settings.PreviewGrid.Value;

            if (tool != null && tool.IsSlope)
            {
                AfterSlope(player, ghost, selected, tool, facts, numbers, status, flash, grid, prefab);
                return;
            }
            bool squared = tool != null && tool.Square;
            if (squared)
            {
                Vector3 at = ghost.transform.position;
                // Square strokes work on whole-metre grid points, so the centre is rounded. For
                // example, 10.6 becomes 11.
                at.x = Mathf.Round(at.x);
                at.z = Mathf.Round(at.z);

                // The snapped position gets the ground height there, or underfoot when the
                // tool is placed at the player's feet.
                bool underfootPlacing = AtFeet(player, selected, out bool waited);
                // While the game is still waiting on the alternative-placement button, the height
                // is read even for the underfoot case. Otherwise the ghost's own height is kept
                // for underfoot placement.
                if (ZoneSystem.instance != null && (!underfootPlacing || waited))
                {
                    at.y = ZoneSystem.instance.GetGroundHeight(underfootPlacing ? player.transform.position : at);
                }

                float turned = Turn.Effective(GameHooks.PlaceRotation(player));

                Footprint square = new Footprint(Mathf.RoundToInt(at.x), Mathf.RoundToInt(at.z),
                    numbers.Points, numbers.Across, turned);

                // The height it will be levelled at is read from the ground as it stands.
                if (tool.Flattens)
                {
                    at.y = FlattenTarget(player, at, square, null);
                }
                ghost.transform.position = at;
                ghost.transform.rotation = Quaternion.Euler(0f, (float)square.TurnDegrees, 0f);
                FollowTurnSetting(ghost, Settings.Turn.Value != TurnChoice.DontTurn);

                // Only a status the game already found valid is narrowed further. A status it had
                // already refused is kept.
                if (status == Player.PlacementStatus.Valid)
                {
                    status = SquareStatus(square, at, flash);
                }
                Set(player, status);
                bool squareValid = status == Player.PlacementStatus.Valid;

                float height = DepthLines.LiftShown(tool.IsPrecisionRaise, tool.IsPrecisionLower, numbers.Lift);
                Marks.HideRing();
                if (grid)
                {
                    // Length*64+Width packs both sizes into one number. For example, 5 by 3 gives
                    // 323. The packing stays distinct while the width is below 64.
                    long key = Key(prefab, square.CentreX, square.CentreZ, square.Length * 64 + square.Width, (float)square.TurnDegrees, at.y, numbers, squareValid);
                    if (Grid.Wants(key))
                    {
                        Preview.Square(square, Strokes.KindOf(tool, numbers),
                            SquareTarget(tool, op.m_settings, at.y), numbers.Lift,
                            GroundLookup.Reader, Changes);
                    }
                    bool drawn = Grid.Show(key, Changes, LookOf(tool, op.m_settings), Grid.FinishOf(op.m_settings.m_paintType), squareValid);
                    Marks.ShowSquare(square, at.y, height, squareValid);
                    ShowRoundMarker(ghost, !drawn);
                }
                else
                {
                    Grid.Hide();
                    bool drawn = Marks.ShowSquare(square, at.y, height, squareValid);
                    ShowRoundMarker(ghost, !drawn);
                }
                return;
            }

            Marks.HideSquare();
            // A radius counts as resized only when it was chosen and differs from the tool's own
            // by more than a hundredth, so float noise doesn't count.
            bool resized = (numbers.Chosen & Chosen.Radius) != 0 && Mathf.Abs(numbers.Radius - facts.Radius) > 0.01f;
            Vector3 point = ghost.transform.position;
            bool flattening = tool != null && tool.Flattens;
            RoundStroke stroke = RoundStroke.Of(op.m_settings, numbers, point, flattening);
            if (flattening)
            {
                // Flattening levels to one height, read from the ground the stroke covers.
                point.y = FlattenTarget(player, point, null, stroke.SmoothRadius);
                ghost.transform.position = point;
                // The stroke is made again because its height has changed to the flatten target.
                stroke = RoundStroke.Of(op.m_settings, numbers, point, true);
            }

            if (status == Player.PlacementStatus.Valid)
            {
                bool lowering = tool != null && tool.IsLowerGround;
                // The padded whole-stroke check runs only when the stroke cuts ground or grows
                // past the tool's own radius. A smaller stroke stays within the game's own check.
                if (Settings.WholeStrokeWards.Value && (lowering || flattening || (resized && numbers.Radius > facts.Radius)))
                {
                    // The feathered edge reaches past the nominal radius, so pad the check.
                    float reach = numbers.Radius + RoundStrokeSlack;
                    if (!PrivateArea.CheckAccess(point, reach, flash, true))
                    {
                        Set(player, Player.PlacementStatus.NoBuildZone);
                    }
                    else if (NoBuildNear(point, reach))
                    {
                        Set(player, Player.PlacementStatus.Other);
                    }
                }
                // Lowering checks its whole radius, as the game checks it.
                else if (lowering && !PrivateArea.CheckAccess(point, numbers.Radius, flash, false))
                {
                    Set(player, Player.PlacementStatus.NoBuildZone);
                }
            }

            // The status is read back from the game because Set may have changed it above.
            bool valid = GameHooks.PlacementStatus(player) == Player.PlacementStatus.Valid;
            if (grid)
            {
                float centreRadius = RingRadius(stroke);
                // The second packed value tells half-metre offsets apart. Two points with the same
                // nearest grid point can still differ in it. 7919 is only a multiplier that
                // spreads the two parts.
                long key = Key(prefab, Preview.Nearest(point.x), Preview.Nearest(point.z),
                    Preview.Nearest(point.x - 0.5f) * 7919 + Preview.Nearest(point.z - 0.5f),
                    centreRadius, point.y, numbers, valid);
                if (Grid.Wants(key))
                {
                    Preview.Round(stroke, GroundLookup.Reader, Changes);
                }
                // Called even with no changes to draw, so a mesh from before goes rather
                // than lingering under the cursor.
                bool drawn = Grid.Show(key, Changes, LookOf(tool, op.m_settings), Grid.FinishOf(op.m_settings.m_paintType), valid);
                if (drawn)
                {
                    Marks.ShowRing(RingCentre(stroke), centreRadius, valid);
                }
                else
                {
                    Marks.HideRing();
                }
                // Once the grid is drawn, the game's ring goes back to its own size, because the
                // grid shows the area instead.
                Marks.ScaleRing(ghost, selected, drawn ? 1f : MarkerFactor(selected, tool, facts, numbers, resized, stroke.PaintRadius));
                ShowRoundMarker(ghost, !drawn);
            }
            else
            {
                Grid.Hide();
                Marks.HideRing();
                Marks.ScaleRing(ghost, selected, MarkerFactor(selected, tool, facts, numbers, resized, stroke.PaintRadius));
                ShowRoundMarker(ghost, true);
            }
        }

        // The slope tool: the ghost is moved onto the area the slope will work, and the
        // grid shows the slope the next click would make.
        private static void AfterSlope(Player player, GameObject ghost, Piece selected, Tool tool,
            Facts facts, Numbers numbers, Player.PlacementStatus status, bool flash, bool grid, string prefab)
        {
            Vector3 at = ghost.transform.position;
            at.x = Mathf.Round(at.x);
            at.z = Mathf.Round(at.z);

            // The aimed point takes the ground height there.
            ZoneSystem zone = ZoneSystem.instance;
            if (zone != null)
            {
                at.y = zone.GetGroundHeight(at);
            }

            bool square = facts.Square;
            float turned = Turn.Effective(GameHooks.PlaceRotation(player));
            TurnChoice turning = Settings.Turn.Value;

            // Kept for the click, so it works on what was last shown.
            slopeAim = at;
            slopeTurn = turned;

            double depthMetres;
            double shoulder;
            SlopeStroke work = SlopeTool.AreaAt(at, numbers, turned, square, turning, out depthMetres, out shoulder);
            Vector3 centre = new Vector3(work.CentreX, at.y, work.CentreZ);
            // The height is read again only when the work area's centre moved off the aimed point.
            if (zone != null && (centre.x != at.x || centre.z != at.z))
            {
                centre.y = zone.GetGroundHeight(centre);
            }

            ghost.transform.position = centre;
            // A round area keeps the setting's turn; otherwise the footprint's own.
            ghost.transform.rotation = Quaternion.Euler(0f, work.Round ? turned : (float)work.Area.TurnDegrees, 0f);

            // With two clicks the game's own turning is left off.
            bool twoClicks = SlopeTool.Way.Value == SlopeWay.TwoClicks;
            FollowTurnSetting(ghost, square && !twoClicks && turning != TurnChoice.DontTurn);

            if (status == Player.PlacementStatus.Valid)
            {
                if (!work.Round)
                {
                    status = SquareStatus(work.Area, centre, flash);
                }
                else if (Settings.WholeStrokeWards.Value)
                {
                    float reach = work.Radius + Ghost.RoundStrokeSlack;
                    if (!PrivateArea.CheckAccess(centre, reach, flash, true))
                    {
                        status = Player.PlacementStatus.NoBuildZone;
                    }
                    else if (NoBuildNear(centre, reach))
                    {
                        status = Player.PlacementStatus.Other;
                    }
                }
            }
            Set(player, status);
            bool valid = status == Player.PlacementStatus.Valid;

            if (grid)
            {
                long key = Key(prefab, work.CentreX, work.CentreZ, SlopeKey(work, twoClicks),
                    work.Round ? work.Radius : (float)work.Area.TurnDegrees, at.y, numbers, valid);
                if (Grid.Wants(key))
                {
                    SlopeStroke sloping = SlopeTool.Work(player, at, numbers, turned, square, turning, GroundLookup.Reader);
                    if (sloping != null)
                    {
                        Preview.Slope(sloping, GroundLookup.Reader, Changes);
                    }
                    else
                    {
                        Changes.Clear();
                    }
                }
                bool drawn = Grid.Show(key, Changes, GridLook.Slope, Color.white, valid);
                ShowSlopeOutline(work, centre, valid);
                ShowRoundMarker(ghost, !drawn);
            }
            else
            {
                Grid.Hide();
                if (!work.Round)
                {
                    Marks.HideRing();
                    bool drawn = Marks.ShowSquare(work.Area, centre.y, 0f, valid);
                    ShowRoundMarker(ghost, !drawn);
                }
                else
                {
                    Marks.Hide();
                    Marks.ScaleRing(ghost, selected, MarkerFactor(selected, tool, facts, numbers, true, numbers.Radius));
                    ShowRoundMarker(ghost, true);
                }
            }
        }

        // The slope area's outline: a ring for a round area, a square otherwise.
        private static void ShowSlopeOutline(SlopeStroke area, Vector3 centre, bool valid)
        {
            if (area.Round)
            {
                Marks.HideSquare();
                Marks.ShowRing(centre, area.Radius, valid);
            }
            else
            {
                Marks.HideRing();
                Marks.ShowSquare(area.Area, centre.y, 0f, valid);
            }
        }

        /// <summary>
        /// This takes in everything besides position and size that changes a slope's result: the
        /// flags, the way, the beyond setting, and the first click in two-click mode. Any change to
        /// these rebuilds the grid.
        /// </summary>
        private static int SlopeKey(SlopeStroke area, bool twoClicks)
        {
            int key = area.Round ? 1 : area.Area.Length * 64 + area.Area.Width;
            key = key * 31 + (byte)SlopeTool.FlagsNow();
            key = key * 31 + (int)SlopeTool.Way.Value;
            key = key * 31 + (int)SlopeTool.Beyond.Value;
            if (twoClicks)
            {
                // The first click, and the flatten choice that goes with it.
                key = key * 31 + (SlopeTool.HasStart ? 1 : 0);
                key = key * 31 + SlopeTool.StartX;
                key = key * 31 + SlopeTool.StartZ;
                // The start height is rounded to centimetres, so tiny changes don't force a
                // rebuild.
                key = key * 31 + Mathf.RoundToInt(SlopeTool.StartHeight * 100f);
                key = key * 31 + (int)Controls.FlattenChoice();
            }
            return key;
        }

        // The slope work a click would make at the last aimed point.
        internal static SlopeStroke SlopeNow(Player player, Numbers numbers, bool square)
        {
            return SlopeTool.Work(player, slopeAim, numbers, slopeTurn, square, Settings.Turn.Value, GroundLookup.Reader);
        }

        // Whether the click in hand would be the first.
        internal static bool SlopeFirstClick(Player player, Numbers numbers, bool square)
        {
            return SlopeTool.FirstClick(player, slopeAim, numbers, slopeTurn, square, GroundLookup.Reader);
        }

        // What the marks mean. An unknown tool is read from its settings: a raise, a dig,
        // or a finish.
        internal static GridLook LookOf(Tool tool, TerrainOp.Settings settings)
        {
            if (tool == null)
            {
                // A raise with no delta, or no raise at all, counts as a finish.
                if (settings.m_raise && settings.m_raiseDelta > 0f)
                {
                    return GridLook.Raise;
                }
                if (settings.m_raise && settings.m_raiseDelta < 0f)
                {
                    return GridLook.Dig;
                }
                return GridLook.Finish;
            }
            if (tool.Digs)
            {
                return GridLook.Dig;
            }
            if (tool.IsPrecisionRaise)
            {
                return GridLook.Raise;
            }
            if (tool.Flattens)
            {
                return GridLook.Flatten;
            }
            if (tool.IsSlope)
            {
                return GridLook.Slope;
            }
            if (tool.Square && tool.Kind == SquareKind.Remove)
            {
                return GridLook.Remove;
            }
            return GridLook.Finish;
        }

        // What the level of a square segment will come out as, so its level line can be
        // drawn at that height instead of the ground's.
        internal static float SquareTarget(Tool tool, TerrainOp.Settings settings, float y)
        {
            if (tool.Kind == SquareKind.SmoothAndPaint)
            {
                return y + settings.m_levelOffset;
            }
            return y;
        }

        // The radius to draw a round stroke's ring at: the smoothing radius for a flatten,
        // the reach of the height change where there is one, and the paint radius otherwise.
        internal static float RingRadius(RoundStroke stroke)
        {
            if (stroke.Flatten)
            {
                return stroke.SmoothRadius;
            }
            if (stroke.HeightReach > 0f)
            {
                return stroke.HeightReach;
            }
            return stroke.PaintRadius;
        }

        // Where the ring sits: on the grid point nearest the stroke, moved back half a
        // metre for a paint-only stroke with a half offset.
        internal static Vector3 RingCentre(RoundStroke stroke)
        {
            bool flat = !stroke.Flatten && stroke.HeightReach <= 0f;
            // The ring moves back half a metre only for a paint-only stroke, one with no flatten
            // and no height reach.
            float x = flat && stroke.HalfOffset ? stroke.Position.x - 0.5f : stroke.Position.x;
            float z = flat && stroke.HalfOffset ? stroke.Position.z - 0.5f : stroke.Position.z;
            return new Vector3(Preview.Nearest(x), stroke.Position.y, Preview.Nearest(z));
        }

        // The height a flatten will level to: underfoot, at the aimed point, or worked out
        // from the ground under the square or within the radius.
        private static float FlattenTarget(Player player, Vector3 at, Footprint? square, float? radius)
        {
            FlattenHeight choice = Controls.FlattenChoice();
            ZoneSystem zone = ZoneSystem.instance;
            float centre = zone != null ? zone.GetGroundHeight(at) : at.y;
            if (choice == FlattenHeight.Feet)
            {
                return zone != null ? zone.GetGroundHeight(player.transform.position) : at.y;
            }
            if (choice == FlattenHeight.Pointed)
            {
                return centre;
            }

            Heights.Clear();
            if (square.HasValue)
            {
                foreach ((int x, int z) in square.Value.Points())
                {
                    if (GroundLookup.Reader(x, z, out PointState state))
                    {
                        Heights.Add(state.Height);
                    }
                }
            }
            else if (radius.HasValue)
            {
                int cx = Preview.Nearest(at.x);
                int cz = Preview.Nearest(at.z);
                float extent = radius.Value;
                // This scans the bounding square and keeps the points within the circle. For a
                // radius of 2.3, the scan reaches 3 each way, which is 7 by 7 points.
                int reach = Mathf.CeilToInt(extent);
                for (int z = cz - reach; z <= cz + reach; z++)
                {
                    for (int x = cx - reach; x <= cx + reach; x++)
                    {
                        float dx = x - cx, dz = z - cz;
                        if (Mathf.Sqrt(dx * dx + dz * dz) <= extent
                            && GroundLookup.Reader(x, z, out PointState state))
                        {
                            Heights.Add(state.Height);
                        }
                    }
                }
            }
            // With no ground read, falls back to the height at the aimed point.
            return Preview.HeightOf(choice, Heights) ?? centre;
        }

        // How far to scale the game's own marker so it shows the radius that will be worked.
        private static float MarkerFactor(Piece selected, Tool tool, Facts facts, Numbers numbers, bool resized, float paintRadius)
        {
            bool measureOnly = (numbers.Chosen & Chosen.PaintOnly) != 0;
            if (!resized && tool == null && !measureOnly)
            {
                return 1f;
            }
            float drawn = Marks.MarkerRadius(selected);
            float shown = ShownRadius(facts, numbers, paintRadius);
            // With no usable marker radius, this scales by the ratio to the tool's own radius. A
            // zero radius there leaves the scale at 1.
            if (drawn > 0.01f)
            {
                return shown / drawn;
            }
            return facts.Radius > 0f ? (measureOnly ? paintRadius : numbers.Radius) / facts.Radius : 1f;
        }

        // The radius to show: the paint radius where only the paint was chosen, otherwise
        // the chosen radius less the rim.
        internal static float ShownRadius(Facts facts, Numbers numbers, float paintRadius)
        {
            if ((numbers.Chosen & Chosen.PaintOnly) == 0)
            {
                return numbers.Radius - facts.Rim;
            }
            return paintRadius;
        }

        // The grid is rebuilt only when where, how big, what for, how much or whether it
        // is valid changes. The position is kept to whole metres and the sizes to
        // hundredths.
        private static long Key(string prefab, int x, int z, int extra, float size, float height, Numbers numbers, bool valid)
        {
            // A base-31 rolling hash. Collisions are possible, and overflow wraps silently without
            // an exception. Scales are in hundredths, tenths for sharpness, and thousandths for
            // lift.
            long key = prefab.GetHashCode();
            key = key * 31 + x;
            key = key * 31 + z;
            key = key * 31 + extra;
            key = key * 31 + Mathf.RoundToInt(size * 100f);
            key = key * 31 + Mathf.RoundToInt(height * 100f);
            key = key * 31 + Mathf.RoundToInt(numbers.Radius * 100f);
            key = key * 31 + Mathf.RoundToInt(numbers.Sharpness * 10f);
            key = key * 31 + Mathf.RoundToInt(numbers.Lift * 1000f);
            key = key * 31 + numbers.Points;
            key = key * 31 + (byte)numbers.Chosen;
            key = key * 31 + (valid ? 1 : 0);
            return key;
        }

        // Hides the grid and puts the game's marker back to its own size.
        internal static void Unscale(Player player)
        {
            Grid.Hide();
            GameObject ghost = GameHooks.PlacementGhost(player);
            Piece selected = player.GetBuildTool()?.GetSelectedPiece();
            if (ghost != null && selected != null && selected.GetComponent<TerrainOp>() != null)
            {
                Marks.ScaleRing(ghost, selected, 1f);
                ShowRoundMarker(ghost, true);
            }
        }

        private static void Set(Player player, Player.PlacementStatus status)
        {
            // The ghost's validity is only written when the status changes.
            if (GameHooks.PlacementStatus(player) == status)
            {
                return;
            }
            GameHooks.PlacementStatus(player) = status;
            GameHooks.SetPlacementGhostValid(player, status == Player.PlacementStatus.Valid);
        }

        // Whether the tool is being placed underfoot rather than on the ground ahead, and
        // whether the alternative placement button is being waited on by the game.
        private static bool AtFeet(Player player, Piece piece, out bool waited)
        {
            waited = false;
            if (!piece.m_groundPiece || !piece.m_allowAltGroundPlacement)
            {
                return false;
            }
            // On a gamepad with non-classic controls, the game's alternative-placement flag
            // decides.
            if (ZInput.IsNonClassicFunctionality() && ZInput.IsGamepadActive())
            {
                return !player.AlternativePlacementActive;
            }
            if (ZInput.GetButton("JoyAltPlace"))
            {
                return false;
            }
            if (!ZInput.GetButton("AltPlace"))
            {
                return true;
            }
            waited = WheelKeys.GameButtonWaits("AltPlace");
            return waited;
        }

        private static bool Same(Footprint a, Footprint b)
        {
            return a.CentreX == b.CentreX && a.CentreZ == b.CentreZ
                && a.Length == b.Length && a.Width == b.Width && a.TurnDegrees == b.TurnDegrees;
        }

        // The square's whole reach is checked first; only when something is near is every
        // cell asked on its own.
        private static Player.PlacementStatus WholeSquare(Footprint square, float height, out Vector3 blocked)
        {
            blocked = default;
            Vector3 centre = new Vector3(square.CentreX, height, square.CentreZ);
            // Half a metre is added so the cells at the edge of the footprint are inside the
            // coarse check.
            float reach = (float)square.Reach + 0.5f;
            bool checkWard = !PrivateArea.CheckAccess(centre, reach, false, true);
            bool checkZone = NoBuildNear(centre, reach);
            if (!checkWard && !checkZone)
            {
                return Player.PlacementStatus.Valid;
            }
            // Returns at the first blocked cell. Its point is kept, so a ward can be flashed there
            // later.
            foreach ((int x, int z) in square.Points())
            {
                Vector3 at = new Vector3(x, height, z);
                if (checkZone && Location.IsInsideNoBuildLocation(at))
                {
                    return Player.PlacementStatus.Other;
                }
                if (checkWard && !PrivateArea.CheckAccess(at, 0f, false, true))
                {
                    blocked = at;
                    return Player.PlacementStatus.NoBuildZone;
                }
            }
            return Player.PlacementStatus.Valid;
        }

        private static Player.PlacementStatus SquareStatus(Footprint square, Vector3 at, bool flash)
        {
            if (!Settings.WholeStrokeWards.Value)
            {
                if (Location.IsInsideNoBuildLocation(at))
                {
                    return Player.PlacementStatus.Other;
                }
                if (!PrivateArea.CheckAccess(at, 0f, flash, false))
                {
                    return Player.PlacementStatus.NoBuildZone;
                }
                return Player.PlacementStatus.Valid;
            }
            float now = Time.unscaledTime;
            // The check runs again when nothing is cached yet, when the cache is a quarter second
            // old, or when the footprint differs in any way.
            if (checkedAt < 0f || now - checkedAt >= RecheckAfter || !Same(checkedSquare, square))
            {
                checkedSquare = square;
                checkedAt = now;
                checkedStatus = WholeSquare(square, at.y, out blockedPoint);
            }
            if (flash && checkedStatus == Player.PlacementStatus.NoBuildZone)
            {
                // Asked again only to make the game flash the blocking ward. The result is already
                // known.
                PrivateArea.CheckAccess(blockedPoint, 0f, true, true);
            }
            return checkedStatus;
        }

        private static void FollowTurnSetting(GameObject ghost, bool turns)
        {
            Piece piece = ghost.GetComponent<Piece>();
            // Written only on a change, so the game's piece isn't touched every frame.
            if (piece != null && piece.m_canRotate != turns)
            {
                piece.m_canRotate = turns;
            }
        }

        private static void ShowRoundMarker(GameObject ghost, bool show)
        {
            Transform marker = ghost.transform.Find("_GhostOnly");
            if (marker != null && marker.gameObject.activeSelf != show)
            {
                marker.gameObject.SetActive(show);
            }
        }

        // Whether a location that forbids building lies within the radius, not only at the point.
        private static bool NoBuildNear(Vector3 point, float radius)
        {
            List<Location> locations = GameHooks.AllLocations;
            if (locations == null)
            {
                // Without the list, only the point itself, as the standard check does.
                return Location.IsInsideNoBuildLocation(point);
            }

            foreach (Location location in locations)
            {
                if (location != null && location.m_noBuild && location.IsInside(point, radius, true))
                {
                    return true;
                }
            }
            return false;
        }
    }
}
