/*
 * The plugin's jobs, through the plugin as the hosts join it: load, single placement, batch,
 * buried veins, foundation under water, camera roll, tips and logs.
 */
using System.Linq;
using UnityEngine;
using Xunit;

namespace AutoPlaceMiner.Tests;

/// <summary>
/// Each test builds its world by editing the text of world.txt with string.Replace, which leaves
/// the text unchanged when the old line is not found, so a row whose line no longer matches
/// world.txt word for word would quietly test the unedited example world.
/// </summary>
public class PluginTests
{
    /// <summary>
    /// Iron group 1 of the example world lies in a lake 3 deep; foundation and sand are at hand.
    /// </summary>
    private const string Lake = "water 0 1000\nlake 200 2 6 20 3\nsand 5000\n";

    [Fact]
    public void LoadReadsTheSettingsFileAndOnDestroyRemovesTheRollPatch()
    {
        // Host turns "Hotkey = F" into a config file holding "[General]\nHotkey = F" before Awake
        // runs, and Run has already disposed the host, so the output holds the load line logged
        // from Awake.
        string output = Host.Run(Host.ExampleWorld, "Hotkey = F");
        Assert.Equal(KeyCode.F, AutoPlaceMinerPlugin.Hotkey.Value);
        Assert.Contains("[Info   :AutoPlaceMiner]", output);
        Assert.Contains("AutoPlaceMiner v1.3.1 已加载，快捷键：F，批量：Alt+F", output);

        // Press writes its roll-left line before calling Update, so this "not pressing" shows the
        // state that Awake alone set up while the machine was in hand.
        Assert.Contains("frame Q: roll left not pressing", Host.Run(Host.ExampleWorld, null, "Q"));
        // Run has already called OnDestroy, so pressing Q now must reach roll-left as pressing;
        // clearing the keys afterwards keeps this Q from leaking into the next test's static input
        // state.
        Input.SetKeys(KeyCode.Q);
        Assert.True(VFInput._rollLeft.pressing);
        Input.SetKeys();
    }

    [Fact]
    public void HotkeyPlacesOneMachineOverTheWholeGroupUnderTheCursor()
    {
        Host.Run(Host.ExampleWorld, null, "Q");
        // Vein ids start at 1 because World.Load puts a default entry at index 0, so group 1 is
        // ids 1 to 6.
        var (data, veins) = Assert.Single(Host.Prebuilds());
        Assert.Equal(2316, data.protoId);
        // An itemRequired of 0 goes with the hand dropping from 5 to 4: the machine was taken from
        // the hand. Compare the out-of-range ghost in the batch test, which requires 1.
        Assert.Equal(0, data.itemRequired);
        Assert.Equal(new[] { 1, 2, 3, 4, 5, 6 }, veins);
        Assert.Equal(4, Host.Player.inhandItemCount);
    }

    /// <summary>
    /// The rows remove the machine from the inventory, aim the cursor away from any vein, press
    /// twice on the same group, and aim at a group whose best spot is beyond build range.
    /// </summary>
    [Theory]
    [InlineData("package 2316 10", "hand 2316 0", 1, "No Advanced Mining Machine in the inventory.")]
    [InlineData("cursor 200 2 6", "cursor 200 -60 0", 1, "No minable solid veins nearby.")]
    [InlineData("cursor 200 2 6", "cursor 200 2 6", 2, "This vein group already has an Advanced Mining Machine or ghost.")]
    [InlineData("cursor 200 2 6", "cursor 200 0 120", 1, "The best placement position is outside build range. Move closer to the veins and try again.")]
    public void HotkeyRefusalsAreTipped(string line, string replacement, int presses, string tip)
    {
        string output = Host.Run(Host.ExampleWorld.Replace(line, replacement), null, Enumerable.Repeat("Q", presses).ToArray());
        Assert.Contains("[Tip] " + tip, output);
        // A refusal adds no prebuild, so one press gives 0. In the duplicate row the first of the
        // 2 presses places a machine, which leaves 2 - 1 = 1.
        Assert.Equal(presses - 1, Host.Prebuilds().Length);
    }

    [Fact]
    public void AltHotkeyPlacesTheOtherGroupsOfTheOreAndGhostsTheFarOne()
    {
        // Q places group 1, then Alt+Q adds the remaining iron groups. Copper group 2 (veins 7 to
        // 9) must not appear because it is a different ore.
        string output = Host.Run(Host.ExampleWorld, null, "Q", "Alt+Q");
        var prebuilds = Host.Prebuilds();
        Assert.Equal(new[] { new[] { 1, 2, 3, 4, 5, 6 }, new[] { 10, 11, 12, 13 }, new[] { 14, 15, 16 } }, prebuilds.Select(p => p.Veins));
        // Groups 1 and 3 are real placements with itemRequired 0. Group 4, beyond range, is a
        // ghost still needing 1 item, so the hand falls 5 to 3 and the package stays at 10.
        Assert.Equal(new[] { 0, 0, 1 }, prebuilds.Select(p => p.Data.itemRequired));
        Assert.Equal(3, Host.Player.inhandItemCount);
        Assert.Equal(10, Host.Player.package.GetItemCount(2316));
        Assert.Contains("[Tip] Placed miners for 2 same-type vein groups, 1 as out-of-range ghosts", output);
    }

