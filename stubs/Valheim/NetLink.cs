// Stand-in for the game's peer link: a server and one client over TCP on 127.0.0.1 exchanging ZDO data, destroys and RPCs (off unless the example starts networked).
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using UnityEngine;

public static partial class StandInNet
{
    public static bool Client;
    static BinaryWriter s_out;
    static readonly ConcurrentQueue<byte[]> s_in = new ConcurrentQueue<byte[]>();
    // What each ZDO looked like when last sent or received, so only changes travel and nothing echoes back.
    static readonly Dictionary<ZDOID, byte[]> s_synced = new Dictionary<ZDOID, byte[]>();
    static readonly Dictionary<ZDOID, long> s_syncedOwner = new Dictionary<ZDOID, long>();
    static readonly HashSet<ZDOID> s_forced = new HashSet<ZDOID>();
    internal static bool Linked => s_out != null && ZNet.instance != null && ZNet.instance.m_peers.Count > 0;

    // The server listens for one client; the client connects (trying for a few seconds) and says hello.
    public static void Start(bool client, int port)
    {
        Client = client;
        Terminal.AddCommand("owners", "owners <prefab>: which peer owns each object of that prefab", (args, t) =>
        {
            if (args.Length != 1) { t.AddString("owners <prefab>"); return; }
            foreach (ZDO zdo in ZDOMan.instance.All) if (zdo.m_prefab == args[0].GetStableHashCode()) t.AddString(args[0] + " " + zdo.m_uid + " owned by " + zdo.m_owner);
        });
        if (!client)
        {
            var listener = new TcpListener(IPAddress.Loopback, port);
            listener.Start();
            Host.Print("[Net] Server listening on " + port + ".");
            new Thread(() => { try { Read(listener.AcceptTcpClient()); } catch (Exception) { } }) { IsBackground = true }.Start();
            return;
        }
        for (int i = 0; i < 20; i++)
        {
            try { var tcp = new TcpClient(); tcp.Connect(IPAddress.Loopback, port); Read(tcp); break; }
            catch (SocketException) { Thread.Sleep(250); }
        }
        if (s_out == null) { Host.Print("[Net] No server on port " + port + "."); return; }
        Player p = Player.m_localPlayer;
        Send(1, w => { w.Write(ZNet.GetUID()); WriteValue(w, p ? p.GetComponent<ZNetView>().GetZDO().m_uid : default(ZDOID)); });
    }

    static void Read(TcpClient tcp)
    {
        NetworkStream stream = tcp.GetStream();
        s_out = new BinaryWriter(stream);
        new Thread(() =>
        {
            var r = new BinaryReader(stream);
            try { while (true) s_in.Enqueue(r.ReadBytes(r.ReadInt32())); } catch (Exception) { }
            s_in.Enqueue(new byte[0]);
        }) { IsBackground = true }.Start();
    }

    static void Send(byte kind, Action<BinaryWriter> body)
    {
        if (s_out == null) return;
        var ms = new MemoryStream(); var w = new BinaryWriter(ms);
        w.Write(kind); body(w); w.Flush();
        try { s_out.Write((int)ms.Length); s_out.Write(ms.ToArray()); s_out.Flush(); } catch (IOException) { s_out = null; }
    }

    internal static void WriteValue(BinaryWriter w, object v)
    {
        switch (v)
        {
            case int i: w.Write((byte)1); w.Write(i); break;
            case long l: w.Write((byte)2); w.Write(l); break;
            case float f: w.Write((byte)3); w.Write(f); break;
            case bool b: w.Write((byte)4); w.Write(b); break;
            case string s: w.Write((byte)5); w.Write(s); break;
            case Vector3 p: w.Write((byte)6); w.Write(p.x); w.Write(p.y); w.Write(p.z); break;
            case Quaternion q: w.Write((byte)7); w.Write(q.x); w.Write(q.y); w.Write(q.z); w.Write(q.w); break;
            case ZDOID id: w.Write((byte)8); w.Write(id.UserID); w.Write(id.ID); break;
            case ZPackage pkg: w.Write((byte)9); WriteBytes(w, pkg.GetArray()); break;
            case byte[] bytes: w.Write((byte)10); WriteBytes(w, bytes); break;
            case double d: w.Write((byte)11); w.Write(d); break;
            case HitData h:
                w.Write((byte)12);
                HitData.DamageTypes t = h.m_damage;
                foreach (float f in new[] { t.m_damage, t.m_blunt, t.m_slash, t.m_pierce, t.m_fire, t.m_frost, t.m_lightning, t.m_poison, t.m_spirit, h.m_backstabBonus, h.m_staggerMultiplier }) w.Write(f);
                WriteValue(w, h.m_point); WriteValue(w, h.m_dir); w.Write((int)h.m_hitType); w.Write((int)h.m_skill);
                ZNetView attacker = h.GetAttacker() ? h.GetAttacker().GetComponent<ZNetView>() : null;
                WriteValue(w, attacker != null && attacker.IsValid() ? attacker.GetZDO().m_uid : default(ZDOID));
                break;
            default: throw new ArgumentException("The stand-in network cannot send " + (v == null ? "null" : v.GetType().Name));
        }
    }
    static void WriteBytes(BinaryWriter w, byte[] b) { w.Write(b.Length); w.Write(b); }

