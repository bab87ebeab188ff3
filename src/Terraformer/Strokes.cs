using System;
using System.Collections.Generic;
using System.Reflection;
using System.Reflection.Emit;
using System.Runtime.InteropServices;
using HarmonyLib;
using DrareVex.Kit;
using UnityEngine;

namespace Terraformer
{
	// Moving a Terraformer stroke across the network. A stroke that used one of our tools travels
	// with its own numbers behind the piece's data, and is rebuilt from those numbers where it
	// arrives, so every machine changes its terrain the same way.
	//
	// A stroke that only repaints the ground is watched too (see PaintBefore and
	// SaveIfRepainted): where its paint changed, the terrain is marked to be saved again.
	internal static class Strokes
	{
		// What one stroke carries: 54 46 52 4D ("TFRM"), the block's version, the chosen flags,
		// the radius, the sharpness, the lift and the points - 22 bytes.
		internal const int Magic = 0x4D524654;

		internal const byte BlockVersion = 2;

		internal const int BlockSize = 22;

		// What follows that in a version 2 block: the width, the slope's plane and its flags.
		internal const int BlockTail = 25;

		// The bounds a received block is clamped to, since the server relays blocks it has not
		// checked.
		internal const float LargestTrustedRadius = 64f;

		internal const float LargestTrustedLift = 8f;

		internal const float LargestTrustedHeight = 10000f;

		// How steep a slope's plane can be, in metres of height per metre across it.
		internal const float LargestTrustedFall = 1000f;

		private static Lent lent;

		internal static Stroke Current { get; private set; }

		internal static Numbers? Arriving { get; private set; }

		// Which settings the Arriving numbers arrived for.
		internal static TerrainOp.Settings ArrivingFor { get; private set; }

		// The numbers a stroke here would carry: Memory's, with a flag on each one the tool sets.
		internal static Numbers NumbersFor(string prefab, Tool tool, Facts facts)
		{
			return NumbersFor(prefab, tool, facts, PaintOnly.AppliesTo(prefab));
		}

		// As above, with whether the prefab is paint-only given rather than looked up.
		internal static Numbers NumbersFor(string prefab, Tool tool, Facts facts, bool paintOnly)
		{
			Numbers numbers = Memory.For(prefab, facts);

			if (paintOnly)
			{
				numbers.Chosen |= Chosen.PaintOnly;
			}

			if (tool != null && tool.Square)
			{
				numbers.Chosen |= Chosen.Points;

				if (tool.IsPrecisionRaise || tool.IsPrecisionLower)
				{
					numbers.Chosen |= Chosen.Lift;
				}
			}
			else if (tool != null && tool.IsLowerGround)
			{
				numbers.Chosen |= Chosen.Lift;
			}

			if (tool != null && tool.IsSlope)
			{
				numbers.Chosen |= Chosen.Sharpness;

				if (!tool.Square)
				{
					numbers.Chosen |= Chosen.Radius;
				}
			}

			return numbers;
		}

		// Called before the local player places a terrain piece: returns false where the stroke
		// is not to go ahead.
		internal static bool Begin(Player player, Piece piece)
		{
			// Current is cleared before any early return, so a stroke that does not go ahead never
			// leaves an earlier stroke's numbers to be written into this piece's data.
			Current = null;

			if (player == null || piece == null || player != Player.m_localPlayer)
			{
				return true;
			}

			TerrainOp op = piece.GetComponent<TerrainOp>();

			if (op == null)
			{
				return true;
			}

			// The ghost goes first, so what is read below is where it stands now. A failure
			// leaves the placement to the game.
			try
			{
				// The ghost is placed before its position, rotation and status are read below;
				// otherwise they would describe where it stood on an earlier frame.
				GameHooks.PlaceGhost(player, false);
			}
			catch (Exception)
			{
				return true;
			}

			if (!Module.IsOn)
			{
				// While the module is off, our own tools are refused and the game's pieces still
				// go ahead.
				return Tool.Named(piece.gameObject.name) == null;
			}

			string prefab = piece.gameObject.name;

			Tool tool = Tool.Named(prefab);
			Facts facts = new Facts(op.m_settings, tool, Settings.DigDepth.Value);
			Numbers numbers = NumbersFor(prefab, tool, facts);

			GameObject ghost = GameHooks.PlacementGhost(player);

			if (ghost == null || !ghost.activeSelf || GameHooks.PlacementStatus(player) != Player.PlacementStatus.Valid)
			{
				return true;
			}

			Vector3 at = ghost.transform.position;

			float reach;
			float turn = 0f;
			bool square = tool != null && tool.Square;

			if (square)
			{
				turn = Turn.Effective(GameHooks.PlaceRotation(player));
				// A square stroke's reach is its turned footprint's, not a radius, so a rotated
				// rectangle reaches further than half its width.
				reach = (float)new Footprint(0, 0, numbers.Points, numbers.Across, turn).Reach;
			}
			else
			{
				reach = numbers.Radius;
			}

			// An operation that is neither one of our tools nor carries any chosen numbers is
			// the game's own and is left to it.
			bool carries = tool != null || numbers.Chosen != 0;

			// Only a stroke that carries numbers is refused on unloaded ground. The game's own
			// operations go ahead as they would without this module.
			if (ZNetScene.instance != null && !ZNetScene.instance.IsAreaReady(at))
			{
				if (!carries)
				{
					return true;
				}

				Say.Center("The ground here is still loading.");

				return false;
			}

			// A digging stroke that would move no ground is refused here, before the game spends a
			// piece on it.
			if (tool != null && tool.Digs && !CanDig(tool, op.m_settings, numbers, at, turn))
			{
				Say.Center("Ground cannot be lowered further.");

				return false;
			}

			if (tool != null && tool.IsSlope && !SlopeClick(player, ref numbers, ref square, ref reach))
			{
				return false;
			}

			Current = new Stroke
			{
				Prefab = prefab,
				Tool = tool,
				Numbers = numbers,
				Reach = reach,
				Settings = op.m_settings,
				Carries = carries,
				Square = square
			};

			// A round stroke's undo area is at least the operation's own radius, since the game's
			// fields can reach further than our numbers do. A square stroke's reach already covers
			// its footprint.
			Undo.Start(Localization.instance != null ? Localization.instance.Localize(piece.m_name) : piece.m_name, square ? reach : Mathf.Max(reach, op.m_settings.GetRadius()), piece);

			return true;
		}

