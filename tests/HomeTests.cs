// Jobs F1-F5: kennel and bed blocks, the info panel, assign and remove home, go home, rest and home life.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using Xunit;

/// <summary>
/// Checks how an owned wolf uses its home block: placing and picking up kennels and beds, the
/// kennel info panel, assigning and removing a home on the HOME tab, sending the wolf home, and
/// resting and living there. Each test starts with Play.Start and then either places blocks itself
/// or calls HomedWolf, which assigns the block at Cell while the player stands at Spot. Time moves
/// only through GameHost.Wait, Step and Play.WaitFor polls, so the waits set how many rest ticks or
/// home-life phases can happen. Windows are closed with CloseWindow before the next window, block
/// use or test.
/// </summary>
public class HomeTests
{
    /// <summary>
    /// The player stands here while assigning a home. The .5 coordinates put it in the middle of a
    /// block cell.
    /// </summary>
    static readonly Vector3 Spot = new Vector3(10.5f, 0f, 10.5f);
    /// <summary>
    /// ASSIGN HOME stores this block's centre, (12.5, 0.5, 12.5), as the home (see F3). That centre
    /// is about 2.83 m flat from Spot, inside the 6 m reach that ASSIGN HOME needs.
    /// </summary>
    static readonly Vector3i Cell = new Vector3i(12, 0, 12);

    /// <summary>An owned wolf at Spot with a home block of the kind at Cell, assigned through the HOME tab.</summary>
    static EntityWolfPetK23G1C HomedWolf(string block = "wolfpetKennel")
    {
        EntityWolfPetK23G1C wolf = Play.OwnedWolf();
        // The new wolf follows by default, so moving the player also brings the wolf near the
        // block.
        GameHost.Goto(Spot);
        // Gives the wolf time to arrive, so the block is within 6 m of the player or the wolf when
        // ASSIGN HOME is clicked.
        GameHost.Wait(3f);
        GameHost.PlaceBlock(block, Cell);
        Play.Status(wolf, "HOME");
        GameHost.Click("ASSIGN HOME");
        // The status window is still open after the click, and later Use and UseBlock calls expect
        // it closed.
        CloseWindow();
        return wolf;
    }

    static EntityWolfPetK23G1C HurtWolfSentHome()
    {
        EntityWolfPetK23G1C wolf = HomedWolf();
        // 100 damage with no attacker leaves health to regain, so the F5 tests can watch rest
        // raise it.
        GameHost.Hit(wolf, null, 100);
        // Go Home puts the wolf in Stay at home, which is the state in which rest ticks run.
        GameHost.Use(wolf, "wolfpet_kennel_go");
        return wolf;
    }

    /// <summary>
    /// The short wait lets the close take effect before the next input.
    /// </summary>
    static void CloseWindow() { GameHost.Press(KeyCode.Escape); GameHost.Wait(0.2f); }


    /// <summary>The wolf walks after the player to the point, a few metres at a time.</summary>
    static void Lead(EntityWolfPetK23G1C wolf, Vector3 to)
    {
        Vector3 from = GameHost.Player.position;
        // Legs are at most 8 m long. For example, 20 m gives ceil(2.5) = 3 legs of about 6.67 m,
        // and 110 m gives 14 legs of about 7.86 m.
        int steps = Mathf.CeilToInt(Play.Flat(from, to) / 8f);
        // After each leg the loop waits up to 20 s for the wolf to be within 4 m flat. The WaitFor
        // result is ignored, so a lagging wolf fails the later assertions, not this helper.
        for (int i = 1; i <= steps; i++) { GameHost.Goto(from + (to - from) * (i / (float)steps)); Play.WaitFor(() => Play.Flat(wolf.position, GameHost.Player.position) < 4f, 20f); }
    }

