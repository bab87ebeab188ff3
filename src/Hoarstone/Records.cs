using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using Hoarstone.Shapes;

namespace Hoarstone;

/// Every piece the world holds, and when the zones around each last changed.
internal static class Records
{
	internal const string WardPrefab = "guard_stone";

	/// <summary>
	/// Stored as a flag on a ward's record; Read copies it into Stone for wards only.
	/// </summary>
	internal static readonly int MarkHash = StringExtensionMethods.GetStableHashCode("obtetia.drarevex.hoarstone");
	internal static readonly int PaidHash = StringExtensionMethods.GetStableHashCode("obtetia.drarevex.hoarstone.cost");
	internal static readonly int WardHash = StringExtensionMethods.GetStableHashCode(WardPrefab);
	/// <summary>
	/// Zone controls are not pieces; a pass keeps them in a separate map keyed by the zone their
	/// position falls in.
	/// </summary>
	internal static readonly int ZoneControlHash = StringExtensionMethods.GetStableHashCode("_ZoneCtrl");

	/// <summary>
	/// Replaced whole at the end of a pass that found a difference, so a reader holding the old map
	/// keeps a consistent view.
	/// </summary>
	static Dictionary<ZDOID, PieceRecord> known = [];
	static Dictionary<ZoneId, ZDO> controls = [];
	static readonly Dictionary<ZoneId, float> lastChange = [];
	static int hashesNeverVersion = -1;

	/// How many we know.
	internal static int Count => known.Count;

	/// The zone control standing in this zone, or null.
	internal static ZDO ControlOf(ZoneId zone)
	{
		// A stored control can have gone invalid or been reused for another prefab since it was
		// noted, so each is checked again on read.
		if (!controls.TryGetValue(zone, out var control) || control is null || !control.IsValid() || control.GetPrefab() != ZoneControlHash)
			return null;
		var at = control.GetPosition();
		// Also null if the object has moved out of the zone it was filed under.
		return ZoneId.At(at.x, at.z).Equals(zone) ? control : null;
	}

	/// Every zone that holds one, in no order anyone should rely on.
	internal static IEnumerable<ZoneId> ControlZones => controls.Keys;

	/// How many full passes have finished since the last bind.
	internal static int Passes { get; private set; }

	/// The newest time anything changed in or around this zone, or negative infinity.
	internal static float LastChangeAround(ZoneId zone)
	{
		// Covers the 3x3 block around the zone, since Stamp only marks the zone a piece stands in.
		var last = float.NegativeInfinity;
		for (var dz = -1; dz <= 1; dz++)
			for (var dx = -1; dx <= 1; dx++)
				if (lastChange.TryGetValue(new ZoneId(zone.X + dx, zone.Z + dz), out var time) && time > last)
					last = time;
		return last;
	}

	/// A copy detached from the game, taken on the main thread, that the
	/// caller may keep.
	internal static PieceCopy[] Snapshot()
	{
		// Must run on the main thread: a pass or a creation notice can change known while it is
		// read.
		var copy = new PieceCopy[known.Count];
		var at = 0;
		foreach (var entry in known)
			copy[at++] = new PieceCopy
			{
				X = entry.Value.X,
				Z = entry.Value.Z,
				Stone = entry.Value.Stone,
				Id = entry.Key.ID
			};
		return copy;
	}

	/// A copy in an order that says nothing about how it was found, so the same
	/// world always yields the same shapes. Happens on the worker.
	internal static List<ShapePoint> Sorted(PieceCopy[] copy)
	{
		// Sorts the caller's array in place. Ties on position and mark fall to the id, so equal
		// layouts always come out in one order.
		Array.Sort(copy, (a, b) =>
		{
			var by = a.X.CompareTo(b.X);
			if (by != 0) return by;
			by = a.Z.CompareTo(b.Z);
			if (by != 0) return by;
			by = a.Stone.CompareTo(b.Stone);
			return by != 0 ? by : a.Id.CompareTo(b.Id);
		});
		var points = new List<ShapePoint>(copy.Length);
		foreach (var item in copy)
			points.Add(new ShapePoint(item.X, item.Z, item.Stone));
		return points;
	}