		// What runs at every slope stroke: the first click only pins the slope, and a later one
		// goes ahead only where the slope has a plane and would change something.
		private static bool SlopeClick(Player player, ref Numbers numbers, ref bool square, ref float reach)
		{
			// A false return here means the first click was spent pinning the slope, not that
			// something failed.
			if (Ghost.SlopeFirstClick(player, numbers, square))
			{
				return false;
			}

			SlopeStroke slope = Ghost.SlopeNow(player, numbers, square);

			if (slope == null || !slope.HasPlane)
			{
				Say.Center("The ground here is still loading.");

				return false;
			}

			Preview.Slope(slope, GroundLookup.Reader, Checked);

			// An empty preview does not block the stroke. Only a preview that found points and no
			// change does.
			if (Checked.Count > 0 && !SlopeTool.ChangesAnything(Checked, slope.Flags))
			{
				Say.Center("Nothing here to slope.");

				return false;
			}

			numbers.Plane = slope.Plane;
			numbers.Slope = slope.Flags;
			numbers.Chosen |= Chosen.Plane;

			// The arriving side only knows the shape from what arrives, so a square stroke's
			// size is sent as the slope's own.
			square = !slope.Round;

			if (square)
			{
				numbers.Points = slope.Area.Length;
				numbers.Width = slope.Area.Width;
				numbers.Chosen |= Chosen.Points;
				// Across is set only when the sides differ and cleared otherwise, so a square area
				// never carries a stale width from memory.
				numbers.Chosen = slope.Area.Width != slope.Area.Length ? numbers.Chosen | Chosen.Across : numbers.Chosen & ~Chosen.Across;
			}

			reach = slope.Reach;

			return true;
		}

		// Whether a digging stroke would move any ground, read without moving it.
		private static bool CanDig(Tool tool, TerrainOp.Settings settings, Numbers numbers, Vector3 at, float turn)
		{
			if (tool.Square)
			{
				Preview.Square(new Footprint(Mathf.RoundToInt(at.x), Mathf.RoundToInt(at.z), numbers.Points, numbers.Across, turn), KindOf(tool, numbers), at.y, numbers.Lift, GroundLookup.Reader, Checked);
			}
			else
			{
				Preview.Round(RoundStroke.Of(settings, numbers, at, false), GroundLookup.Reader, Checked);
			}

			// With no points read, nothing proves the stroke idle, so it is allowed.
			return Checked.Count == 0 || Preview.AnyMoves(Checked);
		}

		// Called once the game's stroke is over, whether or not it changed anything.
		internal static void End()
		{
			Stroke stroke = Current;

			if (stroke != null)
			{
				// Undo.Finish runs under Module.Guard, so a failure there cannot stop Current
				// being cleared below.
				Module.Guard("keeping a stroke for undo", Undo.Finish);

				if (stroke.Applied && stroke.Tool != null && stroke.Tool.IsSlope)
				{
					// The pinned slope is dropped only after a stroke that reached the terrain, so
					// an idle click keeps it.
					SlopeTool.Forget(null, false);
				}
			}

			Current = null;
		}

		// Called before the game changes a compiler's terrain for the current stroke.
		internal static void Working(TerrainComp compiler, Vector3 position, Vector3 facing)
		{
			Stroke stroke = Current;

			if (stroke == null)
			{
				return;
			}

			stroke.Applied = true;
			Undo.Before(compiler, position, ReachOf(facing));
		}

