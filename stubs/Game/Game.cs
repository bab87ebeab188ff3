// Stand-in for the game's session object, Game, and the profile of the character being played: Game starts a sleep
// when everyone is in bed, skips to the morning, and ends the sleep when the skip is over.
using System.Runtime.CompilerServices;
using UnityEngine;

public class Game : MonoBehaviour
{
    public static Game instance;
    /// <summary>The world's difficulty level, which items made in it carry.</summary>
    public static int m_worldLevel;
    /// <summary>How much of a carry bonus counts, by the world's settings.</summary>
    public static float m_carryWeightRate = 1f;
    /// <summary>The player prefab each character is made from.</summary>
    public GameObject m_playerPrefab;
    private PlayerProfile m_playerProfile = new PlayerProfile("tester");
    private bool m_sleeping;
    private double m_lastSleepTime;

    /// <summary>What the player did, counted by kind.</summary>
    public readonly System.Collections.Generic.Dictionary<PlayerStatType, float> m_playerStats = new System.Collections.Generic.Dictionary<PlayerStatType, float>();

    public void IncrementPlayerStat(PlayerStatType stat, float amount = 1f)
        => m_playerStats[stat] = (m_playerStats.TryGetValue(stat, out float had) ? had : 0f) + amount;

    private void Awake()
    {
        instance = this;
        ZRoutedRpc.instance?.Register("SleepStart", SleepStart);
        ZRoutedRpc.instance?.Register("SleepStop", SleepStop);
    }

    /// <summary>The host's word that the sleep starts: the local player in bed falls asleep.</summary>
    private void SleepStart(long sender)
    {
        Player player = Player.m_localPlayer;
        if (player != null && player.InBed()) player.SetSleeping(true);
    }

    /// <summary>The host's word that the sleep is over: the local player wakes and gets up.</summary>
    private void SleepStop(long sender)
    {
        Player player = Player.m_localPlayer;
        if (player == null || !player.IsSleeping()) return;
        player.SetSleeping(false);
        player.AttachStop();
    }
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
    /// <summary>Whether the game is paused: its clock stands still.</summary>
    public static bool IsPaused() => Time.timeScale == 0f;
    public PlayerProfile GetPlayerProfile() => m_playerProfile;
    public void SetPlayerProfile(PlayerProfile profile) => m_playerProfile = profile;
}

/// <summary>The character being played: the name of its file, and its id, which marks what it built.</summary>
public class PlayerProfile
{
    public string m_filename;
    public long m_playerID = 4242L;
    /// <summary>Whether this game lets what cheats made pass as made honestly.</summary>
    public static bool s_bypassCheatChecks;

    public PlayerProfile(string filename) => m_filename = filename;

    public long GetPlayerID() => m_playerID;
    /// <summary>The character's name, taken from its file's name here.</summary>
    public string GetName() => m_filename;
}