	/// A zone control the game has loaded, noted before the next pass finds it.
	internal static void NoteControl(ZDO zdo)
	{
		// Before any manager is bound there is no pass to hand the control to, so it is dropped.
		if (zdo is null || boundTo is null || !zdo.IsValid() || zdo.GetPrefab() != ZoneControlHash) return;
		var at = zdo.GetPosition();
		var zone = ZoneId.At(at.x, at.z);
		controls[zone] = zdo;
		// Also goes into the pass under way, or the control map it replaces at the end would lose
		// it.
		if (freshControls is not null) freshControls[zone] = zdo;
	}

	const float PassEvery = 8f;

	// A huge pass makes the game hitch when it runs at once, so each frame's
	// share of the work is capped.
	const int SlotsPerFrame = 16384;
	/// <summary>
	/// Whichever limit is hit first ends the frame's share; one sector may push loaded past 3000,
	/// since a list is never split.
	/// </summary>
	const int RecordsPerFrame = 3000;

	static ZDOMan boundTo;

	// Regrinding every prefab name on every pass is wasteful; what counts does
	// not change while the game runs, but "Never count" can be changed.
	static ZNetScene hashesFor;
	static HashSet<int> pieceHashes;
	static List<ZDO>[] sectors;
	static int nextSector;
	static Dictionary<ZDOID, PieceRecord> fresh;
	static Dictionary<ZoneId, ZDO> freshControls;
	static float nextPassAt;
	static readonly Dictionary<ZDOID, PieceRecord> addedDuringPass = [];
	static readonly HashSet<ZDOID> removedDuringPass = [];

	/// Runs the walk in pieces across frames: a share every tick while one is
	/// unfinished, and a new walk every PassEvery seconds otherwise.
	internal static void Tick(float now)
	{
		var manager = ZDOMan.instance;
		if (manager != boundTo) Bind(manager, now);
		// No manager or scene means the game is not ready to be asked yet, not
		// that the world is empty.
		if (manager is null || ZNetScene.instance == null) return;

		// A new scene or a changed "Never count" restarts the pass, because records taken with the
		// old kinds would be mixed with new ones.
		if (pieceHashes is null || hashesFor != ZNetScene.instance || hashesNeverVersion != Settings.NeverCountVersion)
		{
			Kinds(now);
			sectors = null;
			fresh = null;
			freshControls = null;
			// The restarted pass begins this tick rather than after a full wait.
			nextPassAt = now;
		}

		if (sectors is null && now >= nextPassAt)
		{
			// Holds the game's own sector lists, read a frame's share at a time; pieces added
			// later are caught through Note.
			sectors = GameHooks.Sectors(manager);
			nextSector = 0;
			fresh = [];
			freshControls = [];
			addedDuringPass.Clear();
			removedDuringPass.Clear();
		}

		if (sectors is not null) Step(manager, now);
	}

	static void Step(ZDOMan man, float now)
	{
		var slots = 0;
		var loaded = 0;
		while (nextSector < sectors.Length && slots < SlotsPerFrame && loaded < RecordsPerFrame)
		{
			var list = sectors[nextSector++];
			slots++;
			if (list is null) continue;
			loaded += list.Count;
			Take(list);
		}
		// The walk is not finished yet; the rest comes on later ticks.
		if (nextSector < sectors.Length) return;

		// Then whatever is kept outside the sector grid.
		foreach (var portal in man.GetPortals())
			if (portal.Value is not null) Take(portal.Value);

		// Anything made or destroyed while this pass was walking the world.
		foreach (var made in addedDuringPass) fresh[made.Key] = made.Value;
		// Removals are applied after additions, so a piece made and then destroyed during the walk
		// ends up absent.
		foreach (var gone in removedDuringPass) fresh.Remove(gone);

		// Stamps every zone with a change, even when the pass itself found nothing new.
		if (Differ(fresh, known, now))
		{
			known = fresh;
			Version++;
		}
		// The control list is always replaced by what this pass found.
		controls = freshControls;
		sectors = null;
		fresh = null;
		freshControls = null;
		Passes++;

		nextPassAt = now + PassEvery;
	}

