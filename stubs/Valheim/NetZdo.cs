// Stand-in for the game's network data: ZDOID, ZDO, ZDOVars, ZDOMan, ZPackage and GetStableHashCode (written from the mod's calls).
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.CompilerServices;
using UnityEngine;

public static partial class StringExtensionMethods
{
    // FNV-1a over the UTF-16 chars: the same string always gives the same hash, in every process.
    public static int GetStableHashCode(this string str)
    {
        // This hash differs from the game's own GetStableHashCode, which mixes the characters by a
        // different scheme, so the values this stub yields generally do not match the game's for
        // the same string.
        uint h = 2166136261;
        foreach (char c in str) { h ^= c; h *= 16777619; }
        // Unlike the game's hash, which has no side effect, every call here also records the
        // string under its hash in s_names, replacing any earlier string with the same hash.
        s_names[(int)h] = str;
        return (int)h;
    }
}

public partial struct ZDOID : IEquatable<ZDOID>
{
    public long UserID;
    public uint ID;
    public ZDOID(long userID, uint id) { UserID = userID; ID = id; }
    public bool IsNone() => UserID == 0 && ID == 0;
    public bool Equals(ZDOID other) => UserID == other.UserID && ID == other.ID;
    public override bool Equals(object obj) => obj is ZDOID o && Equals(o);
    public override int GetHashCode() => UserID.GetHashCode() ^ (int)ID;
    public override string ToString() => UserID + ":" + ID;
}

public static partial class ZDOVars
{
    public static readonly int s_health = "health".GetStableHashCode();
    public static readonly int s_maxHealth = "max_health".GetStableHashCode();
    public static readonly int s_stamina = "stamina".GetStableHashCode();
    public static readonly int s_playerID = "playerID".GetStableHashCode();
    public static readonly int s_sleeping = "sleeping".GetStableHashCode();
    public static readonly int s_patrol = "patrol".GetStableHashCode();
    public static readonly int s_patrolPoint = "patrolPoint".GetStableHashCode();
    public static readonly int s_state = "state".GetStableHashCode();
    public static readonly int s_tameLastFeeding = "TameLastFeeding".GetStableHashCode();
    public static readonly int s_user = "user".GetStableHashCode();
    public static readonly int s_haveSaddleHash = "HaveSaddle".GetStableHashCode();
    public static readonly int s_scaleHash = "scale".GetStableHashCode();
    public static readonly int s_picked = "picked".GetStableHashCode();
}

// One networked object's record: position, rotation, owner and typed values by key hash.
public partial class ZDO
{
    public ZDOID m_uid;
    internal int m_prefab;
    internal Vector3 m_position;
    internal Quaternion m_rotation = Quaternion.identity;
    internal long m_owner;
    internal bool m_destroyed;
    internal readonly Dictionary<(Type, int), object> m_values = new Dictionary<(Type, int), object>();

    T Get<T>(int key, T def) => m_values.TryGetValue((typeof(T), key), out object v) ? (T)v : def;
    void Put<T>(int key, T value) => m_values[(typeof(T), key)] = value;
    internal bool Has<T>(int key) => m_values.ContainsKey((typeof(T), key));

    public bool IsValid() => !m_destroyed;
    public int GetPrefab() => m_prefab;
    public Vector3 GetPosition() => m_position;
    public void SetPosition(Vector3 pos) => m_position = pos;
    public Quaternion GetRotation() => m_rotation;
    public void SetRotation(Quaternion rot) => m_rotation = rot;
    public long GetOwner() => m_owner;
    public void SetOwner(long uid) => m_owner = uid;
    public bool IsOwner() => m_owner != 0L && m_owner == ZDOMan.GetSessionID();

    public void Set(int key, int value) => Put(key, value);
    public void Set(int key, float value) => Put(key, value);
    public void Set(int key, long value) => Put(key, value);
    public void Set(int key, bool value) => Put(key, value ? 1 : 0);
    public void Set(int key, string value) => Put(key, value);
    public void Set(int key, Vector3 value) => Put(key, value);
    public void Set(int key, Quaternion value) => Put(key, value);
    public void Set(int key, ZDOID value) => Put(key, value);
    public void Set(int key, byte[] value) => Put(key, value);
    public void Set(string name, int value) => Set(name.GetStableHashCode(), value);
    public void Set(string name, float value) => Set(name.GetStableHashCode(), value);
    public void Set(string name, long value) => Set(name.GetStableHashCode(), value);
    public void Set(string name, bool value) => Set(name.GetStableHashCode(), value);
    public void Set(string name, string value) => Set(name.GetStableHashCode(), value);
    public void Set(string name, Vector3 value) => Set(name.GetStableHashCode(), value);
    public void Set(string name, byte[] value) => Set(name.GetStableHashCode(), value);

    public int GetInt(int key, int defaultValue = 0) => Get(key, defaultValue);
    public float GetFloat(int key, float defaultValue = 0f) => Get(key, defaultValue);
    public long GetLong(int key, long defaultValue = 0L) => Get(key, defaultValue);
    public bool GetBool(int key, bool defaultValue = false) => Get(key, defaultValue ? 1 : 0) != 0;
    public string GetString(int key, string defaultValue = "") => Get(key, defaultValue);
    public Vector3 GetVec3(int key, Vector3 defaultValue) => Get(key, defaultValue);
    public byte[] GetByteArray(int key, byte[] defaultValue = null) => Get(key, defaultValue);
    public int GetInt(string name, int defaultValue = 0) => GetInt(name.GetStableHashCode(), defaultValue);
    public float GetFloat(string name, float defaultValue = 0f) => GetFloat(name.GetStableHashCode(), defaultValue);
    public long GetLong(string name, long defaultValue = 0L) => GetLong(name.GetStableHashCode(), defaultValue);
    public bool GetBool(string name, bool defaultValue = false) => GetBool(name.GetStableHashCode(), defaultValue);
    public string GetString(string name, string defaultValue = "") => GetString(name.GetStableHashCode(), defaultValue);
    public Vector3 GetVec3(string name, Vector3 defaultValue) => GetVec3(name.GetStableHashCode(), defaultValue);
    public byte[] GetByteArray(string name, byte[] defaultValue = null) => GetByteArray(name.GetStableHashCode(), defaultValue);
}

