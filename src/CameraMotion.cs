/*
 * Layers camera effects on top of the game camera: hit shake, smoothed scroll zoom, third-person
 * strafe and slope roll, a third-person shoulder toggle, and first-person head bob, crouch
 * lowering, corner lean and weapon sway. BindConfig must run before any tick or TriggerShake,
 * because every method reads config entries that start out null. Tick takes the camera position
 * and rotation by reference and passes them through the sub-ticks in a fixed order, each adding
 * its own offset on top of the previous ones. The shoulder toggle and weapon sway are separate
 * entry points. All effect state lives in static fields, so the process holds a single set of it.
 */
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace Calvavex.CameraSuite;

public static class CameraMotion
{
    internal static ConfigEntry<bool> ShakeEnable = null;
    internal static ConfigEntry<float> ShakeMagnitude = null;
    internal static ConfigEntry<float> ShakeDuration = null;
    internal static ConfigEntry<float> ShakeDamping = null;
    internal static ConfigEntry<bool> SmoothZoomEnable = null;
    internal static ConfigEntry<float> SmoothZoomSpeed = null;
    internal static ConfigEntry<bool> TiltEnable = null;
    internal static ConfigEntry<float> TiltMaxAngle = null;
    internal static ConfigEntry<float> TiltSlopeMax = null;
    internal static ConfigEntry<float> TiltSmoothing = null;
    internal static ConfigEntry<bool> ShoulderSwapEnable = null;
    internal static ConfigEntry<KeyboardShortcut> ShoulderSwapHotkey = null;
    internal static ConfigEntry<float> ShoulderOffset = null;
    internal static ConfigEntry<bool> HeadBobEnable = null;
    internal static ConfigEntry<float> HeadBobAmplitude = null;
    internal static ConfigEntry<float> HeadBobFrequency = null;
    internal static ConfigEntry<float> HeadBobRunMultiplier = null;
    internal static ConfigEntry<bool> WeaponSwayEnable = null;
    internal static ConfigEntry<float> WeaponSwayAmplitude = null;
    internal static ConfigEntry<float> WeaponSwayFrequency = null;
    internal static ConfigEntry<bool> CrouchOffsetEnable = null;
    internal static ConfigEntry<float> CrouchOffsetY = null;
    internal static ConfigEntry<float> CrouchOffsetSmoothing = null;
    internal static ConfigEntry<bool> LeanEnable = null;
    internal static ConfigEntry<KeyboardShortcut> LeanLeftHotkey = null;
    internal static ConfigEntry<KeyboardShortcut> LeanRightHotkey = null;
    internal static ConfigEntry<float> LeanAngle = null;
    internal static ConfigEntry<float> LeanTranslation = null;
    internal static ConfigEntry<float> LeanSmoothing = null;
    // ------------------------------------------------------------------
    // State
    // ------------------------------------------------------------------

    // Shake
    private static float _shakeTime;
    /// <summary>
    /// Peak offset of the running shake, set by TriggerShake and scaled down each frame by
    /// TickShake as _shakeTime runs out.
    /// </summary>
    private static float _shakeMag;
    /// <summary>
    /// Rebuilt on every shaking frame, so it holds only the latest random offset.
    /// </summary>
    private static Vector3 _shakeOffset;

    // Zoom
    private static float _currentZoom;

    // Tilt
    private static float _currentTiltAngle;

    // Lean
    private static float _currentLeanAngle;
    /// <summary>
    /// Both lean values are eased toward their targets every frame, so releasing a lean key glides
    /// back instead of snapping.
    /// </summary>
    private static float _currentLeanTranslation;

    // Head bob
    private static float _bobTimer;
    /// <summary>
    /// Kept between frames so that when movement stops the bob can ease back to zero from where it
    /// was.
    /// </summary>
    private static float _bobOffset;

    // Weapon sway
    private static float _swayTimer;
    /// <summary>
    /// The sway offset last added to a hand, and the hand it was added to; TickWeaponSway uses them
    /// to apply only the per-frame difference.
    /// </summary>
    private static Vector3 _swayOffset;
    private static Transform _swayHand;

    // Crouch offset
    private static float _crouchBlend;

    // Shoulder swap
    private static bool _swappedShoulder;

    // ------------------------------------------------------------------
    // Config binding
    // ------------------------------------------------------------------

