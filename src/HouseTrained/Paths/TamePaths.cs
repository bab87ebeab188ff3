using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Runtime.CompilerServices;
using UnityEngine;
using UnityEngine.AI;
using static HouseTrained.Module;

namespace HouseTrained.Paths;

/// <summary>
/// The settings the navmesh's marks were built for, so a change to any of them is seen on the next tick.
/// </summary>
internal struct MarksKey : IEquatable<MarksKey>
{
	internal bool On;
	internal float Margin;
	internal bool Spikes;
	internal bool Traps;
	internal bool Fires;
	internal bool AnyPiece;
	internal bool EveryTame;
	internal string List;

	public bool Equals(MarksKey other)
	{
		return On == other.On && Margin == other.Margin && Spikes == other.Spikes && Traps == other.Traps && Fires == other.Fires && AnyPiece == other.AnyPiece && EveryTame == other.EveryTame && string.Equals(List, other.List, StringComparison.Ordinal);
	}

	public override bool Equals(object obj)
	{
		return obj is MarksKey other && Equals(other);
	}

	public override int GetHashCode()
	{
		// Only On, Margin and List feed the hash; keys that differ only in the flags share a
		// bucket, which Equals still tells apart.
		return (On ? 1 : 0) ^ Margin.GetHashCode() ^ (List ?? string.Empty).GetHashCode();
	}

	/// <summary>
	/// Whether the choice of tames differs, which is what drops the per-tame tables.
	/// </summary>
	internal bool TamesDiffer(MarksKey other)
	{
		// Margin or kind changes keep the per-tame tables; only the set of chosen tames clears
		// them.
		return EveryTame != other.EveryTame || !string.Equals(List, other.List, StringComparison.Ordinal);
	}
}

/// <summary>
/// Paths that keep tames clear of the player's defenses. Tick keeps the navmesh's marks in step with the
/// settings once a frame; After runs after the game has worked out a tame's path and, when that path passes
/// near a defense, asks the navmesh again with the marked areas avoided and puts the answer in its place.
/// </summary>
internal static class TamePaths
{
	private const float SummaryEvery = 60f;
	private const float EachPathLogEvery = 10f;

	/// <summary>
	/// The rate and ceiling of the budget for asking paths again.
	/// </summary>
	private const float AsksPerSecond = 8f;

	/// <summary>
	/// Whether the feature runs; read on every tick and every request.
	/// </summary>
	internal static bool On;

	/// <summary>
	/// An error was caught, so the feature stands down until the game starts again; the rest of the mod stays.
	/// </summary>
	private static bool failed;

	/// <summary>
	/// The agent and ends of the path being asked again, read by Ask. Cleared straight after.
	/// </summary>
	private static AgentFacts askFacts;
	private static Vector3 askFrom;
	private static Vector3 askTo;
	private static NavMeshQueryFilter gameFilter;

	/// <summary>
	/// The tick's time, handed to Marks.Check.
	/// </summary>
	private static float checkNow;

	/// <summary>
	/// The query's answer, kept between queries.
	/// </summary>
	private static NavMeshPath navPath;

	/// <summary>
	/// The parsed list and the settings version it was parsed from.
	/// </summary>
	private static Names list;
	private static int listVersion = int.MinValue;

	/// <summary>
	/// The state the marks were last built for. marksKeyKnown keeps the first frame from counting as a change.
	/// </summary>
	private static MarksKey marksKey;
	private static bool marksKeyKnown;

	/// <summary>
	/// Run a piece of the feature's work; an error turns the feature off and is logged once.
	/// </summary>
	internal static void Guard(string task, Action work)
	{
		if (failed)
		{
			return;
		}

		try
		{
			work();
		}
		catch (Exception e)
		{
			failed = true;
			// On drops before the marks are taken down, so no request in the same frame asks with
			// half-removed marks.
			On = false;
			Marks.Building(false);
			Warn("House Trained's paths around your defenses stopped after an error while " + task + ": tames walk the game's own " + "paths until the game is started again. The rest of House Trained is not affected." + $"\n{e}");
		}
	}

	/// <summary>
	/// Take the feature's paths off now: the flag first, then the marks and what was remembered.
	/// </summary>
	internal static void Off()
	{
		On = false;
		try
		{
			// Rebuilding with false takes every mark off the navmesh; Forget runs in finally so
			// the caches clear even when the rebuild throws.
			Marks.Rebuild(false, -1);
		}
		finally
		{
			Marks.Forget();
			Hazards.Forget();
		}
	}