		// Widens the paint radius of one of our carried strokes by a cell, so the area the game
		// marks as changed covers everything the stroke touches.
		internal static void Widen(TerrainOp op)
		{
			Stroke stroke = Current;

			// Nothing is widened while the game has terrain operations switched off, or for an
			// operation that is not the current stroke's prefab.
			if (stroke == null || !stroke.Carries || TerrainOp.m_forceDisableTerrainOps || op == null || !Mine(stroke, op.gameObject))
			{
				return;
			}

			float reach = stroke.Reach;

			if (stroke.Square)
			{
				// The stroke's reach is the footprint at the ghost's rotation. The operation's own
				// facing can turn the footprint further out, so the larger of the two is used.
				reach = Mathf.Max(reach, SquareReach(stroke.Numbers.Points, stroke.Numbers.Across, op.transform.forward));
			}

			float widened = WidenedReach(stroke.Square, reach);
			TerrainOp.Settings settings = op.m_settings;

			// Setting m_paintCleared and widening m_paintRadius makes the game mark the whole area
			// as changed, even where the stroke moves no height.
			settings.m_paintCleared = true;
			settings.m_paintRadius = Mathf.Max(settings.m_paintRadius, widened);
		}

		// The radius a stroke's fields reach out to, one cell wider.
		internal static float WidenedReach(bool square, float reach)
		{
			// A round reach is rounded up to whole cells before the extra cell is added; a square
			// reach is already cell-aligned. For example, round 2.3 gives 4 and square 3.5 gives
			// 4.5.
			return square ? reach + 1f : Mathf.Ceil(reach) + 1f;
		}

		// Where a stroke is pointed, in degrees; a facing with no direction counts as 0.
		internal static float TurnOf(Vector3 facing)
		{
			// Degrees clockwise from +z, so a facing of (1, 0, 0) gives 90. The threshold keeps
			// Atan2 from turning a near-zero facing into an arbitrary angle.
			return facing.sqrMagnitude > 1e-06f ? Mathf.Atan2(facing.x, facing.z) * Mathf.Rad2Deg : 0f;
		}

		// How far a square stroke's footprint reaches from the click at 'facing'.
		internal static float SquareReach(int points, int across, Vector3 facing)
		{
			return (float)new Footprint(0, 0, points, across, TurnOf(facing)).Reach;
		}

		// Called once the game has applied a stroke of ours: this machine claims the terrain
		// it just changed.
		internal static void Claim(TerrainComp compiler, TerrainOp op)
		{
			Stroke stroke = Current;

			if (stroke == null || compiler == null || op == null || !Mine(stroke, op.gameObject))
			{
				return;
			}

			ZNetView view = compiler.GetComponent<ZNetView>();

			// Ownership is claimed only when this machine does not hold it already, so there is no
			// claim at all on the owner.
			if (view != null && view.IsValid() && !view.IsOwner())
			{
				view.ClaimOwnership();
			}
		}

		// Called where the game writes the piece's data: if this stroke carries numbers, they
		// are added to what the game wrote.
		internal static void Write(ZPackage package, GameObject prefab)
		{
			Stroke stroke = Current;

			if (stroke == null || !stroke.Carries || package == null || prefab == null || !Mine(stroke, prefab))
			{
				return;
			}

			// The block is appended after everything the game wrote, which is why Read finds it at
			// the package's current position.
			WriteBlock(package, stroke.Numbers);
		}

		// The block itself.
		internal static void WriteBlock(ZPackage package, Numbers numbers)
		{
			package.Write(Magic);
			package.Write(BlockVersion);
			package.Write((byte)numbers.Chosen);
			package.Write(numbers.Radius);
			package.Write(numbers.Sharpness);
			package.Write(numbers.Lift);
			package.Write(numbers.Points);
			package.Write(numbers.Width);

			package.Write(numbers.Plane.H0);
			package.Write(numbers.Plane.Gx);
			package.Write(numbers.Plane.Gz);
			package.Write(numbers.Plane.Lo);
			package.Write(numbers.Plane.Hi);
			package.Write((byte)numbers.Slope);
		}

		private static bool Mine(Stroke stroke, GameObject gameObject)
		{
			// Objects are compared by prefab name, so a placed copy still matches the stroke's
			// prefab.
			return gameObject != null && Utils.GetPrefabName(gameObject.name) == stroke.Prefab;
		}

