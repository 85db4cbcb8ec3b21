// Stand-in for the game's network layer: packages, sockets over loopback TCP, per-connection RPC,
// replicated objects (ZDOs) and the routed RPC that the server relays by peer uid (0 = everybody).
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using UnityEngine;

public class ZPackage
{
    readonly MemoryStream m_stream = new MemoryStream();
    readonly BinaryWriter m_writer;
    readonly BinaryReader m_reader;

    public ZPackage() { m_writer = new BinaryWriter(m_stream, Encoding.UTF8); m_reader = new BinaryReader(m_stream, Encoding.UTF8); }
    public ZPackage(byte[] data) : this() { m_writer.Write(data); m_stream.Position = 0; }

    public void Write(int v) => m_writer.Write(v);
    public void Write(uint v) => m_writer.Write(v);
    public void Write(long v) => m_writer.Write(v);
    public void Write(float v) => m_writer.Write(v);
    public void Write(double v) => m_writer.Write(v);
    public void Write(bool v) => m_writer.Write(v);
    public void Write(string v) => m_writer.Write(v ?? "");
    public void Write(ZDOID v) { m_writer.Write(v.UserID); m_writer.Write(v.ID); }
    public void Write(Vector3 v) { m_writer.Write(v.x); m_writer.Write(v.y); m_writer.Write(v.z); }
    public void Write(Quaternion v) { m_writer.Write(v.x); m_writer.Write(v.y); m_writer.Write(v.z); m_writer.Write(v.w); }
    public void Write(byte[] v) { m_writer.Write(v.Length); m_writer.Write(v); }
    public void Write(ZPackage v) => Write(v.GetArray());

    public int ReadInt() => m_reader.ReadInt32();
    public uint ReadUInt() => m_reader.ReadUInt32();
    public long ReadLong() => m_reader.ReadInt64();
    public float ReadSingle() => m_reader.ReadSingle();
    public double ReadDouble() => m_reader.ReadDouble();
    public bool ReadBool() => m_reader.ReadBoolean();
    public string ReadString() => m_reader.ReadString();
    public ZDOID ReadZDOID() => new ZDOID(m_reader.ReadInt64(), m_reader.ReadUInt32());
    public Vector3 ReadVector3() => new Vector3(m_reader.ReadSingle(), m_reader.ReadSingle(), m_reader.ReadSingle());
    public Quaternion ReadQuaternion() => new Quaternion(m_reader.ReadSingle(), m_reader.ReadSingle(), m_reader.ReadSingle(), m_reader.ReadSingle());
    public byte[] ReadByteArray()
    {
        int count = m_reader.ReadInt32();
        if (count < 0 || count > Size() - GetPos()) throw new EndOfStreamException("Bad array length.");
        return m_reader.ReadBytes(count);
    }
    public ZPackage ReadPackage() => new ZPackage(ReadByteArray());

    public int Size() => (int)m_stream.Length;
    public int GetPos() => (int)m_stream.Position;
    public void SetPos(int pos) => m_stream.Position = pos;
    public byte[] GetArray() { m_writer.Flush(); return m_stream.ToArray(); }

    // Arguments of ZRpc and ZRoutedRpc calls, written without type tags; the receiver reads them by
    // the types its handler was registered with.
    internal static void WriteArg(ZPackage pkg, object arg)
    {
        switch (arg)
        {
            case int i: pkg.Write(i); break;
            case long l: pkg.Write(l); break;
            case float f: pkg.Write(f); break;
            case double d: pkg.Write(d); break;
            case bool b: pkg.Write(b); break;
            case string s: pkg.Write(s); break;
            case ZDOID id: pkg.Write(id); break;
            case Vector3 v: pkg.Write(v); break;
            case Quaternion q: pkg.Write(q); break;
            case ZPackage p: pkg.Write(p); break;
            default: throw new ArgumentException("Unsupported RPC argument " + (arg == null ? "null" : arg.GetType().Name));
        }
    }

    internal static object ReadArg(ZPackage pkg, Type type)
    {
        if (type == typeof(int)) return pkg.ReadInt();
        if (type == typeof(long)) return pkg.ReadLong();
        if (type == typeof(float)) return pkg.ReadSingle();
        if (type == typeof(double)) return pkg.ReadDouble();
        if (type == typeof(bool)) return pkg.ReadBool();
        if (type == typeof(string)) return pkg.ReadString();
        if (type == typeof(ZDOID)) return pkg.ReadZDOID();
        if (type == typeof(Vector3)) return pkg.ReadVector3();
        if (type == typeof(Quaternion)) return pkg.ReadQuaternion();
        if (type == typeof(ZPackage)) return pkg.ReadPackage();
        throw new ArgumentException("Unsupported RPC argument type " + type.Name);
    }
}