    /// <summary>
    /// A placed bed shows its name and exactly two commands, info and pickup. Pickup removes the
    /// block and puts one bed in the bag. Removing a kennel clears the home of the wolf assigned to
    /// it.
    /// </summary>
    [Fact]
    public void F1_KennelAndBedBlocks()
    {
        EntityPlayerLocal player = Play.Start();
        Vector3i bed = new Vector3i(3, 0, -3);
        Assert.True(GameHost.PlaceBlock("wolfpetBed", bed));
        Assert.Equal("Wolf Bed", GameHost.BlockText(bed));
        Assert.Equal(new[] { "wolfpet_kennel_info", "wolfpet_kennel_pickup" }, GameHost.BlockCommands(bed));
        Assert.True(GameHost.UseBlock(bed, "wolfpet_kennel_pickup"));
        Assert.Null(GameHost.BlockText(bed));
        // A count of exactly one assumes the starting bag holds no bed.
        Assert.Equal(1, player.bag.GetItemCount(ItemClass.GetItem("wolfpetBed")));

        EntityWolfPetK23G1C wolf = HomedWolf();
        Assert.Equal("Wolf Kennel", GameHost.BlockText(Cell));
        Assert.Equal(new[] { "wolfpet_kennel_info", "wolfpet_kennel_pickup" }, GameHost.BlockCommands(Cell));
        Assert.True(wolf.WolfPetKennelSet);
        // Removing the block unassigns the wolf: the flag goes false and the stored position
        // returns to Vector3.zero.
        Assert.True(GameHost.RemoveBlock(Cell));
        Assert.False(wolf.WolfPetKennelSet);
        Assert.Equal(Vector3.zero, wolf.WolfPetKennelPos);
    }

    /// <summary>
    /// Another player's wolf homed at the same position blocks pickup. Once only the local player's
    /// wolf lives there, pickup goes ahead.
    /// </summary>
    [Fact]
    public void F1_PickupGuardedByOtherPlayersWolf()
    {
        EntityPlayerLocal player = Play.Start();
        EntityWolfPetK23G1C mine = HomedWolf();
        EntityPlayer other = GameHost.AddRemotePlayer("Steam_76561190000000002", Spot + new Vector3(-4f, 0f, 0f));
        EntityWolfPetK23G1C theirs = Play.Wolf(Spot.x - 3f, Spot.z);
        // Keying the wolf to the remote player and copying the kennel position makes the kennel
        // count as that player's wolf's home too.
        theirs.WolfPetOwnerKey = WolfPetMpFoundation.RemotePlayerKey(other);
        theirs.WolfPetKennelSet = true;
        theirs.WolfPetKennelPos = mine.WolfPetKennelPos;
        // The refused pickup returns false. Step lets its toast appear before LastToast is read.
        Assert.False(GameHost.UseBlock(Cell, "wolfpet_kennel_pickup"));
        GameHost.Step();
        Assert.Equal("This kennel belongs to another player's wolf.", Play.LastToast());
        Assert.Equal("Wolf Kennel", GameHost.BlockText(Cell));
        Assert.True(mine.WolfPetKennelSet);

        theirs.WolfPetKennelSet = false;          // only the player's own wolf lives here now
        Assert.True(GameHost.UseBlock(Cell, "wolfpet_kennel_pickup"));
        Assert.Null(GameHost.BlockText(Cell));
        // The pickup also takes the home away from the local player's own wolf.
        Assert.Equal(1, player.bag.GetItemCount(ItemClass.GetItem("wolfpetKennel")));
        Assert.False(mine.WolfPetKennelSet);
    }

