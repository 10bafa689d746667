/*
 * Adds switchable full-screen camera filters driven by BepInEx config entries. BindConfig creates
 * static entries that the renderer reads every frame, and CycleFilter rewrites the active mode
 * when the hotkey fires. CameraFilterRenderer loads shaders once from an AssetBundle embedded in
 * the assembly and builds a Material for each mode. It then blits the camera image through the
 * active mode's material after pushing that mode's current settings into it. BindConfig must have
 * run before the camera renders, because OnRenderImage reads ActiveFilter and FilterIntensity
 * without null checks. The renderer owns its materials and the bundle and releases them in
 * OnDestroy.
 */
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using System;
using System.Collections.Generic;
using UnityEngine;
using Logger = BepInEx.Logging.Logger;

namespace Calvavex.CameraSuite;

// ── Config binding ────────────────────────────────────────────────────────
public static class CameraFilters
{
    /// <summary>
    /// The renderer reads this every frame to choose a material, and CycleFilter writes it, so a
    /// hotkey press or a config edit shows on the next rendered frame.
    /// </summary>
    internal static ConfigEntry<CameraFilterMode> ActiveFilter;
    /// <summary>
    /// Polled in CameraFilterRenderer.Update. The main key must go down on this frame while every
    /// modifier key is held.
    /// </summary>
    internal static ConfigEntry<KeyboardShortcut> FilterCycleHotkey;
    /// <summary>
    /// OnRenderImage clamps this to 0..1 before use, so 1.5 behaves like 1 and -2 behaves like 0.
    /// </summary>
    internal static ConfigEntry<float> FilterIntensity;

    /// <summary>
    /// The tuning entries from here down reach shaders only through UpdateFrameParams. It reads
    /// only the entries for the active mode and writes them into that material every frame, so an
    /// edited value applies without reloading anything.
    /// </summary>
    internal static ConfigEntry<float> AcidStrength;
    internal static ConfigEntry<float> DrunkStrength;
    internal static ConfigEntry<float> PsychoStrength;
    internal static ConfigEntry<float> WaveFrequency;
    internal static ConfigEntry<float> FisheyeStrength;
    internal static ConfigEntry<float> LensStrength;
    internal static ConfigEntry<float> DysphStrength;
    internal static ConfigEntry<float> WiggleAmplitude;
    internal static ConfigEntry<float> DiploAmplitude;
    internal static ConfigEntry<float> MechDistStrength;
    internal static ConfigEntry<float> RadialBlurStrength;
    internal static ConfigEntry<float> SimpleAberrationStrength;
    internal static ConfigEntry<float> ChromaticStrength;
    internal static ConfigEntry<float> PendulumSpeed;
    internal static ConfigEntry<float> BloomExposure;
    internal static ConfigEntry<float> GlowIntensity;
    internal static ConfigEntry<float> VignetteStrength;
    internal static ConfigEntry<float> BlackContourStrength;
    internal static ConfigEntry<float> PixelSize;
    /// <summary>
    /// These integer entries go to the LowRes material through SetInt as _resX and _resY. The LCD
    /// mode uses its own fixed 320x240 and ignores them.
    /// </summary>
    internal static ConfigEntry<int>   LowResX;
    internal static ConfigEntry<int>   LowResY;
    internal static ConfigEntry<float> NoiseIntensity;
    internal static ConfigEntry<float> GlitchIntensity;
    internal static ConfigEntry<float> ScratchCount;
    internal static ConfigEntry<float> BigNoiseFrequency;
    internal static ConfigEntry<float> PosterizationLevels;
    internal static ConfigEntry<float> ToonStrength;
    /// <summary>
    /// Passed unchanged as an integer to the GrayscaleRGB shader's _color property. Nothing here
    /// clamps it to the 0–2 range the description gives.
    /// </summary>
    internal static ConfigEntry<int>   GrayscaleRGBColor;
    /// <summary>
    /// These are stored as floats but cast to int before SetInt, so the cast truncates them. For
    /// example, 10.9 becomes 10 and -0.5 becomes 0.
    /// </summary>
    internal static ConfigEntry<float> GridScaleX;
    internal static ConfigEntry<float> GridScaleY;
    internal static ConfigEntry<float> ZebraSize;
    internal static ConfigEntry<float> WhiteDotSize;
    internal static ConfigEntry<float> HypnotiaStrength;
    internal static ConfigEntry<float> KaleidoscopeStrength;
    internal static ConfigEntry<float> ThermalThreshold;
    internal static ConfigEntry<float> OldTVIntensity;
    internal static ConfigEntry<float> TerminalGlobal;

