using UnityEngine;
using static HouseTrained.Module;

namespace HouseTrained.Move;

/// <summary>
/// A following tame that has stayed far behind, out of the player's sight and with no way nearer, is set
/// down on a spot near the player that is hidden from view, free of obstacles and defenses and has a path
/// to the player.
/// </summary>
internal static class CatchUp
{
	/// <summary>
	/// How many spot searches may run each second, across all tames.
	/// </summary>
	private const int SearchesPerSecond = 3;

	/// <summary>
	/// The radius the game searches for a valid point around each wanted spot.
	/// </summary>
	private const float Snap = 2f;

	/// <summary>
	/// The searches left in the current second.
	/// </summary>
	private static int searchesLeft;
	/// <summary>
	/// All tames share this budget, filled again to SearchesPerSecond when the second runs out.
	/// </summary>
	private static float searchesUntil;

	/// <summary>
	/// Layer masks, built on first use: one for line of sight, one for the room a tame needs.
	/// </summary>
	private static int viewMask;
	private static int roomMask;

	/// <summary>
	/// Whether this tame is looked at at all.
	/// </summary>
	internal static bool Considered(bool on, bool yours, bool onShip, bool heldInPen, float distance, float far, float noNearerFor, float after)
	{
		return on && yours && !onShip && !heldInPen && distance > far && noNearerFor >= after;
	}

	/// <summary>
	/// Bring the tame to the player when every condition holds and a spot is found.
	/// </summary>
	internal static bool Comes(BaseAI ai, Character tame, MoveInfo m, Player him, float distance, float front, float gap, float now, bool onShip, bool heldInPen)
	{
		if (MoveHooks.Body == null || MoveHooks.ValidPoint == null || Pathfinding.instance == null || ZNet.instance == null)
		{
			return false;
		}

		float stayingPut = now - m.NearestAt;
		float after = Settings.FollowCatchUpAfter.Value;
		SimulationDistance world = ZNet.instance.GetSyncedSimulationDistance();
		float far = MoveRules.FarBehind(Settings.FollowCatchUpFar.Value, MoveRules.SafeReach(world.NearSimulationDistance, world.IsClassic));
		// Reference comparison, so a Unity destroyed-object check is not used.
		bool yours = (object)him == Player.m_localPlayer;
		if (!Considered(Settings.FollowCatchUp.Value, yours, onShip, heldInPen, distance, far, stayingPut, after))
		{
			return false;
		}

		if (now >= m.SightUntil)
		{
			// Sight is read again at most once a second.
			m.SightUntil = now + 1f;
			m.OutOfSight = Hidden(tame.GetCenterPoint(), him);
		}

		bool withYou = tame.InInterior() || him.InInterior();
		if (!MoveRules.ComesToYou(true, yours, Tames.Of(tame).Summon, withYou, distance, far, m.OutOfSight, stayingPut, after) || now < m.NextSpotSearch)
		{
			return false;
		}

		// Each tame searches once a second at most, whether the search finds a spot or the shared
		// budget runs out.
		m.NextSpotSearch = now + 1f;
		if (now >= searchesUntil)
		{
			searchesUntil = now + 1f;
			searchesLeft = SearchesPerSecond;
		}

		if (searchesLeft <= 0)
		{
			return false;
		}

		searchesLeft--;
		Vector3 spot;
		if (!Spot(ai, tame, him, front, gap, out spot))
		{
			return false;
		}

		Place(ai, tame, spot, him.transform.position);
		// The tame counts as having just come nearer, so the staying-put timer starts again from
		// here.
		m.NearestToHim = Vector3.Distance(spot, him.transform.position);
		m.NearestAt = now;
		m.Walk.Reset(spot, now);
		if (Settings.FollowMoveLog.Value)
		{
			Log.LogInfo($"House Trained: a {Utils.GetPrefabName(tame.gameObject)} was {distance:0} m behind you, out of your sight, for {stayingPut:0} s " + "with no way nearer, and came to you (following).");
		}

		return true;
	}

	/// <summary>
	/// Whether the point is out of the player's sight: blocked from the player's eyes (the camera for the
	/// local player) or turned away from.
	/// </summary>
	private static bool Hidden(Vector3 middle, Player him)
	{
		Masks();
		Vector3 eyes = him.GetEyePoint();
		Vector3 heading = him.GetLookDir();
		if ((object)him == Player.m_localPlayer && GameCamera.instance != null)
		{
			eyes = GameCamera.instance.transform.position;
			heading = GameCamera.instance.transform.forward;
		}

		Vector3 toward = middle - eyes;
		// A point within 1 cm of the eyes counts as not blocked.
		bool blocked = toward.sqrMagnitude > 0.0001f && Physics.Raycast(eyes, toward.normalized, toward.magnitude, viewMask);
		heading.y = 0f;
		toward.y = 0f;
		// With no flat heading or direction, the angle is taken as 180, fully turned away.
		float turn = heading.sqrMagnitude > 1e-06f && toward.sqrMagnitude > 1e-06f ? Vector3.Angle(heading, toward) : 180f;
		return MoveRules.OutOfSight(blocked, turn);
	}

