// Jobs E1-E5: orders by X, J, K and L (taps for the pack, holds for the selection wheel), and keys
// that do nothing while a window holds input.
using System.Linq;
using UnityEngine;
using Xunit;

public class OrderTests
{
    /// <summary>
    /// These are the byte values of WolfPetCommand as the tests compare them.
    /// </summary>
    const byte Follow = 0, Stay = 1;

    /// <summary>Wolves tamed side by side (one bone each per cooldown), then claimed one by one through the dialog.</summary>
    static EntityWolfPetK23G1C[] Pack(int n)
    {
        // The wolves stand 3 m apart from x = 2, so two wolves stand at x = 2 and x = 5.
        EntityWolfPetK23G1C[] wolves = Enumerable.Range(0, n).Select(i => Play.Wolf(2f + 3f * i, 0f)).ToArray();
        GameHost.GiveItem("wolfpetChewBone", 4 * n);
        // There are four rounds, each using one bone per wolf and then waiting 31 s so each wolf's
        // cooldown has passed before the next bone. That uses exactly the 4 × n bones given.
        for (int round = 0; round < 4; round++) { foreach (var w in wolves) GameHost.Use(w, "wolfpet_tame"); GameHost.Wait(31f); }
        foreach (var w in wolves)
        {
            // Claiming is done from 1.5 m, one wolf at a time. Step lets the dialog show, and
            // Return confirms it.
            GameHost.Goto(w.position + new Vector3(1.5f, 0f, 0f));
            GameHost.Use(w, "wolfpet_claim");
            GameHost.Step();
            GameHost.Press(KeyCode.Return);
        }
        return wolves;
    }

    /// <summary>Leaves the wolf staying where it is and puts the player at the spot.</summary>
    static void LeaveAt(EntityWolfPetK23G1C wolf, Vector3 spot)
    {
        // The stay order is given before the move, so the wolf does not follow the player to the
        // new spot.
        GameHost.Use(wolf, "wolfpet_stay");
        GameHost.Goto(spot);
        GameHost.Step();
    }

    static float Gap(Entity a, Entity b) { return Play.Flat(a.position, b.position); }

    [Fact]
    public void E1_RecallWithWhistle()
    {
        EntityPlayerLocal player = Play.Start();
        EntityWolfPetK23G1C wolf = Play.OwnedWolf();
        LeaveAt(wolf, wolf.position + new Vector3(20f, 0f, 0f));
        GameHost.Press(KeyCode.X);
        // A tap of X whistles for owned wolves in reach. The toast shows how many answered, and
        // the whistle sound is logged with its length.
        Assert.Equal("Whistle! Come back! (1)", Play.LastToast());
        Assert.Contains("WolfPet_HumanStyleWhistle_R16 1.00s", StandIn.Sounds);
        Assert.True(WolfPetOrders.IsRecalling(wolf));
        // Recall ends by itself. The test then expects the wolf within 2.8 m of the player and
        // back on follow.
        Play.WaitFor(() => !WolfPetOrders.IsRecalling(wolf), 15f);
        Assert.True(Gap(wolf, player) < 2.8f);
        Assert.Equal(Follow, wolf.WolfPetCommand);

        LeaveAt(wolf, wolf.position + new Vector3(20f, 0f, 0f));
        // Holding X for half a second opens the choose-wolf wheel in place of whistling at once.
        // Picking the wolf there whistles again, so two sounds are logged in all.
        GameHost.HoldKey(KeyCode.X, 0.5f);
        Assert.Contains(GameHost.ScreenText(), l => l.Contains("WHISTLE - CHOOSE WOLF"));
        Assert.True(GameHost.Click("Wolf #" + wolf.entityId));
        Assert.Equal("Come back, Wolf #" + wolf.entityId + "!", Play.LastToast());
        Assert.True(WolfPetOrders.IsRecalling(wolf));
        Assert.Equal(2, StandIn.Sounds.Count);
    }

