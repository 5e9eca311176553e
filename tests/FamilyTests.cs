// Jobs G1-G3 and K1: pups growing by the world clock, breeding and birth at a safe kennel, parents
// defending a hurt pup, and the bond that time near the owner or at home raises and neglect lowers.
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using Xunit;

public class FamilyTests
{
    static readonly Vector3i Kennel = new Vector3i(4, 0, 0);

    /// <summary>An owned female and male with bond 80, staying by a kennel that each was given on the HOME tab, where BREEDING was switched on.</summary>
    static EntityWolfPetK23G1C[] Pair()
    {
        EntityWolfPetK23G1C mother = Play.OwnedWolf(2, 0), father = Play.OwnedWolf(2, 2);
        mother.WolfPetSex = 2; father.WolfPetSex = 1;
        mother.WolfPetBond = father.WolfPetBond = 80f;
        GameHost.PlaceBlock("wolfpetKennel", Kennel);
        GameHost.Goto(new Vector3(3f, 0f, -1f));
        GameHost.Wait(3f);
        foreach (EntityWolfPetK23G1C w in new[] { mother, father })
        {
            Play.Status(w, "HOME");
            GameHost.Click("ASSIGN HOME");
            GameHost.Click("BREEDING: OFF");
            GameHost.Click("STAY");
            GameHost.Press(KeyCode.Escape);
        }
        return new[] { mother, father };
    }


    /// <summary>The text of the first label on screen that starts with the words.</summary>
    static string Label(string start) { return StandIn.Drawn.Where(c => c.Text != null && c.Text.StartsWith(start)).Select(c => c.Text).FirstOrDefault(); }

    /// <summary>The text drawn next after the caption.</summary>
    static string After(string caption)
    {
        List<string> texts = StandIn.Drawn.Select(c => c.Text).ToList();
        int i = texts.IndexOf(caption);
        return i < 0 || i + 1 >= texts.Count ? null : texts[i + 1];
    }

    static List<EntityWolfPetK23G1C> Pups() { return GameHost.Entities().OfType<EntityWolfPetK23G1C>().Where(w => w.WolfPetBornPup).ToList(); }

    /// <summary>Half days pass by the world clock until the condition holds (at most the days given).</summary>
    static bool Days(System.Func<bool> until, int days = 150)
    {
        for (int i = 0; i < days * 2 && !until(); i++) { GameHost.AdvanceClock(12000); GameHost.Wait(0.4f); }
        return until();
    }

    /// <summary>Game time passes a second at a time until the condition holds (at most the seconds given).</summary>
    static bool Seconds(System.Func<bool> until, int seconds)
    {
        for (int i = 0; i < seconds && !until(); i++) GameHost.Wait(1f);
        return until();
    }

    /// <summary>Days pass until a litter is born; its pups, a second old.</summary>
    static List<EntityWolfPetK23G1C> Litter()
    {
        Assert.True(Days(() => Pups().Count > 0));
        GameHost.Wait(1f);
        return Pups();
    }

    /// <summary>How far the wolf goes in a second after its owner walks off 20 m.</summary>
    static float Stride(EntityWolfPetK23G1C w)
    {
        GameHost.Goto(w.position + new Vector3(20f, 0f, 0f));
        GameHost.Wait(1f);
        Vector3 from = w.position;
        GameHost.Wait(1f);
        return Vector3.Distance(from, w.position);
    }

    /// <summary>The damage a bite of 20 by the wolf does to a zombie (out of reach, and gone after).</summary>
    static int Bite(EntityWolfPetK23G1C w)
    {
        EntityAlive zombie = (EntityAlive)GameHost.Spawn("zombieBoe", w.position + new Vector3(0f, 0f, 40f));
        int dealt = GameHost.Hit(zombie, w, 20);
        GameHost.Hit(zombie, null, 1000);
        return dealt;
    }