	/// <summary>
	/// The first spot around the player, ring by ring, that passes every test.
	/// </summary>
	private static bool Spot(BaseAI ai, Character tame, Player him, float front, float gap, out Vector3 spot)
	{
		spot = Vector3.zero;
		Masks();
		Vector3 center = him.transform.position;
		Vector3 heading = (object)him == Player.m_localPlayer && GameCamera.instance != null ? GameCamera.instance.transform.forward : him.GetLookDir();
		// The tame's scaled body and head reach.
		TameInfo info = Tames.Of(tame);
		Reach head = info.ReachNow(tame.transform);
		float scale = tame.transform.localScale.y;
		float radius = Mathf.Max(info.BodyRadius * scale, 0.2f);
		// The height is at least two radii, so the capsule's ends never cross.
		float height = Mathf.Max(info.BodyHeight * scale, radius * 2f);
		float foot = info.FootOffset * scale;
		// Level 0 tries the nearer distances; level 1 stands further off when no spot was found
		// near.
		for (int roomLevel = 0; roomLevel < 2; roomLevel++)
		{
			float distance = MoveRules.SpotDistance(him.GetRadius(), front, gap, roomLevel);
			foreach (float angle in MoveRules.SpotAngles)
			{
				Vector3 wanted = center + MoveRules.SpotOffset(heading, angle, distance);
				if (!(Pathfinding.instance.FindValidPoint(out Vector3 found, wanted, Snap, ai.m_pathAgentType) && MoveHooks.ValidPoint(ai, found)))
				{
					continue;
				}

				if (ZoneSystem.instance != null && ZoneSystem.instance.IsLava(found, false) || Floating.GetLiquidLevel(found, 1f, LiquidType.All) > found.y + 0.3f || EffectArea.IsPointInsideArea(found, EffectArea.Type.Fire, 0f) != null)
				{
					continue;
				}

				// The tame's body as a capsule standing on the spot.
				Vector3 topOfFeet = found + Vector3.up * (foot + radius + 0.15f);
				Vector3 topOfHead = found + Vector3.up * (foot + Mathf.Max(height - radius, radius + 0.15f));
				// The cheap physics checks come first; the path check, the costliest, runs last.
				if (Physics.CheckCapsule(topOfFeet, topOfHead, radius, roomMask, QueryTriggerInteraction.Ignore) || OnDefense(tame, found, radius) || HeadBlocked(found, center, head) || !Hidden(found + Vector3.up, him) || !Pathfinding.instance.HavePath(found, center, ai.m_pathAgentType))
				{
					continue;
				}

				spot = found;
				return true;
			}
		}

		return false;
	}

	/// <summary>
	/// Build the layer masks by layer name.
	/// </summary>
	private static void Masks()
	{
		// Zero means not built yet; GetMask is called once, on first use.
		viewMask = viewMask != 0 ? viewMask : LayerMask.GetMask("Default", "static_solid", "Default_small", "piece", "terrain", "viewblock", "vehicle");
		roomMask = roomMask != 0 ? roomMask : LayerMask.GetMask("Default", "static_solid", "Default_small", "piece", "vehicle", "character", "character_net", "character_ghost");
	}

	/// <summary>
	/// Whether a sphere where the tame's head would be, facing the player, hits anything.
	/// </summary>
	private static bool HeadBlocked(Vector3 point, Vector3 player, Reach head)
	{
		Vector3 flatness = player - point;
		flatness.y = 0f;
		if (flatness.sqrMagnitude < 0.0001f)
		{
			return false;
		}

		float size = Mathf.Max(head.Radius, 0.1f);
		// The sphere lies within the head's reach, kept no lower than its own size, so it does not
		// touch the ground.
		return Physics.CheckSphere(point + flatness.normalized * Mathf.Max(head.Ahead - size, 0f) + Vector3.up * Mathf.Max(head.Top - size, size), size, roomMask, QueryTriggerInteraction.Ignore);
	}

	/// <summary>
	/// A tame the feature would keep clear on a defense's footprint is not put down on it.
	/// </summary>
	private static bool OnDefense(Character tame, Vector3 point, float radius)
	{
		if (!GameWalk.KeepsClearOfDefenses(tame))
		{
			return false;
		}

		float reach = radius + Settings.PathsMargin.Value;
		foreach (Paths.Footprint footprint in Paths.Hazards.Now(Time.time))
		{
			// A segment from the point to itself gives the point's distance to the footprint.
			if (Paths.PathRules.SegmentDistance(footprint, point, point) < reach)
			{
				return true;
			}
		}

		return false;
	}

	/// <summary>
	/// Put the tame on the spot, facing the player, stop it and have its path planned again.
	/// </summary>
	private static void Place(BaseAI ai, Character tame, Vector3 spot, Vector3 player)
	{
		Vector3 facing = player - spot;
		facing.y = 0f;
		Quaternion heading = facing.sqrMagnitude > 0.0001f ? Quaternion.LookRotation(facing.normalized) : tame.transform.rotation;
		// Set 5 cm up, so the body does not start inside the ground.
		Vector3 body = spot + Vector3.up * 0.05f;
		tame.transform.SetPositionAndRotation(body, heading);
		Rigidbody rigidbody = MoveHooks.Body(tame);
		if (rigidbody != null)
		{
			// The rigidbody is moved as well, or physics would put the tame back where it was.
			rigidbody.position = body;
			rigidbody.rotation = heading;
			rigidbody.linearVelocity = Vector3.zero;
		}

		ai.StopMoving();
		GameWalk.Replan(ai);
	}
}
