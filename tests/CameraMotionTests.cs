/*
 * Checks the camera's motion effects: shake on damage, wheel zoom easing, third-person roll and
 * shoulder swap, first-person bob, crouch and lean, and weapon sway. Each case runs frames after
 * an input or a config change and then reads the camera transform, the third-person offset or the
 * hand position. Shake strength is read from CameraMotion's private static _shakeMag field, which
 * keeps its value from one hit to the next.
 */
using System.Reflection;
using Calvavex.CameraSuite;
using UnityEngine;
using Xunit;
using static Calvavex.CameraSuite.FirstPersonModes;

namespace CameraSuite.Tests;

public class CameraMotionTests : World
{
    private static Vector3 CameraPosition => GameCameraView.transform.position;
    /// <summary>
    /// eulerAngles.z lies in 0..360, so angles above 180 have 360 subtracted to give a signed roll.
    /// For example, 357 reads as -3.
    /// </summary>
    private static float Roll => Mathf.Abs(GameCameraView.transform.eulerAngles.z) > 180f ? GameCameraView.transform.eulerAngles.z - 360f : GameCameraView.transform.eulerAngles.z;

    private static float ShakeMagnitude(float damage)
    {
        Player.m_localPlayer.Damage(new HitData { m_damage = damage });
        // The field is static, so GetValue takes null. This throws if the field is renamed or
        // stops being static.
        return (float)typeof(CameraMotion).GetField("_shakeMag", BindingFlags.NonPublic | BindingFlags.Static).GetValue(null);
    }

    [Fact]
    public void DamageShakesTheCameraUntilTheDurationHasPassed()
    {
        Vector3 steady = CameraPosition;
        Player.m_localPlayer.Damage(new HitData { m_damage = 20f });
        Frames(1);
        Assert.NotEqual(steady, CameraPosition);
        // The shake from a 20-damage hit is over after 22 frames, and the camera returns exactly
        // to its steady position.
        Frames(21);
        Assert.Equal(steady, CameraPosition);
    }

    [Fact]
    public void ShakeScalesWithDamageWithinItsBoundsAndNeedsDamageAndEnable()
    {
        CameraMotion.ShakeMagnitude.Value = 1f;
        // The expected values fit 0.05 per point of damage held between 0.3 and 3: 10 gives 0.5, 2
        // would give 0.1 and becomes 0.3, and 100 would give 5 and becomes 3.
        Assert.Equal(0.5f, ShakeMagnitude(10f));
        Assert.Equal(0.3f, ShakeMagnitude(2f));
        Assert.Equal(3f, ShakeMagnitude(100f));
        // Zero damage, and a hit while shake is disabled, start no new shake, so the field keeps
        // the 3 left by the previous hit.
        Assert.Equal(3f, ShakeMagnitude(0f));
        CameraMotion.ShakeEnable.Value = false;
        Assert.Equal(3f, ShakeMagnitude(10f));
    }

    [Fact]
    public void WheelSetsAZoomTargetThatTheDistanceEasesTowards()
    {
        // The limit is raised to 100, but the zoom still settles at 20, so the eased distance is
        // capped separately from m_maxDistance.
        GameCamera.instance.m_maxDistance = 100f;
        Engine.Scroll(-100f);
        // Right after the scroll the distance is already above 50, before the 120 frames of easing
        // bring it down to 20. Scrolling the other way settles at 1.
        Assert.True(Distance > 50f);
        Frames(120);
        Assert.Equal(20f, Distance, 1);
        Engine.Scroll(100f);
        Frames(120);
        Assert.Equal(1f, Distance, 1);
    }

    [Fact]
    public void WheelLeavesTheZoomTargetWhilePlacingWithMapOpenAtAStationOrInInventory()
    {
        Engine.Scroll(-1f);
        Frames(60);
        float target = Distance;
        // Each blocker opens one state, such as map, placement, station or inventory. A scroll
        // made while it is open must leave the eased distance where it had settled.
        foreach (System.Action<bool> open in WheelBlockers())
        {
            open(true);
            Engine.Scroll(-1f);
            Frames(90);
            open(false);
            Assert.Equal(target, Distance, 1);
        }
    }

