/*
 * Checks that the loaded plugin writes its config file, with the FirstPerson and CameraFilters
 * sections and the default F10 panel hotkey, and that after one frame the game camera's maximum
 * distance is set to 20 whatever it was before.
 */
using System.IO;
using Calvavex.CameraSuite;
using UnityEngine;
using Xunit;

namespace CameraSuite.Tests;

public class StartTests : World
{
    [Fact]
    public void LoadedPluginBindsItsConfigAndPatchesTheGameCamera()
    {
        string config = File.ReadAllText(Path.Combine(ConfigFolder, Plugin.GUID + ".cfg"));
        Assert.Contains("[FirstPerson]", config);
        Assert.Contains("[CameraFilters]", config);
        Assert.Contains("OpenHotkey = F10", config);
        GameCamera.instance.m_maxDistance = 6f;
        Engine.Frame();
        Assert.Equal(20f, GameCamera.instance.m_maxDistance);
    }
}
