/*
 * Draws an in-game settings panel with Unity's immediate-mode GUI and writes every change straight
 * into config entries owned by Plugin, CameraMotion, Headlight, CameraFilters and
 * CinematicAndFreeCamera. CameraSuiteGUIBehaviour's Update polls the panel, cinematic and
 * free-camera hotkeys and ticks the free camera each frame, and its OnGUI calls DrawGUI only while
 * the panel is open. DrawGUI handles header dragging, then GUI.Window calls DrawWindow, which lays
 * out rows top to bottom by passing a running y through helpers that each return the y just below
 * their row. Turning off a section's enable toggle hides that section's sliders, which changes the
 * content height recorded for the next pass's scroll view.
 */
using System;
using BepInEx.Configuration;
using UnityEngine;

namespace Calvavex.CameraSuite;

/// <summary>
/// Runtime GUI for configuring CameraSuite. Renders as a centered panel.
/// Toggle with the hotkey (default F10).
/// </summary>
public static class CameraSuiteGUI
{
    /// <summary>
    /// Stays null until BindConfig runs, and the behaviour's Update reads it every frame, so
    /// BindConfig must run before that behaviour first updates.
    /// </summary>
    internal static ConfigEntry<KeyboardShortcut> GUIHotkey;

    /// <summary>
    /// Gates both OnGUI and DrawGUI, so nothing is drawn and no drag state changes while the panel
    /// is closed.
    /// </summary>
    public static bool IsOpen { get; private set; }

    /// <summary>
    /// The panel size sets both the window rect and the row widths inside it, while slider and
    /// value columns sit at fixed x positions (215 to 375, then 382 to 450), so a narrower panel
    /// would clip them.
    /// </summary>
    private const float PanelW = 480f;
    private const float PanelH = 680f;

    /// <summary>
    /// Static and never reset by Toggle, so the panel reopens at the last scroll position.
    /// </summary>
    private static Vector2 _scroll = Vector2.zero;
    /// <summary>Height of the content drawn on the last pass; the scroll view reaches all of it.</summary>
    private static float _contentHeight = 1600f;
    /// <summary>
    /// Replaced by a centred rect each time Toggle opens the panel, so a dragged position lasts
    /// only until the panel is closed.
    /// </summary>
    private static Rect _windowRect = new Rect(0f, 0f, PanelW, PanelH);
    /// <summary>
    /// True from a header press until MouseUp, even if the cursor leaves the header mid-drag.
    /// </summary>
    private static bool _dragging;
    private static Vector2 _dragOffset;

    // Cached styles (built lazily, after Unity is initialized)
    private static GUIStyle _headerStyle;
    private static GUIStyle _boxStyle;
    /// <summary>
    /// Set before the styles are built so InitStyles runs its body once per session.
    /// </summary>
    private static bool _stylesInit;

    // ──────────────────────────────────────────
    // Call from Plugin.Awake to bind the hotkey
    // ──────────────────────────────────────────
    internal static void BindConfig(ConfigFile cfg)
    {
        // Default is F10 with no modifiers.
        GUIHotkey = cfg.Bind("GUI", "OpenHotkey", new KeyboardShortcut(KeyCode.F10),
            "Hotkey to open/close the CameraSuite settings GUI.");
    }

    // ──────────────────────────────────────────
    // Call from a MonoBehaviour Update to check hotkey
    // ──────────────────────────────────────────
    public static void Toggle()
    {
        // Toggle() with no arguments is this open/close method; the three-argument Toggle further
        // down is the checkbox helper.
        IsOpen = !IsOpen;
        if (IsOpen)
        {
            // Center the window on open
            _windowRect = new Rect(Screen.width / 2f - PanelW / 2f,
                                   Screen.height / 2f - PanelH / 2f,
                                   PanelW, PanelH);
            // The cursor is freed and shown so the mouse can reach the widgets.
            Cursor.lockState = CursorLockMode.None;
            Cursor.visible = true;
        }
        else
        {
            // Closing always locks and hides the cursor, whatever state it had before the panel
            // opened.
            Cursor.lockState = CursorLockMode.Locked;
            Cursor.visible = false;
        }
    }