    /// <summary>
    /// One wolf resting at the kennel is loaded, and one far away is unloaded. The info panel
    /// counts both and shows a row for each.
    /// </summary>
    [Fact]
    public void F2_InfoPanel()
    {
        Play.Start();
        EntityWolfPetK23G1C home = HomedWolf();
        EntityWolfPetK23G1C away = Play.OwnedWolf(Spot.x + 2f, Spot.z + 2f);
        GameHost.Goto(Spot); GameHost.Wait(3f);
        // From Spot the second wolf can reach Cell too, so both wolves share the same home.
        Play.Status(away, "HOME"); GameHost.Click("ASSIGN HOME"); CloseWindow();
        Lead(away, Spot + new Vector3(110f, 0f, 0f));          // the second wolf is left to stay far away
        GameHost.Use(away, "wolfpet_stay");
        Lead(home, Spot);
        GameHost.Use(home, "wolfpet_stay");
        // A female with gestation time left and hunger 20 should show "20%" and "PREGNANT" in her
        // row.
        home.WolfPetSex = 2; home.WolfPetGestationSeconds = 100f; home.WolfPetHunger = 20f;
        GameHost.Wait(2f);
        Assert.Null(GameHost.World.GetEntity(away.entityId));     // unloaded: only remembered

        Assert.True(GameHost.UseBlock(Cell, "wolfpet_kennel_info"));
        GameHost.Step();
        Assert.True(Play.Shown("WOLF HOME  |  INFO"));
        // The loaded wolf is counted as loaded, and the unloaded one is counted as remembered.
        Assert.True(Play.Shown("Loaded: 1   |   Last-known distant: 1"));
        // The remembered wolf's row is expected to show "LAST" and "--".
        foreach (string cell in new[] { "Wolf #" + home.entityId, "Stay / At Home", "20%", "PREGNANT", "Wolf #" + away.entityId, "LAST", "--" })
            Assert.True(Play.Shown(cell), cell);
        Assert.True(GameHost.Click("CLOSE"));
        Assert.False(Play.Shown("WOLF HOME  |  INFO"));
    }

    /// <summary>
    /// Panel rows for an empty kennel, then for one wolf that is following, going home and downed.
    /// </summary>
    [Fact]
    public void F2_InfoPanelRows()
    {
        Play.Start();
        GameHost.PlaceBlock("wolfpetKennel", Cell);
        Assert.True(GameHost.UseBlock(Cell, "wolfpet_kennel_info"));
        GameHost.Step();
        Assert.True(Play.Shown("No known wolves assigned to this home."));
        CloseWindow();
        Assert.False(Play.Shown("WOLF HOME  |  INFO"));

        EntityWolfPetK23G1C wolf = HomedWolf();                // following, male or unknown, then going home
        // A male has no pregnancy, so that column should read N/A.
        wolf.WolfPetSex = 1;
        GameHost.UseBlock(Cell, "wolfpet_kennel_info"); GameHost.Step();
        Assert.True(Play.Shown("Follow") && Play.Shown("N/A") && Play.Shown("100%"));
        CloseWindow();
        // 15 m is under the 50 m limit, so the Go Home order below is accepted and the wolf is
        // still walking when the panel opens.
        Lead(wolf, Spot + new Vector3(15f, 0f, 0f));
        GameHost.Use(wolf, "wolfpet_kennel_go");
        GameHost.UseBlock(Cell, "wolfpet_kennel_info"); GameHost.Step();
        Assert.True(Play.Shown("Going Home"));
        CloseWindow();
        wolf.WolfPetSex = 2;
        // 5000 damage downs the wolf. Set as female, her pregnancy cell should read NO.
        GameHost.Hit(wolf, null, 5000);
        GameHost.UseBlock(Cell, "wolfpet_kennel_info"); GameHost.Step();
        Assert.True(Play.Shown("Downed") && Play.Shown("NO"));
        CloseWindow();          // left open, the panel would keep the input lock past the next Start (its player is gone first)
    }