    /// <summary>
    /// Every entry goes in the "CameraFilters" section, and the key string is not always the field
    /// name. SimpleAberrationStrength is stored as "SimpleAberration" and FilterCycleHotkey as
    /// "CycleHotkey", which matters when editing or matching a config file by hand.
    /// </summary>
    internal static void BindConfig(ConfigFile cfg)
    {
        ActiveFilter        = cfg.Bind("CameraFilters","ActiveFilter",       CameraFilterMode.None, "Currently active post-process filter.");
        // By default F is the main key and LeftControl is the only modifier, so Ctrl+F cycles the
        // filters.
        FilterCycleHotkey   = cfg.Bind("CameraFilters","CycleHotkey",         new KeyboardShortcut(KeyCode.F, KeyCode.LeftControl), "Cycle through all camera filters.");
        FilterIntensity     = cfg.Bind("CameraFilters","Intensity",           1.0f, "Filter intensity (0–1). Values below 1 switch to pass-through above 0.5.");

        AcidStrength        = cfg.Bind("CameraFilters","AcidStrength",        5f,   "Acid UV deformation strength.");
        DrunkStrength       = cfg.Bind("CameraFilters","DrunkStrength",       2f,   "Drunk blur strength.");
        PsychoStrength      = cfg.Bind("CameraFilters","PsychoStrength",      5f,   "Psycho amplitude.");
        WaveFrequency       = cfg.Bind("CameraFilters","WaveFrequency",       1f,   "Wave distortion frequency.");
        FisheyeStrength     = cfg.Bind("CameraFilters","FisheyeStrength",     0.5f, "Fisheye distortion.");
        LensStrength        = cfg.Bind("CameraFilters","LensStrength",        0.5f, "Lens barrel distortion.");
        DysphStrength       = cfg.Bind("CameraFilters","DysphStrength",       2f,   "Dysphoria warp strength.");
        WiggleAmplitude     = cfg.Bind("CameraFilters","WiggleAmplitude",     0.5f, "Wiggle distortion amplitude.");
        DiploAmplitude      = cfg.Bind("CameraFilters","DiploAmplitude",      0.01f,"Diplopy channel split amplitude.");
        MechDistStrength    = cfg.Bind("CameraFilters","MechDistStrength",    0.5f, "Mechanical distortion strength.");
        RadialBlurStrength  = cfg.Bind("CameraFilters","RadialBlurStrength",  0.3f, "Radial blur zoom strength.");
        SimpleAberrationStrength=cfg.Bind("CameraFilters","SimpleAberration",  0.01f,"Simple chromatic aberration spread.");
        ChromaticStrength   = cfg.Bind("CameraFilters","ChromaticStrength",   0.008f,"Chromatic aberration spread.");
        PendulumSpeed       = cfg.Bind("CameraFilters","PendulumSpeed",       1f,   "Pendulum sway speed.");
        BloomExposure       = cfg.Bind("CameraFilters","BloomExposure",       1f,   "Bloom exposure.");
        GlowIntensity       = cfg.Bind("CameraFilters","GlowIntensity",       1f,   "Glow intensity.");
        VignetteStrength    = cfg.Bind("CameraFilters","VignetteStrength",    1f,   "Vignette darkness.");
        BlackContourStrength= cfg.Bind("CameraFilters","BlackContourStrength",1f,   "Black contour edge strength.");
        PixelSize           = cfg.Bind("CameraFilters","PixelSize",           4f,   "Pixelation block size.");
        LowResX             = cfg.Bind("CameraFilters","LowResX",             320,  "Low resolution X.");
        LowResY             = cfg.Bind("CameraFilters","LowResY",             240,  "Low resolution Y.");
        NoiseIntensity      = cfg.Bind("CameraFilters","NoiseIntensity",      1f,   "Noise grain amount.");
        GlitchIntensity     = cfg.Bind("CameraFilters","GlitchIntensity",     0.5f, "Glitch intensity.");
        ScratchCount        = cfg.Bind("CameraFilters","ScratchCount",        5f,   "Film scratch count.");
        BigNoiseFrequency   = cfg.Bind("CameraFilters","BigNoiseFrequency",  1f,   "Big noise frequency.");
        PosterizationLevels = cfg.Bind("CameraFilters","PosterizationLevels",4f,   "Posterization colour levels.");
        ToonStrength        = cfg.Bind("CameraFilters","ToonStrength",        1f,   "Toon outline strength.");
        GrayscaleRGBColor   = cfg.Bind("CameraFilters","GrayscaleRGBColor",   0,    "GrayscaleRGB channel (0=R,1=G,2=B).");
        GridScaleX          = cfg.Bind("CameraFilters","GridScaleX",          10f,  "Grid horizontal scale.");
        GridScaleY          = cfg.Bind("CameraFilters","GridScaleY",          10f,  "Grid vertical scale.");
        ZebraSize           = cfg.Bind("CameraFilters","ZebraSize",           0.5f, "Zebra stripe size.");
        WhiteDotSize        = cfg.Bind("CameraFilters","WhiteDotSize",        0.5f, "White dot size.");
        HypnotiaStrength    = cfg.Bind("CameraFilters","HypnotiaStrength",    1f,   "Hypnotia spin strength.");
        KaleidoscopeStrength= cfg.Bind("CameraFilters","KaleidoscopeStrength",1f,   "Kaleidoscope segments.");
        ThermalThreshold    = cfg.Bind("CameraFilters","ThermalThreshold",    0.5f, "Thermal vision threshold.");
        OldTVIntensity      = cfg.Bind("CameraFilters","OldTVIntensity",      0.6f, "Old TV brightness noise.");
        TerminalGlobal      = cfg.Bind("CameraFilters","TerminalGlobal",      0.5f, "Terminal global brightness.");
    }