// One TCP connection. The first frame each side sends is its account id, which is what
// GetHostName() returns on the other side. Frames are read on a background thread and handled on
// the main thread by ZNet.
public class ZSocket
{
    readonly TcpClient m_client;
    readonly NetworkStream m_stream;
    readonly object m_sendLock = new object();
    internal readonly ConcurrentQueue<byte[]> m_received = new ConcurrentQueue<byte[]>();
    volatile string m_hostName;
    volatile bool m_closed;

    internal ZSocket(TcpClient client, string ownAccount)
    {
        m_client = client;
        m_client.NoDelay = true;
        m_stream = client.GetStream();
        Send(Encoding.UTF8.GetBytes(ownAccount));
        new Thread(ReadLoop) { IsBackground = true }.Start();
    }

    public string GetHostName() => m_hostName;
    internal bool HasHostName => m_hostName != null;
    internal bool IsConnected() => !m_closed;

    internal void Send(ZPackage pkg) => Send(pkg.GetArray());

    void Send(byte[] data)
    {
        if (m_closed) return;
        try
        {
            lock (m_sendLock)
            {
                m_stream.Write(BitConverter.GetBytes(data.Length), 0, 4);
                m_stream.Write(data, 0, data.Length);
            }
        }
        catch (Exception) { m_closed = true; }
    }

    void ReadLoop()
    {
        try
        {
            var header = new byte[4];
            while (!m_closed)
            {
                if (!ReadExactly(header)) break;
                int length = BitConverter.ToInt32(header, 0);
                if (length < 0 || length > 16 * 1024 * 1024) break;
                var data = new byte[length];
                if (!ReadExactly(data)) break;
                if (m_hostName == null) m_hostName = Encoding.UTF8.GetString(data);
                else m_received.Enqueue(data);
            }
        }
        catch (Exception) { }
        m_closed = true;
    }

    bool ReadExactly(byte[] buffer)
    {
        int read = 0;
        while (read < buffer.Length)
        {
            int n = m_stream.Read(buffer, read, buffer.Length - read);
            if (n <= 0) return false;
            read += n;
        }
        return true;
    }

    internal void Close()
    {
        m_closed = true;
        try { m_client.Close(); } catch (Exception) { }
    }
}

// Per-connection RPC: a method name followed by the arguments.
public class ZRpc
{
    readonly ZSocket m_socket;
    readonly Dictionary<string, Action<ZRpc, ZPackage>> m_functions = new Dictionary<string, Action<ZRpc, ZPackage>>();

    internal ZRpc(ZSocket socket) { m_socket = socket; }

    public ZSocket GetSocket() => m_socket;

    public void Register(string name, Action<ZRpc> f) => m_functions[name] = (rpc, pkg) => f(rpc);
    public void Register<T>(string name, Action<ZRpc, T> f) =>
        m_functions[name] = (rpc, pkg) => f(rpc, (T)ZPackage.ReadArg(pkg, typeof(T)));

    /// <summary>
    /// The method name goes on the wire as a plain string in this stub, whereas the game's ZRpc
    /// writes a stable hash of the name instead.
    /// </summary>
    public void Invoke(string method, params object[] args)
    {
        var pkg = new ZPackage();
        pkg.Write(method);
        foreach (object arg in args) ZPackage.WriteArg(pkg, arg);
        m_socket.Send(pkg);
    }

    internal void Handle(byte[] data)
    {
        var pkg = new ZPackage(data);
        string method = pkg.ReadString();
        if (!m_functions.TryGetValue(method, out var f)) return;
        try { f(this, pkg); }
        catch (Exception e) { GameLog.Error("RPC " + method + " failed: " + e); }
    }
}

public class ZNetPeer
{
    public ZRpc m_rpc;
    public ZSocket m_socket;
    public long m_uid;
    public string m_playerName = "";
    public ZDOID m_characterID = ZDOID.None;
    public bool m_publicRefPos = true;
    internal float m_disconnectAt = -1f;