	/// <summary>
	/// Once a frame: rebuild the navmesh's marks when the settings they depend on changed, check them, and
	/// write the summary line once a minute.
	/// </summary>
	internal static void Tick(float now)
	{
		// The feature builds marks only when no other mod has hooked marks or paths; either hook
		// being taken keeps the navmesh as the game made it.
		bool built = !failed && Parts.PathsOn && !PathHooks.Is(PathFeature.Marks) && !PathHooks.Is(PathFeature.Paths);
		MarksKey mine = KeyNow(built);
		// On the first frame marksKeyKnown is false, so there is no rebuild just for starting up.
		if (marksKeyKnown && !mine.Equals(marksKey))
		{
			if (mine.TamesDiffer(marksKey))
			{
				// Only the tables a change of tames drops.
				Marks.ForgetTames();
			}

			try
			{
				// -1 passes no single tile, so every tile the key touches is built again.
				int changed = Marks.Rebuild(built, -1);
				if (Settings.PathsLog.Value)
				{
					Log?.LogInfo($"House Trained: tames' paths around your defenses: {changed} navmesh tiles built again for the change.");
				}
			}
			catch (Exception e)
			{
				Warn("House Trained: tames' paths around your defenses couldn't have the navmesh built again: its marks go at the " + $"game's own rebuilds.\n{e}");
			}
		}

		// The key is stored even when the rebuild threw, so a failed rebuild is not tried again
		// every frame.
		marksKey = mine;
		marksKeyKnown = true;
		On = built;
		if (!On)
		{
			return;
		}

		checkNow = now;
		Guard("checking the navmesh's marks", check);
		// nextSummary starts at zero, so the first tick writes a summary and then one every 60 s.
		if (now >= nextSummary)
		{
			nextSummary = now + SummaryEvery;
			if (Settings.PathsLog.Value && (looked > 0 || Marks.TilesMarked > 0))
			{
				Log?.LogInfo($"House Trained: tames' paths around your defenses, the last minute: {looked} tame paths worked out, {near} near a defense, " + $"{changed[0]} kept the whole margin, {changed[1]} half of it, {changed[2]} just clear, {same} found the game's own way, " + $"{kept} went the game's way past a defense, {remembered} the same again, {overBudget} over the budget " + $"({queries} paths asked again, {spent.Elapsed.TotalMilliseconds:0.0} ms); {Marks.TilesMarked} navmesh tiles marked " + $"({Marks.BoxesAdded} marks, {Marks.Spent.Elapsed.TotalMilliseconds:0.0} ms).");
			}

			// Counters reset every minute whether or not the line was written, so each line covers
			// one minute only.
			looked = near = same = kept = remembered = overBudget = queries = 0;
			Array.Clear(changed, 0, changed.Length);
			spent.Reset();
			Marks.TilesMarked = Marks.BoxesAdded = 0;
			Marks.Spent.Reset();
		}
	}

	/// <summary>
	/// The settings the marks depend on.
	/// </summary>
	private static MarksKey KeyNow(bool on)
	{
		// Before settings are bound only On is known; the rest stay at their defaults.
		return Settings.PathsMargin == null ? new MarksKey { On = on } : new()
		{
			On = on,
			Margin = Settings.PathsMargin.Value,
			Spikes = Settings.PathsSpikes.Value,
			Traps = Settings.PathsTraps.Value,
			Fires = Settings.PathsFires.Value,
			AnyPiece = Settings.PathsWhose.Value == WallKind.AnyBuildingPiece,
			EveryTame = Settings.PathsWhich.Value == WhichTames.EveryTame,
			List = Settings.PathsList.Value
		};
	}

	/// <summary>
	/// After the game has worked out a path: for a tame with a path, decide whether to ask again around the
	/// defenses, once per path and frame.
	/// </summary>
	internal static void After(BaseAI ai, Vector3 target)
	{
		Character creature = PathHooks.AiCharacter(ai);
		if (creature == null || !creature.IsTamed())
		{
			return;
		}

		List<Vector3> path = PathHooks.PathOf(ai);
		if (path is not { Count: > 0 })
		{
			return;
		}

		// Already handled this frame for what is left of the same path.
		float now = Time.time;
		// Time.time is the same all through a frame, so HandledAt == now means this path was
		// handled earlier in this frame.
		PathState state = states.GetValue(ai, makeState);
		// A second call in the frame only returns early if the path is still what was left before;
		// a new path is decided again.
		if (state.HandledAt == now && PathRules.StillLeft(path, state.Left))
		{
			return;
		}

		try
		{
			Decide(ai, creature, path, target, now, state);
		}
		finally
		{
			// In finally, so a path that threw is still marked handled and is not retried in the
			// same frame.
			state.HandledAt = now;
			state.Left.Clear();
			state.Left.AddRange(path);
		}
	}

