// Stand-in for the game's ZNet: a listen server on 127.0.0.1 or a client joined to one, peers with
// their peer info, the admin and ban lists (files in the instance root), kicks and bans, the player
// list, world time and the world save.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Runtime.CompilerServices;
using StandIn;
using UnityEngine;

public class World
{
    public string m_name;
    public long m_uid;
}

public class ZNet : MonoBehaviour
{
    public enum ConnectionStatus { None, Connected = 2, ErrorVersion, ErrorDisconnected, ErrorBanned = 8, ErrorKicked = 10 }

    public struct PlayerInfo
    {
        public string m_name;
        public string m_host;
        public ZDOID m_characterID;
        public bool m_publicPosition;
        public Vector3 m_position;
    }

    public static ZNet instance;
    public static World World;
    public static event Action WorldSaveStarted;
    static long s_uid;
    static ConnectionStatus s_externalError = ConnectionStatus.None;

    bool m_isServer;
    TcpListener m_listener;
    readonly List<ZNetPeer> m_peers = new List<ZNetPeer>();
    readonly List<ZSocket> m_pendingSockets = new List<ZSocket>();
    List<PlayerInfo> m_players = new List<PlayerInfo>();
    bool m_publicReferencePosition = true;
    bool m_localAdmin;
    float m_nextPlayerList;
    float m_nextRefPos;
    double m_netTime = 2000.0;
    readonly HashSet<string> m_adminList = new HashSet<string>(StringComparer.Ordinal);
    readonly List<string> m_bannedList = new List<string>();
    ConnectionStatus m_connectionStatus = ConnectionStatus.None;

    public static long GetUID() => s_uid;
    public bool IsServer() => m_isServer;
    public List<ZNetPeer> GetPeers() => m_peers;
    internal IEnumerable<ZNetPeer> ReadyPeers() => m_peers.Where(p => p.IsReady() && p.m_socket.IsConnected()).ToList();
    public ZNetPeer GetPeer(long uid) => uid == 0L ? null : m_peers.FirstOrDefault(p => p.m_uid == uid);
    internal ZNetPeer GetPeer(ZRpc rpc) => m_peers.FirstOrDefault(p => p.m_rpc == rpc);
    public ZNetPeer GetServerPeer() => m_isServer ? null : m_peers.FirstOrDefault();
    public bool IsAdmin(string account) => account != null && m_adminList.Contains(account);
    public List<string> Banned => new List<string>(m_bannedList);
    public bool LocalPlayerIsAdminOrHost() => m_isServer || m_localAdmin;
    public ZDOID LocalPlayerCharacterID => Player.m_localPlayer != null ? Player.m_localPlayer.GetZDOID() : ZDOID.None;
    public double GetTimeSeconds() => m_netTime;
    // A save here is written at once, so none is ever in progress or held back.
    public bool IsSaving() => false;
    public bool HardSaveBlock() => false;
    public static void SetExternalError(ConnectionStatus error) { s_externalError = error; }

    internal void StartServer(int port, string worldName)
    {
        m_isServer = true;
        s_uid = NewUid();
        new ZDOMan(s_uid);
        RegisterRouted(new ZRoutedRpc(true, s_uid));
        World = WorldFile.Load(worldName, out m_netTime);
        LoadList("adminlist.txt", m_adminList);
        var banned = new HashSet<string>(); LoadList("bannedlist.txt", banned); m_bannedList.AddRange(banned);
        m_listener = new TcpListener(IPAddress.Loopback, port);
        m_listener.Start();
        GameLog.Info("Hosting world " + World.m_name + " on 127.0.0.1:" + port);
    }

    internal bool Connect(string host, int port)
    {
        m_isServer = false;
        s_uid = NewUid();
        new ZDOMan(s_uid);
        RegisterRouted(new ZRoutedRpc(false, s_uid));
        try
        {
            var client = new TcpClient();
            client.Connect(host, port);
            AddPeer(new ZSocket(client, GameRuntime.Account));
            GameLog.Info("Connected to " + host + ":" + port);
            return true;
        }
        catch (Exception e)
        {
            GameLog.Info("Connection failed: " + e.Message);
            return false;
        }
    }

