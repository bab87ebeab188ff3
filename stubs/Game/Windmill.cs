// Stand-in for the game's windmill: how much of the wind its sails catch, for the smelter it drives.
using UnityEngine;

public class Windmill : MonoBehaviour
{
    /// <summary>How much of it is covered, from 0 (open) to 1, as it last looked.</summary>
    private float m_cover;
    /// <summary>The wind under which it doesn't turn.</summary>
    public float m_minWindSpeed = 0.1f;

    /// <summary>Its power now: the wind above its least, over what it can use, less what its cover takes.</summary>
    public float GetPowerOutput()
    {
        float wind = EnvMan.instance != null ? EnvMan.instance.GetWindIntensity() : 0f;
        return (1f - m_cover) * Mathf.Clamp01((wind - m_minWindSpeed) / (1f - m_minWindSpeed));
    }
}
