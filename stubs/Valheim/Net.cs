// Stand-in for the game's networking: ZNet, ZNetPeer, ZRpc and a TCP ISocket, all on 127.0.0.1.
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using UnityEngine;

public interface ISocket
{
    bool IsConnected();
    string GetEndPointString();
    void Send(ZPackage pkg);
    ZPackage Recv();
    void Close();
}

// Messages travel as an int length followed by the package's bytes.
public class ZSocket : ISocket
{
    readonly TcpClient m_client;
    readonly string m_endPoint;
    readonly List<byte> m_buffer = new List<byte>();
    bool m_connected = true;

    public ZSocket(TcpClient client)
    {
        m_client = client;
        m_client.NoDelay = true;
        m_endPoint = client.Client.RemoteEndPoint.ToString();
    }

    public bool IsConnected() => m_connected;
    public string GetEndPointString() => m_endPoint;

    public void Send(ZPackage pkg)
    {
        if (!m_connected)
            return;
        byte[] data = pkg.GetArray();
        try { m_client.Client.Send([.. BitConverter.GetBytes(data.Length), .. data]); }
        catch (SocketException) { Close(); }
    }

    public ZPackage Recv()
    {
        if (NextLength() < 0 && m_connected)
            Pump();
        int length = NextLength();
        if (length < 0)
            return null;
        ZPackage pkg = new ZPackage(m_buffer.GetRange(4, length).ToArray());
        m_buffer.RemoveRange(0, 4 + length);
        return pkg;
    }

    // The length of the complete message at the buffer's start, or -1.
    int NextLength()
    {
        if (m_buffer.Count < 4)
            return -1;
        int length = BitConverter.ToInt32(CollectionsMarshal.AsSpan(m_buffer));
        return m_buffer.Count >= 4 + length ? length : -1;
    }

    // Reads what has arrived without blocking; readable with nothing to read means the other end closed.
    void Pump()
    {
        Socket socket = m_client.Client;
        try
        {
            if (!socket.Poll(0, SelectMode.SelectRead))
                return;
            byte[] chunk = new byte[socket.Available];
            int count = chunk.Length == 0 ? 0 : socket.Receive(chunk);
            if (count == 0)
                Close();
            else
                m_buffer.AddRange(chunk[..count]);
        }
        catch (SocketException) { Close(); }
    }

    public void Close()
    {
        m_connected = false;
        m_buffer.Clear();
        m_client.Close();
    }
}

/// <summary>
/// On the wire each call is keyed by its name string in this stub, where the game's ZRpc writes a
/// stable hash of the name; this stub also only answers pings and never sends any, so, unlike the
/// game, it never drops a silent peer for timing out.
/// </summary>
public class ZRpc
{
    const string c_ping = "";

    readonly ISocket m_socket;
    readonly Dictionary<string, Action<ZPackage>> m_functions = new Dictionary<string, Action<ZPackage>>();

    public ZRpc(ISocket socket) => m_socket = socket;

    public ISocket GetSocket() => m_socket;
    public bool IsConnected() => m_socket.IsConnected();

    public void Register(string name, Action<ZRpc> f) => m_functions[name] = _ => f(this);
    public void Register<T>(string name, Action<ZRpc, T> f) => m_functions[name] = pkg => f(this, (T)Read(pkg, typeof(T)));

    public void Invoke(string name, params object[] args)
    {
        ZPackage pkg = new ZPackage();
        pkg.Write(name);
        foreach (object arg in args)
            Write(pkg, arg);
        m_socket.Send(pkg);
    }

    // Dispatches every message that has arrived; false once the connection is gone.
    public bool Update()
    {
        for (ZPackage pkg; (pkg = m_socket.Recv()) != null;)
        {
            string name = pkg.ReadString();
            if (name == c_ping)
                ReceivePing(pkg);
            else if (m_functions.TryGetValue(name, out Action<ZPackage> f))
                f(pkg);
        }
        return m_socket.IsConnected();
    }

    public void ReceivePing(ZPackage package)
    {
        if (package.ReadBool())
        {
            ZPackage pong = new ZPackage();
            pong.Write(c_ping);
            pong.Write(false);
            m_socket.Send(pong);
        }
    }

