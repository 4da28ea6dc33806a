// Stand-in for the game's network layer: ZNet, ZNetPeer, ZNetView, ZNetScene and ZRoutedRpc; a world is the server, or a client joined over the peer link (NetLink.cs) (written from the mod's calls).
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Runtime.ExceptionServices;
using UnityEngine;
using Object = UnityEngine.Object;

public partial class ZNetPeer
{
    public long m_uid;
    public ZDOID m_characterID;
}

// The session: network time, the peers, the ZDOMan and the router. A server has the client as its peer, a client the server.
public partial class ZNet : MonoBehaviour
{
    public static ZNet instance;
    static long s_sessions = 0x1000;
    internal double m_netTime;
    internal readonly List<ZNetPeer> m_peers = new List<ZNetPeer>();
    ZDOMan m_zdoMan;
    ZRoutedRpc m_routedRpc;

    /// <summary>
    /// Session IDs here come from a counter, with client sessions offset by a further 0x1000, so a
    /// fresh process always gets the same IDs, unlike the game, where ZDOMan draws a random session
    /// ID.
    /// </summary>
    void Awake() { instance = this; m_zdoMan = new ZDOMan(++s_sessions + (StandInNet.Client ? 0x1000 : 0)); m_routedRpc = new ZRoutedRpc(); }
    void OnDestroy()
    {
        if (ZDOMan.instance == m_zdoMan) ZDOMan.instance = null;
        if (ZRoutedRpc.instance == m_routedRpc) ZRoutedRpc.instance = null;
        if (instance == this) instance = null;
    }
    void Update() { m_netTime += Time.deltaTime; StandInNet.Update(); m_zdoMan.Update(Time.deltaTime); }

    public static long GetUID() => ZDOMan.GetSessionID();
    public bool IsServer() => !StandInNet.Client;
    /// <summary>
    /// This always gives false in this stub, whereas the game's ZNet reports true when it runs as a
    /// dedicated server.
    /// </summary>
    public bool IsDedicated() => false;
    public double GetTimeSeconds() => m_netTime;
    public DateTime GetTime() => new DateTime((long)(m_netTime * TimeSpan.TicksPerSecond));
    public ZNetPeer GetServerPeer() => StandInNet.Client && m_peers.Count > 0 ? m_peers[0] : null;
    public ZNetPeer GetPeer(long uid) => m_peers.Find(p => p.m_uid == uid);
    internal bool IsPeer(long uid) => uid == GetUID() || GetPeer(uid) != null;

    public List<ZDO> GetAllCharacterZDOS()
    {
        var list = new List<ZDO>();
        ZNetView local = Player.m_localPlayer ? Player.m_localPlayer.GetComponent<ZNetView>() : null;
        if (local != null && local.IsValid()) list.Add(local.GetZDO());
        foreach (ZNetPeer peer in m_peers) { ZDO zdo = m_zdoMan.GetZDO(peer.m_characterID); if (zdo != null) list.Add(zdo); }
        return list;
    }

    // Where the local peer stands: the player, else the camera.
    internal Vector3 GetReferencePosition() =>
        Player.m_localPlayer ? Player.m_localPlayer.transform.position : GameCamera.instance ? GameCamera.instance.transform.position : Vector3.zero;
}

// A networked object's link to its ZDO, and its RPCs.
public partial class ZNetView : MonoBehaviour
{
    public const long Everybody = 0L;
    public bool m_syncInitialScale;
    internal static ZDO s_initZDO;
    ZDO m_zdo;
    readonly Dictionary<int, Delegate> m_functions = new Dictionary<int, Delegate>();

    void Awake()
    {
        if (ZDOMan.instance == null || !gameObject.activeInHierarchy) return;
        if (s_initZDO != null)
        {
            m_zdo = s_initZDO; s_initZDO = null;
            if (m_syncInitialScale && m_zdo.Has<Vector3>(ZDOVars.s_scaleHash)) transform.localScale = m_zdo.GetVec3(ZDOVars.s_scaleHash, Vector3.one);
        }
        else
        {
            m_zdo = ZDOMan.instance.CreateNewZDO(transform.position, PrefabName(gameObject.name).GetStableHashCode());
            m_zdo.SetRotation(transform.rotation);
            if (m_syncInitialScale) m_zdo.Set(ZDOVars.s_scaleHash, transform.localScale);
        }
        if (ZNetScene.instance) ZNetScene.instance.m_instances[m_zdo] = this;
    }
    void OnDestroy() { if (m_zdo != null && ZNetScene.instance) ZNetScene.instance.RemoveInstance(m_zdo, this); }

