// Jobs D1-D9 and K2: downed, friendly fire, firearm bond, infection, defence, melee, retaliation,
// bite scaling, health integrity, remote players and parties.
using System.Linq;
using UnityEngine;
using Xunit;

/// <summary>
/// Exercises the pet wolf's combat rules in a running game host. These cover being downed instead
/// of killed, who may hurt an owned wolf, bond lost to the owner's gunfire, and zombie infection
/// and its treatment. They also cover defence against nearby zombies, bite damage and attack
/// timing, and health that changes only through approved paths. Most tests start a game, get a wolf
/// from Play and call GameHost.Hit, whose return value the tests compare with the damage passed in.
/// They then check health, bond, infection, attack targets, toasts or log lines. The helpers build
/// the usual setups: attacks by the local player, a staying wolf with a zombie at a set distance,
/// and a step loop that waits for the wolf's first bite.
/// </summary>
public class CombatTests
{
    static EntityZombie Zombie(Vector3 at) { return (EntityZombie)GameHost.Spawn("zombieBoe", at); }

    /// <summary>The player stands off from the entity, holds the item, faces it and left-clicks.</summary>
    static void Strike(Entity e, string item, float standOff)
    {
        // The item is given only when it cannot be held yet, so repeated strikes reuse one weapon.
        // The player then stands off along x by the given distance, faces the target and uses the
        // held item once.
        if (!GameHost.HoldItem(item)) { GameHost.GiveItem(item, 1); GameHost.HoldItem(item); }
        GameHost.Goto(e.position + new Vector3(standOff, 0f, 0f));
        GameHost.Face(e);
        GameHost.UseHeldItem();
    }

    static void Shoot(Entity e) { Strike(e, "gunPistol", 3f); }

    /// <summary>An owned wolf told to stay about its spot.</summary>
    static EntityWolfPetK23G1C StayingWolf(float x, float z)
    {
        EntityWolfPetK23G1C wolf = Play.OwnedWolf(x, z);
        GameHost.Use(wolf, "wolfpet_stay");
        return wolf;
    }

    /// <summary>A staying wolf, the player 30 m off (out of a zombie's sight), a zombie at the distance from the wolf.</summary>
    static (EntityWolfPetK23G1C, EntityZombie) StayingWolfAndZombie(float distance)
    {
        // The wolf stays 2 m along x. The player then moves 30 m off and waits 0.5 s before the
        // zombie spawns, so the zombie's distance is measured from the wolf's position after that
        // wait.
        EntityWolfPetK23G1C wolf = StayingWolf(2f, 0f);
        GameHost.Goto(wolf.position + new Vector3(30f, 0f, 0f));
        GameHost.Wait(0.5f);
        return (wolf, Zombie(wolf.position + new Vector3(0f, 0f, distance)));
    }

    /// <summary>Steps until the wolf's first bite lands on the zombie; the distance between them then.</summary>
    static float DistanceAtFirstBite(EntityWolfPetK23G1C wolf, EntityZombie zombie)
    {
        // The loop runs up to 60 steps and stops on the first frame the zombie drops below 150,
        // its health when spawned (D1 checks the same figure). The assert fails the test if no
        // bite landed in time, and the distance is taken at that frame.
        for (int i = 0; i < 60 && zombie.Health == 150; i++) GameHost.Step();
        Assert.True(zombie.Health < 150);
        return Vector3.Distance(wolf.position, zombie.position);
    }

