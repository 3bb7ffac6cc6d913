using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using UnityEngine;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Worldhalla.Tests.Support;

/// The built game folder (the game stand-in with BepInEx/plugins filled by the build), and copies of it.
public static class GameFolder
{
    public static readonly string Built = Path.Combine(FindRoot(), "game");

    static string FindRoot()
    {
        var dir = new DirectoryInfo(AppContext.BaseDirectory);
        while (!File.Exists(Path.Combine(dir.FullName, "Worldhalla.sln")))
            dir = dir.Parent;
        return dir.FullName;
    }

    /// A fresh copy without saves or config; plugins named in `without` (file names) are left out.
    public static string Copy(params string[] without)
    {
        var target = Path.Combine(Path.GetTempPath(), "wh-game-" + Guid.NewGuid().ToString("N")[..8]);
        foreach (var file in Directory.GetFiles(Built, "*", SearchOption.AllDirectories))
        {
            var relative = Path.GetRelativePath(Built, file);
            if (relative.StartsWith("saves") || relative.StartsWith(Path.Combine("BepInEx", "config")) || without.Contains(Path.GetFileName(file)))
                continue;
            Directory.CreateDirectory(Path.GetDirectoryName(Path.Combine(target, relative))!);
            File.Copy(file, Path.Combine(target, relative));
        }
        return target;
    }
}

/// The game stand-in started as its own process, the way the README starts it.
public sealed class GameProcess : IDisposable
{
    readonly Process process;
    readonly StringBuilder output = new();

    public GameProcess(string gameDir, params string[] args)
    {
        var info = new ProcessStartInfo("dotnet") { RedirectStandardOutput = true, RedirectStandardError = true, WorkingDirectory = gameDir };
        info.ArgumentList.Add(Path.Combine(gameDir, "Valheim.dll"));
        foreach (var arg in args)
            info.ArgumentList.Add(arg);
        process = new Process { StartInfo = info };
        process.OutputDataReceived += (_, e) => { if (e.Data != null) lock (output) output.AppendLine(e.Data); };
        process.ErrorDataReceived += (_, e) => { if (e.Data != null) lock (output) output.AppendLine(e.Data); };
        process.Start();
        process.BeginOutputReadLine();
        process.BeginErrorReadLine();
    }

    public string Output { get { lock (output) return output.ToString(); } }

    public bool HasExited => process.HasExited;

    /// Waits until the output holds `text`; fails with the output so far after the timeout.
    public string WaitFor(string text, int seconds = 60)
    {
        var deadline = DateTime.UtcNow.AddSeconds(seconds);
        while (!Output.Contains(text))
        {
            Assert.True(DateTime.UtcNow < deadline, $"'{text}' not seen; output:\n{Output}");
            if (process.HasExited)
            {
                process.WaitForExit();
                Assert.True(Output.Contains(text), $"exited before '{text}'; output:\n{Output}");
            }
            Thread.Sleep(50);
        }
        return Output;
    }



    /// Waits for the process to end by itself and returns all it printed.
    public string WaitForExit(int seconds = 60)
    {
        Assert.True(process.WaitForExit(seconds * 1000), $"still running; output:\n{Output}");
        process.WaitForExit();
        return Output;
    }

    public void Dispose()
    {
        if (!process.HasExited)
            process.Kill(true);
        process.WaitForExit();
    }

    /// Runs the game with these arguments to its end and returns its output.
    public static string Run(string gameDir, params string[] args)
    {
        using var game = new GameProcess(gameDir, args);
        return game.WaitForExit();
    }
}

/// The game stand-in booted once inside the test process, with the plugin loaded by its chainloader.
public static class InProcessGame
{
    static string dir;

    public static string Dir { get { Boot(); return dir; } }
    public static string SaveDir => Path.Combine(Dir, "saves");

    public static void Boot()
    {
        if (dir != null)
            return;
        dir = GameFolder.Copy();
        Launcher.Boot(["-savedir", Path.Combine(dir, "saves")], dir);
        FrameLoop.Step();
    }

    /// Runs frames until `done`, failing after `seconds` of wall-clock time.
    public static void RunUntil(Func<bool> done, double seconds = 30, string what = "condition")
    {
        var deadline = DateTime.UtcNow.AddSeconds(seconds);
        while (!done())
        {
            Assert.True(DateTime.UtcNow < deadline, $"timed out waiting for {what}");
            FrameLoop.Step();
            Thread.Sleep(1);
        }
    }
}