    internal static object ReadValue(BinaryReader r)
    {
        switch (r.ReadByte())
        {
            case 1: return r.ReadInt32();
            case 2: return r.ReadInt64();
            case 3: return r.ReadSingle();
            case 4: return r.ReadBoolean();
            case 5: return r.ReadString();
            case 6: return new Vector3(r.ReadSingle(), r.ReadSingle(), r.ReadSingle());
            case 7: return new Quaternion(r.ReadSingle(), r.ReadSingle(), r.ReadSingle(), r.ReadSingle());
            case 8: return new ZDOID(r.ReadInt64(), r.ReadUInt32());
            case 9: return new ZPackage(r.ReadBytes(r.ReadInt32()));
            case 10: return r.ReadBytes(r.ReadInt32());
            case 12:
                var h = new HitData();
                h.m_damage = new HitData.DamageTypes { m_damage = r.ReadSingle(), m_blunt = r.ReadSingle(), m_slash = r.ReadSingle(), m_pierce = r.ReadSingle(), m_fire = r.ReadSingle(), m_frost = r.ReadSingle(), m_lightning = r.ReadSingle(), m_poison = r.ReadSingle(), m_spirit = r.ReadSingle() };
                h.m_backstabBonus = r.ReadSingle(); h.m_staggerMultiplier = r.ReadSingle();
                h.m_point = (Vector3)ReadValue(r); h.m_dir = (Vector3)ReadValue(r); h.m_hitType = (HitData.HitType)r.ReadInt32(); h.m_skill = (Skills.SkillType)r.ReadInt32();
                ZNetView view = ZNetScene.instance && ZDOMan.instance != null ? ZNetScene.instance.FindInstance(ZDOMan.instance.GetZDO((ZDOID)ReadValue(r))) : null;
                if (view != null) h.SetAttacker(view.GetComponent<Character>());
                return h;
            default: return r.ReadDouble();
        }
    }

    static byte[] Pack(ZDO zdo)
    {
        var ms = new MemoryStream(); var w = new BinaryWriter(ms);
        WriteValue(w, zdo.m_uid); w.Write(zdo.m_prefab); WriteValue(w, zdo.m_position); WriteValue(w, zdo.m_rotation); w.Write(zdo.m_owner);
        w.Write(zdo.m_values.Count);
        foreach (var pair in zdo.m_values) { w.Write(pair.Key.Item2); WriteValue(w, pair.Value); }
        w.Flush();
        return ms.ToArray();
    }

    static void Args(BinaryWriter w, object[] args) { args = args ?? new object[0]; w.Write(args.Length); foreach (object a in args) WriteValue(w, a); }
    static object[] Args(BinaryReader r) { var a = new object[r.ReadInt32()]; for (int i = 0; i < a.Length; i++) a[i] = ReadValue(r); return a; }

    // A routed call for a peer other than this one (the only other peer: one server, one client).
    internal static void SendRouted(long target, int method, object[] args)
    {
        if (Linked) Send(4, w => { w.Write(ZNet.GetUID()); w.Write(target); w.Write(method); Args(w, args); });
    }
    internal static void SendViewRpc(ZDOID id, int method, object[] args)
    {
        if (Linked) Send(5, w => { w.Write(ZNet.GetUID()); WriteValue(w, id); w.Write(method); Args(w, args); });
    }
    internal static void SendDestroy(ZDOID id) { s_synced.Remove(id); if (Linked) Send(3, w => WriteValue(w, id)); }
    internal static void Force(ZDOID id) { s_synced.Remove(id); s_forced.Add(id); }
    internal static void RequestZDO(ZDOID id) { if (Linked) Send(6, w => WriteValue(w, id)); }

