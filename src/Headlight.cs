/*
 * Runs a point light that follows the player's head, driven by BepInEx config entries and hotkeys.
 * BindConfig must run before Tick, because Tick reads the entries it creates. Each Tick either
 * destroys the light when it is disabled, or creates it if needed, moves it to the head and
 * handles at most one hotkey press. Colour and range edits reach the live light through change
 * handlers. Height and depth are read again every frame, while intensity and the on/off state live
 * only on the Light component.
 */
using BepInEx.Configuration;
using UnityEngine;

namespace Calvavex.CameraSuite
{
    public static class Headlight
    {
        /// <summary>Child GameObject parked under the head's parent.</summary>
        private static GameObject _lightObj;
        /// <summary>
        /// Set and cleared together with _lightObj, so whenever _lightObj is non-null this holds
        /// its Light.
        /// </summary>
        private static Light      _light;

        /*── Config entries (internal so Plugin.cs can call BindConfig) ──*/
        internal static ConfigEntry<bool>            Enable;
        internal static ConfigEntry<KeyboardShortcut> ToggleHotkey;
        internal static ConfigEntry<float>           Intensity;
        internal static ConfigEntry<float>           IntensityDelta;
        internal static ConfigEntry<KeyboardShortcut> IntensityUpHotkey;
        internal static ConfigEntry<KeyboardShortcut> IntensityDownHotkey;
        internal static ConfigEntry<float>           Height;
        internal static ConfigEntry<float>           HeightDelta;
        internal static ConfigEntry<KeyboardShortcut> HeightUpHotkey;
        internal static ConfigEntry<KeyboardShortcut> HeightDownHotkey;
        internal static ConfigEntry<float>           Depth;
        internal static ConfigEntry<float>           DepthDelta;
        internal static ConfigEntry<KeyboardShortcut> DepthForwardHotkey;
        internal static ConfigEntry<KeyboardShortcut> DepthBackHotkey;
        internal static ConfigEntry<float>           ColorRed;
        internal static ConfigEntry<float>           ColorGreen;
        internal static ConfigEntry<float>           ColorBlue;
        internal static ConfigEntry<float>           Range;

        /// <summary>
        /// Calling this more than once would subscribe the change handlers again, so each colour or
        /// range edit would be applied several times.
        /// </summary>
        internal static void BindConfig(ConfigFile cfg)
        {
            Enable = cfg.Bind("Headlight", "Enable", false,
                "Enable the player headlight.");
            ToggleHotkey = cfg.Bind("Headlight", "ToggleHotkey",
                new KeyboardShortcut(KeyCode.L, KeyCode.LeftControl),
                "Toggle headlight on/off.");

            // The 0 to 8 range is not enforced here. The value is clamped only when it is copied
            // onto the light.
            Intensity = cfg.Bind("Headlight", "Intensity", 2f,
                "Starting light intensity (0 – 8).");
            IntensityDelta = cfg.Bind("Headlight", "IntensityDelta", 0.25f,
                "Amount intensity changes per hotkey press.");
            IntensityUpHotkey = cfg.Bind("Headlight", "IntensityUpHotkey",
                new KeyboardShortcut(KeyCode.Equals, KeyCode.LeftControl),
                "Increase headlight intensity.");
            IntensityDownHotkey = cfg.Bind("Headlight", "IntensityDownHotkey",
                new KeyboardShortcut(KeyCode.Minus, KeyCode.LeftControl),
                "Decrease headlight intensity.");

            Height = cfg.Bind("Headlight", "Height", 5f,
                "Light height (metres) above the player's head. Negative = below head.");
            HeightDelta = cfg.Bind("Headlight", "HeightDelta", 0.25f,
                "Amount height changes per hotkey press.");
            HeightUpHotkey = cfg.Bind("Headlight", "HeightUpHotkey",
                new KeyboardShortcut(KeyCode.PageUp, KeyCode.LeftControl),
                "Raise headlight.");
            HeightDownHotkey = cfg.Bind("Headlight", "HeightDownHotkey",
                new KeyboardShortcut(KeyCode.PageDown, KeyCode.LeftControl),
                "Lower headlight.");

            Depth = cfg.Bind("Headlight", "Depth", 0f,
                "Light depth (metres) in front of the player's head. Negative = behind.");
            DepthDelta = cfg.Bind("Headlight", "DepthDelta", 0.25f,
                "Amount depth changes per hotkey press.");
            DepthForwardHotkey = cfg.Bind("Headlight", "DepthForwardHotkey",
                new KeyboardShortcut(KeyCode.Home, KeyCode.LeftControl),
                "Move headlight forward.");
            DepthBackHotkey = cfg.Bind("Headlight", "DepthBackHotkey",
                new KeyboardShortcut(KeyCode.End, KeyCode.LeftControl),
                "Move headlight backward.");

            ColorRed = cfg.Bind("Headlight", "ColorRed", 1f,
                "Red channel of the headlight colour (0 – 1).");
            ColorGreen = cfg.Bind("Headlight", "ColorGreen", 1f,
                "Green channel of the headlight colour (0 – 1).");
            ColorBlue = cfg.Bind("Headlight", "ColorBlue", 1f,
                "Blue channel of the headlight colour (0 – 1).");
            Range = cfg.Bind("Headlight", "Range", 30f,
                "Light range (metres). Increase for a wider reach.");

            // Only colour and range need handlers. Height and depth are read every Tick, and
            // intensity is read only when the light is created.
            ColorRed.SettingChanged   += (_, __) => ApplyColorAndRange();
            ColorGreen.SettingChanged += (_, __) => ApplyColorAndRange();
            ColorBlue.SettingChanged  += (_, __) => ApplyColorAndRange();
            Range.SettingChanged      += (_, __) => ApplyColorAndRange();
        }