		// Called where the game reads a piece's data: picks a block of ours out, if there is
		// one, and keeps its numbers as Arriving for 'settings'. Anything else is left where
		// it was.
		internal static void Read(ZPackage package, TerrainOp.Settings settings)
		{
			// Arriving is cleared first, so a package without a block never reuses the previous
			// package's numbers.
			Arriving = null;
			ArrivingFor = null;

			if (package == null || settings == null)
			{
				return;
			}

			// With fewer than BlockSize bytes left there cannot be a block, and the position is
			// left untouched.
			if (package.Size() - package.GetPos() < BlockSize)
			{
				return;
			}

			int start = package.GetPos();

			if (package.ReadInt() != Magic)
			{
				package.SetPos(start);
				return;
			}

			byte version = package.ReadByte();

			if (version < 1)
			{
				package.SetPos(start);
				return;
			}

			Chosen chosen = (Chosen)package.ReadByte();
			float radius = package.ReadSingle();
			float sharpness = package.ReadSingle();
			float lift = package.ReadSingle();
			int points = package.ReadInt();

			// The tail, where there is one and it is whole.
			if (version >= 2 && package.Size() - package.GetPos() >= BlockTail)
			{
				int width = package.ReadInt();

				SlopePlane plane = new SlopePlane
				{
					H0 = package.ReadSingle(),
					Gx = package.ReadSingle(),
					Gz = package.ReadSingle(),
					Lo = package.ReadSingle(),
					Hi = package.ReadSingle()
				};
				SlopeFlags flags = (SlopeFlags)package.ReadByte();

				Arriving = Trusted(chosen, radius, sharpness, lift, points, width, plane, flags);
			}
			else
			{
				// Without a tail there is no plane or width, so flags that claim them are dropped.
				chosen &= ~(Chosen.Plane | Chosen.Across);

				Arriving = Trusted(chosen, radius, sharpness, lift, points);
			}

			ArrivingFor = settings;
		}

		// The chosen numbers of a block without a tail, each checked against range.
		internal static Numbers Trusted(Chosen chosen, float radius, float sharpness, float lift, int points)
		{
			// Plane and Across are stripped here too, so the zero width and default plane passed
			// on can never be used.
			return Trusted(chosen & ~(Chosen.Plane | Chosen.Across), radius, sharpness, lift, points, 0, default, SlopeFlags.None);
		}

		// The chosen numbers and the plane, each checked against range; NaN slips past clamping
		// so is checked for outright.
		internal static Numbers Trusted(Chosen chosen, float radius, float sharpness, float lift, int points, int width, SlopePlane plane, SlopeFlags flags)
		{
			Numbers numbers = new Numbers();

			if ((chosen & Chosen.Radius) != 0 && IsNumber(radius))
			{
				// A radius is kept at 0.5 or more, so a stroke never arrives with no area.
				numbers.Radius = Mathf.Clamp(radius, 0.5f, LargestTrustedRadius);
				numbers.Chosen |= Chosen.Radius;
			}

			if ((chosen & Chosen.Sharpness) != 0 && IsNumber(sharpness))
			{
				numbers.Sharpness = Mathf.Clamp(sharpness, 0f, 100f);
				numbers.Chosen |= Chosen.Sharpness;
			}

			if ((chosen & Chosen.Lift) != 0 && IsNumber(lift))
			{
				numbers.Lift = Mathf.Clamp(lift, -LargestTrustedLift, LargestTrustedLift);
				numbers.Chosen |= Chosen.Lift;
			}

			// Points carry no NaN check because they are an int. Footprint.OddWithin does the
			// range work.
			if ((chosen & Chosen.Points) != 0)
			{
				numbers.Points = Footprint.OddWithin(points);
				numbers.Chosen |= Chosen.Points;
			}

			if ((chosen & Chosen.PaintOnly) != 0)
			{
				numbers.Chosen |= Chosen.PaintOnly;
			}

			// The width defaults to the points, so a stroke without Across stays square.
			numbers.Width = numbers.Points;

			// The width rides only where the points do.
			if ((chosen & Chosen.Across) != 0 && (chosen & Chosen.Points) != 0)
			{
				numbers.Width = Footprint.OddWithin(width);
				numbers.Chosen |= Chosen.Across;
			}

			// A plane that fails its checks drops the slope entirely: the plane and the flags
			// travel together or not at all.
			if ((chosen & Chosen.Plane) != 0 && TrustedPlane(plane, out SlopePlane keep))
			{
				numbers.Plane = keep;

				// Only the flags this version knows, and never both directions at once.
				SlopeFlags known = flags & (SlopeFlags.Dirt | SlopeFlags.OnlyLower | SlopeFlags.OnlyRaise | SlopeFlags.Round);

				// Both directions at once are cleared, leaving neither set.
				if ((known & (SlopeFlags.OnlyLower | SlopeFlags.OnlyRaise)) == (SlopeFlags.OnlyLower | SlopeFlags.OnlyRaise))
				{
					known &= ~(SlopeFlags.OnlyLower | SlopeFlags.OnlyRaise);
				}

				numbers.Slope = known;
				numbers.Chosen |= Chosen.Plane;
			}

			return numbers;
		}

