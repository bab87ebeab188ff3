// Stand-in for the game's network layer: ZNet (this game's session, its player list and the report it sends
// the server), peers, network views and the ZDO records that hold an object's shared values and links.
using System;
using System.Collections.Generic;
using UnityEngine;

public struct ZDOID : IEquatable<ZDOID>
{
    public static readonly ZDOID None = new ZDOID(0L, 0u);
    private static uint next;
    public long UserID { get; }
    public uint ID { get; }
    public ZDOID(long userID, uint id) { UserID = userID; ID = id; }
    internal static ZDOID Next(long user) => new ZDOID(user, ++next);
    public bool IsNone() => UserID == 0L && ID == 0u;
    public static bool operator ==(ZDOID a, ZDOID b) => a.UserID == b.UserID && a.ID == b.ID;
    public static bool operator !=(ZDOID a, ZDOID b) => !(a == b);
    public bool Equals(ZDOID other) => this == other;
    public override bool Equals(object obj) => obj is ZDOID z && this == z;
    public override int GetHashCode() => HashCode.Combine(UserID, ID);
    public override string ToString() => UserID + ":" + ID;
}

/// <summary>An object's shared record: its values by hashed key and kind (a key may hold a text and a number apart), and who owns it.</summary>
public class ZDO
{
    private readonly Dictionary<(int, Type), object> values = new Dictionary<(int, Type), object>();
    public ZDOID m_uid;
    public long Owner { get; private set; }
    public int Revision { get; private set; }
    /// <summary>Moves on with every change of its values, as the revision others compare against.</summary>
    public uint DataRevision => (uint)Revision;
    private int m_prefab;

    public ZDO(ZDOID uid, long owner) { m_uid = uid; Owner = owner; ZDOMan.instance?.Add(this); }

    public bool IsOwner() => Owner == ZNet.LocalUid;
    public bool HasOwner() => Owner != 0L;
    public long GetOwner() => Owner;
    public void SetOwner(long uid) => Owner = uid;
    public bool IsValid() => !m_uid.IsNone();
    /// <summary>The hash of the prefab the object was made from.</summary>
    public int GetPrefab() => m_prefab;
    public void SetPrefab(int prefab) => m_prefab = prefab;

    private T Get<T>(int hash, T fallback) => values.TryGetValue((hash, typeof(T)), out object v) && v is T t ? t : fallback;
    private void Put<T>(int hash, T value) { values[(hash, typeof(T))] = value; Revision++; }

    public bool GetBool(int hash, bool defaultValue = false) => Get(hash, defaultValue);
    public bool GetBool(string name, bool defaultValue = false) => GetBool(name.GetStableHashCode(), defaultValue);
    public int GetInt(int hash, int defaultValue = 0) => Get(hash, defaultValue);
    /// <summary>False, with 0, when no whole number is stored under the key.</summary>
    public bool GetInt(int hash, out int value) { bool has = values.TryGetValue((hash, typeof(int)), out object v) && v is int; value = has ? (int)v : 0; return has; }
    public int GetInt(string name, int defaultValue = 0) => GetInt(name.GetStableHashCode(), defaultValue);
    public long GetLong(int hash, long defaultValue = 0L) => Get(hash, defaultValue);
    public long GetLong(string name, long defaultValue = 0L) => GetLong(name.GetStableHashCode(), defaultValue);
    public float GetFloat(int hash, float defaultValue = 0f) => Get(hash, defaultValue);
    public bool GetFloat(int hash, out float value) { bool has = values.TryGetValue((hash, typeof(float)), out object v) && v is float; value = has ? (float)v : 0f; return has; }
    public float GetFloat(string name, float defaultValue = 0f) => GetFloat(name.GetStableHashCode(), defaultValue);
    public string GetString(int hash, string defaultValue = "") => Get(hash, defaultValue);
    public string GetString(string name, string defaultValue = "") => GetString(name.GetStableHashCode(), defaultValue);
    public Vector3 GetVec3(int hash, Vector3 defaultValue) => Get(hash, defaultValue);
    public Vector3 GetVec3(string name, Vector3 defaultValue) => GetVec3(name.GetStableHashCode(), defaultValue);
    public Quaternion GetQuaternion(int hash, Quaternion defaultValue) => Get(hash, defaultValue);
    public ZDOID GetZDOID(int hash) => Get(hash, ZDOID.None);
    public byte[] GetByteArray(int hash, byte[] defaultValue = null) => Get(hash, defaultValue);
    public byte[] GetByteArray(string name, byte[] defaultValue = null) => GetByteArray(name.GetStableHashCode(), defaultValue);

