/*
 * Checks the camera filter renderer on the main game camera: it lasts for one session, it falls
 * back to a plain screen when the shader bundle is missing, the hotkey cycles through the filters,
 * and materials and intensity are applied every frame. Every case drives the game through frames
 * and reads the drawn result from Engine.ScreenImage, a shader name followed by its parameters.
 * The static _hideShaders flag is the only state shared with the Harmony prefix, and it is turned
 * off again before any assertion runs.
 */
using System.IO;
using System.Linq;
using System.Reflection;
using Calvavex.CameraSuite;
using HarmonyLib;
using UnityEngine;
using Xunit;

namespace CameraSuite.Tests;

public class CameraFiltersTests : World
{
    /// <summary>
    /// Looked up again on every access, so callers can compare instances across a respawn and see
    /// null once the component has been destroyed.
    /// </summary>
    private static CameraFilterRenderer Renderer => GameCameraView.GetComponent<CameraFilterRenderer>();

    /// <summary>
    /// The single Engine.Frame between logout and spawn lets the old renderer's destruction take
    /// effect, which the first test relies on when it asserts null after exactly one frame. The ten
    /// frames after spawning let the new session finish its startup before anything is asserted.
    /// </summary>
    private static void LogoutAndSpawn()
    {
        Game.instance.Logout();
        Engine.Frame();
        Game.instance.SpawnPlayer();
        Frames(10);
    }

    [Fact]
    public void OneRendererASessionOnTheMainCameraUntilLogout()
    {
        CameraFilterRenderer renderer = Renderer;
        Assert.NotNull(renderer);
        // Respawning in another first-person mode must keep the same component instance, not add a
        // second one.
        Respawn(FirstPersonModes.ThirdPerson);
        Assert.Same(renderer, Renderer);

        Game.instance.Logout();
        Engine.Frame();
        Assert.Null(Renderer);
        Game.instance.SpawnPlayer();
        // No frame runs between spawn and this check, so the renderer has to be attached during
        // SpawnPlayer itself.
        Assert.NotNull(Renderer);
    }

    private static bool _hideShaders;

    /// <summary>
    /// Harmony prefix: returning true lets the real GetManifestResourceStream run, and returning
    /// false skips it and hands back __result. With the flag on, a request for
    /// "CameraSuite.camerasuite_shaders" gets null while every other resource loads normally.
    /// </summary>
    private static bool HideShaders(string name, ref Stream __result)
    {
        if (!_hideShaders || name != "CameraSuite.camerasuite_shaders") return true;
        __result = null;
        return false;
    }

    [Fact]
    public void MissingShaderBundleLogsTheResourcesThereAreAndTheScreenStaysPlain()
    {
        var harmony = new Harmony("tests.hide-shaders");
        // Patches the method on the assembly's runtime type, which
        // typeof(Plugin).Assembly.GetType() returns, because that override is the one the plugin's
        // lookup actually reaches.
        MethodInfo getStream = AccessTools.Method(typeof(Plugin).Assembly.GetType(), "GetManifestResourceStream", new[] { typeof(string) });
        harmony.Patch(getStream, new HarmonyMethod(typeof(CameraFiltersTests), nameof(HideShaders)));
        var log = new StringWriter();
        // The logger output is swapped for a StringWriter so the missing-resource message can be
        // read back, and it is restored in the finally block.
        TextWriter output = BepInEx.Logging.Logger.Output;
        BepInEx.Logging.Logger.Output = log;
        // The finally block clears the flag, the logger and the patch even if spawning throws, so
        // later sessions and tests load the real bundle.
        try
        {
            _hideShaders = true;
            LogoutAndSpawn();
        }
        finally
        {
            _hideShaders = false;
            BepInEx.Logging.Logger.Output = output;
            harmony.UnpatchAll("tests.hide-shaders");
        }
        Assert.Contains("Embedded resource 'CameraSuite.camerasuite_shaders' not found. Available: ", log.ToString());
        // With no shaders loaded, choosing a filter must still leave the screen plain and not
        // fail.
        CameraFilters.ActiveFilter.Value = CameraFilterMode.Negative;
        Engine.Frame();
        Assert.Equal("plain", Engine.ScreenImage);

        // This session runs with the patch removed, so the bundle loads and the filter draws,
        // which shows the earlier failure is not carried over to the next session.
        LogoutAndSpawn();
        Assert.StartsWith("MyShaders/Negative", Engine.ScreenImage);
    }

