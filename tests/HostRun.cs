using System;
using System.Diagnostics;
using System.IO;
using System.Text;
using Xunit;

// The in-process tests share the stand-ins' static state.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Nightmare.REPO.UpgradeShare.Tests;

/// <summary>
/// Runs the host program, as the README starts it, on typed commands in a root folder of its own.
/// </summary>
internal sealed class HostRun
{
    internal readonly string Root = Directory.CreateTempSubdirectory("upgradeshare").FullName;
    internal string Config => Path.Combine(Root, "BepInEx", "config", "nightmare.repo.upgradeshare.cfg");
    internal string Room => Path.Combine(Root, "room");

    /// <summary>
    /// The host's round in a room: Ann (11) is the local player, Bob (22) is settled.
    /// </summary>
    internal string Round => $"room {Room} 1\nload s1\njoin 11 Ann 1\njoin 22 Bob 2\nwait 5\n";

    internal string Run(string commands)
    {
        var start = new ProcessStartInfo("dotnet", [Path.Combine(AppContext.BaseDirectory, "Host.dll"), Root])
        {
            RedirectStandardInput = true, RedirectStandardOutput = true,
            StandardInputEncoding = new UTF8Encoding(false), StandardOutputEncoding = Encoding.UTF8
        };
        using Process process = Process.Start(start);
        process.StandardInput.Write(commands.Replace("\r", "") + "\n");
        process.StandardInput.Close();
        string output = process.StandardOutput.ReadToEnd();
        process.WaitForExit();
        return output;
    }

    /// <summary>
    /// The lines of one section of the config file.
    /// </summary>
    internal string Section(string name)
    {
        string text = File.ReadAllText(Config);
        int start = text.IndexOf("[" + name + "]", StringComparison.Ordinal), end = text.IndexOf("\n[", start + 1, StringComparison.Ordinal);
        return text[start..(end < 0 ? text.Length : end)];
    }
}
