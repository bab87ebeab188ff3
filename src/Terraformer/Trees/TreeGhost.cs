using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;

namespace Terraformer.Trees;

/// <summary>
/// The grown tree held at the placement's ghost, seen through: a copy of the grown prefab's meshes,
/// every material swapped for a see-through one that casts and receives no shadows, with no colliders
/// or other components, placed and scaled where and how big the sapling is to grow, and the growth
/// ring drawn on the ground around it.
/// </summary>
internal static class TreeGhost
{
    /// <summary>The points the ring is built from, whatever the radius.</summary>
    private const int RingPoints = 64;

    /// <summary>How far the ring is lifted off the ground, so it isn't buried in it.</summary>
    private const float RingAbove = 0.08f;
    /// <summary>
    /// Width of the ring line, in world units.
    /// </summary>
    private const float RingWidth = 0.06f;

    /// <summary>The ring's colour.</summary>
    private static readonly Color RingColour = new Color(0.45f, 1f, 0.45f, 0.9f);

    /// <summary>Shows this tree (the built copy at this size and opacity) where the placement is now.</summary>
    internal static void Show(GameObject tree, Vector3 position, Quaternion rotation, float size, float opacity)
    {
        if (tree == null || !FindShader())
        {
            Hide();
            return;
        }
        // A built entry that reads null has been destroyed elsewhere, so it is built again rather
        // than reused.
        if (!Built.TryGetValue(tree, out var built) || built == null)
        {
            built = Build(tree);
            Built[tree] = built;
        }
        // Only one copy is active at a time; the earlier one is turned off but stays cached.
        if (shown != null && shown != built) shown.SetActive(false);
        shown = built;
        // Alpha is pushed to every made material only when the opacity changes, not every frame.
        if (!Mathf.Approximately(opacity, madeOpacity))
        {
            madeOpacity = opacity;
            foreach (var made in Made)
                if (made != null)
                {
                    var colour = made.color;
                    // Clamped so an opacity setting outside 0 to 1 can't give an invalid alpha.
                    colour.a = Mathf.Clamp01(opacity);
                    made.color = colour;
                }
        }
        var at = built.transform;
        at.SetPositionAndRotation(position, rotation);
        at.localScale = new Vector3(size, size, size);
        if (!built.activeSelf) built.SetActive(true);
    }

    /// <summary>
    /// The line on the ground for the sapling's growth radius, around where the ghost is. Hidden when
    /// there's no radius or no shader; one object, created the first time it's shown and kept, and
    /// only reshaped when the centre or the radius changes.
    /// </summary>
    internal static void ShowRing(Vector3 centre, float? radius)
    {
        if (!radius.HasValue || radius.Value <= 0f || !FindShader())
        {
            if (ring != null) ring.SetActive(false);
            return;
        }
        if (ring == null)
        {
            // A leftover material from a ring destroyed elsewhere is destroyed before a new one is
            // made.
            if (ringMaterial != null) UnityEngine.Object.Destroy(ringMaterial);
            ring = new GameObject("Terraformer_TreeRing");
            line = ring.AddComponent<LineRenderer>();
            ringMaterial = new Material(shader)
            {
                name = "Terraformer_TreeRing",
                color = RingColour
            };
            line.sharedMaterial = ringMaterial;
            line.loop = true;
            line.useWorldSpace = true;
            line.positionCount = RingPoints;
            line.widthMultiplier = RingWidth;
            line.shadowCastingMode = ShadowCastingMode.Off;
            line.receiveShadows = false;
            // -1 can never match a real radius, so the first layout always runs.
            ringRadius = -1f;
        }
        if (!ring.activeSelf) ring.SetActive(true);
        // The layout is skipped when the centre moved less than 1 cm (squared distance under
        // 0.0001) and the radius is unchanged.
        if ((centre - ringAt).sqrMagnitude < 0.0001f && Mathf.Approximately(radius.Value, ringRadius))
            return;
        ringAt = centre;
        ringRadius = radius.Value;
        for (var i = 0; i < RingPoints; i++)
        {
            var angle = i * Mathf.PI * 2f / RingPoints;
            var at = new Vector3(centre.x + Mathf.Cos(angle) * ringRadius, centre.y,
                centre.z + Mathf.Sin(angle) * ringRadius);
            // Each point follows the ground, so on a slope the ring bends instead of cutting into
            // it.
            at.y = GroundAt(at, centre.y) + RingAbove;
            line.SetPosition(i, at);
        }
    }