    internal static string PrefabName(string name) { int i = name.IndexOf("(Clone)", StringComparison.Ordinal); return (i < 0 ? name : name.Substring(0, i)).Trim(); }
    internal void ResetZDO() => m_zdo = null;

    public ZDO GetZDO() => m_zdo;
    public bool IsValid() => m_zdo != null && m_zdo.IsValid();
    public bool IsOwner() => IsValid() && m_zdo.IsOwner();
    public void ClaimOwnership() { if (IsValid() && !IsOwner()) m_zdo.SetOwner(ZDOMan.GetSessionID()); }
    public void SetLocalScale(Vector3 scale)
    {
        transform.localScale = scale;
        if (IsOwner()) m_zdo.Set(ZDOVars.s_scaleHash, scale);
    }

    public void Register(string name, Action<long> f) => m_functions[name.GetStableHashCode()] = f;
    public void Register<T>(string name, Action<long, T> f) => m_functions[name.GetStableHashCode()] = f;
    public void Register<T, U>(string name, Action<long, T, U> f) => m_functions[name.GetStableHashCode()] = f;

    // To the ZDO's owner: sent over the peer link unless this peer is the target, and run here for this peer or everybody.
    public void InvokeRPC(string method, params object[] parameters) { if (IsValid()) InvokeRPC(m_zdo.GetOwner(), method, parameters); }
    public void InvokeRPC(long target, string method, params object[] parameters)
    {
        long me = ZNet.GetUID();
        if (IsValid() && target != me) StandInNet.SendViewRpc(m_zdo.m_uid, method.GetStableHashCode(), parameters);
        if (!IsValid() || (target != Everybody && target != me)) return;
        if (m_functions.TryGetValue(method.GetStableHashCode(), out Delegate f)) ZRoutedRpc.Deliver(f, me, parameters);
    }
}

// Makes an object from every ZDO within the active range of the player and removes the objects beyond it; their ZDOs stay.
public partial class ZNetScene : MonoBehaviour
{
    public static ZNetScene instance;
    public List<GameObject> m_prefabs = new List<GameObject>();
    internal readonly Dictionary<ZDO, ZNetView> m_instances = new Dictionary<ZDO, ZNetView>();
    readonly Dictionary<int, GameObject> m_named = new Dictionary<int, GameObject>();

    void Awake() { instance = this; }
    void OnDestroy() { if (instance == this) instance = null; }

    public GameObject GetPrefab(string name) => GetPrefab(name.GetStableHashCode());
    public GameObject GetPrefab(int hash)
    {
        if (!m_named.TryGetValue(hash, out GameObject prefab) || !prefab || prefab.name.GetStableHashCode() != hash || !m_prefabs.Contains(prefab))
        {
            m_named.Clear();
            foreach (GameObject p in m_prefabs) if (p) m_named[p.name.GetStableHashCode()] = p;
            m_named.TryGetValue(hash, out prefab);
        }
        return prefab ? prefab : null;
    }
    public void AddPrefab(GameObject prefab) { if (prefab && !m_prefabs.Contains(prefab)) m_prefabs.Add(prefab); }

    public ZNetView FindInstance(ZDO zdo) => zdo != null && m_instances.TryGetValue(zdo, out ZNetView view) && view ? view : null;

    internal void RemoveInstance(ZDO zdo, ZNetView view) { if (m_instances.TryGetValue(zdo, out ZNetView v) && ReferenceEquals(v, view)) m_instances.Remove(zdo); }

    // Removes the object and its ZDO for good (the server may destroy any ZDO, so it takes ownership first).
    public void Destroy(GameObject go)
    {
        ZNetView view = go ? go.GetComponent<ZNetView>() : null;
        if (view != null && view.GetZDO() != null)
        {
            ZDO zdo = view.GetZDO();
            view.ResetZDO();
            m_instances.Remove(zdo);
            if (!zdo.IsOwner() && ZNet.instance && ZNet.instance.IsServer()) zdo.SetOwner(ZDOMan.GetSessionID());
            if (ZDOMan.instance != null) ZDOMan.instance.DestroyZDO(zdo);
        }
        if (go) Object.Destroy(go);
    }

