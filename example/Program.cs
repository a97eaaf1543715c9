/*
 * Does the hosts' part and nothing more: loads the world file (the game's save), creates the
 * plugin as BepInEx does (constructor, then Awake as Unity calls it), runs one frame per key
 * argument (Q, Alt+Q, F...), printing whether the camera's roll-left input is pressing before the
 * plugin's Update, then calls OnDestroy and prints the prebuilds, the veins, and the hand, package
 * and sand.
 *   dotnet run --project example -- example/world.txt Q Alt+Q
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using AutoPlaceMiner;
using UnityEngine;

if (args.Length == 0)
{
    Console.Error.WriteLine("usage: dotnet run --project example -- WORLD [KEY...]   (KEY: Q, Alt+Q, F...)");
    return 1;
}

World.Load(File.ReadAllText(args[0]));
var plugin = new AutoPlaceMinerPlugin();
Call("Awake");
foreach (string key in args.Skip(1))
{
    Input.SetKeys(key.Split('+').Select(name => name == "Alt" ? KeyCode.LeftAlt : Enum.Parse<KeyCode>(name, true)).ToArray());
    Console.WriteLine($"frame {key}: roll left {(VFInput._rollLeft.pressing ? "pressing" : "not pressing")}");
    Call("Update");
}
Input.SetKeys();
Call("OnDestroy");

PlanetFactory factory = GameMain.localPlanet.factory;
for (int i = 1; i < factory.prebuildCursor; i++)
{
    PrebuildData prebuild = factory.prebuildPool[i];
    var covered = prebuild.parameters.Skip(2048).Where(id => id > 0);
    Console.WriteLine($"prebuild {prebuild.id}: item {prebuild.protoId} at {prebuild.pos}, " +
        $"{(prebuild.itemRequired > 0 ? "ghost" : "paid")}, covers veins [{string.Join(", ", covered)}]");
}
for (int i = 1; i < factory.veinCursor; i++)
{
    VeinData vein = factory.veinPool[i];
    Console.WriteLine($"vein {vein.id}: {vein.type} group {vein.groupIndex}, height {vein.pos.magnitude:F2}");
}
Player player = GameMain.mainPlayer;
Console.WriteLine($"hand: item {player.inhandItemId} x {player.inhandItemCount}");
Console.WriteLine("package: " + string.Join(", ", player.package.grids.Where(slot => slot.count > 0).Select(slot => $"item {slot.itemId} x {slot.count}")));
Console.WriteLine($"sand: {player.sandCount}");
return 0;

// Unity calls a MonoBehaviour's private messages by name.
void Call(string message) =>
    typeof(AutoPlaceMinerPlugin).GetMethod(message, BindingFlags.Instance | BindingFlags.NonPublic).Invoke(plugin, null);