    // ──────────────────────────────────────────
    // OnGUI entry point — call from OnGUI() of the MonoBehaviour
    // ──────────────────────────────────────────
    public static void DrawGUI()
    {
        if (!IsOpen) return;
        // GUI.skin can only be read inside OnGUI, which is why the styles are built here on first
        // draw and not in BindConfig.
        InitStyles();

        // Drag: allow dragging the window by its header
        if (Event.current.type == EventType.MouseDown &&
            new Rect(_windowRect.x, _windowRect.y, PanelW, 32f).Contains(Event.current.mousePosition))
        {
            // Only a press on the header above the scroll view starts a drag, so sliders and the
            // scrollbar below it take their own drags.
            _dragging = true;
            // The offset keeps the grab point under the cursor: window at (100, 50) and press at
            // (140, 60) give an offset of (40, 10), so dragging to (300, 200) puts the window at
            // (260, 190).
            _dragOffset = Event.current.mousePosition - new Vector2(_windowRect.x, _windowRect.y);
        }
        if (_dragging)
        {
            if (Event.current.type == EventType.MouseDrag)
                _windowRect.position = Event.current.mousePosition - _dragOffset;
            if (Event.current.type == EventType.MouseUp)
                _dragging = false;
        }

        // The fixed id lets Unity match this window across frames; storing the returned rect keeps
        // the position set by the manual drag code above.
        _windowRect = GUI.Window(9876543, _windowRect, DrawWindow, "");
    }