// Keeps every ZDO of the world. Driven by ZNet; owned by the one process that is the server.
public partial class ZDOMan
{
    public static ZDOMan instance;
    internal const float ActiveRange = 64f;
    internal readonly long m_sessionID;
    internal readonly Dictionary<ZDOID, ZDO> m_objectsByID = new Dictionary<ZDOID, ZDO>();
    readonly List<ZDO> m_all = new List<ZDO>();
    internal uint m_nextUid = 1;
    float m_releaseTimer;

    internal ZDOMan(long sessionID) { m_sessionID = sessionID; instance = this; }
    internal static long GetSessionID() => instance == null ? 0L : instance.m_sessionID;
    internal IReadOnlyList<ZDO> All => m_all;

    internal ZDO CreateNewZDO(Vector3 position, int prefab)
    {
        var zdo = new ZDO { m_uid = new ZDOID(m_sessionID, m_nextUid++), m_prefab = prefab, m_position = position, m_owner = m_sessionID };
        m_objectsByID[zdo.m_uid] = zdo;
        m_all.Add(zdo);
        return zdo;
    }

    public ZDO GetZDO(ZDOID id) => id.IsNone() ? null : m_objectsByID.TryGetValue(id, out ZDO zdo) ? zdo : null;

    // Only the owner may destroy a ZDO, as in a networked game.
    public void DestroyZDO(ZDO zdo)
    {
        if (zdo == null || !zdo.IsOwner() || !m_objectsByID.Remove(zdo.m_uid)) return;
        m_all.Remove(zdo);
        zdo.m_destroyed = true;
        StandInNet.SendDestroy(zdo.m_uid);
    }

    // Adds the ZDOs made from that prefab, a small slice per call (the game walks a few zone sectors a frame); true once the whole list was walked.
    public bool GetAllZDOsWithPrefabIterative(string prefab, List<ZDO> zdos, ref int index)
    {
        int hash = prefab.GetStableHashCode(), end = Math.Min(m_all.Count, index + 4);
        for (; index < end; index++) if (m_all[index].m_prefab == hash) zdos.Add(m_all[index]);
        return index >= m_all.Count;
    }

    // Sends the ZDO now (to the one other peer, when linked), or asks the server for it.
    public void ForceSendZDO(ZDOID id) => StandInNet.Force(id);
    /// <summary>
    /// The peer ID is ignored here: the game sends the ZDO to that one peer, while this stub
    /// forwards it just as the one-argument overload does.
    /// </summary>
    public void ForceSendZDO(long peerID, ZDOID id) => StandInNet.Force(id);
    public void RequestZDO(ZDOID id) => StandInNet.RequestZDO(id);

    internal void Update(float dt)
    {
        if ((m_releaseTimer += dt) < 2f) return;
        m_releaseTimer = 0f;
        if (ZNet.instance == null || !ZNet.instance.IsServer()) return;
        ReleaseNearbyZDOS(ZNet.instance.GetReferencePosition(), m_sessionID);
        foreach (ZNetPeer peer in ZNet.instance.m_peers) { ZDO character = GetZDO(peer.m_characterID); if (character != null) ReleaseNearbyZDOS(character.m_position, peer.m_uid); }
    }

    // The peer at refPosition takes the ZDOs near it that nobody valid owns and lets go of its own in the ring just
    // outside the active range; further ones keep their owner.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ReleaseNearbyZDOS(Vector3 refPosition, long uid)
    {
        foreach (ZDO zdo in m_all)
        {
            Vector3 d = zdo.m_position - refPosition;
            float range = Mathf.Sqrt(d.x * d.x + d.z * d.z) / ActiveRange;
            if (range <= 1f && (zdo.m_owner == 0L || !ZNet.instance.IsPeer(zdo.m_owner))) zdo.SetOwner(uid);
            else if (range > 1f && range <= 2f && zdo.m_owner == uid) zdo.SetOwner(0L);
        }
    }
}

// Bytes for saving a value list (an inventory into a ZDO, for instance).
public partial class ZPackage
{
    readonly MemoryStream m_stream;
    readonly BinaryWriter m_writer;
    readonly BinaryReader m_reader;
    public ZPackage() : this(new byte[0]) { }
    public ZPackage(byte[] data)
    {
        m_stream = new MemoryStream();
        m_stream.Write(data, 0, data.Length);
        m_stream.Position = 0;
        m_writer = new BinaryWriter(m_stream);
        m_reader = new BinaryReader(m_stream);
    }
    public byte[] GetArray() => m_stream.ToArray();
    public void Write(int v) => m_writer.Write(v);
    public void Write(float v) => m_writer.Write(v);
    public void Write(string v) => m_writer.Write(v ?? "");
    public int ReadInt() => m_reader.ReadInt32();
    public float ReadSingle() => m_reader.ReadSingle();
    public string ReadString() => m_reader.ReadString();
}