		// True where the plane is made of numbers within range; its ends are clamped into the
		// world, and an infinite end (unpinned) is kept as it is.
		private static bool TrustedPlane(SlopePlane plane, out SlopePlane kept)
		{
			kept = plane;

			if (!IsNumber(plane.H0) || !IsNumber(plane.Gx) || !IsNumber(plane.Gz) || float.IsNaN(plane.Lo) || float.IsNaN(plane.Hi) || Math.Abs(plane.H0) > LargestTrustedHeight || Math.Abs(plane.Gx) > LargestTrustedFall || Math.Abs(plane.Gz) > LargestTrustedFall)
			{
				return false;
			}

			// Only an infinite end on its own side counts as unpinned. A finite end is clamped
			// into ±LargestTrustedHeight.
			kept.Lo = float.IsNegativeInfinity(plane.Lo) ? plane.Lo : Mathf.Clamp(plane.Lo, -LargestTrustedHeight, LargestTrustedHeight);
			kept.Hi = float.IsPositiveInfinity(plane.Hi) ? plane.Hi : Mathf.Clamp(plane.Hi, -LargestTrustedHeight, LargestTrustedHeight);

			// The ends are swapped when they arrive reversed, so later code can rely on Lo ≤ Hi.
			if (kept.Lo > kept.Hi)
			{
				(kept.Lo, kept.Hi) = (kept.Hi, kept.Lo);
			}

			return true;
		}

		private static bool IsNumber(float value)
		{
			return !float.IsNaN(value) && !float.IsInfinity(value);
		}

		internal static void Done()
		{
			Arriving = null;
			ArrivingFor = null;
		}

		// Lends 'settings' the arriving numbers for a moment; Restore puts them back.
		internal static void Lend(TerrainOp.Settings settings)
		{
			// Any earlier loan is put back first, so at most one Settings holds borrowed values at
			// a time.
			Restore();

			// Numbers are lent only to the very Settings they arrived for.
			if (settings == null || !Arriving.HasValue || ArrivingFor != settings)
			{
				return;
			}

			Tool tool = Tool.WithSettings(settings);

			// Tools that do their own work are not lent the numbers; ApplyOwn reads Arriving
			// directly instead.
			if (tool != null && tool.OwnWork)
			{
				return;
			}

			lent = new Lent
			{
				Settings = settings,
				Level = settings.m_level,
				Raise = settings.m_raise,
				Smooth = settings.m_smooth,
				LevelRadius = settings.m_levelRadius,
				RaiseRadius = settings.m_raiseRadius,
				SmoothRadius = settings.m_smoothRadius,
				PaintRadius = settings.m_paintRadius,
				RaisePower = settings.m_raisePower,
				SmoothPower = settings.m_smoothPower,
				RaiseDelta = settings.m_raiseDelta
			};

			// Every field written below is saved in lent first, so Restore can put the operation
			// back exactly.
			RoundStroke round = RoundStroke.Of(settings, Arriving.Value, Vector3.zero, false);

			settings.m_level = round.Level;
			settings.m_raise = round.Raise;
			settings.m_smooth = round.Smooth;
			settings.m_levelRadius = round.LevelRadius;
			settings.m_raiseRadius = round.RaiseRadius;
			settings.m_smoothRadius = round.SmoothRadius;
			settings.m_paintRadius = round.PaintRadius;
			settings.m_raisePower = round.RaisePower;
			settings.m_smoothPower = round.SmoothPower;
			settings.m_raiseDelta = round.RaiseDelta;
		}

		internal static void Restore()
		{
			Lent previous = lent;

			// lent is cleared before the fields are written back, so calling Restore twice is
			// harmless.
			lent = null;

			if (previous == null)
			{
				return;
			}

			previous.Settings.m_level = previous.Level;
			previous.Settings.m_raise = previous.Raise;
			previous.Settings.m_smooth = previous.Smooth;
			previous.Settings.m_levelRadius = previous.LevelRadius;
			previous.Settings.m_raiseRadius = previous.RaiseRadius;
			previous.Settings.m_smoothRadius = previous.SmoothRadius;
			previous.Settings.m_paintRadius = previous.PaintRadius;
			previous.Settings.m_raisePower = previous.RaisePower;
			previous.Settings.m_smoothPower = previous.SmoothPower;
			previous.Settings.m_raiseDelta = previous.RaiseDelta;
		}

		// Whether an operation's settings belong to a tool that does its own work.
		internal static bool IsOwnWork(TerrainOp.Settings settings)
		{
			Tool tool = Tool.WithSettings(settings);

			return tool != null && tool.OwnWork;
		}

		// How far the current stroke's fields may reach.
		internal static float ReachOf(Vector3 facing)
		{
			Stroke stroke = Current;

			if (stroke == null)
			{
				return 0f;
			}

			if (!stroke.Square)
			{
				return stroke.Reach;
			}

			return Mathf.Max(stroke.Reach, SquareReach(stroke.Numbers.Points, stroke.Numbers.Across, facing));
		}

		// Whether 'settings' is the stroke operating now (between Begin and End above).
		internal static bool IsCurrent(TerrainOp.Settings settings)
		{
			return Current != null && settings != null && Current.Settings == settings;
		}