    [Fact]
    public void D1_DownedInsteadOfDead()
    {
        EntityPlayerLocal player = Play.Start();
        EntityWolfPetK23G1C wolf = Play.OwnedWolf();
        // Moving the owner 80 m away sets the wolf running, so the downing is checked on a moving
        // wolf. A 5000 hit reports 0 and leaves the wolf downed at 1 HP, not dead.
        GameHost.Goto(new Vector3(3f, 0f, 80f));
        GameHost.Wait(1f);                              // the wolf runs after its owner
        Assert.Equal(0, GameHost.Hit(wolf, null, 5000));
        Assert.True(wolf.WolfPetDowned);
        Assert.Equal(1, wolf.Health);
        Assert.False(wolf.IsDead());
        Vector3 fell = wolf.position;
        GameHost.Step();
        // One step later the pose must be a death animation. Three seconds on, the wolf has moved
        // under half a metre and its model lies rolled about 82 degrees on z.
        Assert.StartsWith("animal_wolf_death", Play.Pose(wolf));
        GameHost.Wait(3f);
        Assert.True(Play.Flat(fell, wolf.position) < 0.5f);     // it lies where it fell, on its side
        Assert.Equal(82f, wolf.GetComponentInChildren<Animator>(true).transform.localRotation.eulerAngles.z, 1f);
        // A downed wolf takes no further damage. A zombie placed 1 m away must keep its 150 HP for
        // 3 s.
        Assert.Equal(0, GameHost.Hit(wolf, null, 50));
        EntityZombie zombie = Zombie(wolf.position + new Vector3(0f, 0f, 1f));
        GameHost.Wait(3f);
        Assert.Equal(150, zombie.Health);               // the downed wolf never bit
        Assert.Equal(1, wolf.Health);
        GameHost.GiveItem("medicalFirstAidBandage", 1);
        // The bandage raises the wolf to 40 HP and ends the downed state. It must then close to
        // under 5 m of the owner within 30 s.
        GameHost.Use(wolf, "wolfpet_heal");
        Assert.False(wolf.WolfPetDowned);
        Assert.Equal(40, wolf.Health);
        Assert.True(Play.WaitFor(() => Play.Flat(wolf.position, player.position) < 5f, 30f));   // it follows again
    }

    [Fact]
    public void D2_FriendlyFire()
    {
        EntityPlayerLocal player = Play.Start();
        // A second owned wolf stays at -20 on x so that its bite can be used as an attacker later.
        EntityWolfPetK23G1C other = StayingWolf(-20f, 0f);
        EntityWolfPetK23G1C wolf = Play.OwnedWolf(20f, 0f);
        int hp = wolf.Health;
        // The owner's club leaves health unchanged and logs OWNER_FF_BLOCKED with the wolf's id.
        Strike(wolf, "meleeToolClub", 1.5f);
        Assert.Equal(hp, wolf.Health);                  // the owner's club
        Assert.True(Play.Logged("OWNER_FF_BLOCKED wolf=" + wolf.entityId));
        // The remote player joins the owner's party before hitting, and that membership is what
        // blocks its 30 damage.
        EntityPlayer friend = GameHost.AddRemotePlayer("Steam_76561190000000002", wolf.position + new Vector3(0f, 0f, 2f));
        GameHost.MakeParty(player, friend);
        Assert.Equal(0, GameHost.Hit(wolf, friend, 30));   // a party member
        Assert.Equal(0, GameHost.Hit(wolf, other, 30));    // another owned wolf's bite
        Assert.Equal(hp, wolf.Health);
        // Unlike the club, the pistol shot gets through, for 40.
        Shoot(wolf);
        Assert.Equal(hp - 40, wolf.Health);             // the owner's gun passes
    }

    [Fact]
    public void D3_FirearmBond()
    {
        Play.Start();
        EntityWolfPetK23G1C second = StayingWolf(-20f, 0f);
        EntityWolfPetK23G1C wolf = Play.OwnedWolf(20f, 0f);
        // Bond starts at 50. Each owner shot costs 30, clamped at 0, so 50 becomes 20 and then 0
        // rather than -10.
        Assert.Equal(50f, wolf.WolfPetBond);
        Shoot(wolf);
        Assert.Equal(20f, wolf.WolfPetBond);
        Assert.Contains(Play.Toasts(), t => t.StartsWith("Friendly Fire!") && t.Contains("was hurt!  Bond -30!"));
        // Half a second separates the shots. FirearmBond_OneChargePerShotAndOnlyTheOwners shows
        // that hits arriving together are charged as one shot.
        GameHost.Wait(0.5f);
        Shoot(wolf);
        Assert.Equal(0f, wolf.WolfPetBond);
        // The second wolf is left with 10 HP so that the pistol shot downs it, and a downing shot
        // costs 60 bond instead of 30.
        GameHost.Hit(second, null, second.Health - 10);
        Shoot(second);                                  // this one downs it
        Assert.True(second.WolfPetDowned);
        Assert.Contains(Play.Toasts(), t => t.Contains("is Downed!  Bond -60!"));
        GameHost.Wait(301f);                            // bond 0 from gunfire: the wolf turns stray
        // After 301 s at bond 0 the wolf has lost its owner key and is marked stray, and a toast
        // announces it.
        Assert.Equal("", wolf.WolfPetOwnerKey);
        Assert.True(wolf.WolfPetStray);
        Assert.Contains(Play.Toasts(), t => t.Contains("has become a Stray"));
    }