    // ──────────────────────────────────────────
    private static void DrawWindow(int id)
    {
        // ── Header ──
        GUI.Label(new Rect(10, 6, PanelW - 20f - 30f, 24), "⚙  CameraSuite Settings", _headerStyle);
        // Close button
        if (GUI.Button(new Rect(PanelW - 36f, 4, 28, 24), "✕"))
            Toggle();

        // ── Scrollable content ──
        _scroll = GUI.BeginScrollView(
            new Rect(0, 32, PanelW, PanelH - 36),
            _scroll,
            new Rect(0, 0, PanelW - 20, _contentHeight));

        // Rows are placed in scroll-view content coordinates, starting 8 pixels below the content
        // top.
        float y = 8f;
        // Left margin for the manual buttons and help label drawn outside the helpers.
        const float pad = 10f;

        // ══════════════════════════════════════════
        y = Section(y, "First-Person Modes");
        // Each Toggle call draws a checkbox and writes a changed value straight back into the
        // given config entry.
        y = Toggle(y, "Allow Scroll to Switch Mode",       Plugin.AllowScrollToChangeState);
        y = Toggle(y, "Show Mode Message on Switch",        Plugin.ShowMessageOnSwitch);
        y = Toggle(y, "Show Body When Aiming",              Plugin.ShowBodyWhenAiming);
        y = Toggle(y, "Show Body When Blocking",            Plugin.ShowBodyWhenBlocking);
        y = Toggle(y, "Jaw Fix (Experimental)",             Plugin.JawFix);
        y = Toggle(y, "Melee Aim Fix",                      Plugin.MeleeAimFix);
        y = Toggle(y, "Override FoV",                       Plugin.OverrideFoV);
        // The FoV sliders exist only while the override is on, so switching it off removes two
        // rows and shrinks the recorded content height.
        if (Plugin.OverrideFoV.Value)
        {
            // Integer sliders bounded to 50–150 degrees; values stored outside that range are
            // shown at the slider's end until moved.
            y = SliderInt(y, "FoV Third Person", Plugin.FovThird, 50, 150);
            y = SliderInt(y, "FoV First Person", Plugin.FovFirst, 50, 150);
        }

        // ══════════════════════════════════════════
        y = Section(y, "Orbital Camera");
        y = Toggle(y, "Enable Orbital",                     Plugin.OrbitalEnable);
        if (Plugin.OrbitalEnable.Value)
        {
            // Float sliders store values rounded to three decimals, see Slider.
            y = Slider(y, "Max Zoom Distance",  Plugin.OrbitalMaxDistance, 5f, 200f);
            y = Slider(y, "Orbital FoV",         Plugin.OrbitalFov,       30f, 120f);
        }

        // ══════════════════════════════════════════
        y = Section(y, "Camera Shake");
        y = Toggle(y, "Enable Shake",                       CameraMotion.ShakeEnable);
        if (CameraMotion.ShakeEnable.Value)
        {
            y = Slider(y, "Magnitude",      CameraMotion.ShakeMagnitude, 0.01f, 1.0f);
            y = Slider(y, "Duration (sec)", CameraMotion.ShakeDuration,  0.05f, 2.0f);
            y = Slider(y, "Damping",        CameraMotion.ShakeDamping,   1f,    20f);
        }

        // ══════════════════════════════════════════
        y = Section(y, "Smooth Zoom");
        y = Toggle(y, "Enable Smooth Zoom",                 CameraMotion.SmoothZoomEnable);
        if (CameraMotion.SmoothZoomEnable.Value)
            y = Slider(y, "Zoom Speed", CameraMotion.SmoothZoomSpeed, 0.5f, 20f);

        // ══════════════════════════════════════════
        y = Section(y, "Camera Tilt / Roll");
        y = Toggle(y, "Enable Tilt",                        CameraMotion.TiltEnable);
        if (CameraMotion.TiltEnable.Value)
        {
            y = Slider(y, "Strafe Angle (°)", CameraMotion.TiltMaxAngle, 0f, 15f);
            y = Slider(y, "Slope Angle (°)",  CameraMotion.TiltSlopeMax, 0f, 10f);
            y = Slider(y, "Tilt Smoothing",   CameraMotion.TiltSmoothing, 1f, 20f);
        }

        // ══════════════════════════════════════════
        y = Section(y, "Shoulder Swap");
        y = Toggle(y, "Enable Shoulder Swap",               CameraMotion.ShoulderSwapEnable);
        if (CameraMotion.ShoulderSwapEnable.Value)
            y = Slider(y, "Shoulder Offset (m)", CameraMotion.ShoulderOffset, 0.1f, 1.5f);

        // ══════════════════════════════════════════
        y = Section(y, "Head Bob (First Person)");
        y = Toggle(y, "Enable Head Bob",                    CameraMotion.HeadBobEnable);
        if (CameraMotion.HeadBobEnable.Value)
        {
            y = Slider(y, "Amplitude (m)",      CameraMotion.HeadBobAmplitude, 0.005f, 0.2f);
            y = Slider(y, "Frequency (Hz)",     CameraMotion.HeadBobFrequency, 0.5f, 5f);
            y = Slider(y, "Run Multiplier",     CameraMotion.HeadBobRunMultiplier, 1f, 3f);
        }

        // ══════════════════════════════════════════
        y = Section(y, "Weapon Sway (First Person)");
        y = Toggle(y, "Enable Weapon Sway",                 CameraMotion.WeaponSwayEnable);
        if (CameraMotion.WeaponSwayEnable.Value)
        {
            y = Slider(y, "Amplitude",          CameraMotion.WeaponSwayAmplitude, 0.001f, 0.1f);
            y = Slider(y, "Frequency (Hz)",     CameraMotion.WeaponSwayFrequency, 0.1f, 3f);
        }

        // ══════════════════════════════════════════
        y = Section(y, "Crouch Camera Offset (FP)");
        y = Toggle(y, "Enable Crouch Offset",               CameraMotion.CrouchOffsetEnable);
        if (CameraMotion.CrouchOffsetEnable.Value)
        {
            // The range −1 to 0 only allows lowering the camera while crouched.
            y = Slider(y, "Y Offset (m)",       CameraMotion.CrouchOffsetY, -1f, 0f);
            y = Slider(y, "Smoothing",          CameraMotion.CrouchOffsetSmoothing, 1f, 20f);
        }

        // ══════════════════════════════════════════
        y = Section(y, "Corner Lean (First Person)");
        y = Toggle(y, "Enable Lean",                        CameraMotion.LeanEnable);
        if (CameraMotion.LeanEnable.Value)
        {
            y = Slider(y, "Lean Angle (°)",     CameraMotion.LeanAngle, 0f, 45f);
            y = Slider(y, "Translation (m)",    CameraMotion.LeanTranslation, 0f, 1f);
            y = Slider(y, "Smoothing",          CameraMotion.LeanSmoothing, 1f, 20f);
        }

        // ══════════════════════════════════════════
        y = Section(y, "Headlight");
        y = Toggle(y, "Enable Headlight",                   Headlight.Enable);
        if (Headlight.Enable.Value)
        {
            y = Slider(y, "Intensity",       Headlight.Intensity, 0f, 8f);
            // Height and depth accept negative values, so the light can sit below or behind its
            // anchor.
            y = Slider(y, "Height (m)",      Headlight.Height, -2f, 15f);
            y = Slider(y, "Depth (m)",       Headlight.Depth, -5f, 5f);
            y = Slider(y, "Range (m)",       Headlight.Range, 1f, 100f);
            y = Slider(y, "Color R",         Headlight.ColorRed, 0f, 1f);
            y = Slider(y, "Color G",         Headlight.ColorGreen, 0f, 1f);
            y = Slider(y, "Color B",         Headlight.ColorBlue, 0f, 1f);
        }

        // ══════════════════════════════════════════
        y = Section(y, "Camera Filters");
        // Cycles CameraFilterMode in declaration order instead of offering a slider.
        y = EnumToggle<CameraFilterMode>(y, "Active Filter", CameraFilters.ActiveFilter);
        // Drawn even when the active filter is none of them, since the filter section has no
        // enable toggle.
        y = Slider(y, "Filter Intensity", CameraFilters.FilterIntensity, 0f, 1f);

        // ══════════════════════════════════════════
        y = Section(y, "Cinematic Mode");
        // Only the feature switch, not whether cinematic mode is currently on; IsCinematicActive
        // is shown on the button below.
        y = Toggle(y, "Enable Cinematic Feature",           CinematicAndFreeCamera.CinematicEnable);
        if (CinematicAndFreeCamera.CinematicEnable.Value)
        {
            y = Toggle(y, "Hide HUD",                       CinematicAndFreeCamera.CinematicHideHud);
            y = Toggle(y, "Lock Player Input",              CinematicAndFreeCamera.CinematicLockInput);
            y = Slider(y, "Bar Height",                     CinematicAndFreeCamera.CinematicBarHeight, 0f, 0.25f);
            // Manual ON/OFF button
            bool cinActive = CinematicAndFreeCamera.IsCinematicActive;
            // The label reads IsCinematicActive before the click, so after a click it updates on
            // the next GUI pass.
            if (GUI.Button(new Rect(pad, y, PanelW - 30f, 24f), cinActive ? "▶  EXIT Cinematic Mode" : "▶  ENTER Cinematic Mode"))
                CinematicAndFreeCamera.ToggleCinematic();
            // A 24-pixel button plus a 4-pixel gap.
            y += 28f;
        }

        // ══════════════════════════════════════════
        y = Section(y, "Free Camera");
        y = Toggle(y, "Enable Free Camera Feature",         CinematicAndFreeCamera.FreeCamEnable);
        if (CinematicAndFreeCamera.FreeCamEnable.Value)
        {
            y = Slider(y, "Base Speed (m/s)",   CinematicAndFreeCamera.FreeCamSpeed, 1f, 50f);
            y = Slider(y, "Fast Multiplier",    CinematicAndFreeCamera.FreeCamFastMultiplier, 1.5f, 10f);
            y = Slider(y, "Mouse Sensitivity",  CinematicAndFreeCamera.FreeCamSensitivity, 0.5f, 10f);
            // Manual ON/OFF button
            bool fcActive = CinematicAndFreeCamera.IsFreeCamActive;
            // After entering free camera the panel closes itself through the no-argument Toggle,
            // which locks and hides the cursor for mouse look.
            if (GUI.Button(new Rect(pad, y, PanelW - 30f, 24f), fcActive ? "▶  EXIT Free Camera (W/A/S/D + Q/E)" : "▶  ENTER Free Camera"))
            {
                CinematicAndFreeCamera.ToggleFreeCam();
                // Close GUI when entering free cam so player has full mouse control
                if (CinematicAndFreeCamera.IsFreeCamActive)
                    Toggle();
            }
            // Same 24-pixel button plus gap as the cinematic button.
            y += 28f;
            // Controls help
            GUI.Label(new Rect(pad, y, PanelW - 30f, 40f),
                "Controls: W/A/S/D move, Q/E up/down, hold ShiftLeft for fast,\nmouse to look. Press hotkey or use button above to exit.",
                GUI.skin.label);
            // The two-line help label is 40 pixels tall, plus a 4-pixel gap.
            y += 44f;
        }

        // The next pass scrolls over the height drawn here, so every expanded row can be reached.
        _contentHeight = y;
        // Must pair with the BeginScrollView above, or Unity's GUI layout stack is left
        // unbalanced.
        GUI.EndScrollView();
    }