    /// <summary>
    /// The ground's height at a point, for the ring to follow it; the fallback while the zone system
    /// isn't up or has no height there.
    /// </summary>
    private static float GroundAt(Vector3 point, float fallback)
    {
        var zone = ZoneSystem.instance;
        return zone != null && zone.GetGroundHeight(point, out var height) ? height : fallback;
    }

    /// <summary>Takes the copy, and with it the ring, off where it is.</summary>
    internal static void Hide()
    {
        if (shown != null) shown.SetActive(false);
        if (ring != null) ring.SetActive(false);
    }

    /// <summary>Destroys every built copy, replacement material and the ring, and forgets them all, so the rebuild never keys on a destroyed object.</summary>
    internal static void Clear()
    {
        // Returns early when nothing is built, so calling it every frame costs nothing.
        if (Built.Count == 0 && ring == null && Made.Count == 0) return;
        foreach (var built in Built.Values)
            if (built != null)
                UnityEngine.Object.Destroy(built);
        Built.Clear();
        foreach (var made in Made)
            if (made != null)
                UnityEngine.Object.Destroy(made);
        Made.Clear();
        // SeeThrough's values were destroyed with Made, so the map must be emptied too, or a later
        // copy would reuse a destroyed material.
        SeeThrough.Clear();
        shown = null;
        // -1 makes the next Show set the alpha again.
        madeOpacity = -1f;
        if (ring != null) UnityEngine.Object.Destroy(ring);
        if (ringMaterial != null) UnityEngine.Object.Destroy(ringMaterial);
        ring = null;
        line = null;
        ringMaterial = null;
        ringRadius = -1f;
    }

    /// <summary>
    /// The shader the copies and the ring are made with, found the first time it's wanted from a short
    /// list of built-in ones. False (and a one-time warning) when none of them resolves.
    /// </summary>
    private static bool FindShader()
    {
        if (shader != null) return true;
        if (noShader) return false;
        // Tried in order; the first built-in shader that resolves is kept for the session.
        foreach (var name in new[] { "Sprites/Default", "Legacy Shaders/Particles/Alpha Blended", "Particles/Standard Unlit", "UI/Default" })
        {
            shader = Shader.Find(name);
            if (shader != null) return true;
        }
        noShader = true;
        Module.Log.LogWarning("No shader for the grown tree's preview was found, so the tree doesn't show (the lock still works).");
        return false;
    }

    /// <summary>
    /// A copy of the grown tree under a new root, a failed copy destroyed rather than left in the world.
    /// </summary>
    private static GameObject Build(GameObject tree)
    {
        var root = new GameObject("Terraformer_TreePreview_" + tree.name);
        try
        {
            Fill(root, tree);
        }
        catch (System.Exception)
        {
            UnityEngine.Object.Destroy(root);
            // The exception is rethrown after the cleanup, so the caller still sees the failure
            // and nothing is added to Built.
            throw;
        }
        return root;
    }

    private static void Fill(GameObject root, GameObject tree)
    {
        // The root starts inactive, so a half-built copy is never drawn.
        root.SetActive(false);
        var copies = new Dictionary<Transform, Transform> { [tree.transform] = root.transform };
        // Only the nearest LOD level is copied: renderers that belong only to farther levels are left out.
        var notDrawn = new HashSet<Renderer>();
        foreach (var lod in tree.GetComponentsInChildren<LODGroup>(true))
        {
            var levels = lod.GetLODs();
            var keep = levels.Length == 0 ? new Renderer[0] : levels[0].renderers ?? new Renderer[0];
            var kept = new HashSet<Renderer>(keep);
            for (var i = 1; i < levels.Length; i++)
                foreach (var _ in levels[i].renderers ?? new Renderer[0])
                    if (_ != null && !kept.Contains(_)) notDrawn.Add(_);
        }
        // Enabled, active mesh renderers with a mesh only.
        foreach (var renderer in tree.GetComponentsInChildren<MeshRenderer>(true))
        {
            var filter = renderer.GetComponent<MeshFilter>();
            if (!renderer.enabled || notDrawn.Contains(renderer) || filter == null || filter.sharedMesh == null ||
                !ActiveUnder(renderer.transform, tree.transform)) continue;
            var copy = CopyOf(renderer.transform, copies);
            copy.gameObject.AddComponent<MeshFilter>().sharedMesh = filter.sharedMesh;
            var made = copy.gameObject.AddComponent<MeshRenderer>();
            var original = renderer.sharedMaterials;
            var materials = new Material[original.Length];
            // A null source material still gets a plain see-through material, so the material
            // slots keep their count.
            for (var i = 0; i < original.Length; i++) materials[i] = SeeThroughOf(original[i]);
            made.sharedMaterials = materials;
            made.shadowCastingMode = ShadowCastingMode.Off;
            made.receiveShadows = false;
            made.lightProbeUsage = LightProbeUsage.Off;
            made.reflectionProbeUsage = ReflectionProbeUsage.Off;
        }
    }

