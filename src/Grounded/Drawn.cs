/*
 * Measures how a piece or placement ghost is drawn. Top and Bottom take the world-space extremes
 * of the enabled mesh renderers under a component. FootprintOf builds a box in the ghost's own
 * unturned frame from its switched-on meshes, asks PickTop for a top height from its colliders,
 * and caches the result by instance id until Forget. The methods share static scratch lists, so
 * the list Shown returns is emptied by the next call to FootprintOf, Shown or Forget. GameHooks
 * finds Player members by reflection and falls back to its own values when optional ones are
 * absent.
 */
using System.Collections.Generic;
using UnityEngine;

namespace Grounded
{
	internal static class Drawn
	{
		internal static float Top(Component piece)
		{
			// NaN marks "no renderer seen yet" and is returned when none qualifies. For maxima 1.5
			// and 2.0 the result is 2.0.
			float top = float.NaN;
			foreach (Renderer renderer in Shown(piece))
			{
				// Renderer.bounds is a world-space axis-aligned box, so this is a world height.
				float max = renderer.bounds.max.y;
				top = float.IsNaN(top) ? max : Mathf.Max(top, max);
			}
			return top;
		}

		internal static float Bottom(Component piece)
		{
			float bottom = float.NaN;
			foreach (Renderer renderer in Shown(piece))
			{
				float min = renderer.bounds.min.y;
				bottom = float.IsNaN(bottom) ? min : Mathf.Min(bottom, min);
			}
			return bottom;
		}

		internal static Footprint FootprintOf(GameObject ghost)
		{
			int ghostId = ghost.GetInstanceID();
			// A cached empty footprint is recomputed on every call. The box is kept in the ghost's
			// own frame, so moving or turning the root alone leaves it valid, but changes to the
			// children are not noticed until Forget.
			if (ghostId == footprintOf && !footprint.IsEmpty) { return footprint; }

			Transform root = ghost.transform;
			// Only the root's position and rotation are taken out, so the root's scale stays in
			// the numbers.
			Quaternion unturn = Quaternion.Inverse(root.rotation);
			Vector3 origin = root.position;
			bool any = false;
			Vector3 min = Vector3.zero, max = Vector3.zero;
			renderers.Clear();
			// Inactive children are included and then filtered by SwitchedOnBelow, which stops
			// below the root, so the root's own active state does not matter.
			ghost.GetComponentsInChildren(true, renderers);
			foreach (Renderer renderer in renderers)
			{
				Mesh mesh = MeshOf(renderer);
				if (mesh == null || !renderer.enabled || !SwitchedOnBelow(root, renderer.transform)) { continue; }

				// Mesh bounds are in the renderer's local space; its eight corners are carried
				// into the ghost frame below.
				Bounds bounds = mesh.bounds;
				Vector3 center = bounds.center, extents = bounds.extents;
				int at = 0;
				// The signs -1 and +1 on each axis give the eight corners, written into the shared
				// array.
				for (int x = -1; x <= 1; x += 2)
				{
					for (int y = -1; y <= 1; y += 2)
					{
						for (int z = -1; z <= 1; z += 2)
						{
							corners[at++] = new Vector3(center.x + x * extents.x, center.y + y * extents.y, center.z + z * extents.z);
						}
					}
				}

				Transform piece = renderer.transform;
				foreach (Vector3 corner in corners)
				{
					// With the root at (10,0,5) turned 90° about y, a corner at world (11,2,5)
					// gives the offset (1,2,0), which unturns to (0,2,1).
					Vector3 point = unturn * (piece.TransformPoint(corner) - origin);
					if (!any) { min = max = point; any = true; }
					else { min = Vector3.Min(min, point); max = Vector3.Max(max, point); }
				}
			}
			renderers.Clear();

			// drawnArea is the x span times the z span: a box 2 wide and 3 deep gives 6. With
			// nothing drawn it is 0.
			float top = PickTop(ghost, root, unturn, origin, any ? (max.x - min.x) * (max.z - min.z) : 0f);
			footprintOf = ghostId;
			// Footprint takes the x, y and z minima and maxima in pairs, then the picked top.
			footprint = any ? new Footprint(min.x, max.x, min.y, max.y, min.z, max.z, top) : Footprint.Empty;
			return footprint;
		}