    // Helper: called on hotkey to cycle filters
    internal static void CycleFilter()
    {
        // Enum.GetValues returns one element for each named member, so two names that share a
        // number appear twice in the array.
        var all = (CameraFilterMode[])Enum.GetValues(typeof(CameraFilterMode));
        var selectable = new List<CameraFilterMode>();
        // Deduplication keeps the first name for each integer value. Suppose A and B both equal 3.
        // Without it, IndexOf would find A, the next index would hold B (the same value), and the
        // hotkey would seem to do nothing.
        var seen = new HashSet<int>();
        foreach (var m in all)
        {
            int v = (int)m;
            if (seen.Add(v)) selectable.Add(m);
        }
        // If the stored value is not a named member, such as an integer typed into the config,
        // IndexOf returns -1. Then next becomes 0 and cycling restarts at the first value in
        // GetValues order.
        int current = selectable.IndexOf(ActiveFilter.Value);
        // Modulo wraps from the last entry back to the first. With 3 selectable modes, index 2
        // goes to (2+1)%3 = 0.
        int next    = (current + 1) % selectable.Count;
        ActiveFilter.Value = selectable[next];
        // The null-conditional skips the on-screen message when there is no local player, but the
        // filter has already been changed.
        Player.m_localPlayer?.Message(MessageHud.MessageType.TopLeft, $"Camera filter: {ActiveFilter.Value}");
    }
}

// ── Renderer component attached to the camera ────────────────────────────
public class CameraFilterRenderer : MonoBehaviour
{
    // Maps each mode to its Material
    private readonly Dictionary<CameraFilterMode, Material> _mats = new();
    /// <summary>
    /// Kept so OnDestroy can unload it. The shaders behind every material were loaded from this
    /// bundle.
    /// </summary>
    private AssetBundle _bundle;
    /// <summary>
    /// OnRenderImage uses this as its gate. It is false until LoadFromMemory succeeds and again
    /// after OnDestroy, and while false every frame is copied through unchanged.
    /// </summary>
    private bool        _bundleOk;

    // ── Init ──────────────────────────────────────────────────────────────
    void Awake() => TryLoadBundle();

