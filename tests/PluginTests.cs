/*
 * The plugin's jobs, through the plugin as the hosts join it: load, single placement, batch,
 * buried veins, foundation under water, camera roll, tips and logs.
 */
using System.Linq;
using UnityEngine;
using Xunit;

namespace AutoPlaceMiner.Tests;

public class PluginTests
{
    [Fact]
    public void LoadReadsTheSettingsFileAndOnDestroyRemovesTheRollPatch()
    {
        string output = Host.Run(Host.ExampleWorld, "Hotkey = F");
        Assert.Equal(KeyCode.F, AutoPlaceMinerPlugin.Hotkey.Value);
        Assert.Contains("[Info   :AutoPlaceMiner]", output);
        Assert.Contains("AutoPlaceMiner v1.3.1 已加载，快捷键：F，批量：Alt+F", output);

        Assert.Contains("frame Q: roll left not pressing", Host.Run(Host.ExampleWorld, null, "Q"));
        Input.SetKeys(KeyCode.Q);
        Assert.True(VFInput._rollLeft.pressing);
        Input.SetKeys();
    }
}