	/// <summary>
	/// The rules, the budget and the asking again for one tame's path.
	/// </summary>
	private static void Decide(BaseAI ai, Character tame, List<Vector3> path, Vector3 target, float now, PathState state)
	{
		TameInfo info = Tames.Of(tame);
		Character enemy = ai.GetTargetCreature();
		if (!PathRules.Decide(On, true, HouseTrained.Ride.Mounts.Ridden(ai), tame.IsFlying(), Chosen(info), enemy != null, Settings.PathsFighting.Value))
		{
			return;
		}

		AgentFacts facts = Marks.Facts(ai.m_pathAgentType);
		if (facts == null || !facts.Walks)
		{
			return;
		}

		// The tame's body, scaled, noted for its agent.
		float scaleY = Mathf.Abs(tame.transform.localScale.x);
		// NoteBody returning true skips this path; the agent's facts change and later paths use
		// the new body.
		if (Marks.NoteBody(facts, info.BodyRadius * scaleY, info.BodyHeight * scaleY))
		{
			return;
		}

		spent.Start();
		try
		{
			looked++;
			float margin = Settings.PathsMargin.Value;
			float reach = facts.Reach;
			Vector3 from = ai.transform.position;
			// The extra 0.5 m widens the first test past reach plus margin, so a path at the very
			// edge still counts as near.
			if (!PathRules.NearPath(from, path, Hazards.Now(now), reach + margin + 0.5f))
			{
				return;
			}

			near++;
			// A target with no way around is not asked again until it moves or the remembered time
			// runs out, which keeps the budget for other tames.
			if (PathRules.Remembered(state.FailedTarget, state.FailedAt, target, now))
			{
				// The last ask found no way around and the target has not moved.
				remembered++;
				return;
			}

			Ends ends = new()
			{
				Slack = PathRules.Slack(reach, margin),
				Detour = Settings.PathsDetour.Value
			};
			if (enemy != null)
			{
				float strike = tame is Humanoid humanoid && humanoid.GetCurrentWeapon() != null ? humanoid.GetCurrentWeapon().m_shared.m_aiAttackRange : 0f;
				// Written as !(x > 0) so that NaN ranges also leave the game's path in place.
				if (!(strike > 0f))
				{
					// No attack range to stand at: the game's own path stays.
					return;
				}

				ends.Fighting = true;
				ends.EnemyRadius = enemy.GetRadius();
				ends.AttackRange = strike;
			}

			// A path that passes within reach alone, with no margin, is the closer call; that flag
			// is handed to the budget.
			if (!budget.Take(now, PathRules.NearPath(from, path, Hazards.Now(now), reach)))
			{
				overBudget++;
				return;
			}

			// Ask reads these statics, so they are set before Choose runs and askFacts is cleared
			// in finally.
			askFacts = facts;
			askFrom = from;
			askTo = target;
			gameFilter = new NavMeshQueryFilter
			{
				agentTypeID = facts.Id,
				areaMask = facts.AreaMask
			};
			Vector3 goal = target;
			// GameReached is true only when the game's own path ends where the snapped target is,
			// so Choose can compare against a reaching path.
			ends.GameReached = Snap(ref goal, facts, gameFilter) && PathRules.Reached(path, goal);
			int ordered = PathRules.Choose(ask, from, path, joined, ends, Settings.PathsKeepMore.Value, way);
			// The game's list is changed in place, because the game's AI keeps this same list.
			if (ordered >= 0 && !PathRules.Same(way, path))
			{
				// changed is indexed by level: 0 the whole margin, 1 half, 2 just clear.
				changed[ordered]++;
				path.Clear();
				path.AddRange(way);
			}
			else if (ordered >= 0)
			{
				same++;
			}
			else
			{
				kept++;
				state.FailedTarget = target;
				state.FailedAt = now;
			}

			if (Settings.PathsLog.Value && now >= nextPathLog)
			{
				nextPathLog = now + EachPathLogEvery;
				Log?.LogInfo(ordered >= 0 ? $"House Trained: {info.Shown} at {from:F0} paths around a defense ({LevelWords(ordered)}), {path.Count} corners." : $"House Trained: {info.Shown} at {from:F0} goes the game's way past a defense (no way around within the settings).");
			}
		}
		finally
		{
			askFacts = null;
			spent.Stop();
		}
	}