    /// <summary>
    /// Runs once, from Awake. If the resource is missing or the bundle fails to load, it logs an
    /// error and returns early, leaving _mats empty and _bundleOk false. After a successful load it
    /// registers each mode with R, then applies SetStaticDefaults; that order matters because Set
    /// only touches modes already in _mats.
    /// </summary>
    private void TryLoadBundle()
    {
        var asm = System.Reflection.Assembly.GetExecutingAssembly();
        // The manifest name must match the embedded resource exactly. On a miss, the error lists
        // every embedded resource name so the mismatch can be spotted.
        using var stream = asm.GetManifestResourceStream("CameraSuite.camerasuite_shaders");
        if (stream == null)
        {
            string available = string.Join(", ", asm.GetManifestResourceNames());
            Logger.CreateLogSource("CameraSuite").LogError(
                $"[CameraFilters] Embedded resource 'CameraSuite.camerasuite_shaders' not found. Available: {available}");
            return;
        }
        // The buffer is sized to the stream length because AssetBundle.LoadFromMemory takes the
        // whole bundle as one byte array.
        var data = new byte[stream.Length];
        stream.Read(data, 0, data.Length);
        _bundle = AssetBundle.LoadFromMemory(data);
        if (_bundle == null) { Logger.CreateLogSource("CameraSuite").LogError("[CameraFilters] AssetBundle.LoadFromMemory returned null."); return; }
        // This is set before any shaders are looked up. A bundle that loads but lacks some shaders
        // still enables rendering, and those modes simply have no material.
        _bundleOk = true;

        // Map each mode to its shader name and set up material
        R(CameraFilterMode.Grayscale,             "MyShaders/Grayscale");
        // Each mode gets its own Material even where two share a shader, so a property set on one
        // mode's material never changes another's.
        R(CameraFilterMode.GrayscaleRGB,          "MyShaders/GrayscaleRGB");
        R(CameraFilterMode.Negative,              "MyShaders/Negative");
        R(CameraFilterMode.ColorFilter,           "MyShaders/ColorFilter");
        R(CameraFilterMode.ColorCorrection,       "MyShaders/ColorCorrection");
        // Sepia reuses the ColorFilter shader through a separate Material. The static _color of
        // 3.5 set for Sepia therefore leaves the ColorFilter material untouched. The clone flag
        // only bypasses the already-registered check in R.
        R(CameraFilterMode.Sepia,                 "MyShaders/ColorFilter", clone:true);
        R(CameraFilterMode.DualTone,              "MyShaders/DualTone");
        R(CameraFilterMode.Posterization,         "MyShaders/Posterization");
        R(CameraFilterMode.Toon,                  "MyShaders/Toon");

        R(CameraFilterMode.Acid,                  "MyShaders/Acid");
        R(CameraFilterMode.Drunk,                 "MyShaders/Drunk");
        R(CameraFilterMode.Psycho,                "MyShaders/Psycho");
        R(CameraFilterMode.Wave,                  "MyShaders/Wave");
        R(CameraFilterMode.Fisheye,               "MyShaders/Fisheye");
        R(CameraFilterMode.Lens,                  "MyShaders/Lens");
        R(CameraFilterMode.Dysphoria,             "MyShaders/Dysphoria");
        R(CameraFilterMode.Wiggle,                "MyShaders/Wiggle");
        R(CameraFilterMode.MechanicalDistortion,  "MyShaders/MechanicalDistortion");
        R(CameraFilterMode.NormalMapDistortion,   "MyShaders/NormalMapDistortion");
        R(CameraFilterMode.Diplopy,               "MyShaders/Diplopy");
        R(CameraFilterMode.RadialBlur,            "MyShaders/RadialBlur");
        R(CameraFilterMode.SimpleAberration,      "MyShaders/SimpleAberration");
        R(CameraFilterMode.ChromaticAberration,   "MyShaders/ChromaticAberration");
        R(CameraFilterMode.Pendulum,              "MyShaders/Pendulum");
        R(CameraFilterMode.Bloom,                 "MyShaders/Bloom");
        R(CameraFilterMode.Glow,                  "MyShaders/Glow");
        R(CameraFilterMode.Vignetting,            "MyShaders/Vignetting");
        R(CameraFilterMode.BlackContour,          "MyShaders/BlackContour");
        R(CameraFilterMode.Kino,                  "MyShaders/Kino");

        R(CameraFilterMode.Pixel,                 "MyShaders/Pixel");
        R(CameraFilterMode.LowRes,                "MyShaders/LowRes");
        R(CameraFilterMode.CleanPixel,            "MyShaders/CleanPixel");
        R(CameraFilterMode.Cuby,                  "MyShaders/Cuby");
        R(CameraFilterMode.LCD,                   "MyShaders/LCD");
        R(CameraFilterMode.SSAA,                  "MyShaders/SSAA");

        R(CameraFilterMode.Noise,                 "MyShaders/Noise");
        R(CameraFilterMode.Glitch,                "MyShaders/Glitch");
        R(CameraFilterMode.NoSignal,              "MyShaders/NoSignal");
        R(CameraFilterMode.Scratch,               "MyShaders/Scratch");
        R(CameraFilterMode.BigNoise,              "MyShaders/BigNoise");
        R(CameraFilterMode.Parasite,              "MyShaders/Parasite");

        R(CameraFilterMode.Grid,                  "MyShaders/Grid");
        R(CameraFilterMode.ColoredStripe,         "MyShaders/ColoredStripe");
        R(CameraFilterMode.Zebra,                 "MyShaders/Zebra");
        R(CameraFilterMode.WhiteDot,              "MyShaders/WhiteDot");
        R(CameraFilterMode.Thread,                "MyShaders/Thread");
        R(CameraFilterMode.Silhouette,            "MyShaders/Silhouette");
        R(CameraFilterMode.Pong,                  "MyShaders/Pong");

        R(CameraFilterMode.Rainbow,               "MyShaders/Rainbow");
        R(CameraFilterMode.Carnival,              "MyShaders/Carnival");
        R(CameraFilterMode.Laplacian,             "MyShaders/Laplacian");
        R(CameraFilterMode.NeoLaplacian,          "MyShaders/NeoLaplacian");
        R(CameraFilterMode.Impression,            "MyShaders/Impression");
        
        R(CameraFilterMode.Hypnotia,              "MyShaders/Hypnotia");
        R(CameraFilterMode.Kaleidoscope,          "MyShaders/Kaleidoscope");
        
        R(CameraFilterMode.Ascii,                 "MyShaders/Ascii");
        R(CameraFilterMode.Terminal,              "MyShaders/Terminal");
        R(CameraFilterMode.ThermalVision,         "MyShaders/ThermalVision");
        R(CameraFilterMode.NightVision,           "MyShaders/NightVision");
        R(CameraFilterMode.OldTV,                 "MyShaders/OldTV");

        // Must follow every R call, since Set ignores modes that are not yet in _mats.
        SetStaticDefaults();
        // The count covers only shaders that were actually found. A number below the registered
        // modes matches the "Shader not found" warnings logged above.
        Logger.CreateLogSource("CameraSuite").LogInfo($"[CameraFilters] Bundle loaded — {_mats.Count} filters ready.");
    }