    static long NewUid() => new System.Random(Guid.NewGuid().GetHashCode()).Next(1, int.MaxValue) * 1000L + 7;

    void RegisterRouted(ZRoutedRpc routed)
    {
        routed.Register<string, string>("ChatMessage", (sender, name, text) => Chat.instance?.OnChatMessage(name, text));
        routed.Register<ZPackage>("GlobalKeys", (sender, pkg) => ZoneSystem.instance?.RPC_GlobalKeys(sender, pkg));
        routed.Register<ZDOID, float>("StandIn_Damage", (sender, id, damage) => Character.Find(id)?.ApplyDamage(damage));
        routed.Register<ZDOID>("StandIn_Tame", (sender, id) => Character.Find(id)?.GetComponent<Tameable>()?.Tame());
    }

    void Awake() { instance = this; }

    void OnDestroy()
    {
        foreach (ZNetPeer peer in m_peers) peer.m_socket.Close();
        m_peers.Clear();
        m_listener?.Stop();
        if (instance == this) { instance = null; World = null; ZRoutedRpc.instance = null; ZDOMan.instance = null; }
    }

    void AddPeer(ZSocket socket)
    {
        var peer = new ZNetPeer { m_socket = socket, m_rpc = new ZRpc(socket) };
        m_peers.Add(peer);
        OnNewConnection(peer);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnNewConnection(ZNetPeer peer)
    {
        ZRpc rpc = peer.m_rpc;
        rpc.Register<ZPackage>("PeerInfo", RPC_PeerInfo);
        rpc.Register<int>("Error", RPC_Error);
        rpc.Register<ZPackage>("RoutedRPC", (r, p) => ZRoutedRpc.instance?.RPC_RoutedRPC(r, p));
        rpc.Register<ZPackage>("ZDOData", (r, p) => ZDOMan.instance?.RPC_ZDOData(r, p));
        rpc.Register<ZPackage>("ZDODestroy", (r, p) => ZDOMan.instance?.RPC_ZDODestroy(r, p));
        if (m_isServer)
        {
            rpc.Register<ZDOID>("CharacterID", (r, id) => { var p = GetPeer(r); if (p != null) p.m_characterID = id; });
            rpc.Register<bool>("RefPos", (r, pub) => { var p = GetPeer(r); if (p != null) p.m_publicRefPos = pub; });
            rpc.Register<string>("RemoteCommand", RPC_RemoteCommand);
            rpc.Register<string>("Kick", RPC_Kick);
            rpc.Register<string>("Ban", RPC_Ban);
            rpc.Register<string>("Unban", RPC_Unban);
            rpc.Register("PrintBanned", RPC_PrintBanned);
        }
        else
        {
            rpc.Register<ZPackage>("PlayerList", RPC_PlayerList);
            rpc.Register<string>("RemotePrint", (r, text) => Console.instance?.AddString(text));
            var info = new ZPackage();
            info.Write(s_uid); info.Write(GameRuntime.PlayerName); info.Write(m_publicReferencePosition);
            rpc.Invoke("PeerInfo", info);
        }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void RPC_PeerInfo(ZRpc rpc, ZPackage pkg)
    {
        ZNetPeer peer = GetPeer(rpc);
        if (peer == null) return;
        if (m_isServer)
        {
            long uid = pkg.ReadLong(); string name = pkg.ReadString(); bool pub = pkg.ReadBool();
            string account = peer.m_socket.GetHostName();
            if (m_bannedList.Contains(account))
            {
                GameLog.Info("Refused banned account " + account + " (" + name + ")");
                rpc.Invoke("Error", (int)ConnectionStatus.ErrorBanned);
                peer.m_disconnectAt = Time.unscaledTime + 0.5f;
                return;
            }
            peer.m_uid = uid; peer.m_playerName = name; peer.m_publicRefPos = pub;
            var reply = new ZPackage();
            reply.Write(s_uid); reply.Write(World.m_name); reply.Write(World.m_uid); reply.Write(IsAdmin(account)); reply.Write(m_netTime);
            rpc.Invoke("PeerInfo", reply);
            ZDOMan.instance.SendAllTo(peer);
            ZoneSystem.instance?.SendGlobalKeys(peer.m_uid);
            GameLog.Info("Player " + name + " connected (account " + account + ", uid " + uid + ")");
        }
        else
        {
            peer.m_uid = pkg.ReadLong();
            World = new World { m_name = pkg.ReadString(), m_uid = pkg.ReadLong() };
            m_localAdmin = pkg.ReadBool();
            m_netTime = pkg.ReadDouble();
            m_connectionStatus = ConnectionStatus.Connected;
            GameLog.Info("Joined world " + World.m_name + (m_localAdmin ? " as a server admin" : ""));
            Game.instance.SpawnPlayer();
        }
    }

    void RPC_Error(ZRpc rpc, int error)
    {
        m_connectionStatus = (ConnectionStatus)error;
        GameLog.Info("Connection error: " + m_connectionStatus);
        if (!m_isServer) Disconnect(GetPeer(rpc));
    }

    void RPC_PlayerList(ZRpc rpc, ZPackage pkg)
    {
        m_netTime = pkg.ReadDouble();
        var list = new List<PlayerInfo>();
        for (int i = pkg.ReadInt(); i > 0; i--)
            list.Add(new PlayerInfo { m_name = pkg.ReadString(), m_host = pkg.ReadString(), m_characterID = pkg.ReadZDOID(), m_publicPosition = pkg.ReadBool(), m_position = pkg.ReadVector3() });
        m_players = list;
    }

    public List<PlayerInfo> GetPlayerList() => m_players;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdatePlayerList()
    {
        m_players.Clear();
        if (Player.m_localPlayer != null)
            m_players.Add(new PlayerInfo { m_name = GameRuntime.PlayerName, m_host = GameRuntime.Account, m_characterID = Player.m_localPlayer.GetZDOID(), m_publicPosition = m_publicReferencePosition, m_position = Player.m_localPlayer.transform.position });
        foreach (ZNetPeer peer in ReadyPeers())
        {
            ZDO zdo = ZDOMan.instance.GetZDO(peer.m_characterID);
            m_players.Add(new PlayerInfo { m_name = peer.m_playerName, m_host = peer.m_socket.GetHostName(), m_characterID = peer.m_characterID, m_publicPosition = peer.m_publicRefPos, m_position = zdo != null ? zdo.GetPosition() : Vector3.zero });
        }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void GetOtherPublicPlayers(List<PlayerInfo> playerList)
    {
        foreach (PlayerInfo info in m_players)
            if (info.m_characterID != LocalPlayerCharacterID && info.m_publicPosition) playerList.Add(info);
    }

    public bool IsReferencePositionPublic() => m_publicReferencePosition;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetPublicReferencePosition(bool pub)
    {
        if (m_publicReferencePosition == pub) return;
        m_publicReferencePosition = pub;
        m_nextRefPos = 0f;
    }

    internal void SendCharacterID(ZDOID id) => GetServerPeer()?.m_rpc.Invoke("CharacterID", id);

    void Update()
    {
        if (m_listener != null)
            while (m_listener.Pending()) m_pendingSockets.Add(new ZSocket(m_listener.AcceptTcpClient(), GameRuntime.Account));
        foreach (ZSocket socket in m_pendingSockets.ToArray())
            if (socket.HasHostName || !socket.IsConnected()) { m_pendingSockets.Remove(socket); if (socket.IsConnected()) AddPeer(socket); }
        foreach (ZNetPeer peer in m_peers.ToArray())
        {
            while (peer.m_socket.m_received.TryDequeue(out byte[] data) && m_peers.Contains(peer)) peer.m_rpc.Handle(data);
            if (!ReferenceEquals(instance, this)) return; // by reference: a destroyed ZNet equals null
            if (!peer.m_socket.IsConnected() || (peer.m_disconnectAt >= 0f && Time.unscaledTime >= peer.m_disconnectAt)) Disconnect(peer);
            if (!ReferenceEquals(instance, this)) return;
        }
        ZDOMan.instance.Update();
        if (m_isServer)
        {
            m_netTime += Time.deltaTime;
            if (Time.unscaledTime >= m_nextPlayerList)
            {
                m_nextPlayerList = Time.unscaledTime + 1f;
                UpdatePlayerList();
                var pkg = new ZPackage();
                pkg.Write(m_netTime); pkg.Write(m_players.Count);
                foreach (PlayerInfo info in m_players) { pkg.Write(info.m_name); pkg.Write(info.m_host); pkg.Write(info.m_characterID); pkg.Write(info.m_publicPosition); pkg.Write(info.m_position); }
                foreach (ZNetPeer peer in ReadyPeers()) peer.m_rpc.Invoke("PlayerList", pkg);
            }
        }
        else if (GetServerPeer() is ZNetPeer server && server.IsReady() && Time.unscaledTime >= m_nextRefPos)
        {
            m_nextRefPos = Time.unscaledTime + 1f;
            server.m_rpc.Invoke("RefPos", m_publicReferencePosition);
        }
    }

    public void Disconnect(ZNetPeer peer)
    {
        if (peer == null || !m_peers.Remove(peer)) return;
        peer.m_socket.Close();
        if (m_isServer)
        {
            ZDOMan.instance.RemovePeer(peer);
            GameLog.Info("Player " + (peer.IsReady() ? peer.m_playerName : peer.m_socket.GetHostName()) + " disconnected");
            return;
        }
        ConnectionStatus status = s_externalError != ConnectionStatus.None ? s_externalError :
            m_connectionStatus != ConnectionStatus.Connected && m_connectionStatus != ConnectionStatus.None ? m_connectionStatus : ConnectionStatus.ErrorDisconnected;
        GameLog.Info("Disconnected from server: " + status);
        GameRuntime.LeaveWorld();
    }

    ZNetPeer PeerByUser(string user) =>
        m_peers.FirstOrDefault(p => p.m_socket.GetHostName() == user) ?? m_peers.FirstOrDefault(p => p.IsReady() && p.m_playerName == user);

    public void Kick(string user)
    {
        ZNetPeer peer = PeerByUser(user);
        if (peer == null) return;
        GameLog.Info("Kicking " + peer.m_playerName + " (" + peer.m_socket.GetHostName() + ")");
        peer.m_rpc.Invoke("Error", (int)ConnectionStatus.ErrorKicked);
        peer.m_disconnectAt = Time.unscaledTime + 0.5f;
    }

    public void Ban(string user)
    {
        string account = PeerByUser(user)?.m_socket.GetHostName() ?? user;
        if (!m_bannedList.Contains(account)) { m_bannedList.Add(account); SaveList("bannedlist.txt", m_bannedList); }
        GameLog.Info("Banned " + account);
        Kick(account);
    }

    public void Unban(string user)
    {
        if (m_bannedList.Remove(user)) SaveList("bannedlist.txt", m_bannedList);
        GameLog.Info("Unbanned " + user);
    }

    bool RemoteAdmin(ZRpc rpc) => IsAdmin(rpc.GetSocket().GetHostName());

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void RPC_RemoteCommand(ZRpc rpc, string command)
    {
        if (!RemoteAdmin(rpc)) { rpc.Invoke("RemotePrint", "You are not admin"); return; }
        Console.instance.TryRunCommand(command);
        rpc.Invoke("RemotePrint", "Ran " + command);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void RPC_Kick(ZRpc rpc, string user) { if (RemoteAdmin(rpc)) { Kick(user); rpc.Invoke("RemotePrint", "Kicked " + user); } else rpc.Invoke("RemotePrint", "You are not admin"); }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void RPC_Ban(ZRpc rpc, string user) { if (RemoteAdmin(rpc)) { Ban(user); rpc.Invoke("RemotePrint", "Banned " + user); } else rpc.Invoke("RemotePrint", "You are not admin"); }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void RPC_Unban(ZRpc rpc, string user) { if (RemoteAdmin(rpc)) { Unban(user); rpc.Invoke("RemotePrint", "Unbanned " + user); } else rpc.Invoke("RemotePrint", "You are not admin"); }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void RPC_PrintBanned(ZRpc rpc) { if (RemoteAdmin(rpc)) rpc.Invoke("RemotePrint", "Banned: " + string.Join(", ", m_bannedList)); else rpc.Invoke("RemotePrint", "You are not admin"); }

    // Console commands typed on a client that the server carries out.
    internal void SendRemote(string method, string arg)
    {
        ZNetPeer server = GetServerPeer();
        if (server == null) return;
        if (method == "PrintBanned") server.m_rpc.Invoke(method);
        else server.m_rpc.Invoke(method, arg);
    }

    internal void SkipTime(double seconds) { m_netTime += seconds; GameLog.Info("Skipping " + seconds + " seconds"); }

    internal void SleepUntilMorning()
    {
        const double day = WorldFile.DayLength;
        double morning = Math.Floor(m_netTime / day) * day + day * 0.25;
        if (morning <= m_netTime) morning += day;
        m_netTime = morning;
        GameLog.Info("Slept until morning of day " + (int)(m_netTime / day));
    }

    /// <summary>
    /// Only the world file is written here, and only on the server; no player profile is saved,
    /// unlike the game's method, which also saves the local player's profile.
    /// </summary>
    public void SaveWorldAndPlayerProfiles()
    {
        if (!m_isServer) return;
        WorldSaveStarted?.Invoke();
        WorldFile.Save(World, m_netTime, ZoneSystem.instance.GetGlobalKeys());
        GameLog.Info("World saved");
    }

    static string RootFile(string name) => Path.Combine(GameRuntime.Root, name);

    static void LoadList(string name, ICollection<string> list)
    {
        string path = RootFile(name);
        if (!File.Exists(path)) return;
        foreach (string line in File.ReadAllLines(path)) if (line.Trim().Length > 0 && !line.StartsWith("//")) list.Add(line.Trim());
    }

    static void SaveList(string name, IEnumerable<string> list) => File.WriteAllLines(RootFile(name), list);
}

// The world file in the instance root: its id, time and global keys.
static class WorldFile
{
    public const double DayLength = 1800.0;

    static string PathOf(string name) => Path.Combine(GameRuntime.Root, "worlds", name + ".world");

    public static World Load(string name, out double time)
    {
        var world = new World { m_name = name, m_uid = new System.Random().Next(1, int.MaxValue) };
        time = 2000.0;
        var keys = new List<string>();
        string path = PathOf(name);
        if (File.Exists(path))
            foreach (string line in File.ReadAllLines(path))
            {
                int eq = line.IndexOf('=');
                if (eq < 0) continue;
                string key = line.Substring(0, eq), value = line.Substring(eq + 1);
                if (key == "uid") world.m_uid = long.Parse(value);
                else if (key == "time") time = double.Parse(value, System.Globalization.CultureInfo.InvariantCulture);
                else if (key == "key") keys.Add(value);
            }
        else Save(world, time, keys);
        ZoneSystem.s_loadedKeys = keys;
        return world;
    }

    public static void Save(World world, double time, List<string> keys)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(PathOf(world.m_name)));
        var lines = new List<string> { "uid=" + world.m_uid, "time=" + time.ToString(System.Globalization.CultureInfo.InvariantCulture) };
        lines.AddRange(keys.Select(k => "key=" + k));
        File.WriteAllLines(PathOf(world.m_name), lines);
    }
}
