/*
 * Drives one pass through the admin panel in a test game: F7 opens it, its header drags it, every
 * tab is clicked and drawn, and Escape closes it. The checks on the player controller, scroll
 * wheel and cursor show that the game's input is held back only while the panel is open.
 */
using System;
using System.Linq;
using Example;
using UnityEngine;
using Xunit;

namespace ValheimAdminTool.Tests;

public class MenuTests
{
    [Fact]
    public void F7OpensThePanelEveryTabRendersAndEscapeClosesIt()
    {
        using var game = new TestGame();
        var controller = Player.m_localPlayer.GetComponent<PlayerController>();
        Assert.True(controller.TakeInput());
        game.Press(KeyCode.F7);
        Assert.True(TestGame.PanelOpen);
        Assert.Equal(2500, Host.Objects.First(go => go.name == "ValheimAdminToolUI").GetComponent<Canvas>().sortingOrder);
        // While the panel is open the game gets no input, no scroll wheel and a free cursor.
        Assert.False(controller.TakeInput());
        Input.mouseScrollDelta = new Vector2(0f, 1f);
        Assert.Equal(0f, ZInput.GetMouseScrollWheel());
        Assert.True(ZCursor.Visible);
        // The top strip drags the panel; the grabbed point stays under the pointer.
        var header = Host.Objects.First(go => go.name == "DragHeader");
        var panel = (RectTransform)header.transform.parent;
        Vector2 start = panel.anchoredPosition;
        // The pointer moves from (960, 900) to (1060, 850), a step of (100, -50), so the panel's
        // anchored position must move by that same step.
        Host.BeginDrag(header, new Vector2(960f, 900f));
        Host.Drag(header, new Vector2(1060f, 850f));
        Assert.Equal(start + new Vector2(100f, -50f), panel.anchoredPosition);
        // Each AdminTab name is the label of its tab button; a frame runs after each click so the
        // tab is drawn before errors are checked.
        foreach (string tab in Enum.GetNames(typeof(AdminTab)))
        {
            Assert.True(ScreenText.Click(tab), tab);
            game.Frames();
        }
        Assert.NotNull(ScreenText.Find("Show version"));
        game.AssertNoErrors();
        game.Press(KeyCode.Escape);
        Assert.False(TestGame.PanelOpen);
        Assert.True(controller.TakeInput());
    }
}