    // ──────────────────────────────────────────
    // Widget helpers — each returns new y after drawing
    // ──────────────────────────────────────────

    private static float Section(float y, string label)
    {
        // Width leaves room for the vertical scrollbar on the right of the scroll view.
        GUI.Box(new Rect(4, y, PanelW - 24f, 24f), "", _boxStyle);
        GUI.Label(new Rect(8, y + 3f, PanelW - 32f, 18f), "◆ " + label, _headerStyle);
        // Section rows take 28 pixels: a 24-pixel box plus spacing.
        return y + 28f;
    }

    private static float Toggle(float y, string label, ConfigEntry<bool> entry)
    {
        // GUI.Toggle returns the new state.
        bool toggled = GUI.Toggle(new Rect(10, y, PanelW - 30f, 22f), entry.Value, "  " + label);
        // Assigning only on change means the entry is written when the user clicks, not on every
        // GUI pass.
        if (toggled != entry.Value) entry.Value = toggled;
        return y + 24f;
    }

    /// <summary>
    /// Shows a label, a slider and the current value in three fixed columns.
    /// </summary>
    private static float Slider(float y, string label, ConfigEntry<float> entry, float min, float max)
    {
        float pad = 10f;
        GUI.Label(new Rect(pad, y, 200, 18), label);
        float v = GUI.HorizontalSlider(new Rect(215, y + 3, 160, 14), entry.Value, min, max);
        // Rounds to three decimals: 0.123456 becomes 123.456, then 123, then 0.123.
        v = Mathf.Round(v * 1000f) / 1000f;
        GUI.Label(new Rect(382, y, 68, 18), v.ToString("F3"));
        // The approximate comparison stops float noise from rewriting an unchanged value on every
        // pass.
        if (!Mathf.Approximately(v, entry.Value)) entry.Value = v;
        return y + 22f;
    }