    /// <summary>
    /// Builds the Material for one mode. Without clone, a mode that is already mapped is left as it
    /// is; with clone, the entry is replaced by a new Material. The shader is looked up by the
    /// given name first, then by the asset path derived from it.
    /// </summary>
    private void R(CameraFilterMode mode, string shaderName, bool clone = false)
    {
        if (_mats.ContainsKey(mode) && !clone) return;
        Shader s = null;
        if (_bundle != null)
        {
            s = _bundle.LoadAsset<Shader>(shaderName);
            if (s == null)
            {
                // Fallback path example: "MyShaders/NormalMapDistortion" becomes
                // "assets/shaders/normalmapdistortion.shader", lower-cased with the prefix
                // removed.
                string assetPath = "assets/shaders/" + shaderName.Replace("MyShaders/", "").ToLower() + ".shader";
                s = _bundle.LoadAsset<Shader>(assetPath);
            }
        }
        // A shader found under neither name leaves the mode unmapped. OnRenderImage then copies
        // frames through unchanged for that mode, and Set skips it.
        if (s == null) { Logger.CreateLogSource("CameraSuite").LogWarning($"[CameraFilters] Shader not found: {shaderName}"); return; }
        // HideAndDontSave keeps the material out of the hierarchy and out of automatic
        // unused-asset unloading, so it lives until OnDestroy destroys it explicitly.
        _mats[mode] = new Material(s) { hideFlags = HideFlags.HideAndDontSave };
    }

    /// <summary>
    /// Sets one-time values for properties that UpdateFrameParams mostly does not touch. Several
    /// are replaced by config values on every frame their mode is active: OldTV _intensity,
    /// ThermalVision _threshold, Posterization _levels, the Pixel sizes, BlackContour _contour,
    /// Hypnotia _segment, Kaleidoscope _segments and the three Diplopy amplitudes. Only the
    /// remaining ones persist as set here.
    /// </summary>
    private void SetStaticDefaults()
    {
        Set(CameraFilterMode.Sepia,             "_color",      3.5f);
        Set(CameraFilterMode.ThermalVision,     "_threshold",  0.5f);
        Set(CameraFilterMode.OldTV,             "_contour",    1f);
        Set(CameraFilterMode.OldTV,             "_vignette",   1f);
        Set(CameraFilterMode.OldTV,             "_intensity",  0.6f);
        Set(CameraFilterMode.Terminal,          "_contour",    1f);
        Set(CameraFilterMode.Terminal,          "_vignette",   1f);
        Set(CameraFilterMode.LCD,               "_contour",    1f);
        Set(CameraFilterMode.LCD,               "_vignette",   1f);
        Set(CameraFilterMode.DualTone,          "_volume",     0.5f);
        Set(CameraFilterMode.DualTone,          "_global",     1f);
        Set(CameraFilterMode.DualTone,          "_threshold",  0.5f);
        Set(CameraFilterMode.Posterization,     "_levels",     4f);
        Set(CameraFilterMode.Pixel,             "_pixelSizeX", 4f);
        Set(CameraFilterMode.Pixel,             "_pixelSizeY", 4f);
        Set(CameraFilterMode.SSAA,              "_mode",       1f);
        Set(CameraFilterMode.SSAA,              "_size",       2f);
        Set(CameraFilterMode.Toon,              "_poster",     4f);
        Set(CameraFilterMode.Toon,              "_global",     1f);
        Set(CameraFilterMode.Glow,              "_exposure",   1f);
        Set(CameraFilterMode.Glow,              "_bright",     0.5f);
        Set(CameraFilterMode.Glow,              "_global",     1f);
        Set(CameraFilterMode.Kino,              "_top",        0.1f);
        Set(CameraFilterMode.Kino,              "_bottom",     0.1f);
        Set(CameraFilterMode.Kino,              "_right",      0.1f);
        Set(CameraFilterMode.Kino,              "_left",       0.1f);
        Set(CameraFilterMode.Kino,              "_color",      1f);
        Set(CameraFilterMode.BlackContour,      "_contour",    1f);
        Set(CameraFilterMode.BlackContour,      "_vignette",   0.5f);
        Set(CameraFilterMode.CleanPixel,        "_volume",     0.5f);
        Set(CameraFilterMode.CleanPixel,        "_global",     1f);
        Set(CameraFilterMode.CleanPixel,        "_threshold",  0.5f);
        Set(CameraFilterMode.BigNoise,          "_frequency",  1f);
        Set(CameraFilterMode.BigNoise,          "_contrast",   1f);
        Set(CameraFilterMode.BigNoise,          "_size",       1f);
        Set(CameraFilterMode.BigNoise,          "_dispersal",  0.5f);
        Set(CameraFilterMode.Hypnotia,           "_segment",    6f);
        Set(CameraFilterMode.Kaleidoscope,      "_segments",   6f);
        Set(CameraFilterMode.Carnival,          "_intensityR", 1f);
        Set(CameraFilterMode.Carnival,          "_intensityG", 1f);
        Set(CameraFilterMode.Carnival,          "_intensityB", 1f);
        Set(CameraFilterMode.Impression,        "_tilesX",     20f);
        Set(CameraFilterMode.Impression,        "_tilesY",     20f);
        Set(CameraFilterMode.Impression,        "_threshold",  0.5f);
        Set(CameraFilterMode.NeoLaplacian,      "_amplitude",  1f);
        Set(CameraFilterMode.NeoLaplacian,      "_size",       1f);
        Set(CameraFilterMode.Laplacian,         "_amplitude",  1f);
        Set(CameraFilterMode.Diplopy,           "_amplitudeRed",   0.01f);
        Set(CameraFilterMode.Diplopy,           "_amplitudeGreen", 0.01f);
        Set(CameraFilterMode.Diplopy,           "_amplitudeBlue",  0.01f);
    }