    public bool IsReady() => m_uid != 0L;
}

public struct ZDOID : IEquatable<ZDOID>
{
    public readonly long UserID;
    public readonly uint ID;
    public ZDOID(long user, uint id) { UserID = user; ID = id; }
    public static ZDOID None => default;
    public bool IsNone() => UserID == 0L && ID == 0u;
    public bool Equals(ZDOID other) => UserID == other.UserID && ID == other.ID;
    public override bool Equals(object obj) => obj is ZDOID other && Equals(other);
    public override int GetHashCode() => UserID.GetHashCode() ^ (int)ID;
    public static bool operator ==(ZDOID a, ZDOID b) => a.Equals(b);
    public static bool operator !=(ZDOID a, ZDOID b) => !a.Equals(b);
    public override string ToString() => UserID + ":" + ID;
}

// A replicated object: its owner writes the values, every other instance reads them.
public class ZDO
{
    public ZDOID m_uid;
    internal long m_owner;
    internal int m_prefab;
    internal Vector3 m_position;
    internal Quaternion m_rotation = Quaternion.identity;
    internal uint m_dataRevision;
    internal bool m_destroyed;
    readonly Dictionary<string, float> m_floats = new Dictionary<string, float>();
    readonly Dictionary<string, long> m_longs = new Dictionary<string, long>();
    readonly Dictionary<string, string> m_strings = new Dictionary<string, string>();

    public bool IsValid() => !m_destroyed;
    public Vector3 GetPosition() => m_position;
    public Quaternion GetRotation() => m_rotation;
    public int GetPrefab() => m_prefab;
    public long GetOwner() => m_owner;
    public bool IsOwner() => m_owner == ZDOMan.GetSessionID();

    internal void SetOwner(long owner) { if (m_owner != owner) { m_owner = owner; m_dataRevision++; } }
    internal void SetPosition(Vector3 pos) { if ((pos - m_position).sqrMagnitude > 1e-6f) { m_position = pos; m_dataRevision++; } }
    internal void SetRotation(Quaternion rot) { if (Quaternion.Angle(rot, m_rotation) > 0.01f) { m_rotation = rot; m_dataRevision++; } }

    /// <summary>
    /// In this stub, values are stored and serialized under their string names in one dictionary
    /// per type, whereas the game's ZDO keys its values by a stable hash of the name.
    /// </summary>
    public void Set(string name, float value) { if (!m_floats.TryGetValue(name, out var old) || old != value) { m_floats[name] = value; m_dataRevision++; } }
    public void Set(string name, long value) { if (!m_longs.TryGetValue(name, out var old) || old != value) { m_longs[name] = value; m_dataRevision++; } }
    public void Set(string name, bool value) => Set(name, value ? 1L : 0L);
    public void Set(string name, string value) { if (!m_strings.TryGetValue(name, out var old) || old != value) { m_strings[name] = value; m_dataRevision++; } }
    public float GetFloat(string name, float defaultValue = 0f) => m_floats.TryGetValue(name, out var v) ? v : defaultValue;
    public long GetLong(string name, long defaultValue = 0L) => m_longs.TryGetValue(name, out var v) ? v : defaultValue;
    public bool GetBool(string name, bool defaultValue = false) => m_longs.TryGetValue(name, out var v) ? v != 0L : defaultValue;
    public string GetString(string name, string defaultValue = "") => m_strings.TryGetValue(name, out var v) ? v : defaultValue;

    internal void Serialize(ZPackage pkg)
    {
        pkg.Write(m_uid); pkg.Write(m_owner); pkg.Write(m_prefab); pkg.Write(m_position); pkg.Write(m_rotation); pkg.Write(m_dataRevision);
        pkg.Write(m_floats.Count); foreach (var kv in m_floats) { pkg.Write(kv.Key); pkg.Write(kv.Value); }
        pkg.Write(m_longs.Count); foreach (var kv in m_longs) { pkg.Write(kv.Key); pkg.Write(kv.Value); }
        pkg.Write(m_strings.Count); foreach (var kv in m_strings) { pkg.Write(kv.Key); pkg.Write(kv.Value); }
    }