    private static float SliderInt(float y, string label, ConfigEntry<int> entry, int min, int max)
    {
        float pad = 10f;
        GUI.Label(new Rect(pad, y, 200, 18), label);
        // The slider runs on floats and is rounded to the nearest integer, so a raw 87.6 is stored
        // as 88.
        float raw = GUI.HorizontalSlider(new Rect(215, y + 3, 160, 14), entry.Value, min, max);
        int v = Mathf.RoundToInt(raw);
        GUI.Label(new Rect(382, y, 68, 18), v.ToString());
        if (v != entry.Value) entry.Value = v;
        return y + 22f;
    }

    /// <summary>
    /// Left and right buttons step through the enum's values and wrap at both ends.
    /// </summary>
    private static float EnumToggle<T>(float y, string label, ConfigEntry<T> entry) where T : Enum
    {
        // Values come back in ascending underlying-value order.
        var values = (T[])Enum.GetValues(typeof(T));
        // A value not among the defined members gives −1; with four members ◀ then moves to index
        // 2 and ▶ to index 0.
        int idx = Array.IndexOf(values, entry.Value);
        float pad = 10f;
        GUI.Label(new Rect(pad, y, 200, 18), label);
        GUI.Label(new Rect(215, y, 160, 18), entry.Value.ToString());
        if (GUI.Button(new Rect(382, y, 40, 20), "◀"))
        {
            // Adding Length before the modulo keeps the index non-negative: index 0 of 4 goes to
            // 3.
            idx = (idx - 1 + values.Length) % values.Length;
            entry.Value = values[idx];
        }
        if (GUI.Button(new Rect(426, y, 40, 20), "▶"))
        {
            // Stepping past the last member wraps to the first.
            idx = (idx + 1) % values.Length;
            entry.Value = values[idx];
        }
        return y + 24f;
    }