	/// <summary>
	/// The level in words, for the line about one path.
	/// </summary>
	private static string LevelWords(int level)
	{
		switch (level)
		{
			case 0:
			{
				return "the whole margin";
			}

			case 1:
			{
				return "half the margin";
			}
			default:
			{
				return "just clear";
			}
		}
	}

	/// <summary>
	/// Whether the setting chooses this tame, the parsed list kept until the settings change.
	/// </summary>
	private static bool Chosen(TameInfo info)
	{
		if (listVersion != Settings.Version)
		{
			listVersion = Settings.Version;
			list = Names.From(Settings.PathsList.Value);
		}

		// Parsing happens once per settings version; when the version changes, the next check
		// rebuilds the list.
		return Names.Chooses(Settings.PathsWhich.Value, list, info.Prefab, info.Token, info.Shown);
	}

	/// <summary>
	/// One question at a level, counted here.
	/// </summary>
	private static PathAnswer Ask(int level, List<Vector3> into)
	{
		queries++;
		return Query(askFrom, askTo, askFacts, PathRules.MaskFor(level), into);
	}

	/// <summary>
	/// The partial-join test, with the game's own filter.
	/// </summary>
	private static bool Joined(Vector3 a, Vector3 b)
	{
		return PathRules.SameFloor(a, b) && !NavMesh.Raycast(a, b, out NavMeshHit _, gameFilter);
	}

	/// <summary>
	/// One navmesh query with the given area mask, the corners copied out and cleaned.
	/// </summary>
	private static PathAnswer Query(Vector3 from, Vector3 to, AgentFacts facts, int mask, List<Vector3> into)
	{
		into.Clear();
		NavMeshQueryFilter filter = new()
		{
			agentTypeID = facts.Id,
			areaMask = mask & facts.AreaMask
		};
		if (!Snap(ref from, facts, filter))
		{
			return PathAnswer.None;
		}

		if (!Snap(ref to, facts, filter))
		{
			return PathAnswer.None;
		}

		// The NavMeshPath is made once and reused, so queries do not allocate.
		navPath ??= new NavMeshPath();
		if (!NavMesh.CalculatePath(from, to, filter, navPath) || navPath.status == NavMeshPathStatus.PathInvalid)
		{
			return PathAnswer.None;
		}

		// corners holds 256; a longer path is cut to the first 256 corners.
		int count = navPath.GetCornersNonAlloc(corners);
		if (count == 0)
		{
			return PathAnswer.None;
		}

		bool partial = navPath.status == NavMeshPathStatus.PathPartial;
		if (partial && (UnderGround(corners[0]) || UnderGround(corners[count - 1])))
		{
			// A partial path with an end below the ground is not used.
			return PathAnswer.None;
		}

		for (int i = 0; i < count; i++)
		{
			into.Add(corners[i]);
		}

		Clean(into, filter);
		return partial ? PathAnswer.Partial : PathAnswer.Complete;
	}

	/// <summary>
	/// Lift the point onto the ground, keep a swimmer's point no higher than its depth below the water line,
	/// then move it onto the navmesh, sampling at widening radii.
	/// </summary>
	private static bool Snap(ref Vector3 point, AgentFacts facts, NavMeshQueryFilter filter)
	{
		ZoneSystem zoneSystem = ZoneSystem.instance;
		if (zoneSystem != null)
		{
			if (zoneSystem.GetGroundHeight(point, out float ground) && point.y < ground)
			{
				point.y = ground;
			}

			if (facts.Swims)
			{
				// 30 is taken as the water line: a swimmer's point is raised to at least its depth
				// below it.
				point.y = Mathf.Max(30f - facts.SwimDepth, point.y);
			}
		}

		// The radius grows 1.5, 3, 6, 12 m; the closest hit is taken first, so a point is not
		// pulled far when a near one exists.
		if (NavMesh.SamplePosition(point, out NavMeshHit hit, 1.5f, filter) || NavMesh.SamplePosition(point, out hit, 3f, filter) || NavMesh.SamplePosition(point, out hit, 6f, filter) || NavMesh.SamplePosition(point, out hit, 12f, filter))
		{
			point = hit.position;
			return true;
		}

		return false;
	}

	/// <summary>
	/// Whether the point lies more than a metre below the ground.
	/// </summary>
	private static bool UnderGround(Vector3 point)
	{
		ZoneSystem zoneSystem = ZoneSystem.instance;
		return zoneSystem != null && zoneSystem.GetGroundHeight(point, out float ground) && point.y < ground - 1f;
	}

