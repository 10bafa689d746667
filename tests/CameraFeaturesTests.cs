using System.Collections.Generic;
using System.Linq;
using Calvavex.CameraSuite;
using UnityEngine;
using Xunit;
using static Calvavex.CameraSuite.FirstPersonModes;

namespace CameraSuite.Tests;

/// <summary>
/// Each test starts in ThirdPerson unless it calls Respawn, and the asserts show the player then
/// starting in the first mode passed to Respawn.
/// </summary>
public class CameraFeaturesTests : World
{
    /// <summary>
    /// Wheels in three times and waits 30 frames so the zoom settles at its closest, then wheels in
    /// once more; that last turn is the one the tests watch for a mode change.
    /// </summary>
    private static void ScrollAtClosestZoom()
    {
        for (int i = 0; i < 3; i++) Engine.Scroll(2f);
        Frames(30);
        Engine.Scroll(1f);
    }

    [Fact]
    public void OrbitalCameraZoomsOutPastTheGamesLimitAndSetsItsFov()
    {
        // Wheeling out by 10 and waiting 120 frames must end at the mod's 30, checked to one
        // decimal place.
        Plugin.OrbitalMaxDistance.Value = 30f;
        Plugin.OrbitalFov.Value = 80f;
        Engine.Scroll(-10f);
        Frames(120);
        Assert.Equal(30f, Distance, 1);
        Assert.Equal(80f, GameCameraView.fieldOfView);

        // After one more frame the game's own limit must stay at 50 and the field of view at 80,
        // even though OrbitalFov now reads 70 and OverrideFoV is on.
        GameCamera.instance.m_maxDistance = 50f;
        Plugin.OverrideFoV.Value = true;
        Plugin.OrbitalFov.Value = 70f;
        Frames(1);
        Assert.Equal(50f, GameCamera.instance.m_maxDistance);
        Assert.Equal(80f, GameCameraView.fieldOfView);
    }

    [Fact]
    public void CycleHotkeyStepsThroughAllowedModesAndWraps()
    {
        // With the three modes given, F8 goes ThirdPerson, then FirstPersonHelmet, then
        // FirstPersonNoBody, and the third press wraps back to ThirdPerson.
        Respawn(ThirdPerson, FirstPersonHelmet, FirstPersonNoBody);
        Press(KeyCode.F8);
        Assert.Equal(FirstPersonHelmet, Plugin.CurrentMode);
        Assert.Equal("Changing camera to FirstPersonHelmet", LastMessage);
        Press(KeyCode.F8);
        Press(KeyCode.F8);
        Assert.Equal(ThirdPerson, Plugin.CurrentMode);

        // With the message setting off, the mode still changes but MessageHud gains no entry, so
        // the count taken before the press must match after it.
        Plugin.ShowMessageOnSwitch.Value = false;
        int messages = MessageHud.Messages.Count;
        Press(KeyCode.F8);
        Assert.Equal(FirstPersonHelmet, Plugin.CurrentMode);
        Assert.Equal(messages, MessageHud.Messages.Count);
    }

    [Fact]
    public void CycleRulesForAModeOutsideTheListAndAnEmptyList()
    {
        // The player starts in FirstPersonNoBody, which the new list leaves out, so F8 goes to the
        // list's first entry, ThirdPerson.
        Respawn(FirstPersonNoBody, FirstPersonHelmet);
        Plugin.AllowedModes = new List<FirstPersonModes> { ThirdPerson, FirstPersonHelmet };
        Press(KeyCode.F8);
        Assert.Equal(ThirdPerson, Plugin.CurrentMode);

        // An empty list makes F8 go to FirstPersonNoHelmet, and the list is refilled with
        // FirstPersonNoHelmet and ThirdPerson.
        Plugin.AllowedModes.Clear();
        Press(KeyCode.F8);
        Assert.Equal(FirstPersonNoHelmet, Plugin.CurrentMode);
        Assert.Equal(new[] { FirstPersonNoHelmet, ThirdPerson }, Plugin.AllowedModes);
    }

    [Fact]
    public void CycleHotkeyIsIgnoredWhileConsoleTextInputMapEntryOrMenuIsOpen()
    {
        // Each setter opens one blocker for a single F8 press and closes it again, so every
        // blocker is tested alone and the next one starts from a closed state.
        foreach (System.Action<bool> open in new System.Action<bool>[]
                 { v => Console.m_visible = v, v => TextInput.m_visible = v, v => Minimap.m_inTextInput = v, v => Menu.m_visible = v })
        {
            open(true);
            Press(KeyCode.F8);
            open(false);
            Assert.Equal(ThirdPerson, Plugin.CurrentMode);
        }
    }

