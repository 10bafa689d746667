/*
 * Checks cinematic mode, which shows a letterbox, hides the HUD and can lock movement, and the
 * free camera, which takes over from the game camera and gives the view back on exit. Both are
 * toggled by hotkeys and report their state through CinematicAndFreeCamera's IsCinematicActive and
 * IsFreeCamActive flags. The free camera is found by its GameObject name on every access.
 */
using System.Linq;
using Calvavex.CameraSuite;
using UnityEngine;
using Xunit;

namespace CameraSuite.Tests;

public class CinematicTests : World
{
    /// <summary>
    /// GameObject.Find returns only active objects, so this is read while the free camera is in
    /// use, and the reference kept from before exit is what shows it disabled afterwards.
    /// </summary>
    private static Camera FreeCamera => GameObject.Find("CameraSuite_FreeCam").GetComponent<Camera>();

    [Fact]
    public void CinematicKeyShowsLetterboxHidesHudAndTurnsOffAgain()
    {
        Press(KeyCode.C, KeyCode.LeftControl);
        Assert.True(CinematicAndFreeCamera.IsCinematicActive);
        Assert.Equal("Cinematic mode ON", LastMessage);
        Canvas canvas = GameObject.Find("CameraSuite_Letterbox").GetComponent<Canvas>();
        Assert.True(canvas.enabled);
        Assert.Equal(RenderMode.ScreenSpaceOverlay, canvas.renderMode);
        // The canvas children are read in order: the top bar and then the bottom bar.
        RectTransform[] bars = canvas.transform.Cast<Transform>().Select(t => t.GetComponent<RectTransform>()).ToArray();
        // Each bar's anchors cover 8% of the screen height, from 0.92 to 1 at the top and from 0
        // to 0.08 at the bottom.
        Assert.Equal((new Vector2(0f, 0.92f), new Vector2(1f, 1f)), (bars[0].anchorMin, bars[0].anchorMax));
        Assert.Equal((new Vector2(0f, 0f), new Vector2(1f, 0.08f)), (bars[1].anchorMin, bars[1].anchorMax));
        Assert.False(Hud.instance.gameObject.activeSelf);

        Press(KeyCode.C, KeyCode.LeftControl);
        Assert.False(CinematicAndFreeCamera.IsCinematicActive);
        Assert.Equal("Cinematic mode OFF", LastMessage);
        Assert.False(canvas.enabled);
        Assert.True(Hud.instance.gameObject.activeSelf);
    }

    [Fact]
    public void HudIsShownOnExitOnlyIfItWasShowingAndIsLeftAloneWithoutHideHud()
    {
        // The HUD state is recorded on entry, so a HUD that was already hidden stays hidden on
        // exit. With CinematicHideHud off, entering never hides it.
        Hud.instance.gameObject.SetActive(false);
        Press(KeyCode.C, KeyCode.LeftControl);
        Press(KeyCode.C, KeyCode.LeftControl);
        Assert.False(Hud.instance.gameObject.activeSelf);

        Hud.instance.gameObject.SetActive(true);
        CinematicAndFreeCamera.CinematicHideHud.Value = false;
        Press(KeyCode.C, KeyCode.LeftControl);
        Assert.True(Hud.instance.gameObject.activeSelf);
    }

    [Fact]
    public void LockInputKeepsThePlayerStillInCinematicMode()
    {
        Player player = Player.m_localPlayer;
        Press(KeyCode.C, KeyCode.LeftControl);
        Hold(10, KeyCode.W);
        Frames(1);
        Vector3 moved = player.transform.position;
        // Without the lock, ten frames of W move the player forward more than 0.5, which shows
        // that cinematic mode alone does not block input.
        Assert.True(moved.z > 0.5f);

        CinematicAndFreeCamera.CinematicLockInput.Value = true;
        Hold(10, KeyCode.W);
        Assert.Equal(moved, player.transform.position);
    }

    [Fact]
    public void CinematicAndFreeCameraKeysDoNothingWhenDisabled()
    {
        CinematicAndFreeCamera.CinematicEnable.Value = false;
        CinematicAndFreeCamera.FreeCamEnable.Value = false;
        Press(KeyCode.C, KeyCode.LeftControl);
        Press(KeyCode.F11);
        Assert.False(CinematicAndFreeCamera.IsCinematicActive);
        Assert.False(CinematicAndFreeCamera.IsFreeCamActive);
        // With both features disabled, neither hotkey may turn off the game camera.
        Assert.True(GameCamera.instance.enabled);
    }

    [Fact]
    public void FreeCameraStartsAtTheGameViewFliesAndGivesTheViewBack()
    {
        Player player = Player.m_localPlayer;
        // Mouse Y of 20 over two frames tilts the game view, so the free camera must copy that
        // tilt and start at pitch 340.
        Input.Axes["Mouse Y"] = 20f;
        Frames(2);
        Vector3 view = GameCameraView.transform.position;
        Press(KeyCode.F11);
        Assert.True(CinematicAndFreeCamera.IsFreeCamActive);
        Assert.Equal(view, FreeCamera.transform.position);
        Assert.Equal(340f, FreeCamera.transform.eulerAngles.x, 2);
        Assert.False(GameCamera.instance.enabled);
        Assert.False(GameCameraView.enabled);
        Assert.Equal(CursorLockMode.Locked, Cursor.lockState);

        Input.Axes["Mouse X"] = 36f;
        Input.Axes["Mouse Y"] = 8f;
        Frames(1);
        // Mouse X 36 and Y 8 for one frame move yaw from 0 to 90 and pitch from 340 to 320, which
        // is 2.5 degrees per unit, with upward mouse lowering pitch.
        Assert.Equal(new Vector3(320f, 90f, 0f), FreeCamera.transform.eulerAngles);
        Input.Axes["Mouse Y"] = -500f;
        Frames(1);
        // A large downward move is clamped to a pitch of 89 and does not flip past vertical.
        Assert.Equal(89f, FreeCamera.transform.eulerAngles.x, 2);

        Vector3 start = FreeCamera.transform.position;
        Hold(60, KeyCode.E);
        Assert.Equal(start.y + 10f, FreeCamera.transform.position.y, 2);
        Hold(60, KeyCode.Q, KeyCode.LeftShift);
        // E raises the camera 10 over 60 frames. Q with Shift then covers 40, four times that
        // distance, so it ends 30 below the start.
        Assert.Equal(start.y - 30f, FreeCamera.transform.position.y, 2);
        Hold(60, KeyCode.D);
        Assert.Equal(start.x, FreeCamera.transform.position.x, 2);
        // With yaw 90, the camera's right side points along -z, so D moves only z.
        Assert.Equal(start.z - 10f, FreeCamera.transform.position.z, 2);
        // The player stays at the origin, so free camera input never reaches the character.
        Assert.Equal(Vector3.zero, player.transform.position);

        Press(KeyCode.F11);
        Assert.False(CinematicAndFreeCamera.IsFreeCamActive);
        Assert.False(FreeCamera.enabled);
        Assert.True(GameCamera.instance.enabled);
        Assert.True(GameCameraView.enabled);
        // On exit the cursor is unlocked and shown, not put back to the locked state it had on
        // entry.
        Assert.Equal(CursorLockMode.None, Cursor.lockState);
        Assert.True(Cursor.visible);
    }
}
