/*
 * Checks the headlight, a point light named "CameraSuite_Headlight" that follows the player's head
 * using the configured intensity, range, colour and offset. Hotkeys change it and save to the
 * config, and disabling it or logging out destroys the light object. Light is looked up by name on
 * every access and is null when the object is gone.
 */
using System.IO;
using Calvavex.CameraSuite;
using UnityEngine;
using Xunit;

namespace CameraSuite.Tests;

public class HeadlightTests : World
{
    private static Light Light => GameObject.Find("CameraSuite_Headlight")?.GetComponent<Light>();

    [Fact]
    public void HeadlightFollowsTheHeadWithItsConfiguredLight()
    {
        Headlight.Intensity.Value = 20f;
        Headlight.Enable.Value = true;
        Headlight.Height.Value = 2f;
        Headlight.Depth.Value = 1f;
        Frames(1);
        Transform head = Player.m_localPlayer.m_head;
        Assert.Equal(LightType.Point, Light.type);
        // Intensity is set to 20 but the light shows 8, so values are capped there.
        Assert.Equal(8f, Light.intensity);
        Assert.Equal(30f, Light.range);
        // The light sits at the head plus (0, height, depth) on the world axes, and it must still
        // be there after 30 frames of walking.
        Near(head.position + new Vector3(0f, 2f, 1f), Light.transform.position);

        Hold(30, KeyCode.W);
        Near(head.position + new Vector3(0f, 2f, 1f), Light.transform.position);
        Headlight.ColorGreen.Value = 0.5f;
        Headlight.Range.Value = 12f;
        // Colour and range changes show up on the light at once, before another frame runs.
        Assert.Equal(new Color(1f, 0.5f, 1f), Light.color);
        Assert.Equal(12f, Light.range);
    }

    [Fact]
    public void HotkeysToggleStepAndMoveTheLightOneAFrameWithAStatus()
    {
        Headlight.Enable.Value = true;
        Headlight.Intensity.Value = 7.9f;
        Frames(1);
        // Adding Equals to this frame's keys together with the Control+L press shows that only one
        // hotkey is handled per frame: the light toggles off and its intensity stays at 7.9.
        Input.KeysDown.Add(KeyCode.Equals);
        Press(KeyCode.L, KeyCode.LeftControl);
        Assert.False(Light.enabled);
        Assert.Equal(7.9f, Light.intensity);
        Assert.Equal("Headlight OFF [intensity: 7.90, height: 5.00, depth: 0.00]", LastMessage);

        Press(KeyCode.Equals, KeyCode.LeftControl);
        // Each step is 0.25. Stepping up from 7.9 stops at the cap of 8, and stepping down gives
        // 7.75.
        Assert.Equal(8f, Light.intensity);
        Press(KeyCode.Minus, KeyCode.LeftControl);
        Assert.Equal(7.75f, Light.intensity);
        Press(KeyCode.PageUp, KeyCode.LeftControl);
        Press(KeyCode.Home, KeyCode.LeftControl);
        Press(KeyCode.Home, KeyCode.LeftControl);
        // PageUp raises the height from 5 to 5.25, and two presses of Home raise the depth from 0
        // to 0.5. The message shows two decimals and reports OFF because the light was toggled off
        // earlier.
        Assert.Equal("Headlight OFF [intensity: 7.75, height: 5.25, depth: 0.50]", LastMessage);
        Press(KeyCode.End, KeyCode.LeftControl);
        Press(KeyCode.PageDown, KeyCode.LeftControl);
        Press(KeyCode.PageDown, KeyCode.LeftControl);
        // End lowers the depth to 0.25, and two presses of PageDown lower the height to 4.75. Both
        // values are saved to the config file.
        Assert.Equal(4.75f, Headlight.Height.Value);
        Assert.Equal(0.25f, Headlight.Depth.Value);
        string config = File.ReadAllText(Plugin.Instance.Config.ConfigFilePath);
        Assert.Contains("Height = 4.75", config);
        Assert.Contains("Depth = 0.25", config);
    }

    [Fact]
    public void DisablingOrLosingThePlayerRemovesTheLightAndEnablingMakesANewOne()
    {
        Headlight.Enable.Value = true;
        Frames(1);
        Light first = Light;
        Headlight.Enable.Value = false;
        Frames(1);
        Assert.Null(Light);
        // Unity's bool operator reports a destroyed object as false, so the old reference shows
        // that the light was destroyed and not just hidden.
        Assert.False(first);

        Headlight.Enable.Value = true;
        Frames(1);
        Light second = Light;
        Assert.True(second);
        Game.instance.Logout();
        Frames(1);
        Assert.False(second);
        Game.instance.SpawnPlayer();
        Frames(1);
        // A new spawn gets a new light without Enable being set again.
        Assert.True(Light);
    }
}