		/// <summary>
		/// Gives each usable collider a span (lowest and highest y, plus its x-by-z area, in the
		/// ghost frame) and lets Heights.PickTop choose one height. Only mesh colliders are marked
		/// as an exact fit.
		/// </summary>
		private static float PickTop(GameObject ghost, Transform root, Quaternion unturn, Vector3 origin, float drawnArea)
		{
			spans.Clear();
			colliders.Clear();
			ghost.GetComponentsInChildren(true, colliders);
			foreach (Collider collider in colliders)
			{
				// Disabled colliders, triggers, and colliders on hidden or ghost-only objects add
				// no span.
				if (!collider.enabled || collider.isTrigger || !SwitchedOnBelow(root, collider.transform)) { continue; }

				Vector3 center, extents;
				bool exactFit;
				switch (collider)
				{
					case BoxCollider box:
						center = box.center;
						extents = box.size / 2f;
						exactFit = false;
						break;
					case MeshCollider mesh:
						// A mesh collider without a mesh is skipped.
						if (mesh.sharedMesh == null) { continue; }
						center = mesh.sharedMesh.bounds.center;
						extents = mesh.sharedMesh.bounds.extents;
						exactFit = true;
						break;
					case SphereCollider sphere:
						center = sphere.center;
						extents = Vector3.one * sphere.radius;
						exactFit = false;
						break;
					case CapsuleCollider capsule:
						center = capsule.center;
						// The capsule is taken as a cube large enough for whichever axis it lies
						// along: radius 0.5 and height 3 give 1.5 on every axis.
						extents = Vector3.one * Mathf.Max(capsule.radius, capsule.height / 2f);
						exactFit = false;
						break;
					// Any other collider type adds no span.
					default:
						continue;
				}

				Transform section = collider.transform;
				// east and west end as the least and greatest x, and south and north as the least
				// and greatest z.
				float low = float.MaxValue, high = float.MinValue, east = float.MaxValue, west = float.MinValue, south = float.MaxValue, north = float.MinValue;
				for (int x = -1; x <= 1; x += 2)
				{
					for (int y = -1; y <= 1; y += 2)
					{
						for (int z = -1; z <= 1; z += 2)
						{
							Vector3 corner = new Vector3(center.x + x * extents.x, center.y + y * extents.y, center.z + z * extents.z);
							Vector3 point = unturn * (section.TransformPoint(corner) - origin);
							low = Mathf.Min(low, point.y); high = Mathf.Max(high, point.y);
							east = Mathf.Min(east, point.x); west = Mathf.Max(west, point.x);
							south = Mathf.Min(south, point.z); north = Mathf.Max(north, point.z);
						}
					}
				}
				spans.Add(new ColliderSpan(exactFit, low, high, (west - east) * (north - south)));
			}
			colliders.Clear();

			float picked = Heights.PickTop(spans, drawnArea);
			// The spans are emptied so that no collider data is left between calls.
			spans.Clear();
			return picked;
		}

		/// <summary>
		/// Drops the cache so the next FootprintOf measures again, and empties the scratch lists so
		/// they hold no components.
		/// </summary>
		internal static void Forget()
		{
			footprintOf = 0;
			footprint = Footprint.Empty;
			renderers.Clear();
			colliders.Clear();
		}

		/// <summary>
		/// Collects the active, enabled renderers that have a mesh, into the shared list. Walking
		/// backwards keeps RemoveAt from skipping an entry.
		/// </summary>
		private static List<Renderer> Shown(Component piece)
		{
			renderers.Clear();
			piece.GetComponentsInChildren(false, renderers);
			for (int i = renderers.Count - 1; i >= 0; i--)
			{
				if (!renderers[i].enabled || MeshOf(renderers[i]) == null) { renderers.RemoveAt(i); }
			}
			return renderers;
		}

		// Which mesh a renderer draws.
		private static Mesh MeshOf(Renderer renderer)
		{
			if (renderer is SkinnedMeshRenderer skinned) { return skinned.sharedMesh; }
			// Renderers other than skinned and plain mesh renderers give null, so every caller
			// ignores them.
			if (!(renderer is MeshRenderer)) { return null; }
			MeshFilter filter = renderer.GetComponent<MeshFilter>();
			return filter != null ? filter.sharedMesh : null;
		}

		private static bool SwitchedOnBelow(Transform root, Transform part)
		{
			// Walks from the part up to the root, not including the root; any inactive object, or
			// any object named GhostOnly, hides the part. A part outside the root is checked all
			// the way to its top.
			for (Transform at = part; at != null && at != root; at = at.parent)
			{
				if (!at.gameObject.activeSelf || at.name == GhostOnly) { return false; }
			}
			return true;
		}

		private const string GhostOnly = "_GhostOnly";
		private static readonly List<Renderer> renderers = new List<Renderer>();
		private static readonly List<Collider> colliders = new List<Collider>();
		private static readonly List<ColliderSpan> spans = new List<ColliderSpan>();
		private static readonly Vector3[] corners = new Vector3[8];
		/// <summary>
		/// Instance id of the ghost whose footprint is cached; 0 before any is measured.
		/// </summary>
		private static int footprintOf;
		private static Footprint footprint = Footprint.Empty;
	}

	/// <summary>
	/// Resolve must run before the other members are used. PieceRayTest and the ghost field are
	/// reported as missing, and the four remaining fields are optional with fallbacks.
	/// </summary>
	internal static class GameHooks
	{
		private const System.Reflection.BindingFlags AnyInstance =
			System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic;

