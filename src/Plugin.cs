/*
 * Starts the mod when the loader adds it to an object. Awake binds every config entry, its own and
 * each part's, then turns the AllowedModes text into the mode cycle. Next it looks up private game
 * members by reflection, applies every Harmony patch in the assembly and adds the settings panel's
 * behaviour. The static fields are the shared state the rest of the mod reads, and they stay null
 * until Awake has run.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;
using Logger = BepInEx.Logging.Logger;

namespace Calvavex.CameraSuite;

/// <summary>
/// The start: the loader creates it, and Awake binds every part's config, then runs the game's
/// patches and the settings panel.
/// </summary>
[BepInPlugin(GUID, "CameraSuite", "1.0.0")]
public class Plugin : BaseUnityPlugin
{
    public const string GUID = "calvavex.camerasuite";

    public static Plugin Instance;
    public static FirstPersonModes CurrentMode;
    /// <summary>Cycle order; the first entry is the mode at spawn.</summary>
    public static List<FirstPersonModes> AllowedModes;
    public static bool OrbitalDirty;

    public static ConfigEntry<bool> OrbitalEnable;
    public static ConfigEntry<float> OrbitalMaxDistance;
    public static ConfigEntry<float> OrbitalFov;
    public static ConfigEntry<bool> OverrideFoV;
    public static ConfigEntry<int> FovFirst;
    public static ConfigEntry<int> FovThird;
    public static ConfigEntry<float> FPSNearPlane;
    public static ConfigEntry<KeyboardShortcut> CycleHotkey;
    public static ConfigEntry<bool> ShowMessageOnSwitch;
    public static ConfigEntry<bool> AllowScrollToChangeState;
    public static ConfigEntry<bool> ShowBodyWhenAiming;
    public static ConfigEntry<bool> ShowBodyWhenBlocking;
    public static ConfigEntry<bool> JawFix;
    public static ConfigEntry<bool> MeleeAimFix;
    public static ConfigEntry<bool> VPlusCompatibility;
    private static ConfigEntry<string> AllowedModesList;

    public static FieldInfo GameCameraDistanceField;
    public static FieldInfo InventoryGuiAnimatorField;
    public static FieldInfo AttackCharacterField;
    public static MethodInfo SetVisibleMethod;

    private void Awake()
    {
        Instance = this;

        // Each Bind returns the value saved in the config file when there is one, else the default
        // given here.
        OrbitalEnable        = Config.Bind("Orbital", "Enable", true, "Raise the camera's zoom limits to MaxDistance.");
        OrbitalMaxDistance   = Config.Bind("Orbital", "MaxDistance", 20f, "Farthest zoom distance (metres).");
        OrbitalFov           = Config.Bind("Orbital", "FoV", 65f, "Field of view while OverrideFoV is off.");
        OverrideFoV          = Config.Bind("FirstPerson", "OverrideFoV", false, "Use FovFirst in first person and FovThird in third person.");
        FovFirst             = Config.Bind("FirstPerson", "FovFirst", 90, "Field of view in first person.");
        FovThird             = Config.Bind("FirstPerson", "FovThird", 65, "Field of view in third person.");
        FPSNearPlane         = Config.Bind("FirstPerson", "NearPlane", 0.05f, "Camera near clip plane in first person.");
        CycleHotkey          = Config.Bind("FirstPerson", "CycleHotkey", new KeyboardShortcut(KeyCode.F8), "Step to the next allowed mode.");
        // One text entry, split into the AllowedModes list below.
        AllowedModesList     = Config.Bind("FirstPerson", "AllowedModes",
            "ThirdPerson, FirstPersonHelmet, FirstPersonNoHelmet, FirstPersonNoHelmetAlt, FirstPersonOnlyWeapons, FirstPersonNoBody",
            "Modes in cycle order, separated by commas; the first is the mode at spawn.");
        ShowMessageOnSwitch  = Config.Bind("FirstPerson", "ShowMessageOnSwitch", true, "Show a message when the mode changes.");
        AllowScrollToChangeState = Config.Bind("FirstPerson", "AllowScrollToChangeState", true, "Scroll in at the closest zoom to change mode, out to leave first person.");
        ShowBodyWhenAiming   = Config.Bind("FirstPerson", "ShowBodyWhenAiming", true, "Show the body while aiming a bow.");
        ShowBodyWhenBlocking = Config.Bind("FirstPerson", "ShowBodyWhenBlocking", true, "Show the body while blocking.");
        JawFix               = Config.Bind("FirstPerson", "JawFix", false, "Shrink the jaw in FirstPersonHelmet and FirstPersonNoHelmetAlt.");
        MeleeAimFix          = Config.Bind("FirstPerson", "MeleeAimFix", true, "Aim melee attacks where the camera looks.");
        VPlusCompatibility   = Config.Bind("Compatibility", "VPlusCompatibility", true, "Leave the wheel alone while the build mode of another mod is active.");

        // Every part binds into the same config file before the patches and the panel are added,
        // so those find their entries already bound.
        CameraMotion.BindConfig(Config);
        CameraFilters.BindConfig(Config);
        CinematicAndFreeCamera.BindConfig(Config);
        Headlight.BindConfig(Config);
        CameraSuiteGUI.BindConfig(Config);

        // Names are trimmed and matched case-insensitively, and unknown ones are dropped without a
        // word. For example, "thirdperson, Bogus, FirstPersonNoBody" gives ThirdPerson then
        // FirstPersonNoBody. An empty text gives an empty list. The list is built once here; later
        // changes to the entry do not rebuild it.
        AllowedModes = new List<FirstPersonModes>();
        foreach (string name in AllowedModesList.Value.Split(','))
            if (Enum.TryParse(name.Trim(), true, out FirstPersonModes mode)) AllowedModes.Add(mode);

        // Resolved once by name so that private members can be read later, for instance m_distance
        // by the host's show command.
        GameCameraDistanceField   = AccessTools.Field(typeof(GameCamera), "m_distance");
        InventoryGuiAnimatorField = AccessTools.Field(typeof(InventoryGui), "m_animator");
        AttackCharacterField      = AccessTools.Field(typeof(Attack), "m_character");
        SetVisibleMethod          = AccessTools.Method(typeof(Character), "SetVisible");

        // The GUID serves as the Harmony id, and PatchAll applies every patch class in this
        // assembly.
        new Harmony(GUID).PatchAll(Assembly.GetExecutingAssembly());
        // The panel's behaviour lives on the same object as the plugin.
        gameObject.AddComponent<CameraSuiteGUIBehaviour>();
        Logger.CreateLogSource("CameraSuite").LogInfo("CameraSuite loaded.");
    }
}