    [Fact]
    public void D4_Infection()
    {
        Play.Start();
        EntityWolfPetK23G1C wolf = Play.OwnedWolf();
        EntityZombie zombie = Zombie(new Vector3(0f, 0f, 30f));
        // Hits of 1 are repeated, up to 300 tries, until the first infection, which must set
        // infection to exactly 1.
        for (int i = 0; i < 300 && wolf.WolfPetInfection <= 0f; i++) GameHost.Hit(wolf, zombie, 1);   // 20 % a hit
        Assert.Equal(1f, wolf.WolfPetInfection);
        GameHost.Step();
        Assert.Contains(Play.Toasts(), t => t.StartsWith("Wolf infected!"));
        GameHost.Wait(800f);                            // 0.05 a second
        // Starting from 1, 800 s at 0.05 a second adds 40, giving about 41.
        Assert.InRange(wolf.WolfPetInfection, 40.9f, 41.1f);
        GameHost.GiveItem("foodHoney", 1);
        GameHost.GiveItem("drugHerbalAntibiotics", 1);
        GameHost.GiveItem("drugAntibiotics", 1);
        GameHost.Use(wolf, "wolfpet_status");
        GameHost.Step();
        Assert.True(GameHost.Click("CARE"));
        // Each button must lower infection by its amount, roughly 41 to 36 to 26 to 1. The upper
        // tolerance leaves room for growth during the click.
        foreach ((string button, float amount) in new[] { ("HONEY", 5f), ("HERBAL ANTIBIOTICS", 10f), ("ANTIBIOTICS", 25f) })
        {
            float before = wolf.WolfPetInfection;
            Assert.True(GameHost.Click(button));
            Assert.InRange(wolf.WolfPetInfection, before - amount - 0.01f, before - amount + 0.05f);
            GameHost.Wait(1f);                          // past the treatment cooldown
        }
        // All three treatment items must be used up.
        Assert.DoesNotContain(GameHost.ListItems(), l => l.Contains("foodHoney") || l.Contains("Antibiotics"));
        GameHost.Press(KeyCode.Escape);
        GameHost.Wait(2000f);                           // to 100: the game's hostile dire wolf
        // From about 1, 2000 s at 0.05 a second reaches 100. The wolf entity is then gone and an
        // animalDireWolf exists.
        Assert.Null(GameHost.World.GetEntity(wolf.entityId));
        Assert.Contains(GameHost.Entities(), e => e.EntityClass.entityClassName == "animalDireWolf");
    }

    [Fact]
    public void D5_ProximityDefence()
    {
        Play.Start();
        (EntityWolfPetK23G1C wolf, EntityZombie zombie) = StayingWolfAndZombie(2.3f);
        GameHost.Wait(0.4f);
        Assert.Same(zombie, wolf.GetAttackTarget());
    }

    [Fact]
    public void D6_CloseMelee()
    {
        Play.Start();
        (EntityWolfPetK23G1C wolf, EntityZombie zombie) = StayingWolfAndZombie(1.7f);
        // At 1.7 m the first bite lands from farther than EAIMeleeAttackTarget.EngageRange.
        // CloseMelee_NotForcedPast185 covers the other side: from 1.95 m the wolf first closes to
        // 1.85 m or less.
        Assert.True(DistanceAtFirstBite(wolf, zombie) > EAIMeleeAttackTarget.EngageRange);   // where the game's own check says no
    }

    [Fact]
    public void D7_ZombieRetaliation()
    {
        Play.Start();
        (EntityWolfPetK23G1C wolf, EntityZombie zombie) = StayingWolfAndZombie(1.2f);
        Random.InitState(1);                            // the first roll is under 50 %
        // After the wolf's first bite the zombie takes the wolf as its target, and within 2 s it
        // hurts the wolf.
        DistanceAtFirstBite(wolf, zombie);
        Assert.Same(wolf, zombie.GetAttackTarget());
        int hp = wolf.Health;
        GameHost.Wait(2f);
        Assert.True(wolf.Health < hp);
    }