		// Applies one of our own tools' operations to a compiler, from the arriving numbers
		// where there are any.
		internal static void ApplyOwn(TerrainComp compiler, Vector3 position, Vector3 facing, TerrainOp.Settings settings)
		{
			Tool tool = Tool.WithSettings(settings);

			if (tool == null || compiler == null)
			{
				return;
			}

			if (tool.IsSlope)
			{
				ApplySlope(compiler, position, facing, settings);

				return;
			}

			if (tool.Square)
			{
				ApplySquare(compiler, position, facing, settings);

				return;
			}

			if (tool.Id == "Flatten")
			{
				ApplyFlatten(compiler, position, settings);
			}
		}

		internal static void ApplyFlatten(TerrainComp compiler, Vector3 position, TerrainOp.Settings settings)
		{
			// With no numbers for these settings, an empty Numbers makes RoundStroke use the
			// operation's own values.
			Numbers numbers = Arriving.HasValue && ArrivingFor == settings ? Arriving.Value : new Numbers();
			RoundStroke round = RoundStroke.Of(settings, numbers, position, true);
			Ground ground = GroundOf(compiler);

			if (ground == null)
			{
				WarnGrid();
				return;
			}

			// Heights are written relative to the compiler's own height, so world targets have it
			// subtracted.
			float anchor = compiler.transform.position.y;
			bool inDeepnorth = settings.m_paintType == TerrainModifier.PaintType.Cultivate && WorldGenerator.IsDeepnorth(position.x, position.z);

			Squares.Flatten(ground, Preview.Nearest(position.x), Preview.Nearest(position.z), round.SmoothRadius, round.SmoothPower, position.y - anchor, round.PaintRadius, Squares.ColourOf(settings.m_paintType), inDeepnorth);
			Redrawn(compiler, position, Mathf.Max(round.SmoothRadius, round.PaintRadius) + 1f);
		}

		private static void WarnGrid()
		{
			if (!warnedGrid)
			{
				warnedGrid = true;

				Module.Log.LogWarning("A terrain stroke of Terraformer's own reached ground that isn't laid out on the game's usual one-meter grid, so it changed nothing there.");
			}
		}

		// What the game does after writing an operation's terrain: counts it, records where it
		// was and how far, and resets the grass around it - now and again on a later tick.
		private static void Redrawn(TerrainComp compiler, Vector3 position, float grass)
		{
			// The counter is taken by ref, so incrementing it changes the game's own field.
			ref int index = ref GameHooks.Operations(compiler);

			index++;
			GameHooks.LastOpPoint(compiler) = position;
			GameHooks.LastOpRadius(compiler) = grass;

			if (ClutterSystem.instance != null)
			{
				ClutterSystem.instance.ResetGrass(position, grass);
				// Grass is reset now and queued for the next tick.
				GrassLater.Add((position, grass));
			}
		}

		// Whether 'settings' only repaints, changing no heights.
		internal static bool SavesPaintOnly(TerrainOp.Settings settings)
		{
			return settings.m_paintCleared && !settings.m_level && !settings.m_raise && !settings.m_smooth;
		}

		// Whether a paint-only operation's paint is watched, so a change to it gets saved.
		internal static bool WatchesSave(TerrainOp.Settings settings, bool ownTool, bool switchedOn, bool snowOnly)
		{
			return settings != null && SavesPaintOnly(settings) && (ownTool || switchedOn && !snowOnly);
		}

		// Whether an operation's paint lands where it only changes snow.
		internal static bool ChangesSnowOnly(TerrainOp.Settings settings, Vector3 position)
		{
			if (settings == null || settings.m_paintType != TerrainModifier.PaintType.Cultivate)
			{
				return false;
			}

			float x = position.x;
			float z = position.z;

			// Half-offset operations land between cells, so the biome is looked up half a cell
			// back.
			if (settings.m_halfOffset)
			{
				x -= 0.5f;
				z -= 0.5f;
			}

			return WorldGenerator.IsDeepnorth(x, z);
		}

		// The compiler's paint before a watched operation, as a fingerprint; 0 where it is not
		// watched.
		internal static ulong PaintBefore(TerrainComp compiler, TerrainOp.Settings settings, Vector3 position)
		{
			if (compiler == null || settings == null)
			{
				return 0ul;
			}

			// Arriving paint-only numbers count as our own tool, so such strokes are watched
			// wherever they land.
			bool ownTool = Tool.WithSettings(settings) != null || ArrivesPaintOnly(settings);
			bool switchedOn = Module.IsOn;
			// The snow-only exception applies only to the game's operations while the module is
			// on.
			bool snowOnly = !ownTool && switchedOn && SavesPaintOnly(settings) && ChangesSnowOnly(settings, position);

			if (!WatchesSave(settings, ownTool, switchedOn, snowOnly))
			{
				return 0ul;
			}

			return PaintFingerprint(GameHooks.PaintMask(compiler), GameHooks.ModifiedPaint(compiler));
		}