    [Fact]
    public void FilterHotkeyStepsThroughEachDistinctFilterWrapsAndSaves()
    {
        // F without Control must not change the filter.
        Press(KeyCode.F);
        Assert.Equal(CameraFilterMode.None, CameraFilters.ActiveFilter.Value);
        Press(KeyCode.F, KeyCode.LeftControl);
        Assert.Equal(CameraFilterMode.Grayscale, CameraFilters.ActiveFilter.Value);
        Assert.Equal("Camera filter: Grayscale", LastMessage);
        // The choice is written to the config file right away, not only held in memory.
        Assert.Contains("ActiveFilter = Grayscale", File.ReadAllText(Plugin.Instance.Config.ConfigFilePath));

        var seen = new[] { CameraFilterMode.Grayscale }.ToList();
        // Sixty more presses after Grayscale cover the whole cycle of 61 modes, so all 61 recorded
        // values must differ and the last press must wrap to None.
        for (int i = 0; i < 60; i++)
        {
            Press(KeyCode.F, KeyCode.LeftControl);
            seen.Add(CameraFilters.ActiveFilter.Value);
        }
        Assert.Equal(61, seen.Select(m => (int)m).Distinct().Count());
        Assert.Equal(CameraFilterMode.None, seen.Last());

        // An out-of-range stored value such as 99 is not stepped from arithmetically, and the next
        // press resets it to None.
        CameraFilters.ActiveFilter.Value = (CameraFilterMode)99;
        Press(KeyCode.F, KeyCode.LeftControl);
        Assert.Equal(CameraFilterMode.None, CameraFilters.ActiveFilter.Value);
    }

    [Fact]
    public void EachFrameDrawsWithTheFiltersMaterialAndThatFramesConfig()
    {
        Engine.Frame();
        Assert.Equal("plain", Engine.ScreenImage);
        CameraFilters.ActiveFilter.Value = CameraFilterMode.Acid;
        CameraFilters.AcidStrength.Value = 7f;
        // Materials are set up again every frame, so a strength change shows on the next frame: 7
        // is drawn, and after setting 3 the next frame draws 3.
        Engine.Frame();
        Assert.StartsWith("MyShaders/Acid ", Engine.ScreenImage);
        Assert.Contains("_strength=7", Engine.ScreenImage);
        CameraFilters.AcidStrength.Value = 3f;
        Engine.Frame();
        Assert.Contains("_strength=3", Engine.ScreenImage);

        CameraFilters.ActiveFilter.Value = CameraFilterMode.Sepia;
        Engine.Frame();
        // Sepia draws with the ColorFilter shader plus a _color parameter, while the ColorFilter
        // mode itself draws that shader with no parameters.
        Assert.Equal("MyShaders/ColorFilter _color=3.5", Engine.ScreenImage);
        CameraFilters.ActiveFilter.Value = CameraFilterMode.ColorFilter;
        Engine.Frame();
        Assert.Equal("MyShaders/ColorFilter ", Engine.ScreenImage);

        CameraFilters.ActiveFilter.Value = CameraFilterMode.NightVision;
        Engine.Frame();
        Assert.Equal("MyShaders/NightVision ", Engine.ScreenImage);
    }

    /// <summary>
    /// The threshold sits just above 0.5: 0.5 and anything lower, including -1, give the plain
    /// frame, while 0.51 and values above 1, such as 2, give the filtered frame and are not clamped
    /// away.
    /// </summary>
    [Theory]
    [InlineData(-1f, false)]
    [InlineData(0.5f, false)]
    [InlineData(0.51f, true)]
    [InlineData(2f, true)]
    public void IntensityChoosesThePlainOrTheFilteredFrame(float intensity, bool filtered)
    {
        CameraFilters.ActiveFilter.Value = CameraFilterMode.Negative;
        CameraFilters.FilterIntensity.Value = intensity;
        Engine.Frame();
        Assert.Equal(filtered, Engine.ScreenImage.StartsWith("MyShaders/Negative"));
    }
}