    static void Write(ZPackage pkg, object arg)
    {
        switch (arg)
        {
            case int v: pkg.Write(v); break;
            case uint v: pkg.Write(v); break;
            case long v: pkg.Write(v); break;
            case float v: pkg.Write(v); break;
            case bool v: pkg.Write(v); break;
            case string v: pkg.Write(v); break;
            case byte[] v: pkg.Write(v); break;
            case ZPackage v: pkg.Write(v); break;
            default: throw new ArgumentException($"ZRpc can't send a {arg?.GetType()}");
        }
    }

    static object Read(ZPackage pkg, Type type)
    {
        if (type == typeof(int)) return pkg.ReadInt();
        if (type == typeof(uint)) return pkg.ReadUInt();
        if (type == typeof(long)) return pkg.ReadLong();
        if (type == typeof(float)) return pkg.ReadSingle();
        if (type == typeof(bool)) return pkg.ReadBool();
        if (type == typeof(string)) return pkg.ReadString();
        if (type == typeof(byte[])) return pkg.ReadByteArray();
        if (type == typeof(ZPackage)) return pkg.ReadPackage();
        throw new ArgumentException($"ZRpc can't receive a {type}");
    }
}

public class ZNetPeer
{
    public ISocket m_socket;
    public ZRpc m_rpc;
    public string m_playerName = "";
    public long m_uid;

    public ZNetPeer(ISocket socket)
    {
        m_socket = socket;
        m_rpc = new ZRpc(socket);
    }
}

public class ZNet : MonoBehaviour
{
    public enum ConnectionStatus { None, Connecting, Connected, ErrorVersion, ErrorDisconnected, ErrorConnectFailed, ErrorPassword, ErrorAlreadyConnected, ErrorBanned, ErrorFull }

    public static ZNet instance { get; private set; }
    public static World World { get; private set; }
    public static bool m_loadError;
    static ConnectionStatus m_connectionStatus;
    static ConnectionStatus m_externalError;

    // Server: its world is generated and it listens. Client: it has the server's world.
    public bool IsReady;

    bool m_isServer;
    bool m_isDedicated;
    TcpListener m_listener;
    TcpClient m_client;
    Task m_connecting;
    readonly List<ZNetPeer> m_peers = new List<ZNetPeer>();

    static ZNet Create()
    {
        m_loadError = false;
        m_externalError = ConnectionStatus.None;
        m_connectionStatus = ConnectionStatus.None;
        instance = new GameObject("ZNet").AddComponent<ZNet>();
        return instance;
    }

    public static ZNet StartServer(World world, int port, bool dedicated)
    {
        ZNet net = Create();
        net.m_isServer = true;
        net.m_isDedicated = dedicated;
        World = world;
        WorldGenerator.Initialize(world);
        if (!m_loadError)
        {
            net.m_listener = new TcpListener(IPAddress.Loopback, port);
            net.m_listener.Start();
            net.IsReady = true;
            // A running world is saved, as the game saves it.
            world.SaveWorldMetaData(DateTime.Now);
        }
        return net;
    }

    public static ZNet StartClient(string host, int port)
    {
        ZNet net = Create();
        m_connectionStatus = ConnectionStatus.Connecting;
        net.m_client = new TcpClient(AddressFamily.InterNetwork);
        net.m_connecting = net.m_client.ConnectAsync(host, port);
        return net;
    }

    public static ConnectionStatus GetConnectionStatus() => m_externalError != ConnectionStatus.None ? m_externalError : m_connectionStatus;
    public static void SetExternalError(ConnectionStatus error) => m_externalError = error;

    public bool IsServer() => m_isServer;
    public bool IsDedicated() => m_isDedicated;
    public List<ZNetPeer> GetPeers() => m_peers;

    void Update()
    {
        while (m_listener != null && m_listener.Pending())
            AddPeer(m_listener.AcceptTcpClient());
        if (m_connecting is { IsCompleted: true })
        {
            bool connected = m_connecting.IsCompletedSuccessfully;
            m_connecting = null;
            if (connected)
                AddPeer(m_client);
            else
            {
                m_connectionStatus = ConnectionStatus.ErrorConnectFailed;
                FejdStartup.instance.ShowConnectError();
            }
        }
        foreach (ZNetPeer peer in m_peers.ToArray())
            if (!peer.m_rpc.Update())
                Disconnect(peer);
    }

