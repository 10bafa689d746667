/*
 * Checks the settings panel drawn with immediate-mode GUI: how it opens and closes, its sections,
 * toggles, sliders, filter and mode buttons, window dragging, scrolling, and input blocking. The
 * helpers find controls in GUI.Drawn by trimmed text and click or scroll at computed screen
 * positions. A slider is found at the index right after its label.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Calvavex.CameraSuite;
using UnityEngine;
using Xunit;

namespace CameraSuite.Tests;

public class SettingsPanelTests : World
{
    /// <summary>
    /// Exactly one window may be drawn, or Single throws.
    /// </summary>
    private static Rect Window => GUI.Drawn.Single(c => c.kind == "window").rect;

    /// <summary>
    /// Returns -1 when no control has that text, which the tests use to check that a control is
    /// hidden.
    /// </summary>
    private static int IndexOf(string text) => GUI.Drawn.FindIndex(c => c.text?.Trim() == text);

    /// <summary>Scrolls the panel until the control is in view, then clicks it at a fraction of its width.</summary>
    private static void Click(int index, float across = 0.5f)
    {
        DrawnControl control = GUI.Drawn[index];
        if (!control.visible)
        {
            // The distance from the control to the panel's middle is divided by 100 to give wheel
            // units. The control is then read again because scrolling moves its rect.
            ScrollPanel((Window.y + Window.height / 2f - control.rect.y) / 100f);
            control = GUI.Drawn[index];
        }
        Engine.Click(control.rect.x + control.rect.width * across, control.rect.y + control.rect.height / 2f);
    }

    /// <summary>The wheel turns by the value over the middle of the panel.</summary>
    private static void ScrollPanel(float value)
    {
        Engine.MousePosition = new Vector2(Window.x + Window.width / 2f, Window.y + Window.height / 2f);
        Engine.Scroll(value);
    }

    private static void OpenPanel()
    {
        Press(KeyCode.F10);
        Engine.Frame();
    }

    [Fact]
    public void F10OpensThePanelCentredWithTheCursorFreeAndF10OrCloseClosesIt()
    {
        OpenPanel();
        Assert.True(CameraSuiteGUI.IsOpen);
        // The panel opens as a 480 by 680 window at (720, 200), and the cursor is freed while it
        // is open and locked again when it closes.
        Assert.Equal(new Rect(720f, 200f, 480f, 680f), Window);
        Assert.Equal((CursorLockMode.None, true), (Cursor.lockState, Cursor.visible));
        Press(KeyCode.F10);
        Assert.False(CameraSuiteGUI.IsOpen);
        Assert.Equal((CursorLockMode.Locked, false), (Cursor.lockState, Cursor.visible));

        OpenPanel();
        Click(IndexOf("✕"));
        Assert.False(CameraSuiteGUI.IsOpen);
    }

    [Fact]
    public void PanelDrawsEverySectionAndItsTogglesAndSlidersSetTheirEntries()
    {
        OpenPanel();
        string[] sections = GUI.Drawn.Where(c => c.text != null && c.text.StartsWith("◆")).Select(c => c.text).ToArray();
        Assert.Equal(14, sections.Length);
        // FoV sliders are not drawn until Override FoV is turned on.
        Assert.Equal(-1, IndexOf("FoV Third Person"));

        Click(IndexOf("Override FoV"));
        Assert.True(Plugin.OverrideFoV.Value);
        Assert.Contains("OverrideFoV = true", File.ReadAllText(Plugin.Instance.Config.ConfigFilePath));
        // Clicking 1/160 of the way along a slider sets a value near its lower end: 51 for FoV
        // Third Person and 6.219 for Max Zoom Distance.
        Click(IndexOf("FoV Third Person") + 1, 1f / 160f);
        Assert.Equal(51, Plugin.FovThird.Value);
        Click(IndexOf("Max Zoom Distance") + 1, 1f / 160f);
        Assert.Equal(6.219f, Plugin.OrbitalMaxDistance.Value);

        Click(IndexOf("Enable Shake"));
        Assert.False(CameraMotion.ShakeEnable.Value);
        // Turning shake off hides its Magnitude row.
        Assert.Equal(-1, IndexOf("Magnitude"));
    }

    [Fact]
    public void ActiveFilterButtonsStepThroughEveryFilterBothWays()
    {
        OpenPanel();
        // ◀ from None wraps back to the last filter, NightVision.
        Click(IndexOf("◀"));
        Assert.Equal(CameraFilterMode.NightVision, CameraFilters.ActiveFilter.Value);
        Click(IndexOf("▶"));
        Assert.Equal(CameraFilterMode.None, CameraFilters.ActiveFilter.Value);

        var seen = new List<int>();
        for (int i = 0; i < 61; i++)
        {
            Click(IndexOf("▶"));
            seen.Add((int)CameraFilters.ActiveFilter.Value);
        }
        // ▶ steps through every value from 1 to 60 in order and then wraps to None (0), which
        // matches the 61-mode cycle of the hotkey.
        Assert.Equal(Enumerable.Range(1, 60).Append(0), seen);
    }

    [Fact]
    public void CinematicAndFreeCameraButtonsToggleThemAndTheFreeCameraClosesThePanel()
    {
        OpenPanel();
        Click(IndexOf("▶  ENTER Cinematic Mode"));
        Assert.True(CinematicAndFreeCamera.IsCinematicActive);
        Click(IndexOf("▶  EXIT Cinematic Mode"));
        Assert.False(CinematicAndFreeCamera.IsCinematicActive);

        Click(IndexOf("▶  ENTER Free Camera"));
        Assert.True(CinematicAndFreeCamera.IsFreeCamActive);
        // Entering the free camera closes the panel as well.
        Assert.False(CameraSuiteGUI.IsOpen);
    }

    [Fact]
    public void DraggingTheHeaderMovesTheWindowAndDraggingASliderSetsIt()
    {
        OpenPanel();
        ScrollPanel(30f);
        DrawnControl slider = GUI.Drawn[IndexOf("Max Zoom Distance") + 1];
        Engine.Drag(slider.rect.x + 1f, slider.rect.y + 5f, slider.rect.x + slider.rect.width, slider.rect.y + 5f);
        // Dragging a slider to its right end sets the maximum of 200 and does not move the window.
        Assert.Equal(200f, Plugin.OrbitalMaxDistance.Value);
        Assert.Equal(new Rect(720f, 200f, 480f, 680f), Window);

        Engine.Drag(800f, 210f, 700f, 310f);
        // A header drag of (-100, +100) moves the window by the same amount, to (620, 300).
        Assert.Equal(new Rect(620f, 300f, 480f, 680f), Window);
    }

    [Fact]
    public void WithEverySectionExpandedTheLastRowsCanBeScrolledTo()
    {
        Plugin.OverrideFoV.Value = true;
        Headlight.Enable.Value = true;
        OpenPanel();
        ScrollPanel(-30f);
        // Turning on Override FoV and the headlight opens their extra rows, and the scroll must
        // still reach the final "Controls:" row.
        Assert.True(GUI.Drawn.Single(c => c.text != null && c.text.StartsWith("Controls:")).visible);
    }

    [Fact]
    public void PlayerGetsNoInputWhileThePanelIsOpen()
    {
        OpenPanel();
        Hold(10, KeyCode.W);
        Assert.Equal(Vector3.zero, Player.m_localPlayer.transform.position);
    }
}
