// Stand-in for the game's network messages: a ZPackage holds the values written into it and reads them back in
// order; ZRoutedRpc delivers a named call to the handler registered under that name on this machine, and keeps
// the calls meant for other machines in a list; ZDOMan knows this session's id, its records by id and by sector
// (telling who asks when one leaves) and the records sent at once.
using System;
using System.Collections.Generic;

public class ZRoutedRpc
{
    public const long Everybody = 0L;
    public static ZRoutedRpc instance;

    /// <summary>A call this machine sent to another: its target, its name and its values.</summary>
    public sealed class Sent
    {
        public long Target;
        public string Method;
        public object[] Parameters;
    }

    private readonly Dictionary<int, (string Name, Action<long, object[]> Call)> handlers = new Dictionary<int, (string, Action<long, object[]>)>();
    public readonly List<Sent> m_sent = new List<Sent>();

    public ZRoutedRpc(bool server) { instance = this; }

    public void Register(string name, Action<long> f) => Add(name, (sender, args) => f(sender));
    public void Register<T>(string name, Action<long, T> f) => Add(name, (sender, args) => f(sender, (T)args[0]));
    public void Register<T, U>(string name, Action<long, T, U> f) => Add(name, (sender, args) => f(sender, (T)args[0], (U)args[1]));

    private void Add(string name, Action<long, object[]> call)
    {
        int hash = name.GetStableHashCode();
        if (handlers.ContainsKey(hash)) throw new ArgumentException("an RPC named " + name + " is registered already");
        handlers[hash] = (name, call);
    }

    /// <summary>Sends the call: to everybody, to this machine, or to another machine (kept in m_sent).</summary>
    public void InvokeRoutedRPC(long targetPeerID, string methodName, params object[] parameters)
    {
        long self = ZDOMan.GetSessionID();
        if (targetPeerID != self) m_sent.Add(new Sent { Target = targetPeerID, Method = methodName, Parameters = parameters });
        if (targetPeerID == self || targetPeerID == Everybody) Receive(self, methodName, parameters);
    }

    public void InvokeRoutedRPC(string methodName, params object[] parameters) => InvokeRoutedRPC(Everybody, methodName, parameters);

    /// <summary>A call arriving from <paramref name="sender"/>: handled when a handler is registered under its name.</summary>
    public void Receive(long sender, string methodName, params object[] parameters)
    {
        if (!handlers.TryGetValue(methodName.GetStableHashCode(), out var handler)) return;
        foreach (object p in parameters) if (p is ZPackage package) package.SetPos(0);
        handler.Call(sender, parameters);
    }
}

public class ZDOMan
{
    public static ZDOMan instance;
    private static long sessionId;
    /// <summary>The records sent at once rather than in the next round, in order.</summary>
    public readonly List<ZDOID> m_forceSent = new List<ZDOID>();

    public ZDOMan(long sessionID)
    {
        instance = this;
        sessionId = sessionID;
    }

    public static long GetSessionID() => sessionId;
    public void ForceSendZDO(ZDOID id) => m_forceSent.Add(id);
    private readonly Dictionary<ZDOID, ZDO> m_objectsByID = new Dictionary<ZDOID, ZDO>();
    /// <summary>The records made in this session, by id and by the zone sector they lie in; the stand-in keeps them all in one sector.</summary>
    private List<ZDO>[] m_objectsBySector = { new List<ZDO>() };
    /// <summary>The records destroyed, in order.</summary>
    public readonly List<ZDOID> m_destroyed = new List<ZDOID>();
    /// <summary>Told of every record that leaves, destroyed here or by another game.</summary>
    public Action<ZDO> m_onZDODestroyed;
    /// <summary>The records outside the sectors' grid, by their zone; the stand-in's grid holds them all.</summary>
    private readonly Dictionary<Vector2i, List<ZDO>> m_objectsByOutsideSector = new Dictionary<Vector2i, List<ZDO>>();

    public Dictionary<Vector2i, List<ZDO>> GetPortals() => m_objectsByOutsideSector;

    /// <summary>A record made in this session.</summary>
    internal void Add(ZDO zdo)
    {
        m_objectsByID[zdo.m_uid] = zdo;
        m_objectsBySector[0].Add(zdo);
    }

    public ZDO GetZDO(ZDOID id) => id.IsNone() ? null : m_objectsByID.TryGetValue(id, out ZDO zdo) ? zdo : null;

    /// <summary>Records of the prefab, a sector at a time: true once every sector was looked through.</summary>
    public bool GetAllZDOsWithPrefabIterative(string prefab, List<ZDO> zdos, ref int index)
    {
        int hash = prefab.GetStableHashCode();
        if (index >= m_objectsBySector.Length) return true;
        foreach (ZDO zdo in m_objectsBySector[index]) if (zdo.GetPrefab() == hash) zdos.Add(zdo);
        index++;
        return index >= m_objectsBySector.Length;
    }

    /// <summary>Destroys a record this game owns, and tells the others.</summary>
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    public void DestroyZDO(ZDO zdo)
    {
        if (zdo == null || !zdo.IsOwner()) return;
        Remove(zdo);
        ZPackage pkg = new ZPackage();
        pkg.Write(1);
        pkg.Write(zdo.m_uid);
        ZRoutedRpc.instance?.m_sent.Add(new ZRoutedRpc.Sent { Target = ZRoutedRpc.Everybody, Method = "DestroyZDO", Parameters = new object[] { pkg } });
    }

    /// <summary>Another game destroyed records: they go here too, with their objects.</summary>
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    public void RPC_DestroyZDO(long sender, ZPackage pkg)
    {
        int count = pkg.ReadInt();
        for (int i = 0; i < count; i++)
        {
            ZDO zdo = GetZDO(pkg.ReadZDOID());
            if (zdo == null) continue;
            ZNetScene.instance?.OnZDODestroyed(zdo);
            Remove(zdo);
        }
    }

    private void Remove(ZDO zdo)
    {
        m_objectsByID.Remove(zdo.m_uid);
        foreach (List<ZDO> sector in m_objectsBySector) sector.Remove(zdo);
        m_destroyed.Add(zdo.m_uid);
        m_onZDODestroyed?.Invoke(zdo);
    }
}