		// Whether the numbers arriving for 'settings' are a paint-only stroke's.
		internal static bool ArrivesPaintOnly(TerrainOp.Settings settings)
		{
			if (Arriving.HasValue && ArrivingFor == settings)
			{
				return (Arriving.Value.Chosen & Chosen.PaintOnly) != 0;
			}

			return false;
		}

		// Where a watched operation changed the paint, the compiler's saved hash is spoiled so
		// the game saves it again.
		internal static void SaveIfRepainted(TerrainComp compiler, ulong before)
		{
			if (compiler == null || before == 0ul)
			{
				return;
			}

			if (PaintFingerprint(GameHooks.PaintMask(compiler), GameHooks.ModifiedPaint(compiler)) != before)
			{
				// The inverted hash never equals the current one, so the game sees a change and
				// saves again.
				GameHooks.LastHash(compiler) = ~GameHooks.PaintMaskHash(compiler);
			}
		}

		// An FNV-1a hash of every painted cell; never 0.
		internal static ulong PaintFingerprint(Color[] paint, bool[] painted)
		{
			// This is the FNV-1a offset basis. The result is never 0, because PaintBefore uses 0
			// to mean "not watched".
			ulong hash = 14695981039346656037ul;

			if (paint == null || painted == null)
			{
				// Missing arrays give the fixed value 1, so a compiler without paint never
				// triggers a save.
				return 1ul;
			}

			int count = Math.Min(paint.Length, painted.Length);

			for (int i = 0; i < count; i++)
			{
				if (painted[i])
				{
					Color colour = paint[i];

					// The cell index is hashed too, so the same colour moved to another cell still
					// changes the fingerprint.
					hash = Mix(hash, (uint)i);
					hash = Mix(hash, Bits(colour.r));
					hash = Mix(hash, Bits(colour.g));
					hash = Mix(hash, Bits(colour.b));
					hash = Mix(hash, Bits(colour.a));
				}
			}

			return hash != 0ul ? hash : 1ul;
		}

		private static ulong Mix(ulong hash, uint value)
		{
			// Four bytes are fed in, lowest first, with the xor before the multiply, as FNV-1a
			// requires.
			for (int shift = 0; shift < 32; shift += 8)
			{
				hash ^= (value >> shift) & 255u;
				hash *= 1099511628211ul;
			}

			return hash;
		}

		private static uint Bits(float value)
		{
			// The raw bits are hashed, so any change to a float's stored bits, even between -0 and
			// 0, changes the fingerprint.
			FloatBits bits = default(FloatBits);

			bits.Float = value;

			return bits.Bits;
		}

		internal static void ApplySquare(TerrainComp compiler, Vector3 position, Vector3 facing, TerrainOp.Settings settings)
		{
			Tool tool = Tool.WithSettings(settings);

			if (tool == null || !tool.Square || compiler == null)
			{
				return;
			}

			Numbers numbers = Arriving.HasValue && ArrivingFor == settings ? Arriving.Value : new Numbers();
			// A square stroke with no points falls back to 3 across and 3 deep.
			int points = (numbers.Chosen & Chosen.Points) != 0 ? numbers.Points : 3;
			int across = (numbers.Chosen & Chosen.Points) != 0 ? numbers.Across : points;
			// Without an arriving lift, the operation's own raise delta is used.
			float lift = (numbers.Chosen & Chosen.Lift) != 0 ? numbers.Lift : settings.m_raiseDelta;
			Footprint footprint = new Footprint(Mathf.RoundToInt(position.x), Mathf.RoundToInt(position.z), points, across, TurnOf(facing));
			Ground ground = GroundOf(compiler);

			if (ground == null)
			{
				WarnGrid();
				return;
			}

			float anchor = compiler.transform.position.y;
			// The target is moved into the compiler's local heights, like anchor in ApplyFlatten.
			float target = Ghost.SquareTarget(tool, settings, position.y) - anchor;
			bool inDeepnorth = settings.m_paintType == TerrainModifier.PaintType.Cultivate && WorldGenerator.IsDeepnorth(position.x, position.z);

			Squares.Apply(ground, footprint, KindOf(tool, numbers), target, lift, Squares.ColourOf(settings.m_paintType), inDeepnorth);
			Redrawn(compiler, position, (float)footprint.Reach + 1f);
		}

		internal static void ApplySlope(TerrainComp compiler, Vector3 position, Vector3 facing, TerrainOp.Settings settings)
		{
			Numbers numbers = Arriving.HasValue && ArrivingFor == settings ? Arriving.Value : new Numbers();
			SlopeStroke slope = SlopeOf(position, facing, numbers, settings);

			if (slope == null)
			{
				WarnPlane();
				return;
			}

			Ground ground = GroundOf(compiler);

			if (ground == null)
			{
				WarnGrid();
				return;
			}

			slope.ApplyTo(ground, compiler.transform.position.y, Squares.ColourOf(settings.m_paintType));
			Redrawn(compiler, position, slope.Reach + 1f);
		}

