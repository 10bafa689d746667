using System;
using BepInEx.Configuration;
using UnityEngine;

namespace Calvavex.CameraSuite;

/// <summary>
/// Two immersion features:
///
/// 1) CINEMATIC MODE — hides the HUD and draws a letterbox (black bars) UI overlay
///    on top of the normal gameplay camera, giving a film-style look.
///    The game camera keeps rendering normally; we just add bars.
///
/// 2) FREE-CAMERA (SPECTATOR) MODE — a second Camera is spawned at the
///    scene root (not parented to the player). WASD/QE flies it around; mouse controls its
///    rotation. The GameCamera component is disabled while free-cam is active.
///    Pressing the hotkey again restores normal gameplay.
///
/// Both are toggled independently and can be active at the same time.
/// </summary>
public static class CinematicAndFreeCamera
{
    // ──────────────────────────────────────────
    // Config bindings (set by Plugin.cs)
    // ──────────────────────────────────────────

    internal static ConfigEntry<bool> CinematicEnable;
    internal static ConfigEntry<KeyboardShortcut> CinematicHotkey;
    /// <summary>
    /// The same value sizes both bars, so 0.25 leaves half the screen visible between them.
    /// </summary>
    internal static ConfigEntry<float> CinematicBarHeight;     // fraction of screen height, e.g. 0.08
    internal static ConfigEntry<bool> CinematicHideHud;
    internal static ConfigEntry<bool> CinematicLockInput;

    internal static ConfigEntry<bool> FreeCamEnable;
    internal static ConfigEntry<KeyboardShortcut> FreeCamHotkey;
    internal static ConfigEntry<float> FreeCamSpeed;
    internal static ConfigEntry<float> FreeCamFastMultiplier;
    internal static ConfigEntry<KeyboardShortcut> FreeCamFastKey;
    internal static ConfigEntry<float> FreeCamSensitivity;

    // ──────────────────────────────────────────
    // State
    // ──────────────────────────────────────────

    public static bool IsCinematicActive { get; private set; }
    public static bool IsFreeCamActive { get; private set; }

    // Letterbox GameObjects (persistent, toggled with SetActive)
    private static GameObject _letterboxTop;
    private static GameObject _letterboxBottom;
    private static Canvas _letterboxCanvas;

    // Free-camera state
    private static Camera _freeCam;
    private static float _yaw;
    private static float _pitch;
    private static bool _hudWasVisible;

    // Free-cam start position — only updated when entering free-cam
    private static Vector3 _freeCamPos;

    // ──────────────────────────────────────────
    // Config bind
    // ──────────────────────────────────────────

    internal static void BindConfig(ConfigFile cfg)
    {
        CinematicEnable = cfg.Bind("CinematicMode", "Enable", true,
            "Enable the cinematic mode feature.");
        CinematicHotkey = cfg.Bind("CinematicMode", "Hotkey", new KeyboardShortcut(KeyCode.C, KeyCode.LeftControl),
            "Toggle cinematic mode (hides HUD, adds letterbox bars).");
        CinematicBarHeight = cfg.Bind("CinematicMode", "BarHeight", 0.08f,
            "Letterbox bar height as fraction of screen height (0.0–0.25).");
        CinematicHideHud = cfg.Bind("CinematicMode", "HideHUD", true,
            "Hide the in-game HUD while in cinematic mode.");
        CinematicLockInput = cfg.Bind("CinematicMode", "LockInput", false,
            "Lock player movement while in cinematic mode.");

        FreeCamEnable = cfg.Bind("FreeCamera", "Enable", true,
            "Enable the free (spectator) camera.");
        FreeCamHotkey = cfg.Bind("FreeCamera", "Hotkey", new KeyboardShortcut(KeyCode.F11),
            "Toggle free camera on/off.");
        FreeCamSpeed = cfg.Bind("FreeCamera", "Speed", 10f,
            "Free camera movement speed (metres/sec).");
        FreeCamFastMultiplier = cfg.Bind("FreeCamera", "FastMultiplier", 4f,
            "Speed multiplier when holding the fast key.");
        FreeCamFastKey = cfg.Bind("FreeCamera", "FastKey", new KeyboardShortcut(KeyCode.LeftShift),
            "Hold to move faster in free camera.");
        FreeCamSensitivity = cfg.Bind("FreeCamera", "Sensitivity", 2.5f,
            "Mouse look sensitivity in free camera mode.");
    }

    // ──────────────────────────────────────────
    // Cinematic mode
    // ──────────────────────────────────────────

