// Stand-in for the game's camera, GameCamera: it follows the local player at a distance the mouse wheel zooms,
// except while the wheel turns the piece being placed.
using System.Runtime.CompilerServices;
using UnityEngine;

public class GameCamera : MonoBehaviour
{
    public static GameCamera instance;
    public float m_distance = 4f;
    public float m_minDistance = 1f;
    public float m_maxDistance = 8f;
    public float m_zoomSens = 1f;
    public float m_height = 1.5f;
    /// <summary>The camera flies free of the player (the debug fly mode).</summary>
    public bool m_freeFly;

    private void Awake() => instance = this;
    private void OnDestroy() { if (instance == this) instance = null; }

    public static bool InFreeFly() => instance != null && instance.m_freeFly;

    private void LateUpdate() => UpdateCamera(Time.unscaledDeltaTime);

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void UpdateCamera(float dt)
    {
        Player player = Player.m_localPlayer;
        if (player == null) return;
        float wheel = ZInput.GetMouseScrollWheel();
        if (wheel != 0f && !(player.InPlaceMode() && player.CanRotatePiece()))
            m_distance = Mathf.Clamp(m_distance - wheel * m_zoomSens, m_minDistance, m_maxDistance);
        GetCameraPosition(dt, out Vector3 pos, out Quaternion rot);
        transform.SetPositionAndRotation(pos, rot);
    }

    /// <summary>Behind the player's head at the distance, looking where the player looks.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void GetCameraPosition(float dt, out Vector3 pos, out Quaternion rot)
    {
        Transform target = Player.m_localPlayer.transform;
        rot = target.rotation;
        pos = target.position + Vector3.up * m_height - target.forward * m_distance;
    }
}