    [Fact]
    public void WheelInAtClosestZoomCyclesAndWheelOutLeavesFirstPerson()
    {
        // A wheel-in after wheeling out by 2 is not at the closest zoom, so the mode must stay
        // ThirdPerson.
        Engine.Scroll(-2f);
        Frames(30);
        Engine.Scroll(1f);
        Assert.Equal(ThirdPerson, Plugin.CurrentMode);
        ScrollAtClosestZoom();
        Assert.Equal(FirstPersonHelmet, Plugin.CurrentMode);
        Engine.Scroll(-1f);
        Assert.Equal(ThirdPerson, Plugin.CurrentMode);

        // With FirstPersonHelmet as the only mode, wheeling out has no ThirdPerson to go to and
        // the mode must stay.
        Respawn(FirstPersonHelmet);
        Engine.Scroll(-1f);
        Assert.Equal(FirstPersonHelmet, Plugin.CurrentMode);
    }

    [Fact]
    public void WheelDoesNotSwitchWhilePlacingWithMapOpenAtAStationOrInInventory()
    {
        // Each blocker from World's list is opened for one full ScrollAtClosestZoom, then closed,
        // before the mode is checked.
        foreach (System.Action<bool> open in WheelBlockers())
        {
            open(true);
            ScrollAtClosestZoom();
            open(false);
            Assert.Equal(ThirdPerson, Plugin.CurrentMode);
        }
        // With the scroll setting off, the wheel must not switch even with no blocker open.
        Plugin.AllowScrollToChangeState.Value = false;
        ScrollAtClosestZoom();
        Assert.Equal(ThirdPerson, Plugin.CurrentMode);
    }

    [Fact]
    public void WheelIsLeftAloneWhileTheOtherModsBuildModeIsActive()
    {
        // While the flag reads true the wheel is left to the other mod, so the mode stays
        // ThirdPerson.
        ABM.isActive = true;
        ScrollAtClosestZoom();
        Assert.Equal(ThirdPerson, Plugin.CurrentMode);
        ABM.isActive = false;
        // The zoom is already at its closest from the earlier ScrollAtClosestZoom, so one wheel-in
        // is enough to reach FirstPersonHelmet.
        Engine.Scroll(1f);
        Assert.Equal(FirstPersonHelmet, Plugin.CurrentMode);
    }

    [Fact]
    public void SpawnStartsInTheFirstAllowedModeATenthOfASecondLaterAndDeathReturnsToThirdPerson()
    {
        Plugin.AllowedModes = new List<FirstPersonModes> { FirstPersonNoHelmet, ThirdPerson };
        // Damage of 1000 kills the player before SpawnPlayer runs, so this step covers both death
        // and a fresh spawn.
        Player.m_localPlayer.Damage(new HitData { m_damage = 1000f });
        Game.instance.SpawnPlayer();
        // Five frames are about 0.083 s, short of a tenth of a second, so the mode is still
        // ThirdPerson; two more frames reach about 0.117 s and the switch has happened.
        Frames(5);
        Assert.Equal(ThirdPerson, Plugin.CurrentMode);
        Frames(2);
        Assert.Equal(FirstPersonNoHelmet, Plugin.CurrentMode);
        Assert.Equal(0.05f, GameCameraView.nearClipPlane);

        Player.m_localPlayer.Damage(new HitData { m_damage = 1000f });
        Assert.Equal(ThirdPerson, Plugin.CurrentMode);
        // Dying returns the camera at once to ThirdPerson and to the camera's default near plane
        // of 0.3.
        Assert.Equal(0.3f, GameCameraView.nearClipPlane);
    }

    [Fact]
    public void FirstPersonPlacesTheCameraAtTheHelmetJointAndSetsNearPlaneAndFov()
    {
        Plugin.OverrideFoV.Value = true;
        Plugin.FPSNearPlane.Value = 0.02f;
        Player player = Respawn(FirstPersonHelmet, ThirdPerson);
        Assert.Equal(0.02f, GameCameraView.nearClipPlane);
        Assert.Equal(90f, GameCameraView.fieldOfView);
        // Checks only the height, to two decimal places, against the Helmet_attach joint.
        Assert.Equal(player.m_head.Find("Helmet_attach").position.y, GameCameraView.transform.position.y, 2);

        Press(KeyCode.F8);
        Frames(1);
        // Back in ThirdPerson, one frame later the near plane is the camera's default 0.3 and the
        // field of view is 65.
        Assert.Equal(0.3f, GameCameraView.nearClipPlane);
        Assert.Equal(65f, GameCameraView.fieldOfView);
    }