    [Fact]
    public void G1_PupsGrow()
    {
        Play.Start();
        Pair();
        EntityWolfPetK23G1C pup = Litter()[0];
        Play.Status(pup, "GENETICS");
        int max = pup.GetMaxHealth(), newbornCap = Mathf.RoundToInt(max * 0.38f);
        Assert.Equal("AGE HP LIMIT   " + newbornCap + " / " + max + "     STAGE   NEWBORN", Label("AGE HP LIMIT"));
        Assert.Equal(newbornCap, pup.Health);
        float scale = pup.GetComponentInChildren<Animator>(true).transform.localScale.x;
        int bite = Bite(pup), cadence = pup.GetMaxAttackTime();
        GameHost.Press(KeyCode.Escape);
        GameHost.Use(pup, "wolfpet_follow");
        float stride = Stride(pup);

        string[] stages = { "PUPPY", "JUVENILE", "JUVENILE", "TEEN", "TEEN", "TEEN", "YOUNG ADULT", "YOUNG ADULT", "ADULT" };
        for (int day = 0; day < 9; day++)
        {
            GameHost.AdvanceClock(24000);
            GameHost.Wait(0.4f);
            Play.Status(pup, "OVERVIEW");
            Assert.Equal(stages[day] + " (" + (day + 1) + ".0d)", After("LIFE STAGE"));
            GameHost.Press(KeyCode.Escape);
        }
        Assert.Equal(max, pup.Health);
        Assert.Equal(scale / 0.43f, pup.GetComponentInChildren<Animator>(true).transform.localScale.x, 2);
        int adultBite = Bite(pup);
        Assert.Equal(Mathf.RoundToInt(20 * Mathf.Clamp(pup.WolfPetGeneDamage, 0.85f, 1.48f)), adultBite);
        Assert.Equal(Mathf.RoundToInt(adultBite * 0.4f), bite, 1f);
        Assert.True(cadence > pup.GetMaxAttackTime());
        Assert.InRange(stride / Stride(pup), 0.45f, 0.6f);
    }

    [Fact]
    public void G2_Breeding()
    {
        Play.Start();
        EntityWolfPetK23G1C[] pair = Pair();
        EntityWolfPetK23G1C mother = pair[0], father = pair[1];
        Assert.Contains("Natural breeding allowed. No pregnancy is guaranteed.", Play.Toasts());
        Assert.True(Days(() => mother.WolfPetGestationSeconds >= 0f));
        Assert.Contains("A wolf is expecting puppies!", Play.Toasts());
        Play.Status(mother, "HOME");
        Assert.EndsWith("|  EXPECTING PUPPIES", Label("HOME: "));
        GameHost.Press(KeyCode.Escape);
        float left = mother.WolfPetGestationSeconds;
        GameHost.AdvanceClock(12000);
        GameHost.Wait(0.4f);
        Assert.Equal(left - 1800f, mother.WolfPetGestationSeconds, 2f);

        List<EntityWolfPetK23G1C> pups = Litter();
        Assert.Contains(pups.Count == 1 ? "A wolf pup was born!" : "A litter of wolf pups was born!", Play.Toasts());
        foreach (EntityWolfPetK23G1C pup in pups)
        {
            Assert.InRange(Vector3.Distance(pup.position, mother.position), 1.5f, 3.5f);
            Assert.Equal(mother.WolfPetOwnerKey, pup.WolfPetOwnerKey);
            Assert.Equal(mother.WolfPetKennelPos, pup.WolfPetKennelPos);
            Assert.Equal(new[] { mother.WolfPetGenomeId, father.WolfPetGenomeId }, new[] { pup.WolfPetMotherGenomeId, pup.WolfPetFatherGenomeId });
            Assert.Equal("Wolf Pup", pup.GetActivationText());
        }
        // The litter switched the mother's breeding off; a pup cannot have it on.
        Play.Status(pups[0], "HOME");
        GameHost.Click("BREEDING: OFF");
        Assert.Contains("Breeding can only be enabled for an adult wolf.", Play.Toasts());
        Assert.NotNull(Label("BREEDING: OFF"));
        GameHost.Press(KeyCode.Escape);
        Play.Status(mother, "HOME");
        Assert.NotNull(Label("BREEDING: OFF"));
    }