    [Fact]
    public void D8_BiteAndCadence()
    {
        Play.Start();
        EntityWolfPetK23G1C wolf = Play.OwnedWolf();
        EntityZombie zombie = Zombie(new Vector3(0f, 0f, 30f));
        // Damage gene 1.3 turns a 20 hit into 26 (20 × 1.3). Attack speed 1.25 gives 24 / 1.25 =
        // 19.2 ticks, which is reported as 20.
        wolf.WolfPetGeneDamage = 1.3f;                  // the traits a rarer wolf carries
        wolf.WolfPetGeneAttackSpeed = 1.25f;
        Assert.Equal(26, GameHost.Hit(zombie, wolf, 20));
        Assert.Equal(20, wolf.GetMaxAttackTime());      // 24 ticks / 1.25
        // As a newborn of age 0, the same 20 hit deals 10 and the attack time grows to 48.
        wolf.WolfPetBornPup = true;                     // a newborn: bite 40 %
        wolf.WolfPetAgeSeconds = 0f;
        Assert.Equal(10, GameHost.Hit(zombie, wolf, 20));
        Assert.Equal(48, wolf.GetMaxAttackTime());
        // An unowned wolf keeps the plain figures of 20 damage and 24 ticks.
        EntityWolfPetK23G1C wild = Play.Wolf(0f, 20f);
        Assert.Equal(20, GameHost.Hit(zombie, wild, 20));
        Assert.Equal(24, wild.GetMaxAttackTime());
    }

    [Fact]
    public void D9_HealthIntegrity()
    {
        Play.Start();
        EntityWolfPetK23G1C wolf = Play.OwnedWolf();
        int max = wolf.GetMaxHealth();
        // Within 1 s health must be back at the full max, the clip logged, and ModifiedMax within
        // 0.3 of max again.
        wolf.Stats.Health.MaxScale = 0.5f;              // a buff halves the game's max: the game clips health
        GameHost.Wait(1f);
        Assert.Equal(max, wolf.Health);
        Assert.True(Play.Logged("HP_NATIVE_CLIP_PROTECTED wolf=" + wolf.entityId));
        Assert.InRange(wolf.Stats.Health.ModifiedMax, max - 0.3f, max + 0.3f);
        GameHost.Hit(wolf, null, 100);
        GameHost.Step();
        wolf.Health = max;                              // a rise the mod did not approve
        // Setting health directly after a 100 hit is undone on the next step. Health returns to
        // max - 100 and HP_UNAPPROVED_GAIN_BLOCKED is logged.
        GameHost.Step();
        Assert.Equal(max - 100, wolf.Health);
        Assert.True(Play.Logged("HP_UNAPPROVED_GAIN_BLOCKED wolf=" + wolf.entityId));
        GameHost.Use(wolf, "wolfpet_status");           // a named wolf's max is logged at save and load
        GameHost.Step();
        GameHost.Click("RENAME");
        GameHost.Type("Rex");
        GameHost.Click("SAVE NAME");
        GameHost.Press(KeyCode.Escape);
        // Saving and loading through a temporary file must log the name, current health max - 100
        // and the fixed max on save. On read it must log the same current health with stream
        // version 16.
        string file = System.IO.Path.GetTempFileName();
        GameHost.SaveWorld(file);
        GameHost.LoadWorld(file);
        Assert.True(Play.Logged("HP_MAX_WORLD_SAVE wolf=" + wolf.entityId + " name=Rex hp=" + (max - 100) + " fixedMax=" + max));
        Assert.True(Play.Logged("HP_MAX_WORLD_READ wolf=" + wolf.entityId + " name=Rex streamVer=16 savedCurrent=" + (max - 100)));
    }