    internal static bool InActiveArea(Vector3 point, Vector3 refPoint)
    {
        float dx = point.x - refPoint.x, dz = point.z - refPoint.z;
        return dx * dx + dz * dz <= ZDOMan.ActiveRange * ZDOMan.ActiveRange;
    }

    void Update()
    {
        if (ZDOMan.instance == null || !ZNet.instance) return;
        Vector3 refPoint = ZNet.instance.GetReferencePosition();
        foreach (var pair in new List<KeyValuePair<ZDO, ZNetView>>(m_instances))
            if (!pair.Key.IsValid() || !InActiveArea(pair.Key.IsOwner() && pair.Value ? pair.Value.transform.position : pair.Key.GetPosition(), refPoint))
            {
                m_instances.Remove(pair.Key);
                if (pair.Value) { pair.Value.ResetZDO(); Object.Destroy(pair.Value.gameObject); }
            }
        foreach (ZDO zdo in new List<ZDO>(ZDOMan.instance.All))
        {
            if (FindInstance(zdo) != null || !InActiveArea(zdo.GetPosition(), refPoint)) continue;
            GameObject prefab = GetPrefab(zdo.GetPrefab());
            if (prefab == null) continue;
            ZNetView.s_initZDO = zdo;
            try { Object.Instantiate(prefab, zdo.GetPosition(), zdo.GetRotation()); }
            finally { ZNetView.s_initZDO = null; }
        }
    }

    // The owner writes where its objects are into their ZDOs; everyone else follows the ZDO.
    void LateUpdate()
    {
        foreach (var pair in new List<KeyValuePair<ZDO, ZNetView>>(m_instances))
        {
            ZDO zdo = pair.Key; ZNetView view = pair.Value;
            if (!view || !zdo.IsValid()) continue;
            if (zdo.IsOwner()) { zdo.SetPosition(view.transform.position); zdo.SetRotation(view.transform.rotation); continue; }
            view.transform.position = zdo.GetPosition();
            view.transform.rotation = zdo.GetRotation();
            if (view.m_syncInitialScale && zdo.Has<Vector3>(ZDOVars.s_scaleHash)) view.transform.localScale = zdo.GetVec3(ZDOVars.s_scaleHash, Vector3.one);
        }
    }
}

// Calls addressed to peers rather than objects: sent over the peer link unless this peer is the target, delivered here at once for this peer or everybody.
public partial class ZRoutedRpc
{
    public static ZRoutedRpc instance;
    public const long Everybody = 0L;
    readonly Dictionary<int, Delegate> m_functions = new Dictionary<int, Delegate>();

    internal ZRoutedRpc() { instance = this; }
    public void Register<T>(string name, Action<long, T> f) => m_functions[name.GetStableHashCode()] = f;
    public void Register<T, U, V>(string name, Action<long, T, U, V> f) => m_functions[name.GetStableHashCode()] = f;

    public void InvokeRoutedRPC(long targetPeerID, string methodName, params object[] parameters)
    {
        long me = ZNet.GetUID();
        if (targetPeerID != me) StandInNet.SendRouted(targetPeerID, methodName.GetStableHashCode(), parameters);
        if (targetPeerID != Everybody && targetPeerID != me) return;
        if (m_functions.TryGetValue(methodName.GetStableHashCode(), out Delegate f)) Deliver(f, me, parameters);
    }

    // Calls the handler with the sender first, converting numbers the way a package read would.
    internal static void Deliver(Delegate f, long sender, object[] parameters)
    {
        ParameterInfo[] ps = f.GetType().GetMethod("Invoke").GetParameters();
        parameters = parameters ?? new object[0];
        if (ps.Length != parameters.Length + 1) throw new ArgumentException("RPC " + f.Method.Name + " takes " + (ps.Length - 1) + " arguments, got " + parameters.Length);
        var args = new object[ps.Length];
        args[0] = sender;
        for (int i = 0; i < parameters.Length; i++)
        {
            object a = parameters[i];
            Type t = ps[i + 1].ParameterType;
            args[i + 1] = a != null && !t.IsInstanceOfType(a) && a is IConvertible ? Convert.ChangeType(a, t) : a;
        }
        try { f.DynamicInvoke(args); }
        catch (TargetInvocationException e) { ExceptionDispatchInfo.Capture(e.InnerException).Throw(); }
    }
}