    [Theory]
    [InlineData(null, 200.07f)]
    [InlineData("RestoreBuriedVeins = false", 150f)]
    public void BuriedVeinsOfTheGroupAreLiftedAndCovered(string settings, float height)
    {
        // World.Load puts a buried vein at realRadius - 50. The expected 150 is therefore 50 below
        // a 200 radius, and the default row expects it lifted to the surface height 200.07.
        Host.Run(Host.ExampleWorld.Replace("vein Iron 1 200 3 9", "vein Iron 1 200 3 9 buried"), settings, "Q");
        Assert.Equal(height, Host.Factory.veinPool[5].pos.magnitude, 0.01f);
        // The buried vein (id 5) must be covered by the prebuild only when RestoreBuriedVeins
        // keeps its default.
        Assert.Equal(settings == null, Assert.Single(Host.Prebuilds()).Veins.Contains(5));
    }

    [Theory]
    [InlineData(60, true)]
    [InlineData(40, false)]
    public void UnderwaterGroupIsPavedWithFoundationAndSandThenPlaced(int foundations, bool placed)
    {
        // The lake lines are read in World.Load's first pass whatever their place in the text.
        // This puts group 1 under water 3 deep, with item 1131 in the package as the foundation
        // supply.
        string output = Host.Run($"{Lake}package 1131 {foundations}\n{Host.ExampleWorld}", null, "Q");
        Assert.Equal(placed, Host.Prebuilds().Any(p => p.Veins.SequenceEqual(new[] { 1, 2, 3, 4, 5, 6 })));
        // Paving takes 49 foundations (7 × 7), so 60 leaves 11. With 40, which is below 49,
        // nothing is taken and no machine is placed.
        Assert.Equal(placed ? foundations - 49 : foundations, Host.Player.package.GetItemCount(1131));
        Assert.Equal(placed, Host.Player.sandCount < 5000);
        Assert.Equal(!placed, output.Contains("[Tip] Not enough foundation items or soil to pave the underwater vein placement."));
    }

    [Theory]
    [InlineData("hand 2316 5", null, "not pressing")]
    [InlineData("hand 2301 5", null, "pressing")]
    [InlineData("hand 2316 5", "Hotkey = F", "pressing")]
    [InlineData("hand 2316 5", "SuppressCameraRoll = false", "pressing")]
    public void RollLeftIsSuppressedOnlyWhileTheMachineIsHeldWithHotkeyQ(string hand, string settings, string roll)
    {
        // Only the first row suppresses roll-left. Holding 2301 instead of the machine, moving the
        // hotkey to F, or turning SuppressCameraRoll off each leave Q reaching the camera.
        Assert.Contains($"frame Q: roll left {roll}", Host.Run(Host.ExampleWorld.Replace("hand 2316 5", hand), settings, "Q"));
    }

    [Fact]
    public void TipsFollowShowResultAndTheGameLanguage()
    {
        // The second Q is the duplicate-group refusal, so a tip would normally appear; with
        // ShowResult off no tip line appears at all.
        Assert.DoesNotContain("[Tip]", Host.Run(Host.ExampleWorld, "ShowResult = false", "Q", "Q"));
        // Appending "language zh" sets CurrentLanguageIndex to 0, so the same refusal is tipped in
        // Chinese.
        Assert.Contains("[Tip] 该矿脉群已有大型采矿机或虚影", Host.Run(Host.ExampleWorld + "language zh\n", null, "Q", "Q"));
    }

    [Fact]
    public void AFailureInsidePlacementIsLoggedAndTippedAndTheNextPressWorks()
    {
        using var host = new Host(Host.ExampleWorld);
        VeinData[] veins = Host.Factory.veinPool;
        // With the pool null, the first press throws NullReferenceException inside placement.
        // Restoring the pool before the second press shows that the failure left nothing behind
        // that blocks the next placement.
        Host.Factory.veinPool = null;
        host.Press("Q");
        Host.Factory.veinPool = veins;
        host.Press("Q");
        Assert.Contains("[Error  :AutoPlaceMiner]", host.Output);
        Assert.Contains("自动摆放大型采矿机失败：System.NullReferenceException", host.Output);
        Assert.Contains("[Tip] Auto placement failed. Check the BepInEx log.", host.Output);
        Assert.Single(Host.Prebuilds());
    }
}
