/*
 * Does the hosts' part for the tests, as the example does: loads a world, puts the settings file
 * in the working folder, creates the plugin and calls Awake, runs one frame per key press, and on
 * Dispose calls OnDestroy. Standard output (log lines, tips) is captured in Output. Tests share the
 * static host state, so they don't run in parallel.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using AutoPlaceMiner;
using UnityEngine;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace AutoPlaceMiner.Tests;

internal sealed class Host : IDisposable
{
    /// <summary>
    /// The example's world: iron group 1 (veins 1-6) under the cursor, copper group 2 (7-9) beside
    /// it, iron group 3 (10-13) within reach, iron group 4 (14-16) beyond build range; 5 machines in
    /// hand and 10 in the package.
    /// </summary>
    public static readonly string ExampleWorld = File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "world.txt"));

    private readonly AutoPlaceMinerPlugin _plugin;
    private readonly TextWriter _console = Console.Out;
    private readonly StringWriter _output = new StringWriter();

    public Host(string world, string settings = null)
    {
        string folder = Path.Combine(Path.GetTempPath(), "AutoPlaceMiner.Tests");
        string config = Path.Combine(folder, "BepInEx", "config", AutoPlaceMinerPlugin.PluginGuid + ".cfg");
        Directory.CreateDirectory(Path.GetDirectoryName(config));
        File.Delete(config);
        if (settings != null) File.WriteAllText(config, "[General]\n" + settings);
        Directory.SetCurrentDirectory(folder);

        World.Load(world);
        Console.SetOut(_output);
        _plugin = new AutoPlaceMinerPlugin();
        Call("Awake");
    }

    public string Output => _output.ToString();
    public static PlanetFactory Factory => GameMain.localPlanet.factory;
    public static Player Player => GameMain.mainPlayer;

    /// <summary>
    /// One frame with these keys held ("Q", "Alt+Q"); records whether roll-left is pressing.
    /// </summary>
    public Host Press(string keys)
    {
        Input.SetKeys(keys.Split('+').Select(name => name == "Alt" ? KeyCode.LeftAlt : Enum.Parse<KeyCode>(name)).ToArray());
        Console.WriteLine($"frame {keys}: roll left {(VFInput._rollLeft.pressing ? "pressing" : "not pressing")}");
        Call("Update");
        return this;
    }

    public static string Run(string world, string settings, params string[] keys)
    {
        using var host = new Host(world, settings);
        foreach (string key in keys) host.Press(key);
        return host.Output;
    }

    /// <summary>
    /// The prebuilds made, with the ids of the veins each covers.
    /// </summary>
    public static (PrebuildData Data, int[] Veins)[] Prebuilds() => Factory.prebuildPool.Skip(1).Take(Factory.prebuildCursor - 1)
        .Select(p => (p, p.parameters.Skip(2048).Where(id => id > 0).OrderBy(id => id).ToArray())).ToArray();

    public void Dispose()
    {
        Input.SetKeys();
        Call("OnDestroy");
        Console.SetOut(_console);
    }

    private void Call(string message) =>
        typeof(AutoPlaceMinerPlugin).GetMethod(message, BindingFlags.Instance | BindingFlags.NonPublic).Invoke(_plugin, null);
}