	static void Take(List<ZDO> list)
	{
		for (var i = 0; i < list.Count; i++)
		{
			var zdo = list[i];
			if (zdo is null) continue;
			// A piece is never also taken as a control, since controls are not in pieceHashes.
			if (Read(zdo, out var record))
				fresh[zdo.m_uid] = record;
			else if (zdo.GetPrefab() == ZoneControlHash)
			{
				var at = zdo.GetPosition();
				freshControls[ZoneId.At(at.x, at.z)] = zdo;
			}
		}
	}

	static bool Differ(Dictionary<ZDOID, PieceRecord> next, Dictionary<ZDOID, PieceRecord> before, float now)
	{
		var differ = false;
		foreach (var pair in next)
			if (!before.TryGetValue(pair.Key, out var value) || !value.Equals(pair.Value))
			{
				differ = true;
				Stamp(pair.Value, now);
			}
		foreach (var pair in before)
			if (!next.ContainsKey(pair.Key))
			{
				differ = true;
				// A removed piece stamps its last known zone, so the area it left also counts as
				// changed.
				Stamp(pair.Value, now);
			}
		return differ;
	}

	// Only the zone the piece is in; readers look at its neighbours too.
	static void Stamp(PieceRecord record, float now) => lastChange[ZoneId.At(record.X, record.Z)] = now;

	static bool Read(ZDO zdo, out PieceRecord record)
	{
		record = default;
		var who = zdo.GetPrefab();
		// No creator means a build piece was not placed by a player, which is what
		// the check is for.
		if (!pieceHashes.Contains(who) || zdo.GetLong(ZDOVars.s_creator, 0L) == 0L)
			return false;
		var at = zdo.GetPosition();
		// The ward's mark rides along so the worker can tell a marked ward
		// without asking the piece.
		record = new PieceRecord { X = at.x, Z = at.z, Stone = who == WardHash && zdo.GetBool(MarkHash, false) };
		return true;
	}

	/// A piece known to be standing here, for when a creation notice has to be
	/// answered before the next pass walks over it.
	internal static void Note(ZDO zdo)
	{
		if (zdo is null || pieceHashes is null || boundTo is null || !zdo.IsValid()) return;
		if (Read(zdo, out var record))
		{
			// Only an actual change counts, so repeated notices for the same
			// piece do not force needless work.
			if (!known.TryGetValue(zdo.m_uid, out var before) || !before.Equals(record))
			{
				known[zdo.m_uid] = record;
				Version++;
				Stamp(record, UnityEngine.Time.unscaledTime);
			}
			if (sectors is not null)
			{
				// The walk carries on and finishes after this, and it will have
				// missed anything built while it runs.
				addedDuringPass[zdo.m_uid] = record;
				// A piece destroyed and then noted again counts as standing.
				removedDuringPass.Remove(zdo.m_uid);
			}
		}
	}

	static void OnDestroyed(ZDO zdo)
	{
		// Runs as a game event handler; a throw is reported through Module.Fail and not passed on
		// to the game.
		try
		{
			if (zdo is null) return;
			if (known.TryGetValue(zdo.m_uid, out var record))
			{
				known.Remove(zdo.m_uid);
				Version++;
				Stamp(record, UnityEngine.Time.unscaledTime);
			}
			if (sectors is not null)
			{
				removedDuringPass.Add(zdo.m_uid);
				addedDuringPass.Remove(zdo.m_uid);
			}
			if (zdo.GetPrefab() == ZoneControlHash)
			{
				// Searched by value, since the object's position may no longer match the zone it
				// was filed under.
				DropControl(controls, zdo);
				if (freshControls is not null) DropControl(freshControls, zdo);
			}
		}
		catch (Exception problem) { Module.Fail("noting a record destroyed", problem); }
	}

	static void DropControl(Dictionary<ZoneId, ZDO> map, ZDO zdo)
	{
		var gone = default(ZoneId);
		var found = false;
		foreach (var pair in map)
			if (pair.Value == zdo) { gone = pair.Key; found = true; break; }
		if (found) map.Remove(gone);
	}

