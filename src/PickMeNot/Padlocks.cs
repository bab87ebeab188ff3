/*
 * Draws padlocks over locked plants near the local player. Two Harmony postfixes add each waking
 * pickable, and each waking plant that grows into one, to a shared list. Update prunes destroyed
 * entries and, while padlocks should show, refills a list of world points above the locked ones in
 * range. A persistent object carrying PadlockView calls Draw on every repaint, which projects
 * those points and paints the tinted picture. An exception in this work sets broken, clears both
 * lists and logs a warning; after that nothing is noted, scanned or drawn.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using UnityEngine;

namespace PickMeNot;

// The padlocks drawn over locked plants near the player (Settings.Padlocks).
// The plants are noted as they load, and only those within range are checked,
// a few times a second.
internal static class Padlocks
{
    private const float LookEvery = 0.25f;                   // seconds between scans of the plants around you
    private const float PruneEvery = 10f;                    // seconds between dropping the plants that are gone

    /// <summary>
    /// These are Time.time deadlines. Because they start at zero, the first Turn prunes and, when
    /// showing, scans at once.
    /// </summary>
    private static float lookAt;
    private static float pruneAt;

    /// <summary>
    /// Filled on Awake. A destroyed plant stays here as a Unity-null entry until Prune removes it,
    /// so readers check for null.
    /// </summary>
    private static readonly List<Component> loaded = new List<Component>();
    private static readonly List<Vector3> shown = new List<Vector3>();
    private static readonly Color Orange = new Color(1f, 0.62f, 0.12f, 1f);

    private static GameObject host;
    private const string HostName = "PickMeNot_Padlocks";
    /// <summary>
    /// Set only by Broke and never cleared, so padlocks stay off for the rest of the session.
    /// </summary>
    private static bool broken;

    // A plant that loaded: pickables, and plants that grow into one.
    private static void Note(Component plant)
    {
        if (broken || plant == null
            || (plant is Plant growing && !Plants.GrowsIntoPickable(growing)))
        {
            return;
        }

        loaded.Add(plant);
    }

    internal static void Update()
    {
        if (broken || !GameHooks.CanShowPadlocks)
        {
            return;
        }

        try
        {
            Turn();
        }
        catch (Exception error)
        {
            Broke("finding the locked plants near you", error);
            Hide();
        }
    }

    private static void Turn()
    {
        float now = Time.time;
        // Runs whether or not padlocks show, so plants unloaded while hidden don't pile up.
        if (now >= pruneAt)                                 // plants that went out of the world
        {
            pruneAt = now + PruneEvery;
            Prune();
        }

        // The host is deactivated, not destroyed. Setting lookAt to zero makes the next shown
        // frame scan straight away.
        if (!Module.IsOn || !ShowNow())
        {
            shown.Clear();
            SetHost(false);
            lookAt = 0f;
            return;
        }

        SetHost(true);

        if (now >= lookAt)
        {
            lookAt = now + LookEvery;
            Look();
        }
    }

    internal static void Hide()
    {
        shown.Clear();
        if (host != null)
        {
            UnityEngine.Object.Destroy(host);
        }

        host = null;
    }

    // Not while placing a piece or while the world isn't shown.
    private static bool ShowNow()
    {
        PadlockShow mode = Settings.Padlocks.Value;
        if (mode == PadlockShow.Never)
        {
            return false;
        }

        bool modifiersHeld = Settings.KeyModifiersHeld(out bool keyHasModifiers);
        return LockRules.ShowPadlocks(mode, keyHasModifiers, modifiersHeld)
            && Settings.WorldShows()
            && Player.m_localPlayer != null
            && !Player.m_localPlayer.InPlaceMode();
    }

    private static void Prune()
    {
        // Swap-remove walking backward: the last entry moved into slot i was already checked, so
        // none is skipped. [A, null, B] at i = 1 becomes [A, B]; order isn't kept, and Look
        // doesn't need it.
        for (int i = loaded.Count - 1; i >= 0; i--)
        {
            if (loaded[i] == null)
            {
                loaded[i] = loaded[loaded.Count - 1];
                loaded.RemoveAt(loaded.Count - 1);
            }
        }
    }

    private static void Look()
    {
        shown.Clear();

        Player player = Player.m_localPlayer;
        if (player == null)
        {
            return;
        }

        Vector3 near = player.transform.position;
        float range = Settings.PadlockRange.Value;
        // Squared distances skip the square root: range 20 gives 400, so a plant 21 away (441) is
        // left out.
        float limit = range * range;

        foreach (Component plant in loaded)
        {
            if (plant == null)
            {
                continue;
            }

            Vector3 at = plant.transform.position;
            // Locks.Value returns Unlocked for a missing or invalid ZNetView, so such a plant gets
            // no padlock.
            if ((at - near).sqrMagnitude > limit
                || !LockRules.IsLocked(Locks.Value(plant.GetComponent<ZNetView>())))
            {
                continue;
            }

            shown.Add(Top(plant, at));
        }
    }

    // Just above the plant's highest shown renderer, or above its root where none is shown.
    private static Vector3 Top(Component plant, Vector3 at)
    {
        float highest = float.NegativeInfinity;
        foreach (Renderer renderer in plant.GetComponentsInChildren<Renderer>())
        {
            if (renderer.enabled && renderer.gameObject.activeInHierarchy)
            {
                highest = Mathf.Max(highest, renderer.bounds.max.y);
            }
        }

        // If the highest renderer top is at y 1.3, the padlock goes at 1.5. With no enabled,
        // active renderer it goes 0.6 above the plant's root.
        return new Vector3(at.x,
            float.IsNegativeInfinity(highest) ? at.y + 0.6f : highest + 0.2f, at.z);
    }

    private static void SetHost(bool on)
    {
        if (on && host == null)
        {
            host = new GameObject(HostName);
            // Kept across scene loads; only Hide destroys it.
            UnityEngine.Object.DontDestroyOnLoad(host);
            host.AddComponent<PadlockView>();
        }

        if (host != null && host.activeSelf != on)
        {
            host.SetActive(on);
        }
    }

    internal static void Draw()
    {
        if (broken || shown.Count == 0 || !Module.IsOn)
        {
            return;
        }

        try
        {
            Camera camera = Utils.GetMainCamera();
            Texture2D sign = PadlockPicture.Get();
            if (camera == null || sign == null)
            {
                return;
            }

            // The size is 22 pixels at 1080 tall, scaled by screen height and rounded, then
            // clamped to 14 through 48: 2160 gives 44, 720 gives 15, and 4320 gives 48.
            float size = Mathf.Clamp(Mathf.Round(22f * Screen.height / 1080f), 14f, 48f);

            // GUI.color tints the white picture orange and is restored afterwards, so later GUI
            // drawing isn't tinted.
            Color guide = GUI.color;
            GUI.color = Orange;
            foreach (Vector3 plant in shown)
            {
                Vector3 screen = camera.WorldToScreenPoint(plant);
                // A z at or below zero means the point is behind the camera.
                if (screen.z <= 0f)
                {
                    continue;
                }

                // Screen points count y from the bottom and GUI rects from the top, so y is
                // flipped. The picture is centred on the point horizontally, with its bottom edge
                // at the point.
                GUI.DrawTexture(new Rect(screen.x - size / 2f, Screen.height - screen.y - size, size, size), sign);
            }
            GUI.color = guide;
        }
        catch (Exception error)
        {
            Broke("drawing them", error);
        }
    }

    private static void Broke(string task, Exception error)
    {
        broken = true;
        shown.Clear();
        loaded.Clear();

        // Guarded so that a failure while logging can't escape from Broke.
        try
        {
            Module.Log?.LogWarning($"Padlocks are off until the game is started again, " +
                $"after an error while {task}. Locks and everything else of Pick Me Not work " +
                $"as before.\n{error}");
        }
        catch (Exception)
        {
        }
    }

    internal static void NoteSafely(Component plant)
    {
        try
        {
            Note(plant);
        }
        catch (Exception error)
        {
            Broke("noting a plant", error);
        }
    }
}

// Carries the padlocks' drawing.
internal sealed class PadlockView : MonoBehaviour
{
    private void OnGUI()
    {
        // OnGUI runs for several events each frame; drawing only on Repaint paints each padlock
        // once per frame.
        if (Event.current != null && Event.current.type == EventType.Repaint)
        {
            Padlocks.Draw();
        }
    }
}

[HarmonyLib.HarmonyPatch]
internal static class NoteLoadedPickable
{
    private static bool Prepare()
    {
        // When this returns false, Harmony skips the patch and no pickable is noted.
        return GameHooks.CanShowPadlocks;
    }

    private static MethodBase TargetMethod()
    {
        return GameHooks.PickableAwake;
    }

    private static void Postfix(Pickable __instance)
    {
        if (Module.IsActive)
        {
            Padlocks.NoteSafely(__instance);
        }
    }
}

[HarmonyLib.HarmonyPatch]
internal static class NoteLoadedPlant
{
    private static bool Prepare()
    {
        return GameHooks.CanShowPadlocks;
    }

    private static MethodBase TargetMethod()
    {
        return GameHooks.PlantAwake;
    }

    private static void Postfix(Plant __instance)
    {
        if (Module.IsActive)
        {
            Padlocks.NoteSafely(__instance);
        }
    }
}