        /// <summary>
        /// Other held keys don't block a match, so Ctrl+Shift+L still counts as Ctrl+L. A shortcut
        /// with no modifiers needs only its main key.
        /// </summary>
        private static bool IsShortcutDown(KeyboardShortcut ks)
        {
            if (!Input.GetKeyDown(ks.MainKey)) return false;
            foreach (KeyCode mod in ks.Modifiers)
                if (!Input.GetKey(mod)) return false;
            return true;
        }

        private static void ApplyColorAndRange()
        {
            // Before the light exists there is nothing to update. EnsureLight reads these same
            // entries when it builds the light.
            if (_light == null) return;
            _light.color = new Color(ColorRed.Value, ColorGreen.Value, ColorBlue.Value);
            _light.range = Range.Value;
        }

        /// <summary>
        /// Creates the light only once. Later calls that pass a different parent leave it under the
        /// first one.
        /// </summary>
        private static void EnsureLight(Transform headParent)
        {
            if (_lightObj != null) return;

            _lightObj = new GameObject("CameraSuite_Headlight");
            _lightObj.transform.SetParent(headParent, false);

            _light             = _lightObj.AddComponent<Light>();
            _light.type        = LightType.Point;
            // For example, a configured Intensity of 10 becomes 8.
            _light.intensity   = Mathf.Clamp(Intensity.Value, 0f, 8f);
            _light.range       = Range.Value;
            _light.color       = new Color(ColorRed.Value, ColorGreen.Value, ColorBlue.Value);
            _light.shadows     = LightShadows.None;
            _light.enabled     = true;
        }

        /// <summary>
        /// The fields are cleared right away, so the next EnsureLight builds a fresh light. That
        /// light starts enabled at the config intensity, which drops any toggle or intensity hotkey
        /// changes.
        /// </summary>
        internal static void DestroyLight()
        {
            if (_lightObj != null)
            {
                UnityEngine.Object.Destroy(_lightObj);
                _lightObj = null;
                _light    = null;
            }
        }

        /// <summary>
        /// Destroys the light when disabled; otherwise handles child-object
        /// management, per-frame position, and hotkeys.
        /// </summary>
        internal static void Tick(Transform head)
        {
            // While disabled, this runs every frame, but after the first call DestroyLight has
            // nothing left to do.
            if (!Enable.Value) { DestroyLight(); return; }

            // head must be non-null here; a null head.parent leaves the light at the scene root.
            // Height is along world up, and Depth along the way the head faces.
            EnsureLight(head.parent);

            // Track position every frame.
            _lightObj.transform.position =
                head.position +
                Vector3.up      * Height.Value +
                head.forward    * Depth.Value;

            // Set by whichever hotkey branch fires, so the status message appears only on frames
            // with an actual change.
            bool changed = false;

            // The else-if chain handles one shortcut per frame, in this order. Ctrl+L and Ctrl+=
            // pressed together only toggle the light. Intensity steps change only the Light, for
            // example 2 becomes 2.25 with the default delta and 7.9 caps at 8, and they are lost
            // when the light is recreated. Height and depth steps write back to the config
            // entries, so they persist. Because the position was already set above, they take
            // effect on the next frame.
            if (IsShortcutDown(ToggleHotkey.Value))
            { _light.enabled = !_light.enabled; changed = true; }
            else if (IsShortcutDown(IntensityUpHotkey.Value))
            { _light.intensity = Mathf.Clamp(_light.intensity + IntensityDelta.Value, 0f, 8f); changed = true; }
            else if (IsShortcutDown(IntensityDownHotkey.Value))
            { _light.intensity = Mathf.Clamp(_light.intensity - IntensityDelta.Value, 0f, 8f); changed = true; }
            else if (IsShortcutDown(HeightUpHotkey.Value))
            { Height.Value += HeightDelta.Value;  changed = true; }
            else if (IsShortcutDown(HeightDownHotkey.Value))
            { Height.Value -= HeightDelta.Value;  changed = true; }
            else if (IsShortcutDown(DepthForwardHotkey.Value))
            { Depth.Value += DepthDelta.Value;    changed = true; }
            else if (IsShortcutDown(DepthBackHotkey.Value))
            { Depth.Value -= DepthDelta.Value;    changed = true; }

            // The check skips the message when there is no local player, such as outside a game
            // session, but the change has still been applied.
            if (changed && Player.m_localPlayer)
                Player.m_localPlayer.Message(MessageHud.MessageType.TopLeft,
                    "Headlight " + (_light.enabled ? "ON" : "OFF") +
                    $" [intensity: {_light.intensity:F2}, height: {Height.Value:F2}, depth: {Depth.Value:F2}]");
        }
    }
}