    /// <summary>Bind camera motion config entries.</summary>
    internal static void BindConfig(ConfigFile cfg)
    {
        // Each entry is keyed by its section and key name, so renaming either one starts a fresh
        // entry with the default value.
        ShakeEnable      = cfg.Bind("CameraShake", "Enable", true,       "Shake camera when taking damage or being near explosions.");
        ShakeMagnitude   = cfg.Bind("CameraShake", "Magnitude",  0.15f,  "Peak shake offset in metres.");
        ShakeDuration    = cfg.Bind("CameraShake", "Duration",   0.35f,  "How long a shake lasts (seconds).");
        ShakeDamping     = cfg.Bind("CameraShake", "Damping",    8f,     "How quickly the shake decays (higher = faster).");

        SmoothZoomEnable = cfg.Bind("SmoothZoom",  "Enable",     true,    "Lerp zoom distance instead of snapping.");
        SmoothZoomSpeed  = cfg.Bind("SmoothZoom",  "Speed",      6f,      "Zoom lerp speed (higher = snappier).");

        TiltEnable       = cfg.Bind("CameraTilt",  "Enable",     true,    "Roll camera slightly when strafing or on slopes.");
        TiltMaxAngle     = cfg.Bind("CameraTilt",  "StrafeAngle",3f,      "Max roll angle (degrees) when strafing.");
        // TickTilt scales this so the full value is reached on a 45 degree slope; steeper ground
        // exceeds it, since nothing clamps the result.
        TiltSlopeMax     = cfg.Bind("CameraTilt",  "SlopeAngle", 2f,      "Additional roll angle from terrain slope.");
        TiltSmoothing    = cfg.Bind("CameraTilt",  "Smoothing",  5f,      "Tilt lerp speed.");

        ShoulderSwapEnable  = cfg.Bind("ShoulderSwap", "Enable",    true, "Allow toggling the third-person camera shoulder side.");
        ShoulderSwapHotkey  = cfg.Bind("ShoulderSwap", "Hotkey",    new KeyboardShortcut(KeyCode.V), "Hotkey to swap camera to opposite shoulder.");
        ShoulderOffset      = cfg.Bind("ShoulderSwap", "Offset",    0.45f,"Horizontal offset from centre when swapped (metres).");

        HeadBobEnable        = cfg.Bind("HeadBob",    "Enable",       true,  "Subtle vertical bob while walking/running in FP.");
        HeadBobAmplitude     = cfg.Bind("HeadBob",    "Amplitude",    0.05f, "Bob height in metres.");
        HeadBobFrequency     = cfg.Bind("HeadBob",    "Frequency",    1.8f,  "Bob cycles per second at walking speed.");
        HeadBobRunMultiplier = cfg.Bind("HeadBob",    "RunMultiplier",1.6f,  "Frequency multiplier when sprinting.");

        WeaponSwayEnable     = cfg.Bind("WeaponSway", "Enable",       true,  "Idle weapon sway in first person.");
        WeaponSwayAmplitude  = cfg.Bind("WeaponSway", "Amplitude",    0.02f, "Sway magnitude.");
        WeaponSwayFrequency  = cfg.Bind("WeaponSway", "Frequency",    0.6f,  "Sway cycles per second.");

        CrouchOffsetEnable   = cfg.Bind("CrouchOffset", "Enable",     true,  "Lower camera when crouching in FP.");
        CrouchOffsetY        = cfg.Bind("CrouchOffset", "OffsetY",    -0.35f,"Camera Y delta when crouching (metres, negative = lower).");
        CrouchOffsetSmoothing= cfg.Bind("CrouchOffset", "Smoothing",  8f,    "Lerp speed for crouch transition.");

        LeanEnable           = cfg.Bind("CornerLean", "Enable",       true,  "Hold a key to lean the camera left/right in FP (peek around corners).");
        // A shortcut with a modifier needs both keys: IsHeld reports true only while Q and LeftAlt
        // are both down.
        LeanLeftHotkey       = cfg.Bind("CornerLean", "LeanLeftHotkey",  new KeyboardShortcut(KeyCode.Q, KeyCode.LeftAlt), "Hold to lean left.");
        LeanRightHotkey      = cfg.Bind("CornerLean", "LeanRightHotkey", new KeyboardShortcut(KeyCode.E, KeyCode.LeftAlt), "Hold to lean right.");
        LeanAngle            = cfg.Bind("CornerLean", "LeanAngle",   20f,   "Roll angle while leaning (degrees).");
        LeanTranslation      = cfg.Bind("CornerLean", "LeanTranslation", 0.4f, "Horizontal offset while leaning (metres).");
        LeanSmoothing        = cfg.Bind("CornerLean", "Smoothing",   8f,    "Lean lerp speed.");
    }

    // ------------------------------------------------------------------
    // Public API
    // ------------------------------------------------------------------

