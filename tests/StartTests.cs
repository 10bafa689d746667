using System.IO;
using Calvavex.CameraSuite;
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
        Assert.Equal(20f, GameCamera.instance.m_maxDistance);
    }
}