    [Fact]
    public void F3_AssignAndRemoveHome()
    {
        Play.Start();
        EntityWolfPetK23G1C wolf = Play.OwnedWolf();
        GameHost.Goto(Spot); GameHost.Wait(3f);
        GameHost.PlaceBlock("wolfpetKennel", new Vector3i(10, 0, 22));    // 12 m ahead of the player, whom the wolf follows from behind
        Play.Status(wolf, "HOME");
        GameHost.Click("ASSIGN HOME");
        // The kennel 12 m ahead is past the 6 m reach, so nothing is assigned.
        Assert.Equal("No Wolf Home (Kennel or Bed) within 6m of you or wolf.", Play.LastToast());
        Assert.False(wolf.WolfPetKennelSet);
        CloseWindow();

        GameHost.PlaceBlock("wolfpetBed", Cell);
        Play.Status(wolf, "HOME");
        GameHost.Click("ASSIGN HOME");
        Assert.Equal("Home assigned! Use Stay near your wolf home to rest.", Play.LastToast());
        // The stored home is the block's centre at half height: Cell (12, 0, 12) becomes (12.5,
        // 0.5, 12.5).
        Assert.Equal(new Vector3(12.5f, 0.5f, 12.5f), wolf.WolfPetKennelPos);
        Assert.True(Play.Shown("ASSIGNMENT   ASSIGNED"));
        GameHost.Click("REMOVE HOME");
        Assert.Equal("Select CONFIRM REMOVE within 8s to clear this wolf's home.", Play.LastToast());
        // Seven seconds is still inside the 8 s confirm window.
        GameHost.Wait(7f);
        Assert.True(GameHost.Click("CONFIRM REMOVE"));
        Assert.Equal("Home removed for this wolf. Bed / Kennel stays placed.", Play.LastToast());
        Assert.False(wolf.WolfPetKennelSet);
        // Removing the home leaves the bed block in place.
        Assert.Equal("Wolf Bed", GameHost.BlockText(Cell));
    }

    [Fact]
    public void F3_RemoveHomeRules()
    {
        Play.Start();
        EntityWolfPetK23G1C wolf = Play.OwnedWolf();
        Play.Status(wolf, "HOME");
        GameHost.Click("REMOVE HOME");                          // no home: told so, nothing armed
        Assert.Equal("This wolf has no assigned home.", Play.LastToast());
        Assert.False(Play.Shown("CONFIRM REMOVE"));
        CloseWindow();

        GameHost.Goto(Spot); GameHost.Wait(3f);
        GameHost.PlaceBlock("wolfpetKennel", Cell);
        Play.Status(wolf, "HOME");
        GameHost.Click("ASSIGN HOME");
        GameHost.Click("REMOVE HOME");
        GameHost.Wait(8.5f);                                    // too late: the button is back to REMOVE HOME
        Assert.False(Play.Shown("CONFIRM REMOVE"));
        GameHost.Click("REMOVE HOME");
        // The second REMOVE HOME click only arms the confirm step; the home is still set.
        Assert.True(wolf.WolfPetKennelSet);
        Assert.True(Play.Shown("CONFIRM REMOVE"));
        GameHost.Click("ASSIGN HOME");                          // another home action disarms it
        Assert.False(Play.Shown("CONFIRM REMOVE"));
        Assert.True(wolf.WolfPetKennelSet);
    }

    [Fact]
    public void F4_GoHome()
    {
        Play.Start();
        EntityWolfPetK23G1C wolf = HomedWolf();
        // 20 m away is within the 50 m Go Home limit.
        Lead(wolf, Spot + new Vector3(20f, 0f, 0f));
        Assert.True(GameHost.Use(wolf, "wolfpet_kennel_go"));
        GameHost.Step();
        Assert.Equal("Go Home: Wolf", Play.LastToast());
        // Go Home leaves the wolf in Stay mode; the trip home is not a separate command.
        Assert.Equal((int)WolfPetK23G1C.Mode.Stay, wolf.WolfPetCommand);
        Assert.True(Play.WaitFor(() => Play.Flat(wolf.position, wolf.WolfPetKennelPos) <= 3f, 30f));
        GameHost.Wait(10f);
        // Ten seconds later the wolf has wandered at most 5 m, because home life keeps it near the
        // kennel.
        Assert.True(Play.Flat(wolf.position, wolf.WolfPetKennelPos) <= 5f);
        Assert.Equal((int)WolfPetK23G1C.Mode.Stay, wolf.WolfPetCommand);
        Assert.True(wolf.WolfPetHomeLifeEnabled);
        Play.Status(wolf, "HOME");
        // The status panel reports the order as GO HOME while the command value stays Stay.
        Assert.True(Play.Shown("CURRENT ORDER   GO HOME"));
    }