		// The slope a stroke's numbers describe, or null where they carry no plane.
		internal static SlopeStroke SlopeOf(Vector3 position, Vector3 facing, Numbers numbers, TerrainOp.Settings settings)
		{
			if ((numbers.Chosen & Chosen.Plane) == 0)
			{
				return null;
			}

			// Without an arriving sharpness, it is derived from the operation's smooth power.
			float sharpness = (numbers.Chosen & Chosen.Sharpness) != 0 ? numbers.Sharpness : Facts.SharpnessOfSmooth(settings.m_smoothPower);
			SlopeStroke slope;

			if ((numbers.Slope & SlopeFlags.Round) != 0)
			{
				float radius = (numbers.Chosen & Chosen.Radius) != 0 ? numbers.Radius : settings.m_smoothRadius;

				slope = SlopeStroke.Circle(Preview.Nearest(position.x), Preview.Nearest(position.z), radius, sharpness, numbers.Slope);
			}
			else
			{
				// A square slope with no points falls back to 5.
				int points = (numbers.Chosen & Chosen.Points) != 0 ? numbers.Points : 5;
				int across = (numbers.Chosen & Chosen.Points) != 0 ? numbers.Across : points;

				slope = SlopeStroke.Square(new Footprint(Mathf.RoundToInt(position.x), Mathf.RoundToInt(position.z), points, across, TurnOf(facing)), sharpness, numbers.Slope);
			}

			slope.Plane = numbers.Plane;
			slope.HasPlane = true;

			return slope;
		}

		private static void WarnPlane()
		{
			if (!warnedPlane)
			{
				warnedPlane = true;

				Module.Log.LogWarning("A Slope stroke arrived without a slope it could use, so it changed nothing.");
			}
		}

		// What a square tool does: its own kind, or only paint where the stroke is paint-only
		// and the tool does not remove.
		internal static SquareKind KindOf(Tool tool, Numbers numbers)
		{
			// Remove keeps its own kind even on a paint-only stroke.
			if ((numbers.Chosen & Chosen.PaintOnly) == 0 || tool.Kind == SquareKind.Remove)
			{
				return tool.Kind;
			}

			return SquareKind.Paint;
		}

		// The compiler's ground, or null where its heightmap is not on a one-meter grid.
		private static Ground GroundOf(TerrainComp compiler)
		{
			Heightmap heightmap = GameHooks.HeightmapOf(compiler);
			int width = GameHooks.Width(compiler);

			// Work is done only on a one-meter grid, since cells are addressed as whole metres
			// from the origin.
			if (heightmap == null || width <= 0 || Mathf.Abs(heightmap.m_scale - 1f) > 0.0001f)
			{
				return null;
			}

			Vector3 centre = compiler.transform.position;

			return new Ground
			{
				Width = width,
				OriginX = Mathf.RoundToInt(centre.x) - width / 2,
				OriginZ = Mathf.RoundToInt(centre.z) - width / 2,
				LevelDelta = GameHooks.LevelDelta(compiler),
				SmoothDelta = GameHooks.SmoothDelta(compiler),
				ModifiedHeight = GameHooks.ModifiedHeight(compiler),
				PaintMask = GameHooks.PaintMask(compiler),
				ModifiedPaint = GameHooks.ModifiedPaint(compiler),
				HeightAt = (x, z) => heightmap.GetHeight(x, z)
			};
		}

		// Resets again the grass around the operations of the tick before.
		internal static void Tick()
		{
			// What was queued a tick ago is reset now; this tick's queue then moves up, giving
			// each operation exactly one late reset.
			if (GrassNow.Count > 0 && ClutterSystem.instance != null)
			{
				foreach ((Vector3 position, float grass) in GrassNow)
				{
					ClutterSystem.instance.ResetGrass(position, grass);
				}
			}

			GrassNow.Clear();
			GrassNow.AddRange(GrassLater);
			GrassLater.Clear();
		}

		// Called where the module lets everything go: nothing persists across the disable.
		internal static void Forget()
		{
			// The loaned settings are restored first, so no operation keeps borrowed values after
			// the disable.
			Restore();
			Current = null;
			Undo.Clear();
			Done();
			GrassLater.Clear();
			GrassNow.Clear();
		}

		private static readonly List<(Vector3, float)> GrassLater = new List<(Vector3, float)>();
		private static readonly List<(Vector3, float)> GrassNow = new List<(Vector3, float)>();
		private static readonly List<PointChange> Checked = new List<PointChange>();
		private static bool warnedGrid;
		private static bool warnedPlane;

		private sealed class Lent
		{
			internal TerrainOp.Settings Settings;
			internal bool Level, Raise, Smooth;
			internal float LevelRadius, RaiseRadius, SmoothRadius, PaintRadius;
			internal float RaisePower, SmoothPower;
			internal float RaiseDelta;
		}

		[StructLayout(LayoutKind.Explicit)]
		private struct FloatBits
		{
			[FieldOffset(0)]
			internal float Float;

			[FieldOffset(0)]
			internal uint Bits;
		}
	}
}
