// Stand-in for the game's executable: boots the loader and the start menu, then runs frames until quit.
using System;
using System.Globalization;
using System.IO;
using System.Threading;
using BepInEx.Bootstrap;
using UnityEngine;

public static class Program
{
    public static void Main(string[] args)
    {
        Launcher.Boot(args);
        Launcher.RunUntilQuit();
    }
}

public static class Launcher
{
    public static string GameDir;
    public static string[] Args = [];

    public static bool HasArg(string name) => Array.IndexOf(Args, name) >= 0;

    public static string GetArg(string name)
    {
        int i = Array.IndexOf(Args, name);
        return i >= 0 && i + 1 < Args.Length ? Args[i + 1] : null;
    }

    public static void Boot(string[] args, string gameDir = null)
    {
        Args = args;
        GameDir = gameDir ?? AppContext.BaseDirectory;
        SaveSystem.SaveDir = GetArg("-savedir") ?? Path.Combine(GameDir, "saves");
        GameContent.Register();
        _ = Localization.instance;
        Chainloader.Initialize(Path.Combine(GameDir, "BepInEx", "plugins"), Path.Combine(GameDir, "BepInEx", "config"));
        FrameLoop.Step();
        MenuBuilder.Build();
    }

    public static void RunUntilQuit()
    {
        bool reported = false;
        while (!Application.QuitRequested)
        {
            FrameLoop.Step();
            if (FejdStartup.s_connectErrorShown)
            {
                FejdStartup.s_connectErrorShown = false;
                Console.WriteLine($"Connect error: {FejdStartup.instance.m_connectionFailedError.text}");
                if (HasArg("-connect"))
                    Application.Quit();
            }
            if (!reported && ZNet.instance is { IsReady: true } net && WorldGenerator.instance != null)
            {
                reported = true;
                if (net.IsServer())
                    Console.WriteLine($"World ready: '{ZNet.World.m_name}'");
                Probe();
                // A client quits as soon as its world is ready and probed, unlike the game, which
                // goes on into play.
                if (!net.IsServer())
                    Application.Quit();
            }
            Thread.Sleep(1);
        }
    }

    // -probe "x,z;x,z": one line per point from the world's generator.
    static void Probe()
    {
        foreach (var point in GetArg("-probe")?.Split(';', StringSplitOptions.RemoveEmptyEntries) ?? [])
        {
            var xz = point.Split(',');
            float x = float.Parse(xz[0], CultureInfo.InvariantCulture), z = float.Parse(xz[1], CultureInfo.InvariantCulture);
            var height = WorldGenerator.instance.GetHeight(x, z).ToString("F3", CultureInfo.InvariantCulture);
            Console.WriteLine($"Probe {xz[0].Trim()},{xz[1].Trim()}: biome={WorldGenerator.instance.GetBiome(x, z)} height={height}");
        }
    }
}