    [Fact]
    public void K2_RemotePlayers()
    {
        Play.Start();
        EntityWolfPetK23G1C wolf = Play.OwnedWolf();
        // A remote player with the local platform id counts as the owner, so its 20 hit is
        // blocked.
        EntityPlayer me = GameHost.AddRemotePlayer(GameHost.LocalPlatformId, wolf.position + new Vector3(0f, 0f, 2f));
        Assert.Equal(0, GameHost.Hit(wolf, me, 20));    // the owner on another machine
        EntityPlayer stranger = GameHost.AddRemotePlayer("Steam_76561190000000003", wolf.position + new Vector3(0f, 0f, -2f));
        EntityPlayer third = GameHost.AddRemotePlayer("Steam_76561190000000004", wolf.position + new Vector3(2f, 0f, -2f));
        // A party that does not include the owner gives no protection, so the stranger's 20 hit
        // lands in full.
        GameHost.MakeParty(stranger, third);            // a party without the owner
        Assert.Equal(20, GameHost.Hit(wolf, stranger, 20));
    }

    [Fact]
    public void Downed_OnlyWhenTheBlowLeavesOneOrLess()
    {
        Play.Start();
        EntityWolfPetK23G1C wolf = Play.OwnedWolf();
        // A hit of health - 12 leaves 12. A 10 hit then leaves 2 and reports 10 without downing
        // the wolf. A 1 hit leaves 1 and downs it, reporting 1.
        GameHost.Hit(wolf, null, wolf.Health - 12);
        Assert.Equal(10, GameHost.Hit(wolf, null, 10));
        Assert.False(wolf.WolfPetDowned);
        Assert.Equal(1, GameHost.Hit(wolf, null, 1));   // leaves 1: downed after the hit
        Assert.True(wolf.WolfPetDowned);
    }

    [Fact]
    public void FriendlyFire_OthersHitInFull()
    {
        EntityPlayerLocal player = Play.Start();
        EntityWolfPetK23G1C wolf = Play.OwnedWolf();
        EntityWolfPetK23G1C wild = Play.Wolf(0f, 20f);
        // The guard covers only the owner, the owner's party and other owned wolves, so each of
        // these hits reports its full 20.
        Assert.Equal(20, GameHost.Hit(wild, player, 20));       // no owner: no guard
        Assert.Equal(20, GameHost.Hit(wolf, wild, 20));         // a wild wolf's bite
        Assert.Equal(20, GameHost.Hit(wolf, Zombie(new Vector3(0f, 0f, 30f)), 20));
        Assert.Equal(20, GameHost.Hit(wolf, null, 20));         // no attacker known
    }

    [Fact]
    public void FirearmBond_OneChargePerShotAndOnlyTheOwners()
    {
        EntityPlayerLocal player = Play.Start();
        EntityWolfPetK23G1C wolf = Play.OwnedWolf();
        // The fourth argument marks the hit as gunfire. Two pellets from one shot are charged
        // once, so bond goes from 50 to 20.
        GameHost.Hit(wolf, player, 10, true);
        GameHost.Hit(wolf, player, 10, true);           // a second pellet of the same shot
        Assert.Equal(20f, wolf.WolfPetBond);
        // The wait starts a new shot. Bond staying at 20 shows that neither the party member's
        // blocked shot nor the stranger's 10 costs bond.
        GameHost.Wait(0.5f);
        EntityPlayer friend = GameHost.AddRemotePlayer("Steam_76561190000000002", wolf.position + new Vector3(0f, 0f, 2f));
        GameHost.MakeParty(player, friend);
        Assert.Equal(0, GameHost.Hit(wolf, friend, 10, true));  // a party member's gunfire is blocked
        EntityPlayer stranger = GameHost.AddRemotePlayer("Steam_76561190000000003", wolf.position + new Vector3(0f, 0f, -2f));
        Assert.Equal(10, GameHost.Hit(wolf, stranger, 10, true));
        Assert.Equal(20f, wolf.WolfPetBond);
    }