	/// <summary>
	/// Drop corners that can be seen past, then add a control point on each side of every remaining corner
	/// where the navmesh lets it through.
	/// </summary>
	private static void Clean(List<Vector3> path, NavMeshQueryFilter filter)
	{
		// Two corners or fewer are already a straight line.
		if (path.Count <= 2)
		{
			return;
		}

		straight.Clear();
		int startIndex = 0;
		straight.Add(path[startIndex]);
		do
		{
			// NextNode always moves at least one step forward, so the loop ends at the last
			// corner.
			startIndex = NextNode(path, filter, startIndex);
			straight.Add(path[startIndex]);
		}
		while (startIndex < path.Count - 1);

		smooth.Clear();
		smooth.Add(straight[0]);
		for (int i = 1; i < straight.Count - 1; i++)
		{
			Vector3 prev = straight[i - 1];
			Vector3 current = straight[i];
			Vector3 next = straight[i + 1];
			Vector3 forward = (next - current).normalized;
			Vector3 back = (current - prev).normalized;
			Vector3 joint = (forward + back).normalized;
			// Example: a corner 6 m from the one before puts newPrev about 2 m back along the
			// joint direction, at the height halfway between them.
			Vector3 newPrev = current - joint * Vector3.Distance(current, prev) * 0.33f;
			newPrev.y = (current.y + prev.y) * 0.5f;
			// The test starts 0.1 m off the corner, so the corner's own edge does not count as a
			// hit.
			if (!NavMesh.Raycast(current + (newPrev - current).normalized * 0.1f, newPrev, out NavMeshHit _, filter) && !NavMesh.Raycast(newPrev, prev, out _, filter))
			{
				smooth.Add(newPrev);
			}

			smooth.Add(current);

			Vector3 newNext = current + joint * Vector3.Distance(current, next) * 0.33f;
			newNext.y = (current.y + next.y) * 0.5f;
			if (!NavMesh.Raycast(current + (newNext - current).normalized * 0.1f, newNext, out _, filter) && !NavMesh.Raycast(newNext, next, out _, filter))
			{
				smooth.Add(newNext);
			}
		}

		smooth.Add(straight[straight.Count - 1]);
		path.Clear();
		path.AddRange(smooth);
	}

	/// <summary>
	/// The furthest corner that can be reached in a straight line from the start.
	/// </summary>
	private static int NextNode(List<Vector3> path, NavMeshQueryFilter filter, int start)
	{
		// The next corner is always reachable, since it is the navmesh's own; testing starts two
		// ahead.
		for (int i = start + 2; i < path.Count; i++)
		{
			if (NavMesh.Raycast(path[start], path[i], out _, filter))
			{
				return i - 1;
			}
		}

		return path.Count - 1;
	}

	private sealed class PathState
	{
		/// <summary>
		/// The target of the last ask that found no way around, and when it was made.
		/// </summary>
		internal Vector3 FailedTarget;
		internal float FailedAt = float.NaN;

		/// <summary>
		/// When the path was last handled and what was left of it then.
		/// </summary>
		internal float HandledAt = float.NaN;
		internal readonly List<Vector3> Left = [];
	}

	#region per-tame state

	/// <summary>
	/// Keyed weakly on the AI, so state goes away with a destroyed creature.
	/// </summary>
	private static readonly ConditionalWeakTable<BaseAI, PathState> states = new();
	private static readonly ConditionalWeakTable<BaseAI, PathState>.CreateValueCallback makeState = _ => new PathState();

	#endregion

	#region cached delegates

	/// <summary>
	/// Delegates made once, so Choose is handed the same objects every call with no allocation.
	/// </summary>
	private static readonly Func<int, List<Vector3>, PathAnswer> ask = Ask;

	private static readonly Func<Vector3, Vector3, bool> joined = Joined;

	#endregion

	#region log timing

	private static float nextSummary;
	private static float nextPathLog;

	/// <summary>
	/// The marks' check, run under Guard on the tick's frame.
	/// </summary>
	private static readonly Action check = () => Marks.Check(checkNow);

	#endregion

	#region budget

	/// <summary>
	/// Rate and ceiling are both 8: at most 8 asks in a burst, filled again at 8 a second.
	/// </summary>
	private static readonly Budget budget = new(AsksPerSecond, AsksPerSecond);

	#endregion

	#region scratch

	private static readonly List<Vector3> way = [];
	private static readonly List<Vector3> straight = [];
	private static readonly List<Vector3> smooth = [];
	private static readonly Vector3[] corners = new Vector3[256];

	#endregion

	#region counters

	private static readonly int[] changed = new int[3];
	private static int looked;
	private static int near;
	private static int same;
	private static int kept;
	private static int remembered;
	private static int overBudget;
	private static int queries;
	private static readonly Stopwatch spent = new();

	#endregion
}