    [Fact]
    public void G2_NoPregnancyWithoutAFitPartnerAtTheKennel()
    {
        Play.Start();
        EntityWolfPetK23G1C[] pair = Pair();
        EntityWolfPetK23G1C mother = pair[0], father = pair[1];
        // The father's breeding switched off again.
        Play.Status(father, "HOME");
        GameHost.Click("BREEDING: ON");
        Assert.Contains("Natural breeding disabled.", Play.Toasts());
        GameHost.Press(KeyCode.Escape);
        System.Func<bool> pregnant = () => mother.WolfPetGestationSeconds >= 0f;
        Assert.False(Days(pregnant, 30));
        Play.Status(father, "HOME");
        GameHost.Click("BREEDING: OFF");
        GameHost.Press(KeyCode.Escape);
        // Bond below 75.
        father.WolfPetBond = 60f;
        Assert.False(Days(pregnant, 30));
        father.WolfPetBond = 80f;
        // Away from the kennel.
        GameHost.Use(father, "wolfpet_follow");
        GameHost.Goto(new Vector3(20f, 0f, 0f));
        GameHost.Wait(5f);
        GameHost.Use(father, "wolfpet_stay");
        Assert.False(Days(pregnant, 30));
        // Back with her: a pregnancy comes.
        GameHost.Use(father, "wolfpet_follow");
        GameHost.Goto(new Vector3(3f, 0f, -1f));
        GameHost.Wait(5f);
        GameHost.Use(father, "wolfpet_stay");
        Assert.True(Days(pregnant));
    }

    [Fact]
    public void G3_ParentsDefendAHurtPup()
    {
        Play.Start();
        EntityWolfPetK23G1C[] parents = Pair();
        EntityWolfPetK23G1C pup = Litter()[0];
        foreach (EntityWolfPetK23G1C p in parents) GameHost.Use(p, "wolfpet_follow");
        // A wild wolf on a pillar, out of the parents' reach, hurts the pup; the owner walks off.
        for (int y = 0; y < 3; y++) GameHost.PlaceBlock("terrainDirt", new Vector3i(4, y, 8));
        EntityAlive threat = (EntityAlive)GameHost.Spawn("animalWolf", new Vector3(4.5f, 3f, 8.5f));
        GameHost.Hit(pup, threat, 5);
        GameHost.Goto(new Vector3(3f, 0f, -20f));
        GameHost.Wait(21f);
        foreach (EntityWolfPetK23G1C p in parents)
        {
            Assert.Same(threat, p.GetAttackTarget());
            Assert.InRange(Vector3.Distance(p.position, threat.position), 0f, 5f);
        }
        // After 22 s they give up and follow the owner.
        GameHost.Wait(1.5f);
        Assert.All(parents, p => Assert.Null(p.GetAttackTarget()));
        GameHost.Wait(6f);
        Assert.All(parents, p => Assert.InRange(Vector3.Distance(p.position, GameHost.Player.position), 0f, 8f));
        // One on the ground, killed at once: they stop and are back with the owner well before 22 s.
        threat = (EntityAlive)GameHost.Spawn("animalWolf", pup.position + new Vector3(0f, 0f, -4f));
        GameHost.Hit(pup, threat, 5);
        GameHost.Wait(1f);
        Assert.All(parents, p => Assert.Same(threat, p.GetAttackTarget()));
        GameHost.Hit(threat, null, 1000);
        GameHost.Wait(4f);
        foreach (EntityWolfPetK23G1C p in parents)
        {
            Assert.Null(p.GetAttackTarget());
            Assert.InRange(Vector3.Distance(p.position, GameHost.Player.position), 0f, 8f);
        }
    }

    [Fact]
    public void G3_OnlyTheParentsDefend_NeverAgainstAPlayer()
    {
        Play.Start();
        EntityWolfPetK23G1C[] parents = Pair();
        EntityWolfPetK23G1C pup = Litter()[0];
        EntityWolfPetK23G1C other = Play.OwnedWolf(2, -2);
        GameHost.Use(other, "wolfpet_stay");
        EntityPlayer stranger = GameHost.AddRemotePlayer("Steam_76561190000000002", pup.position + new Vector3(0f, 0f, 3f));
        Assert.True(GameHost.Hit(pup, stranger, 5) > 0);
        GameHost.Wait(1f);
        Assert.All(parents, p => Assert.Null(p.GetAttackTarget()));
        EntityAlive threat = (EntityAlive)GameHost.Spawn("animalWolf", pup.position + new Vector3(0f, 0f, -4f));
        GameHost.Hit(pup, threat, 5);
        GameHost.Wait(1f);
        Assert.All(parents, p => Assert.Same(threat, p.GetAttackTarget()));
        Assert.Null(other.GetAttackTarget());
    }