    public void Set(int hash, bool value) => Put(hash, value);
    public void Set(string name, bool value) => Set(name.GetStableHashCode(), value);
    public void Set(int hash, int value, bool okForNotOwner = false) => Put(hash, value);
    public void Set(string name, int value) => Set(name.GetStableHashCode(), value);
    public void Set(int hash, long value) => Put(hash, value);
    public void Set(string name, long value) => Set(name.GetStableHashCode(), value);
    public void Set(int hash, float value) => Put(hash, value);
    public void Set(string name, float value) => Set(name.GetStableHashCode(), value);
    public void Set(int hash, string value) => Put(hash, value);
    public void Set(string name, string value) => Set(name.GetStableHashCode(), value);
    public void Set(int hash, Vector3 value) => Put(hash, value);
    public void Set(string name, Vector3 value) => Set(name.GetStableHashCode(), value);
    public void Set(int hash, Quaternion value) => Put(hash, value);
    public void Set(int hash, ZDOID value) => Put(hash, value);
    public void Set(int hash, byte[] value) => Put(hash, value);
    public void Set(string name, byte[] value) => Set(name.GetStableHashCode(), value);
    public bool RemoveInt(int hash) { bool had = values.Remove((hash, typeof(int))); Revision++; return had; }
    private Vector3 m_position;
    private Quaternion m_rotation = Quaternion.identity;
    /// <summary>Whether the record is kept with the world when saved.</summary>
    public bool Persistent = true;
    public Vector3 GetPosition() => m_position;
    public void SetPosition(Vector3 pos) => m_position = pos;
    public Quaternion GetRotation() => m_rotation;
    public void SetRotation(Quaternion rot) => m_rotation = rot;
    private ZDOConnection m_connection;
    /// <summary>The record this one is linked to (what a spawner spawned, say), or null.</summary>
    public ZDOConnection GetConnection() => m_connection;
    public ZDOID GetConnectionZDOID(ZDOExtraData.ConnectionType type) => m_connection != null && m_connection.m_type == type ? m_connection.m_target : ZDOID.None;
    public void SetConnection(ZDOExtraData.ConnectionType type, ZDOID target) => m_connection = new ZDOConnection(type, target);
}

/// <summary>A record's link to another record, and what kind of link it is.</summary>
public class ZDOConnection
{
    public ZDOExtraData.ConnectionType m_type;
    public ZDOID m_target;
    public ZDOConnection(ZDOExtraData.ConnectionType type, ZDOID target) { m_type = type; m_target = target; }
}

public static class ZDOExtraData
{
    public enum ConnectionType { None, Portal, SyncTransform, Spawned }
}