    /// <summary>Whether a part and every part above it up to the tree's root are switched on (a part's own flag isn't what holds when a parent's is off).</summary>
    private static bool ActiveUnder(Transform part, Transform root)
    {
        for (var at = part; at != null; at = at.parent)
        {
            if (!at.gameObject.activeSelf) return false;
            if (at == root) return true;
        }
        return false;
    }

    /// <summary>The already-made copy of a transform, or a new one under its parent's copy, placed the way the part sits relative to its own parent.</summary>
    private static Transform CopyOf(Transform part, Dictionary<Transform, Transform> copies)
    {
        if (copies.TryGetValue(part, out var made)) return made;
        // Recursion stops at the tree root, seeded in copies as the new root; a part outside the
        // tree would reach a null parent.
        var parent = CopyOf(part.parent, copies);
        made = new GameObject("Terraformer_TreePreview_" + part.name).transform;
        made.SetParent(parent, false);
        made.localPosition = part.localPosition;
        made.localRotation = part.localRotation;
        made.localScale = part.localScale;
        copies[part] = made;
        return made;
    }

    /// <summary>The see-through copy of a game material, with its texture, cached per source material so the parts share it.</summary>
    private static Material SeeThroughOf(Material source)
    {
        // A null source is never cached, so each null slot makes its own material.
        if (source != null && SeeThrough.TryGetValue(source, out var made)) return made;
        made = new Material(shader)
        {
            name = "Terraformer_TreePreview",
            // The grown tree's opacity is the colour's alpha; half until an opacity has been set.
            color = new Color(1f, 1f, 1f, Mathf.Clamp01(madeOpacity < 0f ? 0.5f : madeOpacity))
        };
        // The texture only when the source material has one.
        if (source != null && source.HasProperty("_MainTex"))
        {
            made.mainTexture = source.mainTexture;
            made.mainTextureScale = source.mainTextureScale;
            made.mainTextureOffset = source.mainTextureOffset;
        }
        Made.Add(made);
        if (source != null)
            SeeThrough[source] = made;
        return made;
    }

    /// <summary>Game prefab -> built copy.</summary>
    private static readonly Dictionary<GameObject, GameObject> Built = [];

    /// <summary>Game material -> copy, for the ones copied.</summary>
    private static readonly Dictionary<Material, Material> SeeThrough = [];

    /// <summary>Every copy's material, so none's left behind (the ring's own is kept apart).</summary>
    private static readonly List<Material> Made = [];

    /// <summary>The copy on screen, if any.</summary>
    private static GameObject shown;

    /// <summary>The shader the copies are made from, if it can be found.</summary>
    private static Shader shader;

    /// <summary>Looked for and not found: nothing is shown for the rest of the session.</summary>
    private static bool noShader;

    /// <summary>The ring, if any (built the first time it's wanted).</summary>
    private static GameObject ring;

    /// <summary>The ring's line.</summary>
    private static LineRenderer line;

    /// <summary>The ring's material.</summary>
    private static Material ringMaterial;

    /// <summary>The centre the ring's points were last laid out for.</summary>
    private static Vector3 ringAt;

    /// <summary>The radius the ring's points were last laid out for.</summary>
    private static float ringRadius = -1f;

    /// <summary>The opacity the copies' materials were made at (Show's comparison).</summary>
    private static float madeOpacity = -1f;
}