	// What counts: every piece prefab that is not a ship or a cart, minus the
	// prefab names in "Never count", matched case-insensitively.
	static void Kinds(float now)
	{
		hashesFor = ZNetScene.instance;
		hashesNeverVersion = Settings.NeverCountVersion;
		var never = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
		foreach (var raw in (Settings.NeverCount.Value ?? "").Split(','))
		{
			var name = raw.Trim();
			if (name.Length > 0) never.Add(name);
		}
		var walk = new HashSet<int>();
		foreach (var prefab in hashesFor.m_prefabs)
		{
			if (prefab == null || never.Contains(prefab.name)) continue;
			if (prefab.GetComponent<Piece>() == null) continue;
			// Ships and carts move, so they would not stay put in a settlement outline.
			if (prefab.GetComponent<Ship>() != null || prefab.GetComponent<Vagon>() != null) continue;
			walk.Add(prefab.name.GetStableHashCode());
		}
		pieceHashes = walk;
		// Anything already found that no longer counts drops out.
		if (known.Count > 0)
		{
			var kept = new Dictionary<ZDOID, PieceRecord>();
			foreach (var pair in known)
			{
				// Records whose object is gone or has turned into a kind that no longer counts are
				// dropped, and their zones stamped.
				var zdo = boundTo?.GetZDO(pair.Key);
				if (zdo is not null && pieceHashes.Contains(zdo.GetPrefab())) kept[pair.Key] = pair.Value;
				else Stamp(pair.Value, now);
			}
			if (kept.Count != known.Count)
			{
				known = kept;
				Version++;
			}
		}
	}

	// Nothing in the pass worker touches these.
	internal static int Version { get; private set; }

	static void Bind(ZDOMan man, float now)
	{
		// Clears all state first, so nothing from a previous world carries into the new manager.
		Unbind();
		boundTo = man;
		if (man is not null) man.m_onZDODestroyed += OnDestroyed;
		nextPassAt = now;
	}

	static void Unbind()
	{
		if (boundTo is not null) boundTo.m_onZDODestroyed -= OnDestroyed;
		boundTo = null;
		known = [];
		controls = [];
		lastChange.Clear();
		sectors = null;
		fresh = null;
		freshControls = null;
		addedDuringPass.Clear();
		removedDuringPass.Clear();
		pieceHashes = null;
		hashesFor = null;
		Passes = 0;
		// Bumped on every unbind, so a worker result started before it no longer matches.
		Version++;
	}

	/// Called when the game ends.
	internal static void Forget() => Unbind();
}

/// Which zones the worker may count as seen, and when each was last held.
internal sealed class SeenSnapshot
{
	internal bool Everything;
	internal long At;
	internal readonly Dictionary<ZoneId, long> Held = [];
	internal readonly HashSet<ZoneId> Seen = [];
}

/// Which zones near the local player have been loaded long enough, and
/// quietly enough, to count as seen.
internal static class SeenZones
{
	/// <summary>
	/// Seconds a zone must stay loaded before it can settle.
	/// </summary>
	const float LoadedFor = 4f;
	/// <summary>
	/// Seconds since the last change in or around the zone before it can settle.
	/// </summary>
	const float QuietFor = 4f;
	const float LookEvery = 0.5f;
	static float nextLook;
	static readonly Dictionary<ZoneId, float> loadedSince = [];
	static readonly HashSet<ZoneId> seen = [];
	// Loaded, but not settled while loaded.
	static readonly HashSet<ZoneId> unsettled = [];
	static readonly Dictionary<ZoneId, long> heldAt = [];

	static readonly List<ZoneId> gone = [];

	/// Bumped whenever what counts as seen changes.
	internal static int Version { get; private set; }

	/// On a server whose first pass has finished, every zone counts.
	internal static bool Everything => ZNet.instance != null && ZNet.instance.IsServer() && Records.Passes > 0;
	/// A server whose first pass has not finished yet.
	internal static bool HostNotReady => ZNet.instance != null && ZNet.instance.IsServer() && Records.Passes == 0;

