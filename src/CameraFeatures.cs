/*
 * Harmony patches that extend the game camera in several ways. Before the game updates the camera
 * and after its late update, they raise every distance limit found by reflection and can set the
 * field of view. They switch between third person and a set of first-person modes, driven by a
 * hotkey, the scroll wheel, spawning and death. All of this shares static state: the current mode
 * in Plugin and the bones cached here. SetFirstPerson must run before the other first-person
 * patches can act, because it caches the bones they use. Other patches add a filter component to
 * the main camera, pass camera motion, shake, weapon sway and headlight work to other classes, and
 * block player input while the suite's GUI, free camera or cinematic camera is active.
 */
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace Calvavex.CameraSuite
{
    [HarmonyPatch]
    public static class CameraFeatures
    {
        // ------------------------------------------------------------------
        // GameCamera normalization
        // ------------------------------------------------------------------

        private static List<FieldInfo> _fiMaxDistanceCandidates = null;
        /// <summary>
        /// Field-of-view field found by reflection; if it stays null, SetFov does nothing.
        /// </summary>
        private static FieldInfo _fiFov = null;
        /// <summary>
        /// Set before the lookup starts, so resolution is tried at most once, even if the lookup
        /// throws partway through.
        /// </summary>
        private static bool _camFieldsResolved = false;

        private static void EnsureCameraFieldsResolved()
        {
            if (_camFieldsResolved) return;
            _camFieldsResolved = true;

            System.Type ty = typeof(GameCamera);

            // A float instance field is a candidate when its lower-cased name contains "dist" and
            // also "max" or one of ship/boat/ride/attach/mount. For example "m_maxDistanceBoat"
            // matches, while "m_distance" and "m_minDistance" do not.
            List<FieldInfo> maxDistCandidates = ty.GetFields(System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Instance)
                .Where(f => f.FieldType == typeof(float))
                .Where(f =>
                {
                    string n = f.Name.ToLowerInvariant();
                    bool hasMax = n.Contains("max");
                    bool hasDist = n.Contains("dist") || n.Contains("distance");
                    bool hasShip = n.Contains("ship") || n.Contains("boat") || n.Contains("ride") || n.Contains("attach") || n.Contains("mount");
                    return (hasMax && hasDist) || (hasShip && hasDist);
                })
                .Distinct()
                .ToList();

            // Adds the canonical field if the name filter missed it; the Contains check keeps it
            // from being listed twice.
            FieldInfo canonicalMax = AccessTools.Field(ty, "m_maxDistance") ?? AccessTools.Field(ty, "maxDistance");
            if (canonicalMax != null && !maxDistCandidates.Contains(canonicalMax)) maxDistCandidates.Add(canonicalMax);

            _fiMaxDistanceCandidates = maxDistCandidates;

            // Tries "m_fov", then "fov", then the first float field whose name contains "fov".
            _fiFov = AccessTools.Field(ty, "m_fov") ?? AccessTools.Field(ty, "fov") ??
                     ty.GetFields(System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Instance)
                        .Where(f => f.FieldType == typeof(float) && f.Name.ToLowerInvariant().Contains("fov"))
                        .FirstOrDefault();
        }

        /// <summary>
        /// Only raises limits and never lowers them. With desiredMax 20, a field holding 6 becomes
        /// 20 and one holding 30 stays 30. Each field has its own try, so one failing field does
        /// not stop the rest.
        /// </summary>
        private static void RaiseAllMaxDistanceClamps(GameCamera gc, float desiredMax)
        {
            EnsureCameraFieldsResolved();
            if (_fiMaxDistanceCandidates == null || _fiMaxDistanceCandidates.Count == 0) return;
            for (int i = 0; i < _fiMaxDistanceCandidates.Count; i++)
            {
                FieldInfo fi = _fiMaxDistanceCandidates[i];
                try
                {
                    // A value that is not a float would throw on this unboxing cast and that field
                    // is skipped by the catch.
                    float raw = (float)fi.GetValue(gc);
                    if (raw < desiredMax) fi.SetValue(gc, desiredMax);
                }
                catch { }
            }
        }

        private static void SetFov(GameCamera gc, float value)
        {
            EnsureCameraFieldsResolved();
            if (_fiFov == null) return;
            try { _fiFov.SetValue(gc, value); } catch { }
        }

        /// <summary>
        /// Runs on every camera update while orbital mode is enabled. The configured distance is
        /// floored at 1, so 0.5 becomes 1. The field of view is written only when OverrideFoV is
        /// off, so the per-mode FOV settings take precedence.
        /// </summary>
        private static void ApplyOrbital(GameCamera gc)
        {
            if (!gc) return;
            if (!Plugin.OrbitalEnable.Value) return;

            float desiredMax = Plugin.OrbitalMaxDistance.Value;
            if (desiredMax < 1f) desiredMax = 1f;

            RaiseAllMaxDistanceClamps(gc, desiredMax);
            if (!Plugin.OverrideFoV.Value) SetFov(gc, Plugin.OrbitalFov.Value);
            Plugin.OrbitalDirty = false;
        }

        /// <summary>
        /// Applied before UpdateCamera so the raised limits are in place for this frame's zoom. The
        /// LateUpdate postfix applies them again afterward.
        /// </summary>
        [HarmonyPatch(typeof(GameCamera), "UpdateCamera")]
        [HarmonyPrefix]
        private static void GameCamera_UpdateCamera_Pre(GameCamera __instance)
        {
            if (!__instance) return;
            ApplyOrbital(__instance);
        }

        [HarmonyPatch(typeof(GameCamera), "LateUpdate")]
        [HarmonyPostfix]
        private static void GameCamera_LateUpdate_Post(GameCamera __instance)
        {
            if (!__instance) return;
            ApplyOrbital(__instance);
        }

        // ------------------------------------------------------------------
        // First person
        // ------------------------------------------------------------------

        private static Animator _animator;

        /// <summary>
        /// Bones cached by SetFirstPerson when first person is entered. They stay null until then,
        /// which is why most first-person patches return early when _helmetAttach is missing.
        /// </summary>
        private static Transform _head;
        private static Transform _spine;
        private static Transform _helmetAttach;
        private static Transform _jaw;
        private static Transform _currentHelmet;

        /// <summary>
        /// Scales saved before any shrinking takes place. Leaving first person and the
        /// camera-position postfix restore the head and jaw from these values.
        /// </summary>
        private static Vector3 _originalHeadScale;
        private static Vector3 _originalJawScale;
        /// <summary>
        /// Near clip plane saved when first person is entered, so leaving can restore it.
        /// </summary>
        private static float _oldNearPlane;

        /// <summary>
        /// Written by the SetControls postfix and read by the FixedUpdate postfix.
        /// </summary>
        private static bool _isAimingBow;

        /// <summary>
        /// Types looked up by name. While _vplusTypeAem stays null, the lookup is repeated on every
        /// call.
        /// </summary>
        private static System.Type _vplusTypeAem;
        private static System.Type _vplusTypeAbm;

        private static bool IsThird(FirstPersonModes m) => m == FirstPersonModes.ThirdPerson;

        /// <summary>
        /// True only on the frame the main key goes down while every modifier is held; if Modifiers
        /// is null, the main key alone is enough.
        /// </summary>
        private static bool IsDown(KeyboardShortcut value)
        {
            if (!Input.GetKeyDown(value.MainKey)) return false;
            if (value.Modifiers == null) return true;
            foreach (KeyCode modifier in value.Modifiers) { if (!Input.GetKey(modifier)) return false; }
            return true;
        }

        /// <summary>
        /// Walks down one child per name. Returns null as soon as a level is missing, and returns
        /// root itself when the path is empty.
        /// </summary>
        private static Transform FindTransform(Transform root, params string[] path)
        {
            Transform t = root;
            foreach (string p in path) { if (!t) return null; t = t.Find(p); }
            return t;
        }

        /// <summary>
        /// Scrolling is refused in place mode, while the map is open, at a crafting station or
        /// while a VPlus build is active. Otherwise it is allowed unless the inventory GUI's
        /// animator, read through a reflected field, reports "visible"; a missing GUI or animator
        /// allows it.
        /// </summary>
        private static bool CanScroll(Player p)
        {
            if (p.InPlaceMode() || Minimap.IsOpen() || p.GetCurrentCraftingStation() != null) return false;
            if (Plugin.VPlusCompatibility.Value && VPlusBuildIsActive()) return false;
            if (!InventoryGui.instance) return true;
            Animator anim = Plugin.InventoryGuiAnimatorField?.GetValue(InventoryGui.instance) as Animator;
            if (!anim) return true;
            return !anim.GetBool("visible");
        }

        /// <summary>
        /// Any exception while reading the static isActive flags counts as inactive.
        /// </summary>
        private static bool VPlusBuildIsActive()
        {
            try
            {
                if (_vplusTypeAem == null) { _vplusTypeAbm = AccessTools.TypeByName("ABM"); _vplusTypeAem = AccessTools.TypeByName("AEM"); }
                if (_vplusTypeAbm != null && AccessTools.StaticFieldRefAccess<bool>(_vplusTypeAbm, "isActive")) return true;
                if (_vplusTypeAem != null && AccessTools.StaticFieldRefAccess<bool>(_vplusTypeAem, "isActive")) return true;
            }
            catch { }
            return false;
        }

        /// <summary>
        /// An empty or null list is replaced, and stays replaced, with NoHelmet and ThirdPerson.
        /// The cycle wraps around: with [NoHelmet, Third] and Third current, the index becomes
        /// 1+1=2, which wraps to 0, giving NoHelmet. A current mode that is not in the list jumps
        /// to the first entry.
        /// </summary>
        private static void CycleMode()
        {
            if (Plugin.AllowedModes == null || Plugin.AllowedModes.Count == 0)
                Plugin.AllowedModes = new List<FirstPersonModes> { FirstPersonModes.FirstPersonNoHelmet, FirstPersonModes.ThirdPerson };

            if (Plugin.AllowedModes.Contains(Plugin.CurrentMode))
            {
                int next = Plugin.AllowedModes.IndexOf(Plugin.CurrentMode) + 1;
                if (next >= Plugin.AllowedModes.Count) next = 0;
                SetMode(Plugin.AllowedModes[next]);
            }
            else
            {
                SetMode(Plugin.AllowedModes[0]);
            }
        }

        /// <summary>
        /// Does nothing when the mode is unchanged. The near plane and bones are touched only when
        /// a change crosses between third and first person, so moving between first-person variants
        /// keeps the saved near plane and scales. The visual mode is reapplied on every change.
        /// </summary>
        private static void SetMode(FirstPersonModes next)
        {
            if (Plugin.CurrentMode == next) return;

            Player player = Player.m_localPlayer;
            if (Plugin.ShowMessageOnSwitch.Value && player)
                player.Message(MessageHud.MessageType.TopLeft, $"Changing camera to {next}");

            bool wasThird = IsThird(Plugin.CurrentMode);
            bool isThird = IsThird(next);
            // CurrentMode is updated before SetFirstPerson and ApplyVisualMode run, because both
            // of them read it.
            Plugin.CurrentMode = next;

            if (GameCamera.instance && wasThird != isThird) SetFirstPerson(GameCamera.instance, !isThird);
            if (GameCamera.instance) ApplyVisualMode(GameCamera.instance);
        }

        /// <summary>
        /// On entry, saves the near plane and pins the camera and both of GameCamera's near-plane
        /// limits to the configured value. It then finds the bones again from the local player's
        /// root, which must exist. On exit, it restores the saved near plane and scales.
        /// </summary>
        private static void SetFirstPerson(GameCamera cam, bool toFirstPerson)
        {
            if (!cam) return;
            Camera camera = cam.GetComponent<Camera>();
            if (!camera) return;

            if (toFirstPerson)
            {
                _oldNearPlane = camera.nearClipPlane;
                camera.nearClipPlane = Plugin.FPSNearPlane.Value;
                cam.m_nearClipPlaneMin = Plugin.FPSNearPlane.Value;
                cam.m_nearClipPlaneMax = Plugin.FPSNearPlane.Value;

                Transform playerTransform = Player.m_localPlayer.transform;
                _head   = FindTransform(playerTransform, "Visual", "Armature", "Hips", "Spine", "Spine1", "Spine2", "Neck", "Head");
                _spine  = FindTransform(playerTransform, "Visual", "Armature", "Hips", "Spine", "Spine1");
                _helmetAttach = _head ? FindTransform(_head, "Helmet_attach") : null;
                _jaw    = _head ? FindTransform(_head, "Jaw") : null;
                // A helmet attached before the joint was known is cached here, so that
                // FirstPersonHelmet shows it as well.
                if (_helmetAttach && !_currentHelmet) foreach (Transform t in _helmetAttach) _currentHelmet = t;

                // Captured before this class shrinks the head or jaw, so later restores return to
                // the original size.
                if (_head) _originalHeadScale = _head.localScale;
                if (_jaw)  _originalJawScale  = _jaw.localScale;

                if (Plugin.OverrideFoV.Value) cam.m_fov = Plugin.FovFirst.Value;
            }
            else
            {
                camera.nearClipPlane = _oldNearPlane;
                cam.m_nearClipPlaneMin = _oldNearPlane;
                cam.m_nearClipPlaneMax = _oldNearPlane;
                if (_head) _head.localScale = _originalHeadScale;
                if (_jaw)  _jaw.localScale  = _originalJawScale;

                if (Plugin.OverrideFoV.Value) cam.m_fov = Plugin.FovThird.Value;
            }
        }

        /// <summary>
        /// Returns early until the helmet attach point is cached. Children of the attach point are
        /// shown only in third person, and the body renderer is hidden only in
        /// FirstPersonOnlyWeapons. FirstPersonHelmet then shows the cached helmet again after the
        /// loop has hidden it.
        /// </summary>
        private static void ApplyVisualMode(GameCamera cam)
        {
            if (!_helmetAttach || Player.m_localPlayer == null) return;
            // Enumerating a Transform yields its direct children.
            foreach (Component c in _helmetAttach) c.gameObject.SetActive(IsThird(Plugin.CurrentMode));

            SkinnedMeshRenderer bodyRenderer = Player.m_localPlayer.GetVisual()?.transform?.Find("body")?.GetComponent<SkinnedMeshRenderer>();
            if (bodyRenderer) bodyRenderer.enabled = Plugin.CurrentMode != FirstPersonModes.FirstPersonOnlyWeapons;

            if (Plugin.CurrentMode == FirstPersonModes.FirstPersonHelmet && _currentHelmet)
                _currentHelmet.gameObject.SetActive(true);

            if (Plugin.JawFix.Value && _jaw &&
                (Plugin.CurrentMode == FirstPersonModes.FirstPersonHelmet ||
                 Plugin.CurrentMode == FirstPersonModes.FirstPersonNoHelmetAlt))
            {
                // The jaw stays shrunk until leaving first person restores _originalJawScale.
                _jaw.localScale = new Vector3(0.0001f, 0.0001f, 0.0001f);
            }
        }

        /// <summary>
        /// Acts only for the local player in a first-person mode with MeleeAimFix on: projectile
        /// attacks get height 1.2 and all other attacks get 0.
        /// </summary>
        [HarmonyPatch(typeof(Attack), "Start")]
        [HarmonyPrefix]
        private static void Attack_Start_Pre(Attack __instance, Humanoid character)
        {
            if (IsThird(Plugin.CurrentMode)) return;
            if (!Plugin.MeleeAimFix.Value) return;
            if (Player.m_localPlayer != character) return;

            if (__instance.m_attackType == Attack.AttackType.Projectile) __instance.m_attackHeight = 1.2f;
            else __instance.m_attackHeight = 0f;
        }

        /// <summary>
        /// Makes melee attacks start from the camera and point along its forward direction. The
        /// character is read through a reflected field; if it is null or is not the local player,
        /// the direction is left unchanged.
        /// </summary>
        [HarmonyPatch(typeof(Attack), "GetMeleeAttackDir")]
        [HarmonyPostfix]
        private static void Attack_GetMeleeAttackDir_Post(Attack __instance, ref Transform originJoint, ref Vector3 attackDir)
        {
            if (IsThird(Plugin.CurrentMode)) return;
            if (!Plugin.MeleeAimFix.Value) return;
            if (Plugin.CurrentMode == FirstPersonModes.FirstPersonOnlyWeapons) return;

            Humanoid character = Plugin.AttackCharacterField?.GetValue(__instance) as Humanoid;
            if (character == null || Player.m_localPlayer != character) return;

            originJoint = GameCamera.instance.transform;
            attackDir = originJoint.forward;
        }

        [HarmonyPatch(typeof(Hud), "UpdateShipHud")]
        [HarmonyPostfix]
        private static void Hud_UpdateShipHud_Post(Hud __instance)
        {
            // In first person, the ship controls are placed at the horizontal centre, 20% of the
            // height up from the bottom; on a 1920x1080 view that is (960, 216).
            if (IsThird(Plugin.CurrentMode)) return;
            Camera cam = Utils.GetMainCamera();
            if (!cam) return;
            __instance.m_shipControlsRoot.transform.position = new Vector3(cam.pixelWidth * 0.5f, cam.pixelHeight * 0.2f, 0.1f);
        }

        [HarmonyPatch(typeof(Player), "OnSpawned")]
        [HarmonyPostfix]
        private static void Player_OnSpawned_Post(Player __instance)
        {
            if (__instance != Player.m_localPlayer) return;
            // Started on Plugin.Instance because this static class cannot run coroutines itself.
            Plugin.Instance.StartCoroutine(SpawnDelayInit());
        }

        private static IEnumerator SpawnDelayInit()
        {
            // Waits 0.1 s after spawning, then finds the animator and enters the first allowed
            // mode.
            yield return new WaitForSeconds(0.1f);
            _animator = Player.m_localPlayer ? Player.m_localPlayer.GetComponentInChildren<Animator>() : null;
            FirstPersonModes start = (Plugin.AllowedModes != null && Plugin.AllowedModes.Count > 0) ?
                                     Plugin.AllowedModes[0] : FirstPersonModes.ThirdPerson;
            // CurrentMode is forced to ThirdPerson first so SetMode sees a change, and a
            // first-person start goes through SetFirstPerson. A ThirdPerson start then returns at
            // SetMode's equality check.
            Plugin.CurrentMode = FirstPersonModes.ThirdPerson;
            SetMode(start);
        }

        [HarmonyPatch(typeof(Player), "OnDeath")]
        [HarmonyPostfix]
        private static void Player_OnDeath_Post(Player __instance)
        {
            if (__instance != Player.m_localPlayer) return;
            // Death forces third person, which restores the near plane and the head and jaw
            // scales.
            SetMode(FirstPersonModes.ThirdPerson);
        }

        [HarmonyPatch(typeof(Player), "SetControls")]
        [HarmonyPostfix]
        private static void Player_SetControls_Post(Player __instance, bool attackHold, bool block)
        {
            ItemDrop.ItemData weapon = __instance.GetCurrentWeapon();
            // Counts as bow aiming only while attack is held with a bow equipped.
            _isAimingBow = attackHold && weapon != null && weapon.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Bow;
        }

        [HarmonyPatch(typeof(Player), "FixedUpdate")]
        [HarmonyPostfix]
        private static void Player_FixedUpdate_Post(Player __instance, ZNetView ___m_nview)
        {
            // Runs only for the owned, local player.
            if (!___m_nview || ___m_nview.GetZDO() == null) return;
            if (!___m_nview.IsOwner()) return;
            if (Player.m_localPlayer != __instance) return;

            float scroll = Input.GetAxis("Mouse ScrollWheel");

            // Scrolling down leaves first person for third, if third person is allowed. Scrolling
            // up in third person cycles modes only once the reflected camera distance is at or
            // below m_minDistance, that is, when the camera is fully zoomed in.
            if (scroll != 0f && Plugin.AllowScrollToChangeState.Value && CanScroll(__instance))
            {
                if (scroll < 0f)
                {
                    if (!IsThird(Plugin.CurrentMode) && Plugin.AllowedModes.Contains(FirstPersonModes.ThirdPerson))
                        SetMode(FirstPersonModes.ThirdPerson);
                }
                else if (scroll > 0f && IsThird(Plugin.CurrentMode))
                {
                    GameCamera cam = GameCamera.instance;
                    if (cam && Plugin.GameCameraDistanceField != null)
                    {
                        float currentDistance = (float)Plugin.GameCameraDistanceField.GetValue(cam);
                        if (currentDistance <= cam.m_minDistance) CycleMode();
                    }
                }
            }

            if (IsThird(Plugin.CurrentMode)) return;

            // Aiming and blocking can each hide the body, depending on their settings. MeleeAimFix
            // then forces it visible, and FirstPersonNoBody is checked last, so it always hides
            // the body. Aiming with ShowBodyWhenAiming off but MeleeAimFix on gives true.
            bool show = true;
            if (_isAimingBow) show &= Plugin.ShowBodyWhenAiming.Value;
            if (__instance.IsBlocking()) show &= Plugin.ShowBodyWhenBlocking.Value;
            if (Plugin.MeleeAimFix.Value) show = true;
            if (Plugin.CurrentMode == FirstPersonModes.FirstPersonNoBody) show = false;

            // The visibility method is called through reflection, and any exception it throws is
            // ignored.
            try { Plugin.SetVisibleMethod?.Invoke(__instance, new object[] { show }); }
            catch { }
        }

        [HarmonyPatch(typeof(GameCamera), "GetCameraPosition")]
        [HarmonyPostfix]
        private static void GameCamera_GetCameraPosition_Post(
            GameCamera __instance, float dt,
            ref Vector3 pos, ref Quaternion rot)
        {
            // The cycle hotkey is polled here on every camera-position query and is ignored while
            // the console, a text input, map text input or the menu is open.
            if (IsDown(Plugin.CycleHotkey.Value) &&
                Player.m_localPlayer != null &&
                !Console.IsVisible() && !TextInput.IsVisible() &&
                !Minimap.InTextInput() && !Menu.IsVisible())
            {
                CycleMode();
            }

            if (IsThird(Plugin.CurrentMode)) return;
            if (!_helmetAttach) return;

            // The head is restored and then, only in NoHelmet, shrunk again on each call. This way
            // a switch to another first-person mode leaves the head at its saved scale on the next
            // frame.
            if (_head) _head.localScale = _originalHeadScale;
            // In first person, the camera sits at the helmet attach point.
            pos = _helmetAttach.position;

            if (Plugin.CurrentMode == FirstPersonModes.FirstPersonNoHelmet && _head)
                _head.localScale = new Vector3(0.0001f, 0.0001f, 0.0001f);
        }

        [HarmonyPatch(typeof(VisEquipment), "AttachItem")]
        [HarmonyPostfix]
        private static void VisEquipment_AttachItem_Post(Transform joint, ref GameObject __result)
        {
            // Tracks only items attached to the cached helmet joint. Helmets attached before that
            // joint is cached are picked up by SetFirstPerson instead.
            if (!__result) return;
            if (!_helmetAttach) return;
            if (joint != _helmetAttach) return;

            _currentHelmet = __result.transform;
            // The new helmet is hidden in NoHelmetAlt; ApplyVisualMode shows it again in
            // FirstPersonHelmet.
            if (Plugin.CurrentMode == FirstPersonModes.FirstPersonNoHelmetAlt) __result.SetActive(false);
        }

        // ------------------------------------------------------------------
        // Camera filters
        // ------------------------------------------------------------------

        private static CameraFilterRenderer _filterRenderer;

        [HarmonyPatch(typeof(Player), "OnSpawned")]
        [HarmonyPostfix]
        private static void Player_OnSpawned_Filter_Post(Player __instance)
        {
            // A second OnSpawned postfix, separate from the mode setup above. The static field
            // stops a second filter component from being added while one exists.
            if (__instance != Player.m_localPlayer) return;
            Camera cam = Camera.main;
            if (cam == null) return;
            if (_filterRenderer == null)
                _filterRenderer = cam.gameObject.AddComponent<CameraFilterRenderer>();
        }

        [HarmonyPatch(typeof(Game), "Logout")]
        [HarmonyPostfix]
        private static void Game_Logout_Filter_Post()
        {
            // Destroyed and cleared on logout, so the next spawn adds a new component to whichever
            // camera is main at that time.
            if (_filterRenderer != null)
            {
                UnityEngine.Object.Destroy(_filterRenderer);
                _filterRenderer = null;
            }
        }

        // ------------------------------------------------------------------
        // CameraMotion
        // ------------------------------------------------------------------

        [HarmonyPatch(typeof(GameCamera), "GetCameraPosition")]
        [HarmonyPostfix]
        private static void GameCamera_GetCameraPosition_Motion_Post(
            GameCamera __instance, float dt,
            ref Vector3 pos, ref Quaternion rot)
        {
            if (Player.m_localPlayer == null) return;
            // The motion effects and the third-person shoulder swap change the position and
            // rotation the game computed, through the ref parameters.
            CameraMotion.Tick(__instance, ref pos, ref rot, dt);
            CameraMotion.TickShoulderSwap3P(__instance, ref pos);
        }

        /// <summary>
        /// Damage to the local player starts a shake scaled by damage/20 and clamped to between
        /// 0.3x and 3x the magnitude. With magnitude 1, a 10-damage hit gives 0.5, a 2-damage hit
        /// gives 0.1, which is raised to 0.3, and a 100-damage hit gives 5, which is lowered to 3.
        /// </summary>
        [HarmonyPatch(typeof(Character), "Damage")]
        [HarmonyPostfix]
        private static void Character_Damage_Shake_Post(Character __instance, HitData hit)
        {
            if (__instance != Player.m_localPlayer) return;
            if (!CameraMotion.ShakeEnable.Value) return;

            float damage = hit.GetTotalDamage();
            if (damage <= 0f) return;

            float intensityScale = Mathf.Clamp(
                CameraMotion.ShakeMagnitude.Value * (damage / 20f),
                CameraMotion.ShakeMagnitude.Value * 0.3f,
                CameraMotion.ShakeMagnitude.Value * 3f);

            CameraMotion.TriggerShake(intensityScale);
        }

        [HarmonyPatch(typeof(Player), "Update")]
        [HarmonyPostfix]
        private static void Player_Update_WeaponSway_Post(Player __instance)
        {
            if (__instance != Player.m_localPlayer) return;
            // Weapon sway advances once per frame, using the frame's delta time.
            CameraMotion.TickWeaponSway(__instance, Time.deltaTime);
        }

        // ------------------------------------------------------------------
        // CameraSuiteGUI — block player movement while GUI is open
        // ------------------------------------------------------------------

        [HarmonyPatch(typeof(Player), "TakeInput")]
        [HarmonyPrefix]
        private static bool Player_TakeInput_GUI_Pre(Player __instance)
        {
            // Returning false skips the game's TakeInput for the local player while the GUI is
            // open; other players are never blocked.
            if (__instance != Player.m_localPlayer) return true;
            if (CameraSuiteGUI.IsOpen) return false;
            return true;
        }

        // ------------------------------------------------------------------
        // CinematicAndFreeCamera
        // ------------------------------------------------------------------

        [HarmonyPatch(typeof(Player), "TakeInput")]
        [HarmonyPrefix]
        private static bool Player_TakeInput_CineFree_Pre(Player __instance)
        {
            // Free camera always blocks input, while cinematic mode blocks it only when
            // CinematicLockInput is on. Either TakeInput prefix returning false is enough to skip
            // the original method.
            if (__instance != Player.m_localPlayer) return true;
            if (CinematicAndFreeCamera.IsFreeCamActive) return false;
            if (CinematicAndFreeCamera.IsCinematicActive && CinematicAndFreeCamera.CinematicLockInput.Value) return false;
            return true;
        }

        // ------------------------------------------------------------------
        // Headlight
        // ------------------------------------------------------------------

        [HarmonyPatch(typeof(Player), "Update")]
        [HarmonyPostfix]
        private static void Player_Update_Headlight_Post(Player __instance)
        {
            if (__instance != Player.m_localPlayer) return;
            // The head transform is read through reflection every frame, and the light is not
            // updated when it is null.
            Transform head = (Transform)AccessTools.Field(typeof(Player), "m_head")?.GetValue(__instance);
            if (head == null) return;
            Headlight.Tick(head);
        }

        [HarmonyPatch(typeof(Player), "OnDestroy")]
        [HarmonyPostfix]
        private static void Player_OnDestroy_Headlight_Post(Player __instance)
        {
            // The headlight is removed when the local player's object is destroyed.
            if (__instance == Player.m_localPlayer)
                Headlight.DestroyLight();
        }
    }
}