/// <summary>The hashed keys the game stores its own values under.</summary>
public static class ZDOVars
{
    public static readonly int s_emote = "emote".GetStableHashCode();
    public static readonly int s_emoteID = "emoteID".GetStableHashCode();
    public static readonly int s_inBed = "inBed".GetStableHashCode();
    public static readonly int s_playerName = "playerName".GetStableHashCode();
    public static readonly int s_playerID = "playerID".GetStableHashCode();
    public static readonly int s_inUse = "InUse".GetStableHashCode();
    public static readonly int s_creator = "creator".GetStableHashCode();
    /// <summary>A piece's own text: a sign's words, a chest's name.</summary>
    public static readonly int s_text = "text".GetStableHashCode();
    public static readonly int s_plantTime = "plantTime".GetStableHashCode();
    public static readonly int s_state = "state".GetStableHashCode();
    public static readonly int s_fuel = "fuel".GetStableHashCode();
    public static readonly int s_lastTime = "lastTime".GetStableHashCode();
    public static readonly int s_startTime = "StartTime".GetStableHashCode();
    public static readonly int s_queued = "queued".GetStableHashCode();
    public static readonly int s_accTime = "accTime".GetStableHashCode();
    public static readonly int s_bakeTimer = "bakeTimer".GetStableHashCode();
    public static readonly int s_spawnOre = "spawnOre".GetStableHashCode();
    public static readonly int s_spawnAmount = "spawnAmount".GetStableHashCode();
    public static readonly int s_cheated = "cheated".GetStableHashCode();
    public static readonly int s_cheatedQueued = "cheatedQueued".GetStableHashCode();
    public static readonly int s_content = "Content".GetStableHashCode();
    public static readonly int s_ammo = "ammo".GetStableHashCode();
    public static readonly int s_ammoType = "ammoType".GetStableHashCode();
    public static readonly int s_level = "level".GetStableHashCode();
    public static readonly int s_spawnTime = "spawntime".GetStableHashCode();
    public static readonly int s_growStart = "GrowStart".GetStableHashCode();
    public static readonly int s_pose = "pose".GetStableHashCode();
    public static readonly int s_aliveTime = "alive_time".GetStableHashCode();
    public static readonly int s_creatorName = "creatorName".GetStableHashCode();
    public static readonly int s_enabled = "enabled".GetStableHashCode();
    public static readonly int s_picked = "picked".GetStableHashCode();
    public static readonly int s_pickedTime = "picked_time".GetStableHashCode();
    public static readonly int s_tamed = "tamed".GetStableHashCode();
    public static readonly int s_tamedName = "TamedName".GetStableHashCode();
    public static readonly int s_tameLastFeeding = "TameLastFeeding".GetStableHashCode();
    public static readonly int s_follow = "follow".GetStableHashCode();
    public static readonly int s_patrol = "patrol".GetStableHashCode();
    public static readonly int s_patrolPoint = "patrolPoint".GetStableHashCode();
    public static readonly int s_alert = "alert".GetStableHashCode();
    public static readonly int s_health = "health".GetStableHashCode();
    public static readonly int s_maxHealth = "max_health".GetStableHashCode();
    public static readonly int s_haveSaddleHash = "HaveSaddle".GetStableHashCode();
    public static readonly int s_user = "user".GetStableHashCode();
    public static readonly int s_items = "items".GetStableHashCode();
    public static readonly int s_stack = "stack".GetStableHashCode();
    public static readonly int s_quality = "quality".GetStableHashCode();
    public static readonly int s_lovePoints = "lovePoints".GetStableHashCode();
    public static readonly int s_pregnant = "pregnant".GetStableHashCode();
    public static readonly int s_worldTimeHash = "worldTime".GetStableHashCode();
    public static readonly int s_rightItem = "RightItem".GetStableHashCode();
    public static readonly int s_scaleHash = "scale".GetStableHashCode();
    public static readonly int s_scaleScalarHash = "scaleScalar".GetStableHashCode();
    public static readonly int s_velHash = "vel".GetStableHashCode();
}

/// <summary>An object's link to its ZDO: every one made while a session runs gets a fresh record owned here.</summary>
public class ZNetView : MonoBehaviour
{
    /// <summary>The target of a call meant for every copy of the object.</summary>
    public const long Everybody = 0L;
    /// <summary>Set while a ghost is made: the object gets no record.</summary>
    public static bool m_forceDisableInit;
    private ZDO m_zdo;
    private Dictionary<string, Action<long, object[]>> m_functions = new Dictionary<string, Action<long, object[]>>();
    /// <summary>Every call made to the object, in order, as it went to the object's owner.</summary>
    public List<(string Method, object[] Parameters)> m_sent = new List<(string, object[])>();

