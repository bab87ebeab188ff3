// Stand-in for the game's environment clock: EnvMan turns the world's time into the sky's day
// fraction every frame (with a night of 0.3 of the day), runs a time skip towards a target, and holds whether the
// weather now wets the world (rain or snow; the host or a test sets it).
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public class EnvMan : MonoBehaviour
{
    public static EnvMan instance;
    public long m_dayLengthSec = 1200L;
    public long m_environmentDuration = 20L;
    public long m_windPeriodDuration = 10L;
    private float m_smoothDayFraction;
    private bool m_skipTime;
    private double m_skipToTime;
    private double m_timeSkipSpeed = 1.0;
    /// <summary>Whether the weather now is wet.</summary>
    public bool m_wet;
    /// <summary>How long after waking a player may sleep again, in seconds.</summary>
    public double m_sleepCooldownSeconds = 30.0;
    private bool m_canSleep;
    /// <summary>The wind's strength now, 0 to 1, and each biome's weathers.</summary>
    public float m_windIntensity = 0.5f;
    public List<BiomeEnvSetup> m_biomes = new List<BiomeEnvSetup>();

    private void Awake() => instance = this;

    public float GetWindIntensity() => m_windIntensity;

    /// <summary>The weathers of the sector's biome, or null for a biome with none.</summary>
    public List<EnvEntry> GetAvailableEnvironments(BiomeSector sector)
        => sector == null ? null : m_biomes.Find(setup => setup.m_biome == sector.Biome)?.m_environments;
    private void OnDestroy() { if (instance == this) instance = null; }

    private void Update()
    {
        ZNet net = ZNet.instance;
        if (net == null) return;
        if (m_skipTime)
        {
            net.m_netTime += Time.deltaTime * m_timeSkipSpeed;
            if (net.m_netTime >= m_skipToTime)
            {
                net.m_netTime = m_skipToTime;
                m_skipTime = false;
            }
        }
        m_smoothDayFraction = RescaleDayFraction(RawDayFraction(net.GetTimeSeconds()));
        m_canSleep = CalculateCanSleep();
    }

    /// <summary>Whether a bed lays one down now: at night.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private bool CalculateCanSleep() => IsNight();

    public static bool CanSleep() => instance != null && instance.m_canSleep;

    private float RawDayFraction(double seconds) => m_dayLengthSec <= 0 ? 0f : (float)(seconds % m_dayLengthSec / m_dayLengthSec);

    /// <summary>The raw fraction recast so the night (0.15 either side of midnight) maps onto the quarters either side of it.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private float RescaleDayFraction(float fraction)
    {
        const float half = 0.15f;
        if (fraction >= half && fraction <= 1f - half) return 0.25f + (fraction - half) / (1f - 2f * half) * 0.5f;
        return fraction < 0.5f ? fraction / half * 0.25f : 0.75f + (fraction - (1f - half)) / half * 0.25f;
    }

    /// <summary>The world second the given day's morning starts at.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private double GetMorningStartSec(int day) => day * (double)m_dayLengthSec + m_dayLengthSec * 0.15;

    /// <summary>Starts a skip to the next morning, over twelve seconds.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SkipToMorning()
    {
        double now = ZNet.instance.GetTimeSeconds();
        int day = (int)Math.Floor((now - m_dayLengthSec * 0.15) / m_dayLengthSec) + 1;
        m_skipToTime = GetMorningStartSec(day);
        m_timeSkipSpeed = (m_skipToTime - now) / 12.0;
        m_skipTime = true;
    }

    public static bool IsWet() => instance != null && instance.m_wet;
    public bool IsTimeSkipping() => m_skipTime;
    public float GetDayFraction() => m_smoothDayFraction;
    public bool IsNight() => m_smoothDayFraction < 0.25f || m_smoothDayFraction > 0.75f;
}