    /// <summary>Trigger a camera shake. Call from hit processing, explosions, etc.</summary>
    public static void TriggerShake(float magnitude = -1f, float duration = -1f)
    {
        // When shake is disabled the request is dropped without touching state, so a shake already
        // running plays out.
        if (!ShakeEnable.Value) return;
        // A negative argument selects the config default: TriggerShake() gives 0.15 m for 0.35 s,
        // and TriggerShake(0.3f) gives 0.3 m for the default duration. A duration of zero makes
        // TickShake return at once.
        _shakeMag  = magnitude < 0f ? ShakeMagnitude.Value : magnitude;
        _shakeTime = duration  < 0f ? ShakeDuration.Value  : duration;
    }

    // ------------------------------------------------------------------
    // Core update
    // ------------------------------------------------------------------

    public static void Tick(GameCamera cam, ref Vector3 pos, ref Quaternion rot, float dt)
    {
        // May be null before the local player exists; each sub-tick that uses it checks for that.
        var player = Player.m_localPlayer;
        bool isFP = !IsThirdPerson();

        // Zoom runs in both camera modes; the other effects are limited to one mode.
        TickSmoothZoom(cam, dt);
        // The order matters. Tilt rolls rot before the shake, so the shake offset follows the
        // tilted axes. Lean comes after the shake, so its sideways shift uses the rotation that
        // already includes the shake.
        if (TiltEnable.Value && !isFP) TickTilt(player, ref rot, dt);
        TickShake(ref pos, ref rot, dt);
        if (LeanEnable.Value && isFP)   TickLean(ref pos, ref rot, dt);
        // Bob and crouch add to world Y directly, so the rotations applied above do not redirect
        // them.
        if (HeadBobEnable.Value && isFP) TickHeadBob(player, ref pos, dt);
        if (CrouchOffsetEnable.Value && isFP) TickCrouchOffset(player, ref pos, dt);
    }

    public static void TickShoulderSwap(GameCamera cam)
    {
        if (!ShoulderSwapEnable.Value) return;
        if (IsThirdPerson()) return;
    }

    // Third-person shoulder swap
    public static void TickShoulderSwap3P(GameCamera cam, ref Vector3 pos)
    {
        if (!ShoulderSwapEnable.Value) return;
        if (!IsThirdPerson()) return;

        var ks = ShoulderSwapHotkey.Value;
        // GetKeyDown fires only on the frame the main key goes down, so holding it toggles once;
        // the modifiers must already be held at that moment.
        if (Input.GetKeyDown(ks.MainKey))
        {
            bool mod = true;
            foreach (var m in ks.Modifiers)
                if (!Input.GetKey(m)) { mod = false; break; }
            if (!mod) return;
            // Flipped on each accepted press, while the new offset below is derived from the
            // camera's own offset.
            _swappedShoulder = !_swappedShoulder;
            float x = cam.m_3rdOffset.x;
            // The new side is chosen once per press from the current offset's sign, moving the
            // camera to the opposite shoulder at the configured distance, where it stays until
            // the next press.
            float newX = x >= 0 ? -ShoulderOffset.Value : ShoulderOffset.Value;
            // With Offset 0.45 a centred camera (x 0) goes to -0.45 and the next press moves it to
            // 0.45. Y and Z are kept.
            cam.m_3rdOffset = new Vector3(newX, cam.m_3rdOffset.y, cam.m_3rdOffset.z);
        }
    }

    // ------------------------------------------------------------------
    // Sub-ticks
    // ------------------------------------------------------------------

    private static bool IsThirdPerson() => Plugin.CurrentMode == FirstPersonModes.ThirdPerson;

    // Suppress game zoom splat while we own the distance
    private static float _smoothZoomTarget = -1f;