    internal void Deserialize(ZPackage pkg)
    {
        m_owner = pkg.ReadLong(); m_prefab = pkg.ReadInt(); m_position = pkg.ReadVector3(); m_rotation = pkg.ReadQuaternion(); m_dataRevision = pkg.ReadUInt();
        m_floats.Clear(); m_longs.Clear(); m_strings.Clear();
        for (int i = pkg.ReadInt(); i > 0; i--) m_floats[pkg.ReadString()] = pkg.ReadSingle();
        for (int i = pkg.ReadInt(); i > 0; i--) m_longs[pkg.ReadString()] = pkg.ReadLong();
        for (int i = pkg.ReadInt(); i > 0; i--) m_strings[pkg.ReadString()] = pkg.ReadString();
    }
}

// Owners send the ZDOs they changed; the server applies and relays them to the other peers.
public class ZDOMan
{
    public static ZDOMan instance;
    readonly long m_sessionID;
    uint m_nextUid = 1;
    internal readonly Dictionary<ZDOID, ZDO> m_objects = new Dictionary<ZDOID, ZDO>();
    readonly Dictionary<ZDOID, uint> m_sent = new Dictionary<ZDOID, uint>();
    readonly HashSet<ZDOID> m_dead = new HashSet<ZDOID>();

    internal ZDOMan(long sessionID) { m_sessionID = sessionID; instance = this; }

    public static long GetSessionID() => instance != null ? instance.m_sessionID : 0L;

    public ZDO GetZDO(ZDOID id) => !id.IsNone() && m_objects.TryGetValue(id, out var zdo) ? zdo : null;

    internal ZDO CreateNewZDO(Vector3 position, int prefab)
    {
        var zdo = new ZDO { m_uid = new ZDOID(m_sessionID, m_nextUid++), m_owner = m_sessionID, m_prefab = prefab, m_position = position, m_dataRevision = 1 };
        m_objects[zdo.m_uid] = zdo;
        return zdo;
    }

    internal void DestroyZDO(ZDO zdo)
    {
        if (zdo == null || zdo.m_destroyed) return;
        Remove(zdo.m_uid);
        var pkg = new ZPackage();
        pkg.Write(zdo.m_uid);
        foreach (ZNetPeer peer in ZNet.instance.ReadyPeers()) peer.m_rpc.Invoke("ZDODestroy", pkg);
    }

    void Remove(ZDOID id)
    {
        if (m_objects.TryGetValue(id, out var zdo)) zdo.m_destroyed = true;
        m_objects.Remove(id); m_sent.Remove(id); m_dead.Add(id);
    }

    // Sends what this instance owns and changed since the last send.
    internal void Update()
    {
        foreach (ZDO zdo in m_objects.Values)
        {
            if (zdo.m_owner != m_sessionID) continue;
            if (m_sent.TryGetValue(zdo.m_uid, out uint sent) && sent == zdo.m_dataRevision) continue;
            m_sent[zdo.m_uid] = zdo.m_dataRevision;
            Send(zdo, null);
        }
    }

    void Send(ZDO zdo, ZNetPeer except)
    {
        var pkg = new ZPackage();
        zdo.Serialize(pkg);
        foreach (ZNetPeer peer in ZNet.instance.ReadyPeers()) if (peer != except) peer.m_rpc.Invoke("ZDOData", pkg);
    }

    internal void SendAllTo(ZNetPeer peer)
    {
        foreach (ZDO zdo in m_objects.Values)
        {
            var pkg = new ZPackage();
            zdo.Serialize(pkg);
            peer.m_rpc.Invoke("ZDOData", pkg);
        }
    }

    internal void RPC_ZDOData(ZRpc rpc, ZPackage pkg)
    {
        ZDOID id = pkg.ReadZDOID();
        if (m_dead.Contains(id)) return;
        if (!m_objects.TryGetValue(id, out var zdo)) zdo = new ZDO { m_uid = id };
        int start = pkg.GetPos();
        var incoming = new ZDO { m_uid = id };
        incoming.Deserialize(pkg);
        if (m_objects.ContainsKey(id) && incoming.m_dataRevision <= zdo.m_dataRevision) return;
        pkg.SetPos(start);
        zdo.Deserialize(pkg);
        m_objects[id] = zdo;
        // What this instance now holds was sent by its owner; it is not sent back.
        m_sent[id] = zdo.m_dataRevision;
        if (ZNet.instance.IsServer()) Send(zdo, ZNet.instance.GetPeer(rpc));
    }