    [Fact]
    public void E1_RecallReachesOnly35m_AndATapIsUnder042s()
    {
        EntityPlayerLocal player = Play.Start();
        EntityWolfPetK23G1C[] w = Pack(2);
        LeaveAt(w[0], w[0].position);
        // While the player moves 30 m away, w[1] follows and w[0] stays behind.
        GameHost.Goto(w[1].position + new Vector3(-30f, 0f, 0f));   // w[1] follows, w[0] stays
        // The wait ends once w[1] has caught up to within 2.8 m.
        Play.WaitFor(() => Gap(w[1], player) < 2.8f, 20f);
        LeaveAt(w[1], w[1].position + new Vector3(-20f, 0f, 0f));   // w[1] at 20 m, w[0] over 35 m
        Assert.True(Gap(w[0], player) > 35f);
        GameHost.HoldKey(KeyCode.X, 0.4f);                           // released before 0.42 s: a tap
        Assert.Equal("Whistle! Come back! (1)", Play.LastToast());
        Assert.True(WolfPetOrders.IsRecalling(w[1]));
        Assert.False(WolfPetOrders.IsRecalling(w[0]));

        GameHost.Goto(player.position + new Vector3(-50f, 0f, 0f));  // nobody within 35 m
        GameHost.HoldKey(KeyCode.X, 0.5f);
        // A hold with no wolf in reach shows the same message and opens no wheel.
        Assert.Equal("No active owned wolves within 35m", Play.LastToast());
        Assert.DoesNotContain(GameHost.ScreenText(), l => l.Contains("CHOOSE WOLF"));
        GameHost.Press(KeyCode.X);
        Assert.Equal("No active owned wolves within 35m", Play.LastToast());
        // The only sound in the log is the earlier whistle.
        Assert.Single(StandIn.Sounds);                               // no whistle without a wolf
    }

    [Fact]
    public void E2_Stay()
    {
        Play.Start();
        EntityWolfPetK23G1C[] w = Pack(2);
        // One Step passes before the tap of J. The tap then sets every wolf in the pack to stay,
        // and the toast counts them.
        GameHost.Step();
        GameHost.Press(KeyCode.J);
        Assert.Equal("Pack STAY: 2 wolves", Play.LastToast());
        Assert.All(w, x => Assert.Equal(Stay, x.WolfPetCommand));

        foreach (var x in w) GameHost.Use(x, "wolfpet_follow");
        // Holding J offers each wolf by name plus STAY ALL. Choosing one wolf changes only that
        // wolf.
        GameHost.HoldKey(KeyCode.J, 0.5f);
        Assert.Contains(GameHost.ScreenText(), l => l.Contains("STAY - CHOOSE WOLF"));
        Assert.True(GameHost.Click("Wolf #" + w[1].entityId));
        Assert.Equal("Wolf #" + w[1].entityId + ": STAY!", Play.LastToast());
        Assert.Equal(Follow, w[0].WolfPetCommand);
        Assert.Equal(Stay, w[1].WolfPetCommand);

        GameHost.HoldKey(KeyCode.J, 0.5f);
        Assert.True(GameHost.Click("STAY ALL"));
        Assert.Equal("Pack STAY: 2 wolves", Play.LastToast());
        Assert.All(w, x => Assert.Equal(Stay, x.WolfPetCommand));
    }