    [Fact]
    public void F4_GoHomeFromWindowAndL()
    {
        Play.Start();
        EntityWolfPetK23G1C wolf = HomedWolf();
        Lead(wolf, Spot + new Vector3(20f, 0f, 0f));
        Play.Status(wolf, "HOME");
        GameHost.Click("GO HOME");
        Assert.Equal("Go Home: Wolf", Play.LastToast());
        CloseWindow();
        Assert.True(Play.WaitFor(() => Play.Flat(wolf.position, wolf.WolfPetKennelPos) <= 3f, 30f));

        GameHost.Use(wolf, "wolfpet_follow");
        Lead(wolf, Spot + new Vector3(20f, 0f, 0f));
        GameHost.Press(KeyCode.L);
        // The L key orders every owned wolf in range. The toast counts wolves sent out of wolves
        // found.
        Assert.Equal("Go Home: 1/1 wolves", Play.LastToast());
        Assert.True(Play.WaitFor(() => Play.Flat(wolf.position, wolf.WolfPetKennelPos) <= 3f, 30f));
        Assert.Equal((int)WolfPetK23G1C.Mode.Stay, wolf.WolfPetCommand);
    }

    [Fact]
    public void F4_GoHomeRefusals()
    {
        Play.Start();
        EntityWolfPetK23G1C wolf = Play.OwnedWolf();
        GameHost.Use(wolf, "wolfpet_kennel_go"); GameHost.Step();
        Assert.Equal("Assign a Wolf Home first (Wolf Status)", Play.LastToast());
        GameHost.Press(KeyCode.L);
        // The wolf with no home is counted as skipped and stays in Follow.
        Assert.Equal("Go Home: 0/1 wolves (1 skipped)", Play.LastToast());
        Assert.Equal((int)WolfPetK23G1C.Mode.Follow, wolf.WolfPetCommand);

        GameHost.Goto(Spot); GameHost.Wait(3f);
        GameHost.PlaceBlock("wolfpetKennel", Cell);
        Play.Status(wolf, "HOME"); GameHost.Click("ASSIGN HOME"); CloseWindow();
        Lead(wolf, Spot + new Vector3(60f, 0f, 0f));
        GameHost.Use(wolf, "wolfpet_kennel_go"); GameHost.Step();
        // Sixty metres is past the 50 m limit, so the wolf refuses and keeps following.
        Assert.Equal("Go Home: wolf is over 50m from its home", Play.LastToast());
        GameHost.Press(KeyCode.L);
        Assert.Equal("Go Home: 0/1 wolves (1 over 50m from home)", Play.LastToast());
        Assert.Equal((int)WolfPetK23G1C.Mode.Follow, wolf.WolfPetCommand);

        GameHost.Use(wolf, "wolfpet_stay");
        // Moving 40 m away from the staying wolf puts it outside the 35 m that L searches.
        GameHost.Goto(GameHost.Player.position + new Vector3(40f, 0f, 0f)); GameHost.Step();
        GameHost.Press(KeyCode.L);
        Assert.Equal("No owned wolves within 35m", Play.LastToast());
    }

    [Fact]
    public void F5_RestAtHome()
    {
        Play.Start();
        EntityWolfPetK23G1C wolf = HurtWolfSentHome();
        int hp = wolf.Health;
        // The first gain can come up to 90 s after the order, since the wolf must walk home first.
        Assert.True(Play.WaitFor(() => wolf.Health > hp, 90f));      // the first minute of rest
        float bond = wolf.WolfPetBond;
        hp = wolf.Health;
        float start = Time.time;
        Assert.True(Play.WaitFor(() => wolf.Health > hp, 70f));      // and the next
        // Gains come about once a minute. The 55–65 s range allows for polling and frame timing.
        Assert.InRange(Time.time - start, 55f, 65f);
        // Each tick adds 1% of max health, rounded. For example, max 300 gives +3.
        Assert.Equal(hp + Mathf.RoundToInt(wolf.GetMaxHealth() * 0.01f), wolf.Health);
        // Each rest tick also raises the bond by 0.5.
        Assert.Equal(bond + 0.5f, wolf.WolfPetBond);
    }