    // ──────────────────────────────────────────
    // Styles
    // ──────────────────────────────────────────

    private static void InitStyles()
    {
        if (_stylesInit) return;
        _stylesInit = true;

        // Copies the skin's label style and changes only weight and colour.
        _headerStyle = new GUIStyle(GUI.skin.label)
        {
            fontStyle = FontStyle.Bold,
            normal = { textColor = new Color(0.9f, 0.85f, 0.6f) }
        };

        // The box background is a single tinted pixel that Unity stretches across the box.
        _boxStyle = new GUIStyle(GUI.skin.box)
        {
            normal = { background = MakeTex(1, 1, new Color(0.15f, 0.15f, 0.2f, 0.85f)) }
        };
    }

    private static Texture2D MakeTex(int w, int h, Color col)
    {
        // Only pixel (0, 0) is set, so only a 1 by 1 texture, as used above, is filled entirely
        // with the colour.
        Texture2D t = new Texture2D(w, h);
        t.SetPixel(0, 0, col);
        t.Apply();
        return t;
    }
}

/// <summary>MonoBehaviour that drives the GUI and hotkeys each frame.</summary>
public class CameraSuiteGUIBehaviour : MonoBehaviour
{
    /// <summary>
    /// Config values are read each frame, so hotkey changes made in the config take effect without
    /// a restart.
    /// </summary>
    private void Update()
    {
        var keys = CameraSuiteGUI.GUIHotkey.Value;
        // GetKeyDown fires only on the frame the main key goes down, while modifiers are checked
        // with GetKey as held keys.
        if (Input.GetKeyDown(keys.MainKey))
        {
            bool validModifiers = true;
            foreach (var mod in keys.Modifiers)
                if (!Input.GetKey(mod)) { validModifiers = false; break; }
            // Extra held keys are not rejected, so with the default F10, Ctrl+F10 also opens the
            // panel.
            if (validModifiers) CameraSuiteGUI.Toggle();
        }

        // Cinematic hotkey
        {
            // Same press-plus-held-modifiers check as the panel hotkey, here for the cinematic
            // shortcut.
            var csKeys = CinematicAndFreeCamera.CinematicHotkey.Value;
            if (Input.GetKeyDown(csKeys.MainKey))
            {
                bool validCs = true;
                foreach (var mod in csKeys.Modifiers)
                    if (!Input.GetKey(mod)) { validCs = false; break; }
                if (validCs) CinematicAndFreeCamera.ToggleCinematic();
            }
        }

        // Free-cam hotkey
        {
            // Same check for the free-camera shortcut.
            var fcKeys = CinematicAndFreeCamera.FreeCamHotkey.Value;
            if (Input.GetKeyDown(fcKeys.MainKey))
            {
                bool validFc = true;
                foreach (var mod in fcKeys.Modifiers)
                    if (!Input.GetKey(mod)) { validFc = false; break; }
                if (validFc) CinematicAndFreeCamera.ToggleFreeCam();
            }
        }

        // Ticking after the hotkeys means the frame that turns free camera on already applies
        // mouse look and movement.
        CinematicAndFreeCamera.FreeCamTick();
    }

    /// <summary>
    /// Unity calls OnGUI once or more per frame, once per GUI event, so DrawGUI also runs for input
    /// events, which the drag code depends on.
    /// </summary>
    private void OnGUI()
    {
        if (!CameraSuiteGUI.IsOpen) return;
        CameraSuiteGUI.DrawGUI();
    }
}