    [Fact]
    public void K1_Bond()
    {
        Play.Start();
        EntityWolfPetK23G1C wolf = Play.OwnedWolf();
        Assert.Equal(50f, wolf.WolfPetBond);
        GameHost.Wait(1f);
        // A day with the owner: +1.
        GameHost.AdvanceClock(24000, 48);
        Assert.Equal(51f, wolf.WolfPetBond);
        // Left alone: the second day costs 1, then every quarter day 1 more.
        GameHost.Use(wolf, "wolfpet_stay");
        GameHost.Goto(new Vector3(40f, 0f, 0f));
        GameHost.AdvanceClock(54000, 108);
        Assert.Equal(49f, wolf.WolfPetBond);
        // A day resting at home, the owner away: +3.
        GameHost.Goto(new Vector3(3f, 0f, -1f));
        GameHost.PlaceBlock("wolfpetKennel", Kennel);
        Play.Status(wolf, "HOME");
        GameHost.Click("ASSIGN HOME");
        GameHost.Click("GO HOME");
        GameHost.Press(KeyCode.Escape);
        GameHost.Wait(5f);
        GameHost.Goto(new Vector3(40f, 0f, 0f));
        GameHost.AdvanceClock(24000, 48);
        Assert.Equal(52f, wolf.WolfPetBond);
        // Starving: a point a minute; at 0, after five minutes more, a stray.
        wolf.WolfPetHunger = 10f;
        wolf.WolfPetBond = 1f;
        GameHost.Wait(61f);
        Assert.Equal(0f, wolf.WolfPetBond);
        Assert.True(Seconds(() => wolf.WolfPetStray, 301));
        Assert.Contains("Your neglected wolf has become a Stray. It can be claimed again.", Play.Toasts());
        Assert.Equal("", wolf.WolfPetOwnerKey);
        Assert.False(wolf.WolfPetKennelSet);
        // Claimed again.
        GameHost.Goto(wolf.position + new Vector3(1.5f, 0f, 0f));
        Assert.Equal(new[] { "wolfpet_hold_e", "wolfpet_claim", "wolfpet_feed", "wolfpet_water", "wolfpet_heal" }, Play.MenuIds(wolf));
        GameHost.Use(wolf, "wolfpet_claim");
        GameHost.Step();
        GameHost.Press(KeyCode.Return);
        Assert.False(wolf.WolfPetStray);
        Assert.Equal("platform:" + GameHost.LocalPlatformId, wolf.WolfPetOwnerKey);
    }

    [Fact]
    public void K1_NoChangeFromAClockJump_NoStrayWithoutNeglect()
    {
        Play.Start();
        EntityWolfPetK23G1C wolf = Play.OwnedWolf();
        GameHost.Wait(1f);
        // The time command skipping days, the owner near or away, gives and takes nothing.
        GameHost.AdvanceClock(96000);
        GameHost.Wait(1f);
        GameHost.Use(wolf, "wolfpet_stay");
        GameHost.Goto(new Vector3(40f, 0f, 0f));
        GameHost.AdvanceClock(96000);
        GameHost.Wait(1f);
        Assert.Equal(50f, wolf.WolfPetBond);
        // At bond 0 but fed and with its owner, it stays.
        GameHost.Goto(wolf.position + new Vector3(2f, 0f, 0f));
        wolf.WolfPetBond = 0f;
        GameHost.Wait(310f);
        Assert.False(wolf.WolfPetStray);
        Assert.Equal("platform:" + GameHost.LocalPlatformId, wolf.WolfPetOwnerKey);
    }
}