    [Fact]
    public void E3_Attack()
    {
        EntityPlayerLocal player = Play.Start();
        EntityWolfPetK23G1C[] w = Pack(2);
        EntityAlive zombie = (EntityAlive)GameHost.Spawn("zombieBoe", player.position + new Vector3(0f, 0f, 15f));
        GameHost.Face(zombie);
        // A tap of K gives each wolf a manual attack on the faced zombie and sets it as their
        // target. The toast reports the wolves that took the order out of the pack's size.
        GameHost.Press(KeyCode.K);
        Assert.Equal("Pack ATTACK: 2/2 wolves", Play.LastToast());
        Assert.All(w, x => { Assert.True(WolfPetOrders.HasManualAttack(x)); Assert.Same(zombie, x.GetAttackTarget()); });
        GameHost.Hit(zombie, player, 1000);
        GameHost.Wait(0.5f);                                          // the wolf's tick runs every 0.35 s
        // Once the zombie is struck with 1000 damage and a tick has run, the manual attack and the
        // target are cleared on every wolf.
        Assert.All(w, x => { Assert.False(WolfPetOrders.HasManualAttack(x)); Assert.Null(x.GetAttackTarget()); });

        EntityAlive second = (EntityAlive)GameHost.Spawn("zombieBoe", player.position + new Vector3(0f, 0f, 15f));
        GameHost.Face(second);
        // Holding K offers a single wolf to choose, and only the chosen one gets the manual
        // attack.
        GameHost.HoldKey(KeyCode.K, 0.5f);
        Assert.Contains(GameHost.ScreenText(), l => l.Contains("ATTACK - CHOOSE WOLF"));
        Assert.True(GameHost.Click("Wolf #" + w[0].entityId));
        Assert.StartsWith("Wolf #" + w[0].entityId + ": Attack!", Play.LastToast());
        Assert.True(WolfPetOrders.HasManualAttack(w[0]));
        Assert.False(WolfPetOrders.HasManualAttack(w[1]));

        GameHost.Hit(second, player, 1000);
        GameHost.Spawn("zombieBoe", player.position + new Vector3(0f, 0f, 20f));
        GameHost.Face(player.position + new Vector3(0f, 1.6f, -10f));   // back to the zombie
        GameHost.Press(KeyCode.K);
        // With no zombie faced, a tap and a hold give different messages, and the hold opens no
        // wheel.
        Assert.Equal("Face a zombie BEFORE pressing K (max 45m)", Play.LastToast());
        GameHost.HoldKey(KeyCode.K, 0.5f);
        Assert.Equal("Face a zombie BEFORE holding K", Play.LastToast());
        Assert.DoesNotContain(GameHost.ScreenText(), l => l.Contains("CHOOSE WOLF"));
    }

    [Fact]
    public void E3_AttackNeedsTheWolfWithin40mOfTheZombie_AndTheTargetIsTakenAtThePress()
    {
        EntityPlayerLocal player = Play.Start();
        EntityWolfPetK23G1C wolf = Play.OwnedWolf();
        LeaveAt(wolf, wolf.position + new Vector3(10f, 0f, 0f));
        EntityAlive zombie = (EntityAlive)GameHost.Spawn("zombieBoe", player.position + new Vector3(34f, 0f, 0f));
        GameHost.Face(zombie);
        // The zombie is in the player's reach but 44 m from the wolf, so the wolf refuses. The
        // toast names distance and puppy defense as the reasons.
        GameHost.Press(KeyCode.K);                                    // player 34 m, wolf 44 m away
        Assert.Equal("No wolf able to attack (check distance / puppy defense)", Play.LastToast());
        Assert.False(WolfPetOrders.HasManualAttack(wolf));

        EntityAlive near = (EntityAlive)GameHost.Spawn("zombieBoe", wolf.position + new Vector3(0f, 0f, 12f));
        GameHost.Face(near);
        // Key down and key up are split by a Step each so the facing can change in between. The
        // short press still counts as a tap, and the target is the zombie faced when K went down.
        StandIn.KeyDown(KeyCode.K); GameHost.Step();
        GameHost.Face(player.position + new Vector3(-10f, 1.6f, 0f)); // turned away before the release
        StandIn.KeyUp(KeyCode.K); GameHost.Step();
        Assert.Equal("Pack ATTACK: 1/1 wolves", Play.LastToast());
        Assert.Same(near, wolf.GetAttackTarget());
    }