		private static HarmonyLib.AccessTools.FieldRef<Player, GameObject> placementGhost;
		private static HarmonyLib.AccessTools.FieldRef<Player, int> placeRayMask;
		private static HarmonyLib.AccessTools.FieldRef<Player, int> placeWaterRayMask;
		private static HarmonyLib.AccessTools.FieldRef<Player, int> placeRotation;
		private static HarmonyLib.AccessTools.FieldRef<Player, float> placeRotationDegrees;

		internal static System.Reflection.MethodInfo PieceRayTest { get; private set; }

		internal static void Resolve(List<string> missing, List<string> missingOptional)
		{
			// Matches the by-ref types and the bool exactly.
			PieceRayTest = typeof(Player).GetMethod(
				"PieceRayTest",
				System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic,
				null,
				new[] { typeof(Vector3).MakeByRefType(), typeof(Vector3).MakeByRefType(), typeof(Piece).MakeByRefType(), typeof(Heightmap).MakeByRefType(), typeof(Collider).MakeByRefType(), typeof(bool) },
				null);
			// The parameter names must also match in this order, so a method with the same types
			// but other names is rejected.
			string[] shape = { "point", "normal", "piece", "heightmap", "waterSurface", "water" };
			System.Reflection.ParameterInfo[] parameters = PieceRayTest?.GetParameters();
			bool knownShape = parameters != null && parameters.Length == shape.Length;
			for (int i = 0; knownShape && i < shape.Length; i++) { knownShape = parameters[i].Name == shape[i]; }
			if (PieceRayTest == null || PieceRayTest.ReturnType != typeof(bool) || !knownShape)
			{
				PieceRayTest = null;
				missing.Add("Player.PieceRayTest");
			}

			// The ghost field is required: PlacementGhost invokes it without a check, so it needs
			// Resolve to have found it.
			placementGhost = Field<GameObject>("m_placementGhost", missing);
			placeRayMask = Field<int>("m_placeRayMask", missingOptional, "the aiming ray's layers are then the ones the game used in 1.0.17");
			placeWaterRayMask = Field<int>("m_placeWaterRayMask", missingOptional, "the aiming ray's layers are then the ones the game used in 1.0.17");
			placeRotation = Field<int>("m_placeRotation", missingOptional, "the rug's turn is then read from the ghost, a frame late as the wheel turns it");
			placeRotationDegrees = Field<float>("m_placeRotationDegrees", missingOptional, "the rug's turn is then read from the ghost, a frame late as the wheel turns it");
		}

		internal static GameObject PlacementGhost(Player player) => placementGhost.Invoke(player);

		internal static int RayMask(Player player, bool water)
		{
			HarmonyLib.AccessTools.FieldRef<Player, int> masks = water ? placeWaterRayMask : placeRayMask;
			// The game's own field is used when resolved; otherwise a mask is built once from the
			// layer names below, with -1 meaning not built yet.
			if (masks != null) { return masks.Invoke(player); }
			if (ownPlaceMask == -1)
			{
				ownPlaceMask = UnityEngine.LayerMask.GetMask(PlaceLayers);
				ownPlaceWaterMask = UnityEngine.LayerMask.GetMask(PlaceWaterLayers);
			}
			return water ? ownPlaceWaterMask : ownPlaceMask;
		}

		internal static int WaterLayer
		{
			get
			{
				// int.MinValue marks "not looked up", because NameToLayer returns -1 for a missing
				// layer.
				if (waterLayer == int.MinValue) { waterLayer = LayerMask.NameToLayer("Water"); }
				return waterLayer;
			}
		}

		internal static float PlaceYaw(Player player, GameObject ghost)
		{
			// The yaw is degrees per step times the step count: 22.5 × 3 gives 67.5. Without both
			// fields, the ghost's current y angle is used.
			return placeRotation != null && placeRotationDegrees != null
				? placeRotationDegrees.Invoke(player) * placeRotation.Invoke(player)
				: ghost.transform.eulerAngles.y;
		}

		private static HarmonyLib.AccessTools.FieldRef<Player, T> Field<T>(string name, List<string> missing, string without = null)
		{
			System.Reflection.FieldInfo field = typeof(Player).GetField(name, AnyInstance);
			// A field that is absent, or of another type, yields null and is recorded as
			// "Player.name", with the consequence in parentheses when one is given.
			if (field == null || field.FieldType != typeof(T))
			{
				missing.Add(without == null ? "Player." + name : "Player." + name + " (" + without + ")");
				return null;
			}
			return HarmonyLib.AccessTools.FieldRefAccess<Player, T>(field);
		}

		private static readonly string[] PlaceLayers = { "Default", "static_solid", "Default_small", "piece", "piece_nonsolid", "terrain", "vehicle" };
		private static readonly string[] PlaceWaterLayers = { "Default", "static_solid", "Default_small", "piece", "piece_nonsolid", "terrain", "Water", "vehicle" };
		private static int ownPlaceMask = -1, ownPlaceWaterMask = -1;

		private static int waterLayer = int.MinValue;
	}
}