    internal void RPC_ZDODestroy(ZRpc rpc, ZPackage pkg)
    {
        ZDOID id = pkg.ReadZDOID();
        if (m_dead.Contains(id)) return;
        Remove(id);
        if (!ZNet.instance.IsServer()) return;
        foreach (ZNetPeer peer in ZNet.instance.ReadyPeers()) if (peer.m_rpc != rpc) peer.m_rpc.Invoke("ZDODestroy", pkg);
    }

    // A leaving peer's characters go with it; the server takes over everything else it owned.
    internal void RemovePeer(ZNetPeer peer)
    {
        foreach (ZDO zdo in new List<ZDO>(m_objects.Values))
        {
            if (zdo.m_owner != peer.m_uid) continue;
            if (zdo.GetLong("playerID") != 0L || zdo.m_uid == peer.m_characterID) DestroyZDO(zdo);
            else zdo.SetOwner(m_sessionID);
        }
    }
}

// Routed RPC: clients send everything to the server, which handles what is meant for it and relays
// the rest by peer uid; target 0 means everybody.
public class ZRoutedRpc
{
    public static ZRoutedRpc instance;
    public const long Everybody = 0L;
    readonly bool m_server;
    readonly long m_id;
    readonly Dictionary<string, Action<long, ZPackage>> m_functions = new Dictionary<string, Action<long, ZPackage>>();

    internal ZRoutedRpc(bool server, long id) { m_server = server; m_id = id; instance = this; }

    public void Register(string name, Action<long> f) => m_functions[name] = (s, p) => f(s);
    public void Register<T>(string name, Action<long, T> f) => m_functions[name] = (s, p) => f(s, A<T>(p));
    public void Register<T, U>(string name, Action<long, T, U> f) => m_functions[name] = (s, p) => { var t = A<T>(p); f(s, t, A<U>(p)); };
    public void Register<T, U, V>(string name, Action<long, T, U, V> f) =>
        m_functions[name] = (s, p) => { var t = A<T>(p); var u = A<U>(p); f(s, t, u, A<V>(p)); };
    public void Register<T, U, V, B>(string name, Action<long, T, U, V, B> f) =>
        m_functions[name] = (s, p) => { var t = A<T>(p); var u = A<U>(p); var v = A<V>(p); f(s, t, u, v, A<B>(p)); };

    static T A<T>(ZPackage p) => (T)ZPackage.ReadArg(p, typeof(T));

    public void InvokeRoutedRPC(long targetPeerID, string methodName, params object[] parameters)
    {
        var args = new ZPackage();
        foreach (object arg in parameters) ZPackage.WriteArg(args, arg);
        var data = new ZPackage();
        // The method name is written as a string here too, whereas the game's routed RPC data
        // carries a hash of the method name.
        data.Write(m_id); data.Write(targetPeerID); data.Write(methodName); data.Write(args);
        if (targetPeerID == m_id || targetPeerID == Everybody) Handle(m_id, methodName, args.GetArray());
        if (targetPeerID == m_id) return;
        if (m_server) Route(data, targetPeerID, m_id);
        else ZNet.instance.GetServerPeer()?.m_rpc.Invoke("RoutedRPC", data);
    }

    internal void RPC_RoutedRPC(ZRpc rpc, ZPackage data)
    {
        long sender = data.ReadLong(); long target = data.ReadLong(); string method = data.ReadString(); byte[] args = data.ReadByteArray();
        if (m_server)
        {
            // The sender is who the connection says it is, never what the package claims.
            ZNetPeer peer = ZNet.instance.GetPeer(rpc);
            if (peer == null || !peer.IsReady()) return;
            sender = peer.m_uid;
            var relay = new ZPackage();
            relay.Write(sender); relay.Write(target); relay.Write(method); relay.Write(args);
            if (target == m_id || target == Everybody) Handle(sender, method, args);
            if (target != m_id) Route(relay, target, sender);
        }
        else Handle(sender, method, args);
    }

    void Route(ZPackage data, long target, long except)
    {
        foreach (ZNetPeer peer in ZNet.instance.ReadyPeers())
            if ((target == Everybody && peer.m_uid != except) || peer.m_uid == target) peer.m_rpc.Invoke("RoutedRPC", data);
    }

    void Handle(long sender, string method, byte[] args)
    {
        if (!m_functions.TryGetValue(method, out var f)) return;
        try { f(sender, new ZPackage(args)); }
        catch (Exception e) { GameLog.Error("Routed RPC " + method + " failed: " + e); }
    }
}