    [Fact]
    public void E4_GoHome()
    {
        EntityPlayerLocal player = Play.Start();
        EntityWolfPetK23G1C wolf = Play.OwnedWolf();
        GameHost.Press(KeyCode.L);
        // Without a home the wolf is skipped, and the toast counts it apart from the wolves sent.
        Assert.Equal("Go Home: 0/1 wolves (1 skipped)", Play.LastToast());
        GameHost.HoldKey(KeyCode.L, 0.5f);
        Assert.True(GameHost.Click("Wolf #" + wolf.entityId));
        Assert.Equal("Wolf #" + wolf.entityId + ": Assign a Wolf Home first (Wolf Status)", Play.LastToast());

        // The kennel is placed one cell along x and one along z from the player's floored
        // position.
        Vector3i cell = new Vector3i(Mathf.FloorToInt(player.position.x) + 1, 0, Mathf.FloorToInt(player.position.z) + 1);
        Assert.True(GameHost.PlaceBlock("wolfpetKennel", cell));
        GameHost.Use(wolf, "wolfpet_status");
        GameHost.Step();
        Assert.True(GameHost.Click("HOME"));
        Assert.True(GameHost.Click("ASSIGN HOME"));
        GameHost.Press(KeyCode.Escape);
        Assert.True(wolf.WolfPetKennelSet);

        GameHost.Goto(player.position + new Vector3(20f, 0f, 0f));
        // The player moves 20 m and waits until the wolf follows within 2.8 m, so the wolf has to
        // walk back to the kennel.
        Play.WaitFor(() => Gap(wolf, player) < 2.8f, 20f);
        GameHost.Press(KeyCode.L);
        Assert.Equal("Go Home: 1/1 wolves", Play.LastToast());
        // Heading home ends once the wolf arrives. It is then within 3 m of its kennel and set to
        // stay.
        Play.WaitFor(() => !WolfPetHome.IsHeadingHome(wolf.entityId), 20f);
        Assert.True((wolf.position - wolf.WolfPetKennelPos).magnitude < 3f);
        Assert.Equal(Stay, wolf.WolfPetCommand);

        GameHost.Use(wolf, "wolfpet_follow");
        GameHost.HoldKey(KeyCode.L, 0.5f);
        Assert.Contains(GameHost.ScreenText(), l => l.Contains("GO HOME - CHOOSE WOLF"));
        // HOME ALL sends the wolf home even though it was just set to follow, and it ends on stay
        // as well.
        Assert.True(GameHost.Click("HOME ALL"));
        Assert.Equal("Go Home: 1/1 wolves", Play.LastToast());
        Assert.Equal(Stay, wolf.WolfPetCommand);
    }

    [Fact]
    public void E5_KeysInertWhileAWindowHoldsInput()
    {
        EntityPlayerLocal player = Play.Start();
        EntityWolfPetK23G1C wolf = Play.OwnedWolf();
        EntityAlive zombie = (EntityAlive)GameHost.Spawn("zombieBoe", player.position + new Vector3(0f, 0f, 15f));
        GameHost.Face(zombie);
        GameHost.Use(wolf, "wolfpet_status");
        // Two Steps give the status window time to open and take hold of input before the keys are
        // tried.
        GameHost.Step(2);
        // Only the number of toasts is kept, so any new toast from the keys below fails the check.
        int toasts = Play.Toasts().Length;
        // Each key is both tapped and held, covering both the pack order and the wheel.
        foreach (KeyCode k in new[] { KeyCode.X, KeyCode.J, KeyCode.K, KeyCode.L }) { GameHost.Press(k); GameHost.HoldKey(k, 0.5f); }
        Assert.Equal(toasts, Play.Toasts().Length);
        Assert.Empty(StandIn.Sounds);
        Assert.Equal(Follow, wolf.WolfPetCommand);
        Assert.False(WolfPetOrders.HasManualAttack(wolf));
        Assert.DoesNotContain(GameHost.ScreenText(), l => l.Contains("CHOOSE WOLF"));

        GameHost.Press(KeyCode.Escape);   // closes the status window
        GameHost.Press(KeyCode.Escape);   // the game's in-game menu: the cursor is free
        // The in-game menu frees the cursor, and while it is open J still changes nothing.
        Assert.Contains("ingameMenu", GameHost.OpenWindows());
        GameHost.Press(KeyCode.J);
        Assert.Equal(Follow, wolf.WolfPetCommand);

        GameHost.Press(KeyCode.Escape);   // back in play
        // An open wheel holds input too. Only after CANCEL closes it does J set the wolf to stay.
        GameHost.HoldKey(KeyCode.X, 0.5f);           // the wheel holds input: J does nothing
        GameHost.Press(KeyCode.J);
        Assert.Equal(Follow, wolf.WolfPetCommand);
        Assert.True(GameHost.Click("CANCEL"));
        GameHost.Press(KeyCode.J);
        Assert.Equal(Stay, wolf.WolfPetCommand);
    }
}