    /// <summary>
    /// Keeps its own target distance and each frame pulls the game's distance field a fraction of
    /// the way toward it. The target stays at -1 until the first scroll, and until then nothing is
    /// written. Once set, it keeps steering the distance from then on.
    /// </summary>
    private static void TickSmoothZoom(GameCamera cam, float dt)
    {
        if (!SmoothZoomEnable.Value) return;

        float scroll = Input.GetAxis("Mouse ScrollWheel");
        // The 0.001 dead zone ignores axis noise, and CanScrollZoom blocks zoom while a menu or
        // build mode owns the wheel.
        if (Mathf.Abs(scroll) > 0.001f && CanScrollZoom())
        {
            // Game adds/subtracts 5 per scroll tick; mirror that to our target
            if (_smoothZoomTarget < 0f)
                _smoothZoomTarget = Plugin.GameCameraDistanceField != null
                    ? (float)Plugin.GameCameraDistanceField.GetValue(cam)
                    : cam.m_minDistance;
            // A scroll of +0.1 lowers the target by 0.5, zooming in. The clamp keeps it between
            // the camera's minimum and the plugin's orbital maximum.
            _smoothZoomTarget -= scroll * 5f;
            _smoothZoomTarget  = Mathf.Clamp(_smoothZoomTarget, cam.m_minDistance, Plugin.OrbitalMaxDistance.Value);
        }

        // Without the reflected field the target can still change, but it is never applied.
        if (_smoothZoomTarget >= 0f && Plugin.GameCameraDistanceField != null)
        {
            _currentZoom = (float)Plugin.GameCameraDistanceField.GetValue(cam);
            // The factor is dt times speed; at 60 fps and speed 6 that closes 10% of the gap per
            // frame. Mathf.Lerp clamps a factor above 1, so very long frames snap to the target.
            float lerped = Mathf.Lerp(_currentZoom, _smoothZoomTarget, dt * SmoothZoomSpeed.Value);
            Plugin.GameCameraDistanceField.SetValue(cam, lerped);
        }
    }

    /// <summary>
    /// Zoom is refused with no player, in placement mode, with the map open or at a crafting
    /// station. Otherwise it depends on the inventory animator's "visible" flag, and is allowed
    /// when that animator cannot be read.
    /// </summary>
    private static bool CanScrollZoom()
    {
        var player = Player.m_localPlayer;
        if (!player) return false;
        if (player.InPlaceMode() || Minimap.IsOpen() || player.GetCurrentCraftingStation() != null) return false;
        if (!InventoryGui.instance) return true;
        var animator = Plugin.InventoryGuiAnimatorField?.GetValue(InventoryGui.instance) as Animator;
        return animator == null || !animator.GetBool("visible");
    }

    private static void TickTilt(Player player, ref Quaternion rot, float dt)
    {
        // Strafe lean
        float hInput = Input.GetAxis("Horizontal");
        // The axis runs from -1 to 1; holding right fully with StrafeAngle 3 targets -3 degrees.
        float targetAngle = -hInput * TiltMaxAngle.Value;

        // Downhill/uphill slope tilt
        if (player)
        {
            var normal = Vector3.up;
            // The ray starts 0.1 m above the player's position and reaches 2 m down; with no hit
            // the normal stays up and the slope adds nothing.
            if (Physics.Raycast(player.transform.position + Vector3.up * 0.1f, Vector3.down, out var groundHit, 2f))
                normal = groundHit.normal;

            // Gives the angle between up and the ground normal, signed by which way the normal
            // turns about the player's forward axis.
            float slope = Vector3.SignedAngle(Vector3.up, normal, player.transform.forward);
            // A 20 degree slope with SlopeAngle 2 adds 20 * 2 / 45, about 0.89 degrees.
            targetAngle += slope * (TiltSlopeMax.Value / 45f); 
        }

        // This is exponential smoothing: each frame covers dt times Smoothing of the remaining gap
        // toward the target.
        _currentTiltAngle = Mathf.Lerp(_currentTiltAngle, targetAngle, dt * TiltSmoothing.Value);

        // Apply roll around the camera's local Z axis
        rot = rot * Quaternion.Euler(0f, 0f, _currentTiltAngle);
    }

    private static void TickShake(ref Vector3 pos, ref Quaternion rot, float dt)
    {
        // No shake is pending once the timer reaches zero or below.
        if (_shakeTime <= 0f) return;

        _shakeTime -= dt;
        // With the default duration, decay runs from 1 to 0. At 0.15 m halfway through, decay is
        // 0.5 and damp is 0.15 * 0.25 = 0.0375.
        float decay = _shakeTime / ShakeDuration.Value;
        float damp  = _shakeMag * decay * decay; // quadratic ease-out

        // A fresh random offset each frame, with vertical movement at 60% of horizontal and none
        // along the view axis.
        _shakeOffset = new Vector3(
            (Random.value * 2f - 1f) * damp,
            (Random.value * 2f - 1f) * damp * 0.6f,
            0f
        );
        // Rotated into camera space so the jitter is sideways and up relative to the view.
        pos  += rot * _shakeOffset;

        // Also add a tiny rotational shake for impact feel
        float rotMag = damp * 2f;
        rot *= Quaternion.Euler(
            (Random.value * 2f - 1f) * rotMag,
            (Random.value * 2f - 1f) * rotMag,
            (Random.value * 2f - 1f) * rotMag);
    }

