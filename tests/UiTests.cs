// Jobs L1-L3: toasts, and the input lock and Escape of wolf windows.
using System.Linq;
using UnityEngine;
using Xunit;

public class UiTests
{
    [Fact]
    public void L1_Toasts()
    {
        Play.Start();
        EntityWolfPetK23G1C wolf = Play.Wolf(3, 0);
        GameHost.Use(wolf, "wolfpet_tame");          // no bone: amber
        GameHost.GiveItem("wolfpetChewBone", 1);
        GameHost.Use(wolf, "wolfpet_tame");          // accepted: green
        GameHost.Step();
        DrawnControl[] toasts = StandIn.Drawn.Where(c => c.Owner is WolfPetCareToast && c.Kind == "Box").ToArray();
        Assert.Equal(2, toasts.Length);
        Assert.Contains("Missing: Wolf Chew Bone", toasts[0].Text);
        // Amber is told from green only by which colour channel is larger, red here and green for
        // the accepted treat.
        Assert.True(toasts[0].Color.r > toasts[0].Color.g);
        Assert.Contains("Trust 1/4", toasts[1].Text);
        Assert.True(toasts[1].Color.g > toasts[1].Color.r);
        // Both toasts must lie past the middle of the screen on both axes.
        Assert.True(toasts.All(t => t.Rect.x > Screen.width / 2 && t.Rect.y > Screen.height / 2));
        for (int i = 0; i < 3; i++) GameHost.Use(wolf, "wolfpet_tame");   // cooling down
        GameHost.Step();
        Assert.Equal(3, Play.Toasts().Length);
        GameHost.Wait(4.1f);
        Assert.Empty(Play.Toasts());
    }

    [Fact]
    public void L2_WindowLocksInput()
    {
        EntityPlayerLocal player = Play.Start();
        EntityWolfPetK23G1C wolf = Play.TamedWolf();
        GameHost.Goto(wolf.position + new Vector3(1.5f, 0f, 0f));
        GameHost.Use(wolf, "wolfpet_claim");
        GameHost.Step();
        Vector3 at = player.position;
        float heading = player.rotation.y;
        // The keys are held and never released, so after Cancel the same held keys move and turn
        // the player, which shows the dialog alone was holding them back.
        StandIn.KeyDown(KeyCode.W); StandIn.KeyDown(KeyCode.RightArrow);
        GameHost.Wait(0.5f);
        Assert.Equal(at, player.position);
        Assert.Equal(heading, player.rotation.y);
        Assert.Equal(CursorLockMode.None, Cursor.lockState);
        Assert.True(Cursor.visible);
        GameHost.Click("Cancel");
        GameHost.Wait(0.5f);
        Assert.NotEqual(at, player.position);
        Assert.NotEqual(heading, player.rotation.y);
        Assert.Equal(CursorLockMode.Locked, Cursor.lockState);
        Assert.False(Cursor.visible);
    }

    [Fact]
    public void L3_EscapeClosesWindowOnly()
    {
        Play.Start();
        EntityWolfPetK23G1C wolf = Play.TamedWolf();
        GameHost.Goto(wolf.position + new Vector3(1.5f, 0f, 0f));
        GameHost.Use(wolf, "wolfpet_claim");
        GameHost.Step();
        StandIn.KeyDown(KeyCode.Escape); GameHost.Step();
        Assert.DoesNotContain(StandIn.Drawn, c => c.Text == "Claim this wolf?");
        // Even a fresh second press on the very next frame opens no window, and the wolf stays
        // unclaimed.
        StandIn.KeyUp(KeyCode.Escape); StandIn.KeyDown(KeyCode.Escape); GameHost.Step();   // pressed again on the next frame
        Assert.Empty(GameHost.OpenWindows());
        Assert.Equal("", wolf.WolfPetOwnerKey);
        StandIn.KeyUp(KeyCode.Escape); GameHost.Step();
        GameHost.Press(KeyCode.Escape);           // later, with no wolf window: the game's menu
        Assert.Equal(new[] { "ingameMenu" }, GameHost.OpenWindows());
    }
}