    /// <summary>
    /// Does nothing for a mode without a material, so defaults for shaders missing from the bundle
    /// are silently skipped.
    /// </summary>
    private void Set(CameraFilterMode m, string prop, float val)
    {
        if (_mats.TryGetValue(m, out var mat) && mat != null) mat.SetFloat(prop, val);
    }

    /// <summary>
    /// Materials are destroyed one by one because HideAndDontSave keeps them alive otherwise.
    /// Unload(false) then drops the bundle but leaves the already-loaded shaders in memory. Any
    /// exception from it is swallowed so the fields below are still reset.
    /// </summary>
    void OnDestroy()
    {
        foreach (var m in _mats.Values)
            if (m != null) Destroy(m);
        _mats.Clear();
        try { if (_bundle != null) _bundle.Unload(false); } catch (Exception) { }
        _bundle = null; _bundleOk = false;
    }

    // ── Render ────────────────────────────────────────────────────────────
    void OnRenderImage(RenderTexture src, RenderTexture dst)
    {
        // Read on every frame instead of cached, so CycleFilter or a config edit changes the
        // output on the very next frame.
        var mode = CameraFilters.ActiveFilter.Value;
        // Passes frames through unchanged when the bundle failed to load, the mode is None, or the
        // mode's shader was never found.
        if (!_bundleOk || mode == CameraFilterMode.None ||
            !_mats.TryGetValue(mode, out var mat) || mat == null)
        {
            Graphics.Blit(src, dst); return;
        }

        // Update dynamic uniforms every frame
        UpdateFrameParams(mode, mat);

        // Intensity is only compared against thresholds, never used as a mix weight. For example,
        // 0.7 renders the filter into a temporary texture and copies that filtered image. At 0.3
        // the filter still renders into the temporary texture, but the unfiltered source is copied
        // instead, so the visible effect switches fully on or off at 0.5.
        float intensity = Mathf.Clamp01(CameraFilters.FilterIntensity.Value);
        if (intensity <= 0f)
            Graphics.Blit(src, dst);
        else if (intensity >= 1f)
            Graphics.Blit(src, dst, mat);
        else
        {
            // The temporary texture takes the source descriptor so its size and format match. It
            // is released in the same call so the pool can reuse it on the next frame.
            var tmp = RenderTexture.GetTemporary(src.descriptor);
            Graphics.Blit(src, tmp, mat);
            Graphics.Blit(intensity > 0.5f ? tmp : src, dst);
            RenderTexture.ReleaseTemporary(tmp);
        }
    }

