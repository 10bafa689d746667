using System;
using System.IO;
using System.Linq;
using BepInEx;
using Calvavex.CameraSuite;
using UnityEngine;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace CameraSuite.Tests;

/// <summary>
/// The mod's state is static and Harmony patches once a process, so the tests share one plugin,
/// loaded as the example loads it, and each starts from the default config with a newly spawned
/// player in third person.
/// </summary>
public abstract class World
{
    protected static readonly string ConfigFolder = Path.Combine(Path.GetTempPath(), "camerasuite-tests-" + Guid.NewGuid().ToString("N"));
    private static readonly Plugin Loaded = Load();

    private static Plugin Load()
    {
        Paths.ConfigPath = ConfigFolder;
        var plugin = new GameObject("BepInEx_Manager").AddComponent<Plugin>();
        new GameObject("_GameMain").AddComponent<Game>();
        Engine.Frame();
        return plugin;
    }

    protected World()
    {
        foreach (var entry in Loaded.Config.Entries) entry.BoxedValue = entry.DefaultValue;
        if (CameraSuiteGUI.IsOpen) CameraSuiteGUI.Toggle();
        if (CinematicAndFreeCamera.IsCinematicActive) CinematicAndFreeCamera.ToggleCinematic();
        if (CinematicAndFreeCamera.IsFreeCamActive) CinematicAndFreeCamera.ToggleFreeCam();
        Console.m_visible = TextInput.m_visible = Menu.m_visible = Minimap.m_open = Minimap.m_inTextInput = false;
        InventoryGui.instance.GetComponent<Animator>().SetBool("visible", false);
        Physics.GroundSlope = 0f;
        Respawn(Enum.GetValues<FirstPersonModes>());
    }

    /// <summary>The player dies without a shake, and a new one spawns with these modes allowed and
    /// settles for half a second.</summary>
    protected static Player Respawn(params FirstPersonModes[] allowed)
    {
        Plugin.AllowedModes = allowed.ToList();
        bool shake = CameraMotion.ShakeEnable.Value;
        CameraMotion.ShakeEnable.Value = false;
        if (Player.m_localPlayer) Player.m_localPlayer.Damage(new HitData { m_damage = 1e6f });
        CameraMotion.ShakeEnable.Value = shake;
        Engine.Frame();
        Game.instance.SpawnPlayer();
        Frames(30);
        return Player.m_localPlayer;
    }

    /// <summary>Each opens or closes one of the places where the wheel has another use: build
    /// mode, the map, the inventory and a crafting station.</summary>
    protected static Action<bool>[] WheelBlockers()
    {
        Player player = Player.m_localPlayer;
        Animator inventory = InventoryGui.instance.GetComponent<Animator>();
        return new Action<bool>[]
        {
            v => player.m_placeMode = v, v => Minimap.m_open = v, v => inventory.SetBool("visible", v),
            v => player.m_currentStation = v ? new GameObject("Workbench").AddComponent<CraftingStation>() : null,
        };
    }

    protected static void Frames(int count)
    {
        for (int i = 0; i < count; i++) Engine.Frame();
    }

    protected static void Press(KeyCode key, params KeyCode[] held)
    {
        Input.KeysDown.Add(key);
        Input.KeysHeld.UnionWith(held);
        Engine.Frame();
    }

    protected static void Hold(int frames, params KeyCode[] keys)
    {
        for (int i = 0; i < frames; i++) { Input.KeysHeld.UnionWith(keys); Engine.Frame(); }
    }

    protected static void Near(Vector3 expected, Vector3 actual) =>
        Assert.True((expected - actual).magnitude < 1e-3f, $"expected {expected}, got {actual}");

    protected static float Distance => (float)Plugin.GameCameraDistanceField.GetValue(GameCamera.instance);
    protected static Camera GameCameraView => GameCamera.instance.GetComponent<Camera>();
    protected static string LastMessage => MessageHud.Messages.LastOrDefault();
}
