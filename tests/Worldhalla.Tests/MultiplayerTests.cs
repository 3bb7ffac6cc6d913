/*
 * Checks multiplayer joins with Worldhalla: whom a server admits, why it refuses, and what a
 * client shows when it cannot build the server's world. Real servers run as separate processes,
 * each with a copied game folder and its own port, and print a probe line for each point in
 * Points; a joining client's probes must match. Other tests speak the protocol by hand, either as
 * a client against a real server or, through JoinFakeServer, as a server that the in-process game
 * joins before its connect error is read and ZNet.World and WorldGenerator.instance are restored.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using Worldhalla.API;
using Worldhalla.API.Attributes;
using Worldhalla.API.Settings;
using Worldhalla.API.World;
using Worldhalla.Tests.Support;
using Xunit;

namespace Worldhalla.Tests;

// Registered in the test process by discovery, for the client whose generation fails.
[WorldhallaWorldGenerator("test.throws")]
public sealed class InProcessThrower : IWorldGenerator
{
    public string Name => "Thrower";
    public string Moniker => "THR";
    public string Description => "Fails.";
    public string Version => "1.0";
    public IWorldGenerator.Feature[] Features => [];
    /// <summary>
    /// Generate throws on every call, so a client asked to build a test.throws world reaches the
    /// 'Thrower failed to generate this world.' case below.
    /// </summary>
    public IWorldState Generate(int seed, ISettings settings, IProgress<float> progress, CancellationToken cancellation) =>
        throw new InvalidOperationException("broke");
}

public class MultiplayerTests : IDisposable
{
    const string Points = "0,0;500,500;-2000,1000";
    /// <summary>
    /// Static so it keeps counting across the fresh class instance xUnit creates for each test;
    /// each server takes the next port from 2630 upward, and nothing checks that the port is free.
    /// </summary>
    static int nextPort = 2630;
    readonly List<GameProcess> processes = new();

    public void Dispose() => processes.ForEach(p => p.Dispose());

    (GameProcess server, int port) StartServer(bool worldhalla)
    {
        // Each server runs in its own copy of the game folder and saves its world under that copy,
        // so tests share no files.
        var dir = GameFolder.Copy();
        int port = nextPort++;
        string[] wh = worldhalla ? ["-wh", "guid", "example.islands", "-wh", "settings", "size=large,islands=5"] : [];
        var server = new GameProcess(dir, ["-nographics", "-batchmode", "-world", "W", "-port", port.ToString(), "-savedir", Path.Combine(dir, "w"), "-probe", Points, .. wh]);
        processes.Add(server);
        // Returns only after the server has printed the probe of the last point in Points.
        server.WaitFor("Probe -2000,1000");
        return (server, port);
    }

    /// <summary>
    /// Runs a client in a fresh folder copy without the named files and returns its whole output
    /// once it exits.
    /// </summary>
    static string Join(int port, params string[] without) => GameProcess.Run(GameFolder.Copy(without), "-connect", $"127.0.0.1:{port}", "-probe", Points);

    /// <summary>
    /// Keeps the probe lines in order; equal arrays mean server and client report the same for
    /// every point.
    /// </summary>
    static string[] Probes(string output) => output.Split('\n').Where(line => line.StartsWith("Probe ")).ToArray();

    [Fact]
    public void ClientWithTheGeneratorJoinsAndGeneratesTheServersWorld()
    {
        var (server, port) = StartServer(true);
        var client = Join(port);
        Assert.Equal(Probes(server.Output), Probes(client));
        server.WaitFor("runs Worldhalla 1.0.1");
    }

    /// <summary>
    /// With a Worldhalla server, a client missing the generator gets a refusal naming it, and one
    /// missing the plugin gets the game's own version error; a server without '-wh' admits both,
    /// shown by a probe in the client's output, and leaves nothing to wait for.
    /// </summary>
    [Theory]
    [InlineData(true, "ExampleGenerator.dll", "Connect error: This server's world is made with Islands 1.0 which you don't have installed.", "and the peer does not have it installed")]
    [InlineData(true, "Worldhalla.Plugin.dll", "Connect error: Incompatible version", "and the peer does not run Worldhalla")]
    [InlineData(false, "ExampleGenerator.dll", "Probe 0,0", null)]
    [InlineData(false, "Worldhalla.Plugin.dll", "Probe 0,0", null)]
    public void ServerRefusesOnlyClientsLackingItsGenerator(bool worldhalla, string without, string clientSees, string? serverLogs)
    {
        var (server, port) = StartServer(worldhalla);
        Assert.Contains(clientSees, Join(port, without));
        if (serverLogs != null)
            server.WaitFor(serverLogs);
    }

    [Theory]
    [InlineData("1.0.1", "0.9", 2, "and the peer has version 0.9")]
    [InlineData("1.1.0", "1.0", 0, "and the peer runs Worldhalla 1.1.0, local is 1.0.1")]
    public void ServerRefusesOtherVersionsAndSaysWhy(string plugin, string generator, int refusal, string serverLogs)
    {
        var (server, port) = StartServer(true);
        // Plays the client by hand over a raw connection, so the test controls the versions it
        // claims.
        var rpc = new ZRpc(new ZSocket(new TcpClient("127.0.0.1", port)));
        int? refused = null, error = null;
        // Answers the server's handshake with a WorldhallaClientInfo package carrying the case's
        // plugin version, generator guid and generator version, then sends PeerInfo.
        rpc.Register("ClientHandshake", r =>
        {
            var info = new ZPackage();
            info.Write(plugin);
            info.Write(1);
            info.Write("example.islands");
            info.Write(generator);
            r.Invoke("WorldhallaClientInfo", info);
            r.Invoke("PeerInfo", Package(p => { p.Write("tester"); p.Write(1L); }));
        });
        rpc.Register<ZPackage>("WorldhallaRefused", (_, p) => { p.ReadString(); refused = p.ReadInt(); });
        rpc.Register<int>("Error", (_, e) => error = e);
        for (var deadline = DateTime.UtcNow.AddSeconds(20); error == null && DateTime.UtcNow < deadline; Thread.Sleep(5))
            rpc.Update();
        rpc.GetSocket().Close();
        // Both cases end in the version error, and the refusal code tells them apart: 2 for an
        // older generator, 0 for a newer plugin.
        Assert.Equal((int)ZNet.ConnectionStatus.ErrorVersion, error);
        Assert.Equal(refusal, refused);
        server.WaitFor(serverLogs);
    }

    static ZPackage Package(Action<ZPackage> write)
    {
        var package = new ZPackage();
        write(package);
        return package;
    }

    // The in-process game joins a fake server that sends what `serve` writes, then hangs up; returns the connect error.
    static string JoinFakeServer(Action<ZRpc> serve)
    {
        InProcessGame.Boot();
        var (world, generator) = (ZNet.World, WorldGenerator.instance);
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var net = ZNet.StartClient("127.0.0.1", ((IPEndPoint)listener.LocalEndpoint).Port);
        // AcceptTcpClient blocks until the client's connection arrives; the listener is then
        // stopped, since only that one connection is wanted.
        var rpc = new ZRpc(new ZSocket(listener.AcceptTcpClient()));
        listener.Stop();
        serve(rpc);
        rpc.GetSocket().Close();
        var panel = FejdStartup.instance.m_connectionFailedPanel;
        InProcessGame.RunUntil(() => panel.activeSelf, 10, "the connect error");
        // Tears down the client, hides the panel and restores the world and generator saved before
        // the join, so the next join starts from the same state.
        UnityEngine.Object.DestroyImmediate(net.gameObject);
        panel.SetActive(false);
        typeof(ZNet).GetProperty(nameof(ZNet.World)).SetValue(null, world);
        typeof(WorldGenerator).GetProperty(nameof(WorldGenerator.instance)).SetValue(null, generator);
        return FejdStartup.instance.m_connectionFailedError.text;
    }

    [Theory]
    [InlineData("2.0.0", "example.islands", new byte[] { 2, 5 }, "The server runs Worldhalla 2.0.0, you have 1.0.1.")]
    [InlineData("1.0.1", "example.islands", null, "The server's world data can't be read: Settings take 100000 bytes, the limit is 65536")]
    [InlineData("1.0.1", "no.such", new byte[] { 2, 5 }, "This server's world is made with the world generator no.such which you don't have installed.")]
    [InlineData("1.0.1", "example.islands", new byte[] { 9 }, "Islands can't use the server's world settings: Expected 2 bytes of settings, got 1")]
    [InlineData("1.0.1", "test.throws", new byte[0], "Thrower failed to generate this world.")]
    public void ClientLeavesAWorldItCannotMake(string version, string guid, byte[]? settings, string message)
    {
        Assert.Equal(message, JoinFakeServer(rpc =>
        {
            rpc.Invoke("WorldhallaWorld", Package(p =>
            {
                p.Write(version);
                p.Write(guid);
                p.Write(new byte[0]);
                // Without settings, a bare int 100000 stands where the settings go, so the client
                // reports 100000 bytes against its 65536 limit.
                if (settings == null)
                    p.Write(100000);
                else
                    p.Write(settings);
            }));
            rpc.Invoke("PeerInfo", Package(p => { p.Write("W"); p.Write("seed"); p.Write(42); p.Write(7L); p.Write(2); }));
        }));
    }

    /// <summary>
    /// Refusal 1 reports the generator as not installed, and 2 as a version mismatch; with a guid
    /// other than example.islands, code 2 gives the plain 'needs version' message.
    /// </summary>
    [Theory]
    [InlineData(1, "example.islands", "This server's world is made with Islands 2.0 which you don't have installed.")]
    [InlineData(2, "example.islands", "This server's world is made with Islands 2.0, but you have version 1.0.")]
    [InlineData(2, "other.gen", "This server's world needs Islands version 2.0.")]
    public void ClientShowsWhyTheServerRefusedIt(int refusal, string guid, string message)
    {
        Assert.Equal(message, JoinFakeServer(rpc =>
        {
            // The refusal holds the plugin version, the code, the guid, the generator's name and
            // its version, in that order.
            rpc.Invoke("WorldhallaRefused", Package(p => { p.Write("1.0.1"); p.Write(refusal); p.Write(guid); p.Write("Islands"); p.Write("2.0"); }));
            rpc.Invoke("Error", (int)ZNet.ConnectionStatus.ErrorVersion);
        }));
    }
}
