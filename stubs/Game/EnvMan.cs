// Stand-in for the game's environment clock and its session: EnvMan turns the world's time into the sky's day
// fraction every frame (with a night of 0.3 of the day) and runs a time skip towards a target; Game starts a
// sleep when everyone is in bed, skips to the morning, and ends the sleep when the skip is over; it holds the
// profile of the character played.
using System;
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

    private void Awake() => instance = this;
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
    }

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

    public bool IsTimeSkipping() => m_skipTime;
    public float GetDayFraction() => m_smoothDayFraction;
    public bool IsNight() => m_smoothDayFraction < 0.25f || m_smoothDayFraction > 0.75f;
}

public class Game : MonoBehaviour
{
    public static Game instance;
    private readonly PlayerProfile m_playerProfile = new PlayerProfile();
    private bool m_sleeping;
    private double m_lastSleepTime;

    private void Awake() => instance = this;
    private void OnDestroy() { if (instance == this) instance = null; }

    private void Update() => UpdateSleeping();

    /// <summary>On the host: starts a sleep once everyone is in bed, and ends it when the skip is over.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void UpdateSleeping()
    {
        ZNet net = ZNet.instance;
        EnvMan env = EnvMan.instance;
        if (net == null || env == null || !net.IsServer()) return;
        if (m_sleeping)
        {
            if (env.IsTimeSkipping()) return;
            m_sleeping = false;
            m_lastSleepTime = net.GetTimeSeconds();
            ZRoutedRpc.instance?.InvokeRoutedRPC(ZRoutedRpc.Everybody, "SleepStop");
            return;
        }
        if (net.GetTimeSeconds() - m_lastSleepTime < 10.0 || !EverybodyIsTryingToSleep()) return;
        env.SkipToMorning();
        m_sleeping = true;
        ZRoutedRpc.instance?.InvokeRoutedRPC(ZRoutedRpc.Everybody, "SleepStart");
    }

    /// <summary>True when there are players and every one of them is in bed.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private bool EverybodyIsTryingToSleep()
    {
        int players = 0;
        foreach (Player player in Player.GetAllPlayers())
        {
            players++;
            if (!player.InBed()) return false;
        }
        return players > 0;
    }

    public bool IsSleeping() => m_sleeping;
    public PlayerProfile GetPlayerProfile() => m_playerProfile;
}

/// <summary>The character played: its id, which marks what it built.</summary>
public class PlayerProfile
{
    public long m_playerID = 4242L;
    public long GetPlayerID() => m_playerID;
}