    public static void ToggleCinematic()
    {
        if (!CinematicEnable.Value) return;
        IsCinematicActive = !IsCinematicActive;

        if (IsCinematicActive) EnterCinematic();
        else ExitCinematic();

        // The local player may be null (e.g. in the main menu); the null-conditional then skips
        // the message while the toggle still applies.
        Player.m_localPlayer?.Message(MessageHud.MessageType.TopLeft,
            "Cinematic mode " + (IsCinematicActive ? "ON" : "OFF"));
    }

    private static void EnterCinematic()
    {
        // The letterbox is built once and kept; later entries only enable the existing canvas.
        EnsureLetterbox();

        // Show letterbox
        _letterboxCanvas.enabled = true;
        _letterboxTop.SetActive(true);
        _letterboxBottom.SetActive(true);

        // Hide HUD
        if (CinematicHideHud.Value && Hud.instance)
        {
            // Records whether the HUD was showing so that exit doesn't force on a HUD that was
            // already hidden.
            _hudWasVisible = Hud.instance.gameObject.activeSelf;
            Hud.instance.gameObject.SetActive(false);
        }
    }

    private static void ExitCinematic()
    {
        // Exit only disables the canvas; the bars stay active and are hidden along with it.
        if (_letterboxCanvas) _letterboxCanvas.enabled = false;

        // Restore HUD
        if (CinematicHideHud.Value && Hud.instance && _hudWasVisible)
            Hud.instance.gameObject.SetActive(true);
    }

    private static void EnsureLetterbox()
    {
        if (_letterboxCanvas != null) return;

        var canvasGo = new GameObject("CameraSuite_Letterbox");
        // Survives scene loads, so the static reference stays valid and EnsureLetterbox doesn't
        // rebuild the canvas.
        UnityEngine.Object.DontDestroyOnLoad(canvasGo);
        _letterboxCanvas = canvasGo.AddComponent<Canvas>();
        _letterboxCanvas.renderMode = RenderMode.ScreenSpaceOverlay;
        // A high sorting order keeps the bars above other overlay canvases such as the HUD.
        _letterboxCanvas.sortingOrder = 9999;

        _letterboxTop = MakeBar(canvasGo, top: true);
        _letterboxBottom = MakeBar(canvasGo, top: false);
    }

    private static GameObject MakeBar(GameObject parent, bool top)
    {
        var go = new GameObject(top ? "BarTop" : "BarBottom");
        go.transform.SetParent(parent.transform, false);
        var img = go.AddComponent<UnityEngine.UI.Image>();
        img.color = Color.black;

        var rt = go.GetComponent<RectTransform>();
        // Anchors are fractions of the screen: with a height of 0.08 the top bar covers 0.92–1.0
        // and the bottom bar covers 0–0.08.
        rt.anchorMin = new Vector2(0, top ? 1f - CinematicBarHeight.Value : 0f);
        rt.anchorMax = new Vector2(1, top ? 1f : CinematicBarHeight.Value);
        // Zero offsets make the rect fill its anchors exactly, so the bar size comes only from the
        // fraction.
        rt.offsetMin = Vector2.zero;
        rt.offsetMax = Vector2.zero;

        return go;
    }

    // ──────────────────────────────────────────
    // Free-camera
    // ──────────────────────────────────────────

    public static void ToggleFreeCam()
    {
        if (!FreeCamEnable.Value) return;
        // The flag is flipped before EnterFreeCam, so if there is no game camera it stays true
        // with no free camera; FreeCamTick then returns early because _freeCam is null.
        IsFreeCamActive = !IsFreeCamActive;

        if (IsFreeCamActive) EnterFreeCam();
        else ExitFreeCam();

        Player.m_localPlayer?.Message(MessageHud.MessageType.TopLeft,
            "Free camera " + (IsFreeCamActive ? "ON" : "OFF"));
    }