    /// <summary>
    /// Called only for the active mode, immediately before its blit. It writes both config-driven
    /// values and fixed constants on every frame, so anything set on these properties elsewhere is
    /// overwritten. Modes with no case here, such as Grayscale, Negative, Sepia or Ascii, keep only
    /// what SetStaticDefaults and their shaders define.
    /// </summary>
    private void UpdateFrameParams(CameraFilterMode mode, Material mat)
    {
        switch (mode)
        {
            case CameraFilterMode.Acid:
                mat.SetFloat("_strength", CameraFilters.AcidStrength.Value);
                mat.SetFloat("_colorSpeed", 1f); mat.SetFloat("_colorAmplitude", 2f); mat.SetFloat("_speed", 1f);
                break;
            case CameraFilterMode.Drunk:
                mat.SetFloat("_strength", CameraFilters.DrunkStrength.Value);
                mat.SetFloat("_amplitude", 0.5f); mat.SetFloat("_speed", 1f);
                break;
            case CameraFilterMode.Psycho:
                mat.SetFloat("_strength", CameraFilters.PsychoStrength.Value);
                mat.SetFloat("_speed", 1f); mat.SetFloat("_parasite", 0.5f);
                break;
            case CameraFilterMode.Wave:
                mat.SetFloat("_frequencyX", CameraFilters.WaveFrequency.Value);
                mat.SetFloat("_frequencyY", CameraFilters.WaveFrequency.Value);
                // The X and Y amplitudes are fixed with opposite signs. Only the frequency, shared
                // by both axes, comes from config.
                mat.SetFloat("_amplitudeX", 0.5f); mat.SetFloat("_amplitudeY", -0.5f); mat.SetFloat("_speed", 1f);
                break;
            case CameraFilterMode.Fisheye:
                mat.SetFloat("_strength", CameraFilters.FisheyeStrength.Value);
                break;
            case CameraFilterMode.Lens:
                mat.SetFloat("_lens", CameraFilters.LensStrength.Value);
                mat.SetFloat("_cubic", 0.5f);
                break;
            case CameraFilterMode.Dysphoria:
                mat.SetFloat("_strength", CameraFilters.DysphStrength.Value);
                mat.SetFloat("_amplitude", 0.5f); mat.SetFloat("_speed", 1f);
                break;
            case CameraFilterMode.Wiggle:
                mat.SetFloat("_amplitudeX", CameraFilters.WiggleAmplitude.Value);
                mat.SetFloat("_amplitudeY", CameraFilters.WiggleAmplitude.Value);
                mat.SetFloat("_distortionX", 1f); mat.SetFloat("_distortionY", 1f); mat.SetFloat("_speed", 1f);
                break;
            case CameraFilterMode.MechanicalDistortion:
            // Both modes share the MechDistStrength entry and the same fixed speeds, so tuning one
            // also tunes the other.
            case CameraFilterMode.NormalMapDistortion:
                mat.SetFloat("_speedX", 1f); mat.SetFloat("_speedY", 1f);
                mat.SetFloat("_strength", CameraFilters.MechDistStrength.Value);
                break;
            case CameraFilterMode.Diplopy:
                mat.SetFloat("_amplitudeRed",   CameraFilters.DiploAmplitude.Value);
                mat.SetFloat("_amplitudeGreen", CameraFilters.DiploAmplitude.Value);
                mat.SetFloat("_amplitudeBlue",  CameraFilters.DiploAmplitude.Value);
                break;
            case CameraFilterMode.RadialBlur:
                mat.SetFloat("_strength", CameraFilters.RadialBlurStrength.Value);
                // The sample count is fixed at 10 and only the strength is configurable. The blur
                // centre is fixed at the middle of the screen.
                mat.SetInt("_samples", 10);
                mat.SetFloat("_centerX", 0.5f); mat.SetFloat("_centerY", 0.5f);
                break;
            case CameraFilterMode.SimpleAberration:
                mat.SetFloat("_aberration", CameraFilters.SimpleAberrationStrength.Value);
                break;
            case CameraFilterMode.ChromaticAberration:
                mat.SetFloat("_chromaticAberration", CameraFilters.ChromaticStrength.Value);
                mat.SetFloat("_centerX", 0.5f); mat.SetFloat("_centerY", 0.5f);
                break;
            case CameraFilterMode.Pendulum:
                mat.SetFloat("_speed", CameraFilters.PendulumSpeed.Value);
                mat.SetFloat("_aberration", 0.01f);
                break;
            case CameraFilterMode.Bloom:
                mat.SetFloat("_exposure", CameraFilters.BloomExposure.Value);
                break;
            case CameraFilterMode.Glow:
                mat.SetFloat("_intensity", CameraFilters.GlowIntensity.Value);
                break;
            case CameraFilterMode.Vignetting:
                mat.SetFloat("_vignette", CameraFilters.VignetteStrength.Value);
                break;
            case CameraFilterMode.BlackContour:
                mat.SetFloat("_contour", CameraFilters.BlackContourStrength.Value);
                break;
            case CameraFilterMode.Pixel:
                mat.SetFloat("_pixelSizeX", CameraFilters.PixelSize.Value);
                mat.SetFloat("_pixelSizeY", CameraFilters.PixelSize.Value);
                break;
            case CameraFilterMode.LowRes:
                mat.SetInt("_resX", CameraFilters.LowResX.Value);
                mat.SetInt("_resY", CameraFilters.LowResY.Value);
                break;
            case CameraFilterMode.Noise:
                mat.SetFloat("_intensity", CameraFilters.NoiseIntensity.Value);
                break;
            case CameraFilterMode.Glitch:
                mat.SetFloat("_intensity", CameraFilters.GlitchIntensity.Value);
                mat.SetFloat("_aberration", 0.01f);
                break;
            case CameraFilterMode.BigNoise:
                mat.SetFloat("_frequency", CameraFilters.BigNoiseFrequency.Value);
                break;
            case CameraFilterMode.Scratch:
                mat.SetFloat("_count", CameraFilters.ScratchCount.Value);
                mat.SetInt("_ratio", 1);
                break;
            case CameraFilterMode.Posterization:
                mat.SetFloat("_levels", CameraFilters.PosterizationLevels.Value);
                break;
            case CameraFilterMode.Toon:
                mat.SetInt("_size", 2);
                mat.SetFloat("_strength", CameraFilters.ToonStrength.Value);
                break;
            case CameraFilterMode.GrayscaleRGB:
                mat.SetInt("_color", CameraFilters.GrayscaleRGBColor.Value);
                mat.SetFloat("_smoothless", 0.5f);
                break;
            case CameraFilterMode.Grid:
                mat.SetFloat("_gridColor", 0f);
                // The float config values are truncated to int here; for example, a scale of 9.99
                // becomes 9.
                mat.SetInt("_scaleX", (int)CameraFilters.GridScaleX.Value);
                mat.SetInt("_scaleY", (int)CameraFilters.GridScaleY.Value);
                break;
            case CameraFilterMode.Zebra:
            // Each mode reads its own size; both share the same fixed saturation, speed and axis.
            case CameraFilterMode.WhiteDot:
                mat.SetFloat("_size",       mode == CameraFilterMode.WhiteDot ? CameraFilters.WhiteDotSize.Value : CameraFilters.ZebraSize.Value);
                mat.SetFloat("_saturation", 1f);
                mat.SetFloat("_speed",      1f);
                mat.SetInt("_axis",         0);
                break;
            case CameraFilterMode.Hypnotia:
                mat.SetFloat("_segment",  CameraFilters.HypnotiaStrength.Value);
                mat.SetFloat("_strength", 1f);
                mat.SetFloat("_speed",    1f);
                break;
            case CameraFilterMode.Kaleidoscope:
                mat.SetFloat("_segments", CameraFilters.KaleidoscopeStrength.Value);
                mat.SetFloat("_speed",    1f);
                break;
            case CameraFilterMode.ThermalVision:
                // Thermal colour vectors are constants rewritten on every frame. Only the
                // threshold is configurable, and it replaces the 0.5 set in SetStaticDefaults.
                mat.SetVector("_shadow", new Vector4(0.02f, 0.02f, 0.08f, 0f));
                mat.SetVector("_volume", new Vector4(0.85f, 0.25f, 0f, 0f));
                mat.SetVector("_global", new Vector4(1f,    0.95f, 0.8f,0f));
                mat.SetFloat("_threshold", CameraFilters.ThermalThreshold.Value);
                break;
            case CameraFilterMode.OldTV:
                mat.SetFloat("_intensity", CameraFilters.OldTVIntensity.Value);
                break;
            case CameraFilterMode.Terminal:
                mat.SetFloat("_global", CameraFilters.TerminalGlobal.Value);
                mat.SetFloat("_intensity", 0.5f);
                break;
            case CameraFilterMode.LCD:
                mat.SetFloat("_intensity", 0.5f);
                // LCD uses a fixed 320x240 resolution, independent of the LowResX and LowResY
                // entries used by LowRes.
                mat.SetInt("_resX", 320); mat.SetInt("_resY", 240);
                break;
        }
    }

    // ── Hotkey ────────────────────────────────────────────────────────────
    void Update()
    {
        // Gives null when BindConfig has not run yet, so the component can exist before config
        // binding without failing here.
        var hk = CameraFilters.FilterCycleHotkey?.Value;
        if (hk == null) return;
        // GetKeyDown is true only on the frame the key is pressed, so holding the key cycles once,
        // not on every frame.
        if (!Input.GetKeyDown(hk.Value.MainKey)) return;
        // Every listed modifier must be held, but extra held keys are not checked. With the
        // default, Ctrl+Shift+F therefore also cycles.
        foreach (var mod in hk.Value.Modifiers) if (!Input.GetKey(mod)) return;
        // Cycling only changes ActiveFilter. The new mode's material picks up its settings from
        // UpdateFrameParams on the next render.
        CameraFilters.CycleFilter();
    }
}