	internal static long Now()
	{
		var network = ZNet.instance;
		// Whole seconds of network time, or 0 with no network.
		return network == null ? 0L : network.GetTime().Ticks / TimeSpan.TicksPerSecond;
	}

	internal static SeenSnapshot Snapshot()
	{
		var copy = new SeenSnapshot { Everything = Everything, At = Now() };
		// Before the first pass on a server nothing is known yet, so an empty snapshot is
		// returned, not one claiming everything.
		if (HostNotReady) return copy;
		// Only settled zones with a held time go in.
		foreach (var zone in seen)
			if (!unsettled.Contains(zone) && heldAt.TryGetValue(zone, out var held))
			{
				copy.Seen.Add(zone);
				copy.Held[zone] = held;
			}
		return copy;
	}

	/// Only zones near enough to matter, and only while the game still has them.
	internal static void Tick(float now)
	{
		if (now < nextLook) return;
		nextLook = now + LookEvery;
		var player = Player.m_localPlayer;
		var zones = ZoneSystem.instance;
		if (player == null || zones == null || ZNet.instance == null) return;
		// Zone controls the game has loaded are noted straight away.
		foreach (var spawn in GameHooks.SpawnSystems())
		{
			var view = spawn != null ? spawn.GetComponent<ZNetView>() : null;
			if (view != null && view.IsValid()) Records.NoteControl(view.GetZDO());
		}
		var clock = Now();
		var at = player.transform.position;
		var here = ZoneId.At(at.x, at.z);
		var distance = ZNet.instance.GetSyncedSimulationDistance();
		// A negative distance is taken as 0, leaving only the player's own zone.
		var near = Math.Max(0, distance.NearSimulationDistance);
		// Only the zones simulated around the player, not the whole grid.
		bool InNear(ZoneId zone) => Math.Abs(zone.X - here.X) <= near && Math.Abs(zone.Z - here.Z) <= near &&
		                            (distance.IsClassic || zones.ZonesWithinRadius(new Vector2s(here.X, here.Z), new Vector2s(zone.X, zone.Z), near, false));

		foreach (var entry in loadedSince)
			if (!InNear(entry.Key) || !zones.IsZoneLoaded(new Vector2s(entry.Key.X, entry.Key.Z))) gone.Add(entry.Key);
		foreach (var zone in gone)
		{
			var from = loadedSince[zone];
			loadedSince.Remove(zone);
			if (unsettled.Remove(zone))
			{
				// Only a change while this client was watching un-settles it:
				// what the pass saw while the zone still was here answers for itself.
				if (seen.Contains(zone) && Records.LastChangeAround(zone) >= from)
				{
					seen.Remove(zone);
					heldAt.Remove(zone);
				}
				Version++;
			}
		}
		gone.Clear();

		for (var dz = -near; dz <= near; dz++)
			for (var dx = -near; dx <= near; dx++)
			{
				var zone = new ZoneId(here.X + dx, here.Z + dz);
				if (!InNear(zone) || !zones.IsZoneLoaded(new Vector2s(zone.X, zone.Z))) continue;
				// First sight of a loaded zone starts its timer at now.
				if (!loadedSince.TryGetValue(zone, out var since)) loadedSince[zone] = since = now;
				// A zone settles once it has been loaded for a while, nothing near it
				// has changed for a while, and its zone control is known.
				var settled = now - since >= QuietFor && now - Records.LastChangeAround(zone) >= QuietFor && Records.ControlOf(zone) is not null;
				if (settled)
				{
					heldAt[zone] = clock;
					// Uses | rather than || so unsettled.Remove always runs.
					if (seen.Add(zone) | unsettled.Remove(zone)) Version++;
				}
				else if (unsettled.Add(zone) && seen.Contains(zone))
					Version++;
			}
	}

	/// Called when the game ends.
	internal static void Forget()
	{
		loadedSince.Clear();
		seen.Clear();
		unsettled.Clear();
		heldAt.Clear();
		Version++;
	}
}