    void OnDestroy()
    {
        m_listener?.Stop();
        m_client?.Close();
        foreach (ZNetPeer peer in m_peers)
            peer.m_socket.Close();
        m_peers.Clear();
        if (instance == this)
            instance = null;
    }

    void AddPeer(TcpClient client)
    {
        ZNetPeer peer = new ZNetPeer(new ZSocket(client));
        m_peers.Add(peer);
        OnNewConnection(peer);
    }

    void OnNewConnection(ZNetPeer peer)
    {
        peer.m_rpc.Register("Disconnect", RPC_Disconnect);
        if (m_isServer)
        {
            peer.m_rpc.Register<ZPackage>("PeerInfo", RPC_PeerInfo);
            peer.m_rpc.Invoke("ClientHandshake");
        }
        else
        {
            peer.m_rpc.Register("ClientHandshake", RPC_ClientHandshake);
            peer.m_rpc.Register<ZPackage>("PeerInfo", RPC_PeerInfo);
            peer.m_rpc.Register<int>("Error", RPC_Error);
        }
    }

    /// <summary>
    /// The operating system's user name and process id are sent in place of the player name and id
    /// that the game's client sends with its PeerInfo.
    /// </summary>
    void RPC_ClientHandshake(ZRpc rpc)
    {
        ZPackage pkg = new ZPackage();
        pkg.Write(Environment.UserName);
        pkg.Write((long)Environment.ProcessId);
        rpc.Invoke("PeerInfo", pkg);
    }

    void RPC_PeerInfo(ZRpc rpc, ZPackage pkg)
    {
        if (IsServer())
        {
            ServerPeerInfo(rpc, pkg);
            return;
        }
        World world = new World();
        World = world;
        world.m_name = pkg.ReadString();
        world.m_seedName = pkg.ReadString();
        world.m_seed = pkg.ReadInt();
        world.m_uid = pkg.ReadLong();
        world.m_worldGenVersion = pkg.ReadInt();
        WorldGenerator.Initialize(world);
        IsReady = true;
        m_connectionStatus = ConnectionStatus.Connected;
    }

    void ServerPeerInfo(ZRpc rpc, ZPackage pkg)
    {
        ZNetPeer peer = GetPeer(rpc);
        peer.m_playerName = pkg.ReadString();
        peer.m_uid = pkg.ReadLong();
        SendPeerInfo(rpc);
    }

    /// <summary>
    /// The password argument is ignored, and nothing is checked before the world is sent: no
    /// version, password, ban list or player limit. The game's server checks these and answers a
    /// failure with an Error, but this stub server never sends one, so those statuses only come
    /// from an Error sent by some other server.
    /// </summary>
    void SendPeerInfo(ZRpc rpc, string password = "")
    {
        ZPackage pkg = new ZPackage();
        pkg.Write(World.m_name);
        pkg.Write(World.m_seedName);
        pkg.Write(World.m_seed);
        pkg.Write(World.m_uid);
        pkg.Write(World.m_worldGenVersion);
        rpc.Invoke("PeerInfo", pkg);
    }

    void RPC_Error(ZRpc rpc, int error)
    {
        m_connectionStatus = (ConnectionStatus)error;
        Disconnect(GetPeer(rpc));
    }

    void RPC_Disconnect(ZRpc rpc) => Disconnect(GetPeer(rpc));

    ZNetPeer GetPeer(ZRpc rpc) => m_peers.Find(peer => peer.m_rpc == rpc);

    // Ends the connection; a client then shows why it was left.
    void Disconnect(ZNetPeer peer)
    {
        if (!m_peers.Remove(peer))
            return;
        peer.m_socket.Close();
        if (m_isServer)
            return;
        IsReady = false;
        if (m_connectionStatus is ConnectionStatus.Connecting or ConnectionStatus.Connected)
            m_connectionStatus = ConnectionStatus.ErrorDisconnected;
        FejdStartup.instance.ShowConnectError();
    }
}