    [Fact]
    public void EachFirstPersonModeHidesItsOwnParts()
    {
        Plugin.JawFix.Value = true;
        Player player = Respawn(ThirdPerson, FirstPersonHelmet, FirstPersonNoHelmet, FirstPersonNoHelmetAlt, FirstPersonOnlyWeapons);
        player.EquipItem(new ItemDrop.ItemData { m_shared = { m_name = "helmet", m_itemType = ItemDrop.ItemData.ItemType.Helmet } });
        Transform head = player.m_head, jaw = head.Find("Jaw");
        // Single demands exactly one child under Helmet_attach, so a second helmet object left
        // behind would fail the test.
        GameObject Helmet() => head.Find("Helmet_attach").Cast<Transform>().Single().gameObject;
        bool Body() => player.GetVisual().transform.Find("body").GetComponent<SkinnedMeshRenderer>().enabled;

        Press(KeyCode.F8);
        Assert.Equal(FirstPersonHelmet, Plugin.CurrentMode);
        Assert.True(Helmet().activeSelf);
        // In FirstPersonHelmet with JawFix on, only the jaw is shrunk to 0.0001 and the head keeps
        // its full scale.
        Assert.Equal(0.0001f, jaw.localScale.x);
        Assert.Equal(1f, head.localScale.x);

        Press(KeyCode.F8);
        Assert.False(Helmet().activeSelf);
        Assert.Equal(0.0001f, head.localScale.x);

        Press(KeyCode.F8);
        Assert.Equal(FirstPersonNoHelmetAlt, Plugin.CurrentMode);
        // A helmet equipped while already in FirstPersonNoHelmetAlt must still be hidden after one
        // frame, while the body stays drawn.
        player.EquipItem(new ItemDrop.ItemData { m_shared = { m_name = "helmet", m_itemType = ItemDrop.ItemData.ItemType.Helmet } });
        Frames(1);
        Assert.False(Helmet().activeSelf);
        Assert.True(Body());

        Press(KeyCode.F8);
        Assert.False(Body());

        // Wrapping back to ThirdPerson must restore the helmet, the body and both scales to 1.
        Press(KeyCode.F8);
        Assert.Equal(ThirdPerson, Plugin.CurrentMode);
        Assert.True(Helmet().activeSelf);
        Assert.True(Body());
        Assert.Equal(1f, jaw.localScale.x);
        Assert.Equal(1f, head.localScale.x);
    }

    [Fact]
    public void BodyVisibilityFollowsAimingBlockingMeleeFixAndNoBody()
    {
        // With all three settings off, aiming with a bow (Mouse0) and blocking (Mouse1) must each
        // hide the body, and two frames with no key held must show it again.
        Plugin.MeleeAimFix.Value = false;
        Plugin.ShowBodyWhenAiming.Value = false;
        Plugin.ShowBodyWhenBlocking.Value = false;
        Player player = Respawn(FirstPersonHelmet, FirstPersonNoBody);
        Assert.True(player.m_visible);
        player.EquipItem(new ItemDrop.ItemData { m_shared = { m_itemType = ItemDrop.ItemData.ItemType.Bow } });
        Hold(2, KeyCode.Mouse0);
        Assert.False(player.m_visible);
        Hold(2, KeyCode.Mouse1);
        Assert.False(player.m_visible);
        Frames(2);
        Assert.True(player.m_visible);

        // With MeleeAimFix on, holding both buttons must leave the body visible.
        Plugin.MeleeAimFix.Value = true;
        Hold(2, KeyCode.Mouse0, KeyCode.Mouse1);
        Assert.True(player.m_visible);

        // F8 moves to FirstPersonNoBody, which keeps the body hidden one frame later.
        Press(KeyCode.F8);
        Frames(1);
        Assert.False(player.m_visible);
    }

    [Fact]
    public void MeleeAimFixAimsLocalAttacksFromTheCameraInFirstPerson()
    {
        Player player = Respawn(FirstPersonHelmet, FirstPersonOnlyWeapons);
        // A Mouse Y value of 30 for one frame tilts the view, and the following attack's direction
        // must then point up by more than 0.4.
        Input.Axes["Mouse Y"] = 30f;
        Frames(1);
        Press(KeyCode.Mouse0);
        Assert.Equal(0f, player.m_currentAttack.m_attackHeight);
        Assert.Same(GameCamera.instance.transform, player.m_currentAttack.m_meleeOrigin);
        Assert.True(player.m_currentAttack.m_meleeDir.y > 0.4f);

        // A bow attack keeps its height of 1.2, so the melee aim changes do not apply to it.
        player.EquipItem(new ItemDrop.ItemData { m_shared = { m_itemType = ItemDrop.ItemData.ItemType.Bow } });
        Press(KeyCode.Mouse0);
        Assert.Equal(1.2f, player.m_currentAttack.m_attackHeight);

        // With nothing in the right hand and the mode switched to FirstPersonOnlyWeapons, the
        // attack must keep the player's transform as its origin and a height of 0.
        player.m_rightItem = null;
        Press(KeyCode.F8);
        Press(KeyCode.Mouse0);
        Assert.Equal(0f, player.m_currentAttack.m_attackHeight);
        Assert.Same(player.transform, player.m_currentAttack.m_meleeOrigin);
    }

    [Fact]
    public void ShipControlsMoveToTheBottomCentreInFirstPerson()
    {
        Respawn(FirstPersonNoHelmet);
        // 960 is half of the stub screen's 1920 width and 216 is a fifth of its 1080 height.
        Assert.Equal(new Vector3(960f, 216f, 0.1f), Hud.instance.m_shipControlsRoot.transform.position);
    }
}

/// <summary>A type by the name that the build-mode compatibility check looks up.</summary>
public static class ABM
{
    /// <summary>
    /// Set true to stand for the other mod's build mode being active; tests set it back to false,
    /// since a static field keeps its value between tests in the same run.
    /// </summary>
    public static bool isActive;
}