    private static void EnterFreeCam()
    {
        // Disable the game's camera component
        var gameCam = GameCamera.instance;
        if (!gameCam) return;

        var unityCam = gameCam.GetComponent<Camera>();

        // Snapshot current position/rotation
        _freeCamPos = unityCam.transform.position;
        // Euler x comes back in 0–360, so looking up gives about 330 rather than −30; it is
        // brought into −180–180 so that the clamp in FreeCamTick keeps the view.
        _yaw = unityCam.transform.eulerAngles.y;
        _pitch = unityCam.transform.eulerAngles.x;
        if (_pitch > 180f) _pitch -= 360f;

        gameCam.enabled = false;

        // Spin up (or re-enable) the free-cam Camera
        if (_freeCam == null)
        {
            var go = new GameObject("CameraSuite_FreeCam");
            UnityEngine.Object.DontDestroyOnLoad(go);
            _freeCam = go.AddComponent<Camera>();

            // Copy settings from game camera
            _freeCam.fieldOfView  = unityCam.fieldOfView;
            _freeCam.nearClipPlane = unityCam.nearClipPlane;
            _freeCam.farClipPlane  = unityCam.farClipPlane;
            _freeCam.depth         = unityCam.depth + 1; // renders on top
        }

        // Every entry starts from the current game camera view, not from where the free camera was
        // left last time.
        _freeCam.transform.position = _freeCamPos;
        _freeCam.transform.eulerAngles = new Vector3(_pitch, _yaw, 0f);
        _freeCam.enabled = true;

        // Disable game camera rendering
        unityCam.enabled = false;

        // Lock mouse for looking around
        Cursor.lockState = CursorLockMode.Locked;
        Cursor.visible = false;
    }

    private static void ExitFreeCam()
    {
        // Disable free-cam
        if (_freeCam) _freeCam.enabled = false;

        // Restore game camera
        var gameCam = GameCamera.instance;
        if (gameCam)
        {
            gameCam.enabled = true;
            var unityCam = gameCam.GetComponent<Camera>();
            if (unityCam) unityCam.enabled = true;
        }

        // On exit the cursor is always unlocked, whether or not the game had it locked before.
        Cursor.lockState = CursorLockMode.None;
        Cursor.visible = true;
    }

    public static void FreeCamTick()
    {
        if (!IsFreeCamActive || _freeCam == null) return;

        // Mouse look
        float mx = Input.GetAxis("Mouse X") * FreeCamSensitivity.Value;
        float my = Input.GetAxis("Mouse Y") * FreeCamSensitivity.Value;
        _yaw   += mx;
        _pitch -= my;
        // Clamping just short of ±90 avoids flipping over the top, where yaw and roll become
        // ambiguous.
        _pitch  = Mathf.Clamp(_pitch, -89f, 89f);
        _freeCam.transform.rotation = Quaternion.Euler(_pitch, _yaw, 0f);

        // Movement
        float spd = FreeCamSpeed.Value;
        if (IsHeld(FreeCamFastKey.Value)) spd *= FreeCamFastMultiplier.Value;

        Vector3 dir = Vector3.zero;
        if (Input.GetKey(KeyCode.W))  dir += _freeCam.transform.forward;
        if (Input.GetKey(KeyCode.S))  dir -= _freeCam.transform.forward;
        if (Input.GetKey(KeyCode.A))  dir -= _freeCam.transform.right;
        if (Input.GetKey(KeyCode.D))  dir += _freeCam.transform.right;
        if (Input.GetKey(KeyCode.E))  dir += Vector3.up;
        if (Input.GetKey(KeyCode.Q))  dir -= Vector3.up;
        // Normalising keeps diagonal movement at the same speed; a zero vector stays zero, so
        // standing still doesn't move the camera.
        _freeCam.transform.position += dir.normalized * spd * Time.deltaTime;
    }

    /// <summary>
    /// Unlike the hotkey checks this uses GetKey, so the fast key works while held rather than only
    /// on the frame it is pressed.
    /// </summary>
    private static bool IsHeld(KeyboardShortcut ks)
    {
        if (!Input.GetKey(ks.MainKey)) return false;
        foreach (var mod in ks.Modifiers)
            if (!Input.GetKey(mod)) return false;
        return true;
    }
}

/// <summary>Ticks the free-cam and polls hotkeys every frame.</summary>
public class CinematicFreeCamTicker : MonoBehaviour
{
    private void Update()
    {
        // Hotkeys are polled here so they work regardless of which scene/state we're in
        if (CheckShortcut(CinematicAndFreeCamera.CinematicHotkey.Value))
            CinematicAndFreeCamera.ToggleCinematic();

        if (CheckShortcut(CinematicAndFreeCamera.FreeCamHotkey.Value))
            CinematicAndFreeCamera.ToggleFreeCam();

        CinematicAndFreeCamera.FreeCamTick();
    }

    private static bool CheckShortcut(KeyboardShortcut ks)
    {
        // GetKeyDown fires only on the press frame, so holding the key toggles once.
        if (!Input.GetKeyDown(ks.MainKey)) return false;
        foreach (var mod in ks.Modifiers)
            if (!Input.GetKey(mod)) return false;
        return true;
    }
}