    // Once a frame: take in what came, then send what this peer changed on its own ZDOs (the server also sends owner changes it made).
    internal static void Update()
    {
        while (s_in.TryDequeue(out byte[] msg)) Receive(msg);
        if (!Linked) return;
        bool server = ZNet.instance.IsServer();
        foreach (ZDO zdo in ZDOMan.instance.All)
        {
            bool ownerChanged = !s_syncedOwner.TryGetValue(zdo.m_uid, out long was) || was != zdo.m_owner;
            if (!zdo.IsOwner() && !(server && ownerChanged) && !s_forced.Contains(zdo.m_uid)) continue;
            byte[] data = Pack(zdo);
            if (s_synced.TryGetValue(zdo.m_uid, out byte[] old) && old.AsSpan().SequenceEqual(data)) continue;
            s_synced[zdo.m_uid] = data; s_syncedOwner[zdo.m_uid] = zdo.m_owner;
            Send(2, w => w.Write(data));
        }
        s_forced.Clear();
    }

    static void Receive(byte[] msg)
    {
        ZNet net = ZNet.instance;
        ZDOMan man = ZDOMan.instance;
        if (msg.Length == 0) { s_out = null; if (net) net.m_peers.Clear(); Host.Print("[Net] Peer left."); return; }
        if (!net || man == null) return;
        var r = new BinaryReader(new MemoryStream(msg));
        switch (r.ReadByte())
        {
            case 1:
                var peer = new ZNetPeer { m_uid = r.ReadInt64(), m_characterID = (ZDOID)ReadValue(r) };
                net.m_peers.Clear(); net.m_peers.Add(peer);
                Host.Print("[Net] " + (Client ? "Joined server " : "Client joined: ") + peer.m_uid + ".");
                if (!Client)
                {
                    s_synced.Clear(); s_syncedOwner.Clear();
                    Player p = Player.m_localPlayer;
                    Send(1, w => { w.Write(ZNet.GetUID()); WriteValue(w, p ? p.GetComponent<ZNetView>().GetZDO().m_uid : default(ZDOID)); });
                }
                break;
            case 2:
                byte[] data = r.ReadBytes(msg.Length - 1);
                var z = new BinaryReader(new MemoryStream(data));
                var id = (ZDOID)ReadValue(z);
                ZDO zdo = man.GetZDO(id) ?? man.AddRemote(id);
                // The owner's own data is newer than any copy from the other peer: it takes only the owner field and sends its data again.
                if (zdo.IsOwner()) { z.ReadInt32(); ReadValue(z); ReadValue(z); zdo.m_owner = s_syncedOwner[id] = z.ReadInt64(); s_synced.Remove(id); break; }
                zdo.m_prefab = z.ReadInt32(); zdo.m_position = (Vector3)ReadValue(z); zdo.m_rotation = (Quaternion)ReadValue(z); zdo.m_owner = z.ReadInt64();
                zdo.m_values.Clear();
                for (int i = z.ReadInt32(); i > 0; i--) { int key = z.ReadInt32(); object v = ReadValue(z); zdo.m_values[(v.GetType(), key)] = v; }
                s_synced[id] = data; s_syncedOwner[id] = zdo.m_owner;
                break;
            case 3: man.RemoveRemote((ZDOID)ReadValue(r)); break;
            case 4:
                // The target that SendRouted writes is read and dropped, so every routed call from
                // the other peer is delivered here; in the game, a routed call addressed to one
                // peer reaches only that peer.
                long sender = r.ReadInt64(); r.ReadInt64(); int method = r.ReadInt32();
                if (ZRoutedRpc.instance != null) ZRoutedRpc.instance.Receive(sender, method, Args(r));
                break;
            case 5:
                long from = r.ReadInt64(); ZNetView view = ZNetScene.instance ? ZNetScene.instance.FindInstance(man.GetZDO((ZDOID)ReadValue(r))) : null;
                int m = r.ReadInt32(); object[] args = Args(r);
                if (view != null) view.Receive(from, m, args);
                break;
            case 6: Force((ZDOID)ReadValue(r)); break;
        }
    }
}

public partial class ZDOMan
{
    internal ZDO AddRemote(ZDOID id)
    {
        var zdo = new ZDO { m_uid = id };
        m_objectsByID[id] = zdo; m_all.Add(zdo);
        return zdo;
    }
    internal void RemoveRemote(ZDOID id)
    {
        if (!m_objectsByID.TryGetValue(id, out ZDO zdo)) return;
        m_objectsByID.Remove(id); m_all.Remove(zdo); zdo.m_destroyed = true;
    }
}

public partial class ZRoutedRpc
{
    internal void Receive(long sender, int method, object[] args) { if (m_functions.TryGetValue(method, out Delegate f)) Deliver(f, sender, args); }
}

public partial class ZNetView
{
    internal void Receive(long sender, int method, object[] args) { if (IsValid() && m_functions.TryGetValue(method, out Delegate f)) ZRoutedRpc.Deliver(f, sender, args); }
}