    [Fact]
    public void F5_RestNeedsFoodAndWaterAndStay()
    {
        Play.Start();
        EntityWolfPetK23G1C wolf = HurtWolfSentHome();
        GameHost.Wait(20f);
        int hp = wolf.Health;
        float bond = wolf.WolfPetBond;
        // Hunger 29 stops rest; 130 s would otherwise hold two ticks, so health and bond must not
        // change.
        wolf.WolfPetHunger = 29f;
        GameHost.Wait(130f);
        Assert.Equal(hp, wolf.Health);
        Assert.Equal(bond, wolf.WolfPetBond);
        // Thirst 29 stops rest in the same way, while hunger 80 allows it.
        wolf.WolfPetHunger = 80f; wolf.WolfPetThirst = 29f;
        GameHost.Wait(130f);
        Assert.Equal(hp, wolf.Health);
        wolf.WolfPetThirst = 80f;
        GameHost.Use(wolf, "wolfpet_free");                      // roaming: no rest either
        GameHost.Wait(130f);
        Assert.Equal(hp, wolf.Health);
        GameHost.Use(wolf, "wolfpet_kennel_go");
        // Sent home with food and water restored, the wolf rests again.
        Assert.True(Play.WaitFor(() => wolf.Health > hp, 130f));
    }

    [Fact]
    public void F5_HomeLifePhases()
    {
        Play.Start();
        EntityWolfPetK23G1C wolf = HomedWolf();
        GameHost.Use(wolf, "wolfpet_kennel_go");
        // The fixed seed makes the random order of home-life phases repeat from run to run.
        UnityEngine.Random.InitState(1);
        Dictionary<string, string> clip = new Dictionary<string, string> { { "SLEEP", "animal_wolf_idleSleep" }, { "WAKE", "animal_wolf_idleSleepToIdle" }, { "SIT", "animal_wolf_sitIdle" } };
        HashSet<string> seen = new HashSet<string>();
        List<string> wrong = new List<string>();
        Assert.True(Play.WaitFor(() =>
        {
            // The phase is the first word of the home-life status, and the pose is the clip the
            // wolf is held in, if any.
            string phase = WolfPetHomeLife.Status(wolf).Split(' ')[0], pose = Play.Pose(wolf), want;
            seen.Add(phase);
            // Phases in the map must hold a pose starting with their clip name and " @". Every
            // other phase must have no pose.
            if (clip.TryGetValue(phase, out want) ? pose == null || !pose.StartsWith(want + " @") : pose != null) wrong.Add(phase + ": " + pose);
            // Polling stops once all five phases have been seen. The 7200 s limit leaves room for
            // long sleeps, and a failure lists the phases that were seen.
            return seen.IsSupersetOf(new[] { "IDLE", "STROLL", "SLEEP", "WAKE", "SIT" });
        }, 7200f), string.Join(",", seen));
        Assert.Empty(wrong);
        // Through every phase the wolf stays within 5 m of home.
        Assert.True(Play.Flat(wolf.position, wolf.WolfPetKennelPos) <= 5f);
    }

    [Fact]
    public void F5_BedHomeSleepsOnTheBed()
    {
        Play.Start();
        EntityWolfPetK23G1C wolf = HomedWolf("wolfpetBed");
        GameHost.Use(wolf, "wolfpet_kennel_go");
        // With a bed home, the wolf first walks toward the bed, then sleeps within 28 s of
        // starting.
        Assert.True(Play.WaitFor(() => WolfPetHomeLife.Status(wolf).StartsWith("BEDAPPROACH"), 1200f));
        Assert.True(Play.WaitFor(() => WolfPetHomeLife.Status(wolf).StartsWith("SLEEP"), 28f));
        // Sleep happens on the bed itself, under 0.8 m from its centre.
        Assert.True(Play.Flat(wolf.position, wolf.WolfPetKennelPos) < 0.8f);
        GameHost.Step();
        Assert.StartsWith("animal_wolf_idleSleep @", Play.Pose(wolf));
        GameHost.Use(wolf, "wolfpet_follow");                  // leaving home gives the model back
        GameHost.Step();
        Assert.Null(Play.Pose(wolf));
        // Once the wolf leaves home, home life reports INACTIVE.
        Assert.Equal("INACTIVE", WolfPetHomeLife.Status(wolf));
    }
}