    private static void TickLean(ref Vector3 pos, ref Quaternion rot, float dt)
    {
        bool leanLeft  = IsHeld(LeanLeftHotkey.Value);
        bool leanRight = IsHeld(LeanRightHotkey.Value);

        float targetAngle = 0f, targetTranslation = 0f;
        // If both keys or neither are held, the targets stay zero and the camera eases back to
        // centre.
        if (leanLeft  && !leanRight) { targetAngle = -LeanAngle.Value;  targetTranslation = -LeanTranslation.Value; }
        if (leanRight && !leanLeft)  { targetAngle =  LeanAngle.Value;  targetTranslation =  LeanTranslation.Value; }

        float spd = LeanSmoothing.Value * dt;
        _currentLeanAngle       = Mathf.Lerp(_currentLeanAngle, targetAngle, spd);
        _currentLeanTranslation = Mathf.Lerp(_currentLeanTranslation, targetTranslation, spd);

        rot = rot * Quaternion.Euler(0f, 0f, _currentLeanAngle);
        // Translating after the roll moves the camera along its rolled right axis.
        pos = pos + rot * new Vector3(_currentLeanTranslation, 0f, 0f);
    }

    private static void TickHeadBob(Player player, ref Vector3 pos, float dt)
    {
        if (!player) return;

        var vel = player.GetVelocity();
        // Below 0.5 m/s the player counts as standing, so small drift does not bob.
        bool moving = vel.magnitude > 0.5f;
        bool running = player.IsRunning();

        if (moving)
        {
            float freq = HeadBobFrequency.Value * (running ? HeadBobRunMultiplier.Value : 1f);
            // The timer is in radians. Walking at 1.8 Hz advances about 11.3 rad/s, and sprinting
            // with multiplier 1.6 gives 2.88 Hz.
            _bobTimer += dt * freq * Mathf.PI * 2f;
            _bobOffset = Mathf.Sin(_bobTimer) * HeadBobAmplitude.Value;
        }
        else
        {
            // Resetting the timer makes the next walk start from sin(0) = 0. The leftover offset
            // decays at a fixed rate of 8 instead of the configured speed.
            _bobTimer  = 0f;
            _bobOffset = Mathf.Lerp(_bobOffset, 0f, dt * 8f);
        }

        pos.y += _bobOffset;
    }

    private static void TickCrouchOffset(Player player, ref Vector3 pos, float dt)
    {
        if (!player) return;
        bool crouching = player.IsCrouching();
        float target = crouching ? 1f : 0f;
        // Blend eases between 0 and 1, so fully crouched with OffsetY -0.35 lowers the camera by
        // 0.35 m.
        _crouchBlend = Mathf.Lerp(_crouchBlend, target, dt * CrouchOffsetSmoothing.Value);
        pos.y += _crouchBlend * CrouchOffsetY.Value;
    }

    private static bool IsHeld(KeyboardShortcut ks)
    {
        // True only while the main key and every listed modifier are held; other keys being down
        // does not matter.
        if (!Input.GetKey(ks.MainKey)) return false;
        foreach (var m in ks.Modifiers)
            if (!Input.GetKey(m)) return false;
        return true;
    }

    // ------------------------------------------------------------------
    // Weapon sway (applied in FP mode)
    // ------------------------------------------------------------------
    public static void TickWeaponSway(Player player, float dt)
    {
        if (!WeaponSwayEnable.Value) return;
        if (IsThirdPerson()) return;
        if (!player) return;

        // The timer grows without reset; the horizontal sine completes one cycle per 1/Frequency
        // seconds.
        _swayTimer += dt * WeaponSwayFrequency.Value * Mathf.PI * 2f;
        float swayX = Mathf.Sin(_swayTimer) * WeaponSwayAmplitude.Value;
        // Vertical sway runs at half the horizontal frequency, tracing a figure-eight-like path.
        float swayY = Mathf.Sin(_swayTimer * 0.5f) * WeaponSwayAmplitude.Value;
        Vector3 previous = _swayOffset;
        _swayOffset = new Vector3(swayX, swayY, 0f);

        // The hand transform is looked up through reflection on every call; it is null if the
        // field is missing or the player has no right item transform.
        var rightHand = (Transform)AccessTools.Field(typeof(Player), "m_rightItemTransform")?.GetValue(player);
        // Only the change since the last frame is added, so the hand stays within the sway's
        // amplitude of its rest pose; a new player's hand starts from that pose.
        if (rightHand)
            rightHand.localPosition += _swayOffset - (rightHand == _swayHand ? previous : Vector3.zero);
        // Remembered so the next frame knows whether the previous offset was applied to this same
        // hand.
        _swayHand = rightHand;
    }
}