    private void Awake()
    {
        // A copy starts with its own calls and record, none of its original's.
        m_functions = new Dictionary<string, Action<long, object[]>>();
        m_sent = new List<(string, object[])>();
        m_zdo = null;
        if (ZNet.instance == null || m_forceDisableInit) return;
        m_zdo = new ZDO(ZDOID.Next(ZNet.LocalUid), ZNet.LocalUid);
        m_zdo.SetPosition(transform.position);
        m_zdo.SetPrefab(Utils.GetPrefabName(gameObject.name).GetStableHashCode());
    }

    public void Register(string name, Action<long> f) => m_functions[name] = (sender, args) => f(sender);
    public void Register<T>(string name, Action<long, T> f) => m_functions[name] = (sender, args) => f(sender, (T)args[0]);
    public void Register<T, U>(string name, Action<long, T, U> f) => m_functions[name] = (sender, args) => f(sender, (T)args[0], (U)args[1]);
    public void Register<T, U, V>(string name, Action<long, T, U, V> f) => m_functions[name] = (sender, args) => f(sender, (T)args[0], (U)args[1], (V)args[2]);

    /// <summary>Calls the method on the object's owner: here when this machine owns it, else it is only sent.</summary>
    public void InvokeRPC(string method, params object[] parameters)
    {
        m_sent.Add((method, parameters));
        if (m_zdo != null && m_zdo.IsOwner()) Receive(ZNet.LocalUid, method, parameters);
    }

    /// <summary>Calls the method on <paramref name="target"/>'s game; a call to everybody is handled here too.</summary>
    public void InvokeRPC(long target, string method, params object[] parameters)
    {
        m_sent.Add((method, parameters));
        if (target == Everybody || target == ZNet.LocalUid) Receive(ZNet.LocalUid, method, parameters);
    }

    /// <summary>A call arriving from <paramref name="sender"/>: handled when a method is registered under its name.</summary>
    public void Receive(long sender, string method, params object[] parameters)
    {
        if (!m_functions.TryGetValue(method, out Action<long, object[]> call)) return;
        foreach (object p in parameters) if (p is ZPackage package) package.SetPos(0);
        call(sender, parameters);
    }

    public ZDO GetZDO() => m_zdo;
    public bool IsValid() => m_zdo != null && m_zdo.IsValid();
    public bool IsOwner() => m_zdo != null && m_zdo.IsOwner();
    public bool HasOwner() => m_zdo != null && m_zdo.HasOwner();
    public void ClaimOwnership() => m_zdo?.SetOwner(ZNet.LocalUid);
    internal void ResetZDO() => m_zdo = null;
    /// <summary>The owner keeps the record's place with the object's, as the game syncs it.</summary>
    private void LateUpdate()
    {
        if (m_zdo == null || !m_zdo.IsOwner()) return;
        m_zdo.SetPosition(transform.position);
        m_zdo.SetRotation(transform.rotation);
    }

    /// <summary>Takes the object and its record out of the world.</summary>
    public void Destroy()
    {
        if (ZNetScene.instance != null) ZNetScene.instance.Destroy(gameObject);
        else UnityEngine.Object.Destroy(gameObject);
    }
}

/// <summary>A connection to another machine; on the server it keeps the last report that peer sent.</summary>
public class ZNetPeer
{
    public long m_uid;
    public string m_playerName = "";
    public ZDOID m_characterID;
    public Vector3 m_refPos;
    public bool m_server;
    public Dictionary<string, string> m_serverSyncedPlayerData = new Dictionary<string, string>();
    public ZNetPeer(long uid, bool server) { m_uid = uid; m_server = server; }
    public bool IsReady() => true;
}

/// <summary>This game's session: hosting or joined to a server, its list of players, and the report about the
/// local player that a client sends to the server every couple of seconds.</summary>
public class ZNet : MonoBehaviour
{
    public static ZNet instance { get; private set; }
    /// <summary>This machine's id in the session.</summary>
    public static long LocalUid = 1L;
    public const float SendInterval = 2f;

    public struct PlayerInfo
    {
        public string m_name;
        public string m_host;
        public ZDOID m_characterID;
        public bool m_publicPosition;
        public Vector3 m_position;
    }

