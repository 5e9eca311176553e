// Jobs C1-C5 and C9: modes, feed/water/heal, treat, take and place, survival.
using System;
using System.Linq;
using System.Reflection;
using UnityEngine;
using Xunit;

/// <summary>
/// Drives a running game host through the pet wolf's care jobs and checks the results through the
/// wolf's public fields, the player's item counts, toasts and log lines. Each test starts a game
/// with Play.Start and gets a wolf from Play. It then alternates GameHost actions with assertions:
/// Use with an action name, GiveItem, HoldItem, Hit, Wait and Step. Toasts are read only after a
/// GameHost.Step in every test here. The helpers reach the toolbelt by reflection, count items on
/// it, and watch a condition frame by frame over a stretch of game time.
/// </summary>
public class CareTests
{
    /// <summary>
    /// Reads the player's Inventory from the non-public instance field named inventory on
    /// EntityAlive. The tests use it for toolbelt counts and to reach the held stack's item value.
    /// </summary>
    static Inventory Belt() { return (Inventory)typeof(EntityAlive).GetField("inventory", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(GameHost.Player); }
    /// <summary>
    /// Counts the item on the toolbelt only. Tests pair it with Play.Carried, which they use for
    /// the backpack, so the two counts together show which store an item was taken from.
    /// </summary>
    static int OnBelt(string item) { return Belt().GetItemCount(ItemClass.GetItem(item)); }

    /// <summary>Steps frame by frame for the game time; true when the check held on some frame.</summary>
    static bool Sometime(float seconds, Func<bool> check)
    {
        // The check runs after every step and the results are OR-ed, so the loop never stops
        // early. It always spends the full time, and the world keeps moving after the check first
        // holds.
        bool seen = false;
        for (float t = 0f; t < seconds; t += GameHost.Dt) { GameHost.Step(); seen |= check(); }
        return seen;
    }

    [Fact]
    public void C1_Modes()
    {
        // No command is given, so the wolf is in the mode it starts in. Holding W walks the owner
        // forward, and the wolf must have a navigator path on some frame within 3 s.
        EntityPlayerLocal player = Play.Start();
        EntityWolfPetK23G1C wolf = Play.OwnedWolf();
        // Follow: the owner walks 12 m; the wolf comes after by the game's path navigator.
        StandIn.KeyDown(KeyCode.W);
        Assert.True(Sometime(3f, () => wolf.getNavigator().HasPath()));
        StandIn.KeyUp(KeyCode.W);
        GameHost.Wait(4f);
        // After the owner stops and 4 s pass, the wolf must settle between 1 and 3 m from the
        // owner on the flat plane: neither left behind nor on top of the owner.
        Assert.InRange(Play.Flat(wolf.position, player.position), 1f, 3f);
        // Stay: the wolf halts where it is while the owner walks on.
        Assert.True(GameHost.Use(wolf, "wolfpet_stay"));
        // The spot is taken right after the stay command. The owner then walks for 3 s and 2 more
        // seconds pass; the wolf must report command 1 and have drifted under 0.1 m.
        Vector3 at = wolf.position;
        GameHost.HoldKey(KeyCode.W, 3f);
        GameHost.Wait(2f);
        Assert.Equal(1, wolf.WolfPetCommand);
        Assert.True(Play.Flat(wolf.position, at) < 0.1f);
        // Free: it roams about its anchor.
        Assert.True(GameHost.Use(wolf, "wolfpet_free"));
        Assert.Equal(2, wolf.WolfPetCommand);
        // Over 20 s the wolf must wander more than 2.5 m from where it stayed, yet end within 18 m
        // of it. Free_ComesBackPastTheTether checks the same bound from outside.
        Assert.True(Sometime(20f, () => Play.Flat(wolf.position, at) > 2.5f));
        Assert.True(Play.Flat(wolf.position, at) < 18f);
    }

    [Fact]
    public void Follow_RunsWhenTheOwnerSprintsOrIsFar()
    {
        EntityPlayerLocal player = Play.Start();
        EntityWolfPetK23G1C wolf = Play.OwnedWolf();
        // A second's wait lets the new wolf settle, so it is walking, not running, while the owner
        // stands still.
        GameHost.Wait(1f);
        Assert.False(wolf.MovementRunning);
        StandIn.KeyDown(KeyCode.LeftShift); StandIn.KeyDown(KeyCode.W);
        // Shift plus W makes the owner sprint, and the wolf must switch to running within 3 s.
        Assert.True(Sometime(3f, () => wolf.MovementRunning));
        StandIn.KeyUp(KeyCode.W); StandIn.KeyUp(KeyCode.LeftShift);
        // Six seconds after the owner stops, the wolf has caught up and is back to a walk.
        GameHost.Wait(6f);
        Assert.False(wolf.MovementRunning);
        // Far behind (the owner is suddenly 25 m away): it runs to catch up and arrives.
        GameHost.Goto(player.position + new Vector3(25f, 0f, 0f));
        Assert.True(Sometime(1f, () => wolf.MovementRunning));
        GameHost.Wait(8f);
        Assert.True(Play.Flat(wolf.position, player.position) < 3f);
    }

    [Fact]
    public void Free_ComesBackPastTheTether()
    {
        Play.Start();
        EntityWolfPetK23G1C wolf = Play.OwnedWolf();
        GameHost.Use(wolf, "wolfpet_free");
        // The anchor is read after the free command. The wolf is then moved 25 m from it, 7 m past
        // the 18 m bound from C1.
        Vector3 anchor = wolf.WolfPetAnchor;
        wolf.SetPosition(anchor + new Vector3(25f, 0f, 0f));   // pushed far from its spot
        GameHost.Wait(5f);
        // Within 5 s the wolf must be back inside 18.5 m, and the anchor must not move to where
        // the wolf was pushed.
        Assert.True(Play.Flat(wolf.position, anchor) < 18.5f);
        Assert.Equal(anchor, wolf.WolfPetAnchor);
    }

    [Fact]
    public void Free_RoamsInAPenNoPathLeavesBy()
    {
        Play.Start();
        EntityWolfPetK23G1C wolf = Play.OwnedWolf();
        // A pen two blocks high, 4 m about the wolf: every roam target (5-11 m out) lies past it.
        int cx = Mathf.FloorToInt(wolf.position.x), cz = Mathf.FloorToInt(wolf.position.z);
        for (int y = 0; y < 2; y++)
            for (int i = -4; i <= 4; i++)
                foreach (Vector3i p in new[] { new Vector3i(cx + i, y, cz - 4), new Vector3i(cx + i, y, cz + 4), new Vector3i(cx - 4, y, cz + i), new Vector3i(cx + 4, y, cz + i) })
                    GameHost.PlaceBlock("terrainDirt", p);
        GameHost.Use(wolf, "wolfpet_free");
        Vector3 at = wolf.position;
        // With no path out, the wolf must still move more than 1 m from its start within 10 s
        // rather than stand waiting on a target it cannot reach.
        Assert.True(Sometime(10f, () => Play.Flat(wolf.position, at) > 1f));
    }

    [Fact]
    public void C2_FeedWaterHeal()
    {
        Play.Start();
        EntityWolfPetK23G1C wolf = Play.OwnedWolf();
        // Fifteen seconds of decay bring both values below full, so feeding and watering have
        // something to restore.
        GameHost.Wait(15f);
        float hunger = wolf.WolfPetHunger, thirst = wolf.WolfPetThirst;
        Assert.True(hunger < 99.9f && thirst < 99.9f);
        GameHost.GiveItem("foodBoiledMeat", 2); GameHost.GiveItem("drinkJarPureMineralWater", 1); GameHost.GiveItem("medicalFirstAidBandage", 1);
        // Feed and water each fill their value to exactly 100 using one item: the two boiled meats
        // become one, and the single jar is used up.
        Assert.True(GameHost.Use(wolf, "wolfpet_feed"));
        Assert.True(GameHost.Use(wolf, "wolfpet_water"));
        Assert.Equal(100f, wolf.WolfPetHunger);
        Assert.Equal(100f, wolf.WolfPetThirst);
        Assert.Equal(1, Play.Carried("foodBoiledMeat"));
        Assert.Equal(0, Play.Carried("drinkJarPureMineralWater"));
        GameHost.Step();
        // The toast shows the amount restored with at most one decimal. At the rates checked in
        // C9, 15 s lowers hunger by 0.125 and thirst by about 0.167, which show as +0.1 and +0.2.
        Assert.Equal(new[] { "Boiled Meat -1  |  Wolf Hunger +" + (100f - hunger).ToString("0.#"), "Pure Mineral Water -1  |  Wolf Thirst +" + (100f - thirst).ToString("0.#") }, Play.Toasts());
        // Heal lifts a downed wolf to 40 HP.
        GameHost.Hit(wolf, null, 10000);
        Assert.True(wolf.WolfPetDowned);
        Assert.True(GameHost.Use(wolf, "wolfpet_heal"));
        Assert.False(wolf.WolfPetDowned);
        Assert.Equal(40, wolf.Health);
        Assert.Equal(0, Play.Carried("medicalFirstAidBandage"));
        GameHost.Step();
        Assert.Equal("First Aid Bandage -1  |  Wolf HP +40", Play.LastToast());
    }

    [Fact]
    public void Care_TakesTheFirstListedItemFromTheBackpackBeforeTheToolbelt()
    {
        Play.Start();
        EntityWolfPetK23G1C wolf = Play.Wolf(3, 0);      // a wild wolf: any player may care for it
        GameHost.GiveItem("foodRawMeat", 1);
        GameHost.HoldItem("foodRawMeat");                 // raw meat now on the toolbelt
        // These are given after the raw meat is held, so they land in the backpack: one raw and
        // one grilled.
        GameHost.GiveItem("foodRawMeat", 1); GameHost.GiveItem("foodGrilledMeat", 1);
        // Hunger 20 leaves room for two feeds. Each raw meat adds 35, so 20 becomes 55 and then
        // 90.
        wolf.WolfPetHunger = 20f;
        GameHost.Use(wolf, "wolfpet_feed");               // raw meat is listed first: the backpack's
        Assert.Equal(new[] { 0, 1, 1 }, new[] { Play.Carried("foodRawMeat"), OnBelt("foodRawMeat"), Play.Carried("foodGrilledMeat") });
        Assert.Equal(55f, wolf.WolfPetHunger);
        // Waiting 1.1 s clears the one-second care cooldown before the second feed.
        GameHost.Wait(1.1f);
        GameHost.Use(wolf, "wolfpet_feed");               // then the toolbelt's, still before grilled
        Assert.Equal(new[] { 0, 1 }, new[] { OnBelt("foodRawMeat"), Play.Carried("foodGrilledMeat") });
        Assert.Equal(90f, wolf.WolfPetHunger);
    }

    [Fact]
    public void Care_RefusesAFullWolfOrMissingItemAndCoolsDownOneSecond()
    {
        Play.Start();
        EntityWolfPetK23G1C wolf = Play.OwnedWolf();
        // Three raw meats and a bandage are on hand, yet each of the next three uses is refused
        // for its own reason. The toasts must come in call order and no item may be used.
        GameHost.GiveItem("foodRawMeat", 3); GameHost.GiveItem("medicalFirstAidBandage", 1);
        GameHost.Use(wolf, "wolfpet_feed");               // fresh wolf: full
        GameHost.Use(wolf, "wolfpet_heal");
        wolf.WolfPetThirst = 50f;
        GameHost.Use(wolf, "wolfpet_water");              // nothing to drink
        GameHost.Step();
        Assert.Equal(new[] { "Wolf Hunger is already full", "Wolf HP is already full", "Missing compatible wolf drink" }, Play.Toasts());
        Assert.Equal(3, Play.Carried("foodRawMeat"));
        Assert.Equal(1, Play.Carried("medicalFirstAidBandage"));
        // Within a second of the last feed nothing happens; after it one piece is taken.
        wolf.WolfPetHunger = 10f;
        GameHost.Wait(0.5f);
        GameHost.Use(wolf, "wolfpet_feed");
        Assert.Equal(3, Play.Carried("foodRawMeat"));
        GameHost.Wait(0.6f);
        GameHost.Use(wolf, "wolfpet_feed");
        GameHost.Use(wolf, "wolfpet_feed");
        Assert.Equal(2, Play.Carried("foodRawMeat"));
        // One raw meat adds 35, so 10 becomes 45. The lower bound leaves room for a little decay.
        Assert.InRange(wolf.WolfPetHunger, 44.9f, 45f);
    }

    [Fact]
    public void C3_Treat()
    {
        Play.Start();
        EntityWolfPetK23G1C wolf = Play.OwnedWolf();
        // Bond is read first, so the +10 is checked against whatever value the wolf starts with.
        float bond = wolf.WolfPetBond;
        GameHost.GiveItem("wolfpetChewBone", 2);
        Assert.True(GameHost.Use(wolf, "wolfpet_treat"));
        Assert.Equal(bond + 10f, wolf.WolfPetBond);
        Assert.Equal(1, Play.Carried("wolfpetChewBone"));
        GameHost.Step();
        Assert.Equal("Wolf Treat -1  |  Bond +10!", Play.LastToast());
    }

    [Fact]
    public void Treat_RefusesMissingBoneFullBondOrDownedAndCoolsDownHalfAnHour()
    {
        Play.Start();
        EntityWolfPetK23G1C wolf = Play.OwnedWolf();
        GameHost.Use(wolf, "wolfpet_treat");              // no bone
        GameHost.GiveItem("wolfpetChewBone", 3);
        // At 100 bond the treat is refused without using a bone. At 95 it is used, and the gain is
        // cut to the 5 left below the cap, leaving two bones.
        wolf.WolfPetBond = 100f;
        GameHost.Use(wolf, "wolfpet_treat");
        wolf.WolfPetBond = 95f;
        GameHost.Use(wolf, "wolfpet_treat");              // +5: capped at 100
        GameHost.Step();
        Assert.Equal(new[] { "Missing: Wolf Chew Bone x1", "Wolf Bond already full", "Wolf Treat -1  |  Bond +5!" }, Play.Toasts());
        wolf.WolfPetBond = 50f;
        // The successful treat starts a half-hour cooldown. At 1790 s it is still refused; after
        // 10 more seconds, 1800 s in all, the next treat gives the full +10.
        GameHost.Wait(1790f);
        GameHost.Use(wolf, "wolfpet_treat");
        GameHost.Step();
        Assert.Equal("Wolf Treat cooling down", Play.LastToast());
        GameHost.Wait(10f);
        float bond = wolf.WolfPetBond;
        GameHost.Use(wolf, "wolfpet_treat");
        Assert.Equal(bond + 10f, wolf.WolfPetBond);
        // Once the wolf is downed, a treat changes nothing and the last bone stays in the bag.
        GameHost.Hit(wolf, null, 10000);
        GameHost.Use(wolf, "wolfpet_treat");              // downed: nothing
        Assert.Equal(bond + 10f, wolf.WolfPetBond);
        Assert.Equal(1, Play.Carried("wolfpetChewBone"));
    }

    [Fact]
    public void C4_Take()
    {
        Play.Start();
        EntityWolfPetK23G1C wolf = Play.OwnedWolf();
        // Take removes the wolf from the world and puts exactly one packed-wolf item in the
        // backpack. The item carries the owner key and current health as the metadata
        // wolfpet_owner and wolfpet_hp.
        Assert.True(GameHost.Use(wolf, "wolfpet_take"));
        Assert.Null(GameHost.World.GetEntity(wolf.entityId));
        ItemStack packed = GameHost.Player.bag.GetSlots().Single(s => !s.IsEmpty() && s.itemValue.ItemClass.GetItemName() == "wolfpetPackedWolf");
        Assert.Equal(1, packed.count);
        string owner; int hp;
        Assert.True(packed.itemValue.TryGetMetadata("wolfpet_owner", out owner) && owner == wolf.WolfPetOwnerKey);
        Assert.True(packed.itemValue.TryGetMetadata("wolfpet_hp", out hp) && hp == wolf.Health);
    }

    [Fact]
    public void C5_Place()
    {
        EntityPlayerLocal player = Play.Start();
        EntityWolfPetK23G1C wolf = Play.OwnedWolf();
        // Each of these moves some state off its default: lost health, name, hunger, infection,
        // kennel, breeding and the stay command. Any field that the packed item fails to carry
        // would then show up as a difference after placing.
        GameHost.Hit(wolf, null, 50);
        wolf.WolfPetCustomName = "Rex"; wolf.WolfPetHunger = 42.5f; wolf.WolfPetInfection = 12f;
        wolf.WolfPetKennelSet = true; wolf.WolfPetKennelPos = new Vector3(4f, 0f, 7f); wolf.WolfPetBreedingEnabled = true;
        GameHost.Use(wolf, "wolfpet_stay");
        // The snapshot and health are taken before Take, since the wolf leaves the world with it.
        string[] before = Fields(wolf);
        int health = wolf.Health;
        GameHost.Use(wolf, "wolfpet_take");
        Assert.True(GameHost.HoldItem("wolfpetPackedWolf"));
        // Using the held packed wolf places a new entity with a different id. Every compared field
        // and its health must equal the snapshot, it must stand 1.9 to 3.3 m from the player, and
        // the item must be gone from both toolbelt and backpack.
        GameHost.UseHeldItem();
        EntityWolfPetK23G1C placed = GameHost.Entities().OfType<EntityWolfPetK23G1C>().Single();
        Assert.NotEqual(wolf.entityId, placed.entityId);
        Assert.Equal(before, Fields(placed));
        Assert.Equal(health, placed.Health);
        Assert.InRange(Play.Flat(placed.position, player.position), 1.9f, 3.3f);
        Assert.Equal(0, OnBelt("wolfpetPackedWolf") + Play.Carried("wolfpetPackedWolf"));
    }

    // The wolf's own data, but for its roam anchor, the world tick it was last seen and its wild taming (spent on the claim).
    static string[] Fields(EntityWolfPetK23G1C w)
    {
        // Reflection collects every public instance field whose name begins with WolfPet, minus
        // these four, as name=value text. Two arrays compare equal only when each such field holds
        // the same value in the same place.
        string[] skip = { "WolfPetAnchor", "WolfPetLastWorldTick", "WolfPetWildTameTreats", "WolfPetWildTameCooldown" };
        return typeof(EntityWolfPetK23G1C).GetFields(BindingFlags.Public | BindingFlags.Instance)
            .Where(f => f.Name.StartsWith("WolfPet") && !skip.Contains(f.Name)).Select(f => f.Name + "=" + f.GetValue(w)).ToArray();
    }

    [Fact]
    public void Take_RefusesADownedWolfOrAFullBag()
    {
        Play.Start();
        EntityWolfPetK23G1C wolf = Play.OwnedWolf();
        // A downed wolf cannot be taken. The refusal comes as a toast, so one step comes before it
        // is read.
        GameHost.Hit(wolf, null, 10000);
        GameHost.Use(wolf, "wolfpet_take");
        GameHost.Step();
        Assert.Equal("Wolf is downed - heal before Take", Play.LastToast());
        GameHost.GiveItem("medicalFirstAidBandage", 1);
        GameHost.Use(wolf, "wolfpet_heal");
        // After the heal, 50 raw meat per slot times the slot count is given, and GiveItem must
        // report success. The wolf must then remain in the world as the same object, no packed
        // item may appear, and TAKE_BAG_FULL must be logged.
        Assert.True(GameHost.GiveItem("foodRawMeat", 50 * GameHost.Player.bag.SlotCount));   // every backpack slot taken
        GameHost.Use(wolf, "wolfpet_take");
        Assert.Same(wolf, GameHost.World.GetEntity(wolf.entityId));
        Assert.Equal(0, Play.Carried("wolfpetPackedWolf"));
        Assert.Contains(StandIn.Log, l => l.Contains("TAKE_BAG_FULL"));
    }

    [Fact]
    public void Place_RefusesSomeoneElsesPackedWolf()
    {
        Play.Start();
        EntityWolfPetK23G1C wolf = Play.OwnedWolf();
        GameHost.Use(wolf, "wolfpet_take");
        GameHost.HoldItem("wolfpetPackedWolf");
        // Rewriting the owner metadata on the held stack makes the packed wolf someone else's.
        // Placing it must spawn no wolf, keep the one item on the toolbelt and log
        // PLACE_OWNER_DENIED.
        Belt().holdingItemStack.itemValue.SetMetadata("wolfpet_owner", "platform:Someone_Else");   // a wolf packed by another player
        GameHost.UseHeldItem();
        Assert.Empty(GameHost.Entities().OfType<EntityWolfPetK23G1C>());
        Assert.Equal(1, OnBelt("wolfpetPackedWolf"));
        Assert.Contains(StandIn.Log, l => l.Contains("PLACE_OWNER_DENIED"));
    }

    [Fact]
    public void C9_Survival()
    {
        Play.Start();
        EntityWolfPetK23G1C wolf = Play.OwnedWolf();
        float hunger = wolf.WolfPetHunger, thirst = wolf.WolfPetThirst;
        GameHost.Wait(60f);
        // Over 60 s hunger must fall by about 0.5 and thirst by about 0.67; the ranges leave room
        // for step timing.
        Assert.InRange(hunger - wolf.WolfPetHunger, 0.45f, 0.55f);   // a point every 120 s
        Assert.InRange(thirst - wolf.WolfPetThirst, 0.6f, 0.72f);    // a point every 90 s
        wolf.WolfPetHunger = 0f; wolf.WolfPetThirst = 0f;            // hours without food and water
        // With both values at zero, no damage comes within 29 s. By 30.5 s one tick has taken 2 %
        // of max health for hunger and 3 % for thirst, each rounded up. For a max of 130 that is 3
        // + 4 = 7.
        int max = wolf.GetMaxHealth(), health = wolf.Health;
        GameHost.Wait(29f);
        Assert.Equal(health, wolf.Health);
        GameHost.Wait(1.5f);
        health -= Mathf.CeilToInt(max * 0.02f) + Mathf.CeilToInt(max * 0.03f);
        Assert.Equal(health, wolf.Health);
        // A step that would kill knocks the wolf down instead.
        GameHost.Hit(wolf, null, health - 5);
        GameHost.Wait(30f);
        Assert.True(wolf.WolfPetDowned);
        Assert.Equal(1, wolf.Health);
        Assert.False(wolf.IsDead());
    }
}