    [Fact]
    public void Infection_OnlyZombieHitsOnOwnedWolvesAndTreatmentRefusals()
    {
        EntityPlayerLocal player = Play.Start();
        EntityWolfPetK23G1C wolf = Play.OwnedWolf();
        EntityWolfPetK23G1C wild = Play.Wolf(0f, 20f);
        EntityZombie zombie = Zombie(new Vector3(0f, 0f, 30f));
        // The owned wolf takes 100 hits with no attacker, and the wild wolf takes 100 zombie hits.
        // Neither gets infected, while in D4 zombie hits on an owned wolf do infect.
        for (int i = 0; i < 100; i++) { GameHost.Hit(wolf, null, 1); GameHost.Hit(wild, zombie, 1); }
        Assert.Equal(0f, wolf.WolfPetInfection);
        Assert.Equal(0f, wild.WolfPetInfection);
        GameHost.Use(wolf, "wolfpet_status");
        GameHost.Step();
        GameHost.Click("CARE");
        // Honey on a wolf that is not infected is refused with a toast.
        GameHost.Click("HONEY");
        Assert.Contains("Wolf is not infected", Play.Toasts());
        for (int i = 0; i < 300 && wolf.WolfPetInfection <= 0f; i++) GameHost.Hit(wolf, zombie, 1);
        // Once the wolf is infected, the honey button is refused because none is carried, and
        // infection stays above zero.
        GameHost.Click("HONEY");
        Assert.Contains("Missing: foodHoney x1", Play.Toasts());
        Assert.True(wolf.WolfPetInfection > 0f);
    }

    [Fact]
    public void Defence_NearestZombieWithinReach()
    {
        Play.Start();
        (EntityWolfPetK23G1C wolf, EntityZombie far) = StayingWolfAndZombie(3f);
        // A zombie at 3 m is not taken as target within 0.8 s.
        GameHost.Wait(0.8f);
        Assert.Null(wolf.GetAttackTarget());
        // Two more zombies stand at 2.2 m and 1.5 m, and the wolf must pick the nearer one within
        // 0.4 s.
        Zombie(wolf.position + new Vector3(2.2f, 0f, 0f));
        EntityZombie nearest = Zombie(wolf.position + new Vector3(-1.5f, 0f, 0f));
        GameHost.Wait(0.4f);
        Assert.Same(nearest, wolf.GetAttackTarget());
    }

    [Fact]
    public void CloseMelee_NotForcedPast185()
    {
        Play.Start();
        (EntityWolfPetK23G1C wolf, EntityZombie zombie) = StayingWolfAndZombie(1.95f);
        Assert.True(DistanceAtFirstBite(wolf, zombie) <= 1.85f);   // it closed in first
    }

    [Fact]
    public void Retaliation_OnlyForOwnedWolvesWithinReach()
    {
        Play.Start();
        (EntityWolfPetK23G1C wolf, EntityZombie zombie) = StayingWolfAndZombie(5f);
        // The wild wolf stands 1 m from the zombie. Both hits use the seed that makes D7's zombie
        // turn, yet the zombie takes neither wolf as target: one is out of reach, the other
        // unowned.
        EntityWolfPetK23G1C wild = Play.Wolf(zombie.position.x + 1f, zombie.position.z);
        Random.InitState(1);                            // a roll would turn the zombie
        GameHost.Hit(zombie, wolf, 5);                  // 5 m off
        GameHost.Hit(zombie, wild, 5);                  // no owner
        Assert.Null(zombie.GetAttackTarget());
    }

    [Fact]
    public void BiteScaling_GenesClamped()
    {
        Play.Start();
        EntityWolfPetK23G1C wolf = Play.OwnedWolf();
        wolf.WolfPetGeneDamage = 2f;                    // counts as 1.48
        wolf.WolfPetGeneAttackSpeed = 0.5f;             // counts as 0.8
        // With the clamped genes, 20 × 1.48 = 29.6 is reported as 30, and 24 / 0.8 gives 30 ticks.
        Assert.Equal(30, GameHost.Hit(Zombie(new Vector3(0f, 0f, 30f)), wolf, 20));
        Assert.Equal(30, wolf.GetMaxAttackTime());
    }

    [Fact]
    public void HealthIntegrity_ApprovedHealStays()
    {
        Play.Start();
        EntityWolfPetK23G1C wolf = Play.OwnedWolf();
        int max = wolf.GetMaxHealth();
        // A 100 hit followed by a bandage's +40 leaves max - 60. That approved gain must still
        // hold after 1 s.
        GameHost.Hit(wolf, null, 100);
        GameHost.GiveItem("medicalFirstAidBandage", 1);
        GameHost.Use(wolf, "wolfpet_heal");
        GameHost.Wait(1f);
        Assert.Equal(max - 60, wolf.Health);
    }
}