    public Dictionary<string, string> m_serverSyncedPlayerData = new Dictionary<string, string>();
    public List<PlayerInfo> m_players = new List<PlayerInfo>();
    public List<ZNetPeer> m_peers = new List<ZNetPeer>();
    public bool m_isServer = true;
    /// <summary>The world this session plays in.</summary>
    public World m_world;
    /// <summary>The world's time in seconds; it runs with the frames.</summary>
    public double m_netTime = 2040.0;
    private float sendTimer;

    private void Awake() => instance = this;
    private void OnDestroy() { Shutdown(); if (instance == this) instance = null; }

    /// <summary>Ends the session, as logging out does: the other machines are let go.</summary>
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    public void Shutdown()
    {
        m_peers.Clear();
        m_players.Clear();
    }

    public bool IsServer() => m_isServer;
    /// <summary>The server's admin list, as it arrives on joining: platform and id ("Steam_123"), or a bare Steam id.</summary>
    public List<string> m_adminList = new List<string>();
    public List<string> GetAdminList() => m_adminList;
    /// <summary>Whether the local player hosts the world, or is on the admin list by his character's platform id.</summary>
    public bool LocalPlayerIsAdminOrHost() => m_isServer;
    /// <summary>The world's clock: the world's time in seconds, as a date.</summary>
    public System.DateTime GetTime() => new System.DateTime((long)(m_netTime * System.TimeSpan.TicksPerSecond));
    public bool IsDedicated() => false;
    public World GetWorld() => m_world;
    public string GetWorldName() => m_world != null ? m_world.m_name : null;
    public List<PlayerInfo> GetPlayerList() => m_players;
    public List<ZNetPeer> GetPeers() => m_peers;
    public ZNetPeer GetServerPeer() => m_isServer ? null : m_peers.Find(p => p.m_server);
    public static bool IsSinglePlayer => instance != null && instance.m_isServer && instance.m_peers.Count == 0;
    public static World World => instance != null ? instance.m_world : null;
    public double GetTimeSeconds() => m_netTime;
    /// <summary>This machine's id in the session.</summary>
    public static long GetUID() => LocalUid;
    public long GetWorldUID() => m_world != null ? m_world.m_uid : 0L;
    /// <summary>Where the world is loaded around: the local player, else the point set (the origin unless set).</summary>
    public Vector3 GetReferencePosition() => Player.m_localPlayer != null ? Player.m_localPlayer.transform.position : m_referencePosition;
    public ZNetPeer GetPeer(long uid) => m_peers.Find(p => p.m_uid == uid);

    /// <summary>The records of every character loaded in this world.</summary>
    public List<ZDO> GetAllCharacterZDOS()
    {
        List<ZDO> zdos = new List<ZDO>();
        foreach (Character c in Character.GetAllCharacters())
        {
            ZNetView view = c.GetComponent<ZNetView>();
            if (view != null && view.IsValid()) zdos.Add(view.GetZDO());
        }
        return zdos;
    }

    /// <summary>The server's clock as it reaches a client.</summary>
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    private void RPC_NetTime(long sender, double time) => m_netTime = time;

    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    private void Update()
    {
        m_netTime += Time.deltaTime;
        sendTimer += Time.deltaTime;
        if (sendTimer < SendInterval) return;
        sendTimer = 0f;
        ZNetPeer server = GetServerPeer();
        if (server != null) SendServerSyncPlayerData(server);
        // The server tells its clients its clock every couple of seconds; the stand-in's server keeps this game's.
        if (server != null) RPC_NetTime(server.m_uid, m_netTime);
    }

    /// <summary>Sends the local player's report to the server, which keeps it on its peer.</summary>
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    private void SendServerSyncPlayerData(ZNetPeer peer)
    {
        peer.m_serverSyncedPlayerData = new Dictionary<string, string>(m_serverSyncedPlayerData);
    }
    /// <summary>The point the game runs the world about, where there is no local player.</summary>
    public Vector3 m_referencePosition;
    /// <summary>How far about the reference point the world is run.</summary>
    public SimulationDistance m_simulationDistance = new SimulationDistance { NearSimulationDistance = 1, IsClassic = true };
    public SimulationDistance GetSyncedSimulationDistance() => m_simulationDistance;
}