    [Fact]
    public void ThirdPersonRollsWithStrafingAndSideSlope()
    {
        Hold(120, KeyCode.D);
        // Strafing right for 120 frames settles at a roll of -3, and a 45° ground slope then moves
        // it to 2.
        Assert.Equal(-3f, Roll, 1);
        Physics.GroundSlope = 45f;
        Frames(120);
        Assert.Equal(2f, Roll, 1);
    }

    [Fact]
    public void ShoulderSwapMovesToTheOtherShoulderAndStaysThere()
    {
        // The expected side is the opposite of the current offset's sign, so the first press must
        // cross to the other shoulder at 0.45 and the second press must come back.
        float side = GameCamera.instance.m_3rdOffset.x >= 0f ? -1f : 1f;
        Press(KeyCode.V);
        Frames(5);
        Assert.Equal(side * 0.45f, GameCamera.instance.m_3rdOffset.x);
        Press(KeyCode.V);
        Frames(5);
        Assert.Equal(-side * 0.45f, GameCamera.instance.m_3rdOffset.x);
    }

    [Fact]
    public void FirstPersonBobsWhileMovingAndLowersWhileCrouching()
    {
        Respawn(FirstPersonHelmet);
        float standing = CameraPosition.y;
        Hold(12, KeyCode.W);
        // Twelve frames of walking lift the view more than 0.03 above standing, and sprinting with
        // Shift drops it below standing. After 60 idle frames it is back within three decimals.
        Assert.True(CameraPosition.y > standing + 0.03f);
        Frames(60);
        Hold(12, KeyCode.W, KeyCode.LeftShift);
        Assert.True(CameraPosition.y < standing);
        Frames(60);
        Assert.Equal(standing, CameraPosition.y, 3);

        Hold(120, KeyCode.Z);
        // Holding crouch for 120 frames settles the view 0.35 below standing.
        Assert.Equal(standing - 0.35f, CameraPosition.y, 2);
    }

    [Fact]
    public void FirstPersonLeansWithAltQAndAltEAndStandsUprightWithBoth()
    {
        Respawn(FirstPersonHelmet);
        float x = CameraPosition.x;
        Hold(120, KeyCode.Q, KeyCode.LeftAlt);
        Assert.Equal(-20f, Roll, 1);
        Assert.True(CameraPosition.x < x - 0.3f);
        Hold(120, KeyCode.E, KeyCode.LeftAlt);
        Assert.Equal(20f, Roll, 1);
        Assert.True(CameraPosition.x > x + 0.3f);
        // Holding both lean keys cancels out to an upright roll of 0, not whichever key was
        // pressed last.
        Hold(120, KeyCode.E, KeyCode.Q, KeyCode.LeftAlt);
        Assert.Equal(0f, Roll, 1);
    }

    [Fact]
    public void WeaponSwaysInFirstPersonOnly()
    {
        Player player = Player.m_localPlayer;
        Frames(5);
        // In third person the hand stays at its rest position of (0, 1.1, 0), so sway applies only
        // in first person.
        Assert.Equal(new Vector3(0f, 1.1f, 0f), player.m_rightItemTransform.localPosition);
        Respawn(FirstPersonHelmet);
        Frames(5);
        Transform hand = Player.m_localPlayer.m_rightItemTransform;
        Assert.NotEqual(new Vector3(0f, 1.1f, 0f), hand.localPosition);
        for (int i = 0; i < 300; i++)
        {
            Frames(1);
            // 0.02 × 1.42 is just over √2 × 0.02, the diagonal of a 0.02 offset on two axes, so
            // sway must stay within that distance of rest on every frame.
            Assert.True((hand.localPosition - new Vector3(0f, 1.1f, 0f)).magnitude <= 0.02f * 1.42f, $"hand at {hand.localPosition}");
        }
    }
}
