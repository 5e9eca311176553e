// Jobs A4-A6 and B1-B5: despawn, save and load, unload, and wild wolves: wander, traits, taming, claiming, strays.
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using UnityEngine;
using Xunit;

public class WildTests
{
    /// <summary>
    /// The form that owner and tamer fields hold for the local player: "platform:" followed by its
    /// platform id.
    /// </summary>
    static string PlayerKey { get { return "platform:" + GameHost.LocalPlatformId; } }
    static int LogCount(string text) { return StandIn.Log.Count(l => l.Contains(text)); }
    /// <summary>
    /// ReferenceEquals keeps a reloaded copy under the same id from counting as this object still
    /// in the world.
    /// </summary>
    static bool InWorld(Entity e) { return ReferenceEquals(GameHost.World.GetEntity(e.entityId), e); }
    static EntityWolfPetK23G1C Loaded(int id) { return GameHost.World.GetEntity(id) as EntityWolfPetK23G1C; }

    static FieldInfo[] WolfFields()
    {
        // Comparing these values as one array checks every public WolfPet field at once, so a new
        // field of that kind is covered without being listed.
        return typeof(EntityWolfPetK23G1C).GetFields(BindingFlags.Public | BindingFlags.Instance).Where(f => f.Name.StartsWith("WolfPet")).ToArray();
    }

    /// <summary>Opens the claim dialog from the wolf's menu, standing next to it.</summary>
    static void OpenClaim(EntityWolfPetK23G1C wolf, float distance = 1.5f)
    {
        // The player stands that far along +x. The default 1.5 m is close enough to claim, and B4
        // uses 7 m to test the distance refusal.
        GameHost.Goto(wolf.position + new Vector3(distance, 0f, 0f));
        Assert.True(GameHost.Use(wolf, "wolfpet_claim"));
        GameHost.Step();
    }

    [Fact]
    public void A4_Despawn()
    {
        Play.Start();
        // Only the first wolf is left untouched. The others are marked by one chew bone, the stray
        // flag, another player's tamer key or an owner.
        EntityWolfPetK23G1C wild = Play.Wolf(3, 0), boned = Play.Wolf(-3, 0), stray = Play.Wolf(0, 3), tamer = Play.Wolf(0, -3), owned = Play.Wolf(3, 3);
        GameHost.GiveItem("wolfpetChewBone", 1);
        GameHost.Use(boned, "wolfpet_tame");
        stray.WolfPetStray = true;
        tamer.WolfPetWildTamerKey = "platform:Someone";
        owned.WolfPetOwnerKey = "platform:Someone";
        GameHost.Goto(new Vector3(40, 0, 0));
        GameHost.Wait(5f);
        // At 40 m the untouched wolf is still kept, but at 70 m it despawns, while every marked
        // wolf stays.
        Assert.True(InWorld(wild));                 // near enough: stays
        GameHost.Goto(new Vector3(70, 0, 0));
        GameHost.Wait(5f);
        Assert.False(InWorld(wild));
        Assert.True(new[] { boned, stray, tamer, owned }.All(InWorld));
    }

    [Fact]
    public void A5_SaveAndLoad()
    {
        Play.Start();
        EntityWolfPetK23G1C wolf = Play.Wolf(3, 0);
        GameHost.Wait(1f);
        // Every field gets a value other than its default, so one that is lost or mixed up in the
        // save shows as a difference after loading.
        wolf.WolfPetOwnerKey = "platform:Saved_Owner"; wolf.WolfPetCommand = 1; wolf.WolfPetHomeLifeEnabled = true;
        wolf.WolfPetKennelSet = true; wolf.WolfPetKennelPos = new Vector3(5, 1, 6); wolf.WolfPetAnchorSet = true; wolf.WolfPetAnchor = new Vector3(1, 2, 3);
        wolf.WolfPetHunger = 40; wolf.WolfPetThirst = 30; wolf.WolfPetCustomName = "Rex"; wolf.WolfPetInfection = 12.5f; wolf.WolfPetBond = 66;
        wolf.WolfPetRarity = 3; wolf.WolfPetFur = 2; wolf.WolfPetGeneSpeed = 1.1f; wolf.WolfPetGeneDamage = 1.2f; wolf.WolfPetGeneAttackSpeed = 1.3f;
        wolf.WolfPetLoyaltyInitialized = true; wolf.WolfPetNeglectSeconds = 7; wolf.WolfPetSex = 1; wolf.WolfPetBornPup = true; wolf.WolfPetAgeSeconds = 1234;
        wolf.WolfPetBreedingCooldown = 55; wolf.WolfPetGestationSeconds = 777; wolf.WolfPetSireRarity = 2; wolf.WolfPetSireFur = 4;
        wolf.WolfPetSireSpeed = 1.05f; wolf.WolfPetSireDamage = 1.06f; wolf.WolfPetSireAttack = 1.07f; wolf.WolfPetSireHealth = 320;
        wolf.WolfPetGenomeId = "g1"; wolf.WolfPetMotherGenomeId = "g2"; wolf.WolfPetFatherGenomeId = "g3"; wolf.WolfPetSireGenomeId = "g4";
        wolf.WolfPetSizeGene = 1.05f; wolf.WolfPetSireSizeGene = 0.95f; wolf.WolfPetBreedingEnabled = true; wolf.WolfPetNextConceptionTick = 123456;
        wolf.WolfPetLastWorldTick = 654321; wolf.WolfPetExpectedLitter = 2; wolf.WolfPetMotherName = "Ma"; wolf.WolfPetFatherName = "Pa"; wolf.WolfPetSireName = "Sir";
        wolf.WolfPetWildTameTreats = 3; wolf.WolfPetWildTamerKey = "platform:Tamer"; wolf.WolfPetWildTameCooldown = 12;
        wolf.WolfPetSocialHomeTicks = 100; wolf.WolfPetSocialAwayTicks = 200; wolf.WolfPetSocialPenaltyTicks = 300; wolf.WolfPetSocialTogetherTicks = 400;
        wolf.Health = 200;
        // The values are snapshotted before saving, since loading builds a new object.
        object[] saved = WolfFields().Select(f => f.GetValue(wolf)).ToArray();
        string file = Path.GetTempFileName();
        GameHost.SaveWorld(file);
        GameHost.LoadWorld(file);
        EntityWolfPetK23G1C back = Loaded(wolf.entityId);
        Assert.NotNull(back);
        // NotSame proves the wolf was rebuilt from the file rather than left in place.
        Assert.NotSame(wolf, back);
        Assert.Equal(saved, WolfFields().Select(f => f.GetValue(back)).ToArray());
        Assert.Equal(200, back.Health);
        // On load the custom name also becomes the entity's name.
        Assert.Equal("Rex", back.EntityName);
    }

    // Byte length of the extension block's fields up to each version (index), for the values set below.
    static readonly int[] FieldsEnd = { 0, 31, 39, 43, 47, 48, 56, 89, 90, 121, 135, 153, 158, 167, 199, 203, 204 };

    /// <summary>Writes the save as an older (or unknown) extension version: the wolf's block cut to that version's
    /// fields. The wolf is the only saved entity, so its record (after its length) ends the file.</summary>
    static string SaveAs(byte[] save, int versionAt, int version)
    {
        // The loop walks back from four bytes before the version byte until an int32 equals the
        // number of bytes after it. That is the record's length prefix, because the wolf's record
        // ends the file. For example, in a 1000-byte file a prefix at byte 900 must read 96.
        int p = versionAt - 4;
        while (BitConverter.ToInt32(save, p) != save.Length - p - 4) p--;
        // The new record keeps the bytes from after the prefix up to the version byte, writes the
        // wanted version, then keeps FieldsEnd of that version's bytes of fields. Version 0 keeps
        // none, and 17 is clamped to 16's fields, so only its version number differs.
        byte[] record = save.Skip(p + 4).Take(versionAt - p - 4).Concat(new[] { (byte)version })
            .Concat(save.Skip(versionAt + 1).Take(FieldsEnd[Math.Min(version, 16)])).ToArray();
        string file = Path.GetTempFileName();
        // Everything before the old prefix is kept, followed by a new prefix holding the shorter
        // record's length.
        File.WriteAllBytes(file, save.Take(p).Concat(BitConverter.GetBytes(record.Length)).Concat(record).ToArray());
        return file;
    }

    [Fact]
    public void A5_OlderVersionsLoadWithDefaults_UnknownRefused()
    {
        Play.Start();
        EntityWolfPetK23G1C wolf = Play.Wolf(3, 0);
        GameHost.Wait(1f);
        // Each field in the table below is given a value other than its default, so a load shows
        // whether that field was read or defaulted.
        wolf.WolfPetOwnerKey = "platform:OLDSAVE"; wolf.WolfPetCommand = 1; wolf.WolfPetKennelSet = true; wolf.WolfPetHomeLifeEnabled = true;
        wolf.WolfPetHunger = 40; wolf.WolfPetCustomName = "Rex"; wolf.WolfPetDowned = true; wolf.WolfPetBond = 66; wolf.WolfPetRarity = 3; wolf.WolfPetSex = 1;
        wolf.WolfPetBornPup = true; wolf.WolfPetAgeSeconds = 900; wolf.WolfPetGestationSeconds = 300;
        wolf.WolfPetGenomeId = "g1"; wolf.WolfPetMotherGenomeId = wolf.WolfPetFatherGenomeId = wolf.WolfPetSireGenomeId = "";
        wolf.WolfPetSizeGene = 1.05f; wolf.WolfPetBreedingEnabled = true; wolf.WolfPetMotherName = "Ma"; wolf.WolfPetFatherName = wolf.WolfPetSireName = "";
        wolf.WolfPetWildTameTreats = 3; wolf.WolfPetWildTamerKey = "p:T"; wolf.WolfPetSocialAwayTicks = 200;
        string file = Path.GetTempFileName();
        GameHost.SaveWorld(file);
        byte[] save = File.ReadAllBytes(file);
        // SaveAs treats the first byte of this marker as the version byte.
        byte[] marker = new byte[] { 16, 16 }.Concat(System.Text.Encoding.ASCII.GetBytes(wolf.WolfPetOwnerKey)).ToArray();
        // The last match is taken, the one nearest the end of the file.
        int at = Enumerable.Range(0, save.Length - marker.Length).Last(i => save.Skip(i).Take(marker.Length).SequenceEqual(marker));
        // The bytes after that position match FieldsEnd[16], which shows the wolf's block closes
        // the file, as SaveAs requires.
        Assert.Equal(FieldsEnd[16], save.Length - at - 1);   // the block written is version 16 with these fields
        // The field each version brought: its value when the save has it, its default when older.
        var added = new (int Version, Func<EntityWolfPetK23G1C, object> Field, object Saved, object Default)[]
        {
            (2, w => w.WolfPetHunger, 40f, 100f), (3, w => w.WolfPetCustomName, "Rex", ""), (5, w => w.WolfPetDowned, true, false),
            (6, w => w.WolfPetBond, 66f, 0f), (7, w => w.WolfPetRarity, (byte)3, (byte)0), (8, w => w.WolfPetSex, (byte)1, (byte)0),
            (9, w => w.WolfPetBornPup, true, false), (10, w => w.WolfPetSizeGene, 1.05f, 1f), (11, w => w.WolfPetBreedingEnabled, true, false),
            (12, w => w.WolfPetMotherName, "Ma", ""), (13, w => w.WolfPetWildTameTreats, (byte)3, (byte)0), (14, w => w.WolfPetSocialAwayTicks, 200UL, 0UL),
            (16, w => w.WolfPetHomeLifeEnabled, true, false),
        };
        // Every version from 1 to 16 must load the same wolf id from its cut-down save.
        for (int v = 1; v <= 16; v++)
        {
            GameHost.LoadWorld(SaveAs(save, at, v));
            EntityWolfPetK23G1C back = Loaded(wolf.entityId);
            Assert.NotNull(back);
            // A field keeps its saved value only when the version includes it. Version 4, for
            // example, brings back hunger 40 and the name "Rex", but Downed is read as false.
            foreach (var f in added) Assert.Equal(v >= f.Version ? f.Saved : f.Default, f.Field(back));
            // Saves before version 11 kept shorter timers: a pup's age and a pregnancy are rescaled.
            if (v == 9 || v == 10) Assert.Equal((16200f, 7200f, (byte)1), (back.WolfPetAgeSeconds, back.WolfPetGestationSeconds, back.WolfPetExpectedLitter));
        }
        // Versions 0 and 17 fall outside the known range, so the wolf is not loaded at all and the
        // refusal log names the version.
        foreach (int v in new[] { 0, 17 })
        {
            GameHost.LoadWorld(SaveAs(save, at, v));
            Assert.Null(GameHost.World.GetEntity(wolf.entityId));
            Assert.Contains(StandIn.Log, l => l.Contains("ENTITY_LOAD_REFUSED") && l.Contains("extension version " + v));
        }
    }

    [Fact]
    public void A6_Unload()
    {
        Play.Start();
        EntityWolfPetK23G1C wolf = Play.Wolf(3, 0);
        GameHost.GiveItem("wolfpetChewBone", 1);
        GameHost.Use(wolf, "wolfpet_tame");          // touched: it unloads instead of despawning
        GameHost.Wait(1f);
        int id = wolf.entityId;
        // While the wolf is loaded, its id has an entry in both static tick tables.
        Assert.True(WolfPetK23G1C.CareLastTick.ContainsKey(id) && WolfPetK23G1C.LastTick.ContainsKey(id));
        // At 200 m the wolf unloads, and both tables drop its id.
        GameHost.Goto(new Vector3(200, 0, 0));
        GameHost.Wait(1.5f);
        Assert.False(InWorld(wolf));
        Assert.False(WolfPetK23G1C.CareLastTick.ContainsKey(id) || WolfPetK23G1C.LastTick.ContainsKey(id));
        // Coming back reloads it with its progress of one treat.
        GameHost.Goto(Vector3.zero);
        GameHost.Wait(1.5f);
        EntityWolfPetK23G1C back = Loaded(id);
        Assert.NotNull(back);
        Assert.Equal((byte)1, back.WolfPetWildTameTreats);
        // There are two wander starts for this id, one from the first load and one after the
        // reload. The trailing space keeps id 12 from matching a line for id 123.
        Assert.Equal(2, LogCount("WILD_WANDER_START wolf=" + id + " "));   // its wander state began anew
    }

    [Fact]
    public void B1_WildWander()
    {
        Play.Start();
        EntityWolfPetK23G1C wolf = Play.Wolf(3, 0);
        Vector3 centre = new Vector3(3, 0, 0);
        float furthest = 0f;
        // The flat distance from the spawn point is sampled every half second for 60 s, keeping
        // the largest. The wolf must wander at least 2 m yet stay within 8.2 m.
        for (int i = 0; i < 120; i++) { GameHost.Wait(0.5f); furthest = Mathf.Max(furthest, Play.Flat(wolf.position, centre)); }
        Assert.InRange(furthest, 2f, 8.2f);
    }

    [Fact]
    public void B1_StrayedWolfWalksBack_ClaimAndReleaseRestartWander()
    {
        Play.Start();
        EntityWolfPetK23G1C wolf = Play.Wolf(3, 0);
        wolf.WolfPetAnchorSet = true;               // a released wolf's centre is its anchor
        wolf.WolfPetAnchor = new Vector3(30, 0, 0);
        // Fourteen seconds are enough to walk from about x = 3 to within 8.2 m of the anchor at x
        // = 30.
        GameHost.Wait(14f);
        Assert.True(Play.Flat(wolf.position, wolf.WolfPetAnchor) < 8.2f);
        wolf.WolfPetAnchorSet = false;
        // Four treats are set directly in place of taming, and the anchor is cleared so the claim
        // starts from a plain wild wolf.
        wolf.WolfPetWildTameTreats = 4;
        int id = wolf.entityId;
        OpenClaim(wolf);
        GameHost.Press(KeyCode.Return);
        Assert.Equal(PlayerKey, wolf.WolfPetOwnerKey);
        // Claiming adds no wander start, as the count stays at 1. After the release below it
        // reaches 2.
        Assert.Equal(1, LogCount("WILD_WANDER_START wolf=" + id + " "));
        GameHost.Use(wolf, "wolfpet_status");
        GameHost.Step();
        Assert.True(GameHost.Click("UNCLAIM..."));
        GameHost.Type("RELEASE");
        Assert.True(GameHost.Click("RELEASE WOLF"));
        GameHost.Wait(1f);
        Assert.Equal("", wolf.WolfPetOwnerKey);
        Assert.Equal(2, LogCount("WILD_WANDER_START wolf=" + id + " "));
    }

    [Fact]
    public void B2_WildTraits()
    {
        Play.Start();
        EntityWolfPetK23G1C wolf = Play.Wolf(3, 0);
        SkinnedMeshRenderer skin = wolf.GetComponentInChildren<SkinnedMeshRenderer>(true);
        // The shared material and its pixels are captured before the first ticks, when the wolf is
        // tinted.
        Material shared = skin.sharedMaterials[0];
        Color32[] furBefore = ((Texture2D)shared.mainTexture).GetPixels32();
        int nativeMax = wolf.GetMaxHealth();
        GameHost.Wait(1f);
        Assert.InRange(wolf.WolfPetRarity, 1, 4);
        Assert.InRange(wolf.WolfPetFur, 1, 5);
        Assert.InRange(wolf.WolfPetSex, 1, 2);
        Assert.Equal(32, wolf.WolfPetGenomeId.Length);
        Assert.InRange(wolf.WolfPetSizeGene, 0.9f, 1.14f);
        // Genetics: health and genes by rarity.
        float[] bonus = { 0f, .05f, .12f, .22f, .35f };
        // For example, a rarity 3 wolf with a native maximum of 300 gets round(300 × 1.22) = 366
        // and starts at full health.
        Assert.Equal(Mathf.RoundToInt(nativeMax * (1f + bonus[wolf.WolfPetRarity])), wolf.GetMaxHealth());
        Assert.Equal(wolf.GetMaxHealth(), wolf.Health);
        // Damage gene rises 0.08 per rarity step, so rarity 3 gives 1.16, compared to four
        // decimals.
        Assert.Equal(1f + (wolf.WolfPetRarity - 1) * 0.08f, wolf.WolfPetGeneDamage, 4);
        // Size: the model is scaled by sex and size gene.
        float scale = WolfPetSexSize.AdultScale(wolf);
        // Sex 1 scales into 1.08 to 1.12, and sex 2 into 0.96 to 1.0.
        Assert.InRange(scale, wolf.WolfPetSex == 1 ? 1.08f : 0.96f, wolf.WolfPetSex == 1 ? 1.12f : 1f);
        Assert.Equal(scale, wolf.GetComponentInChildren<Animator>(true).transform.localScale.x, 3);   // rewritten only when it is off by more than 0.001
        // Fur tint: the wolf wears its own recoloured copy; the shared material is left as it was.
        Material worn = skin.sharedMaterials[0];
        Assert.NotSame(shared, worn);
        Assert.EndsWith("WolfPet " + WolfPetFurTint.FurName(wolf.WolfPetFur), worn.name);
        // The worn copy's pixels differ from the captured ones, while the shared texture still
        // matches them.
        Assert.NotEqual(furBefore, ((Texture2D)worn.mainTexture).GetPixels32());
        Assert.Equal(furBefore, ((Texture2D)shared.mainTexture).GetPixels32());
        // Shown when inspected, and rolled only once.
        GameHost.Use(wolf, "wolfpet_hold_e");
        GameHost.Step();
        // The inspect toast ends with the rarity's short name.
        Assert.EndsWith("| " + WolfPetGenetics.RarityShort(wolf.WolfPetRarity), Play.Toasts().Last());
        object[] traits = WolfFields().Select(f => f.GetValue(wolf)).ToArray();
        GameHost.Wait(5f);
        // Five seconds later every WolfPet field is unchanged, so no trait is rolled again.
        Assert.Equal(traits, WolfFields().Select(f => f.GetValue(wolf)).ToArray());
    }

    [Fact]
    public void B3_Tame()
    {
        Play.Start();
        EntityWolfPetK23G1C wolf = Play.Wolf(3, 0);
        GameHost.GiveItem("wolfpetChewBone", 4);
        for (int i = 1; i <= 4; i++)
        {
            // Tame sits second in the menu at every step until the fourth treat.
            Assert.Equal("wolfpet_tame", Play.MenuIds(wolf)[1]);
            GameHost.Use(wolf, "wolfpet_tame");
            GameHost.Step();
            Assert.Equal(i, wolf.WolfPetWildTameTreats);
            Assert.Equal(4 - i, Play.Carried("wolfpetChewBone"));
            Assert.EndsWith("Trust " + i + "/4" + (i == 4 ? " - ready to claim!" : ""), Play.Toasts().Last());
            // Waiting 31 s clears the taming cooldown. B3_TameRefusals shows about 20 s still left
            // 10 s after a treat.
            GameHost.Wait(31f);
        }
        Assert.Equal(PlayerKey, wolf.WolfPetWildTamerKey);
        // After four treats the tamer key is the player's, and Claim takes Tame's place in the
        // menu.
        Assert.Equal(new[] { "wolfpet_hold_e", "wolfpet_claim", "wolfpet_feed", "wolfpet_water", "wolfpet_heal" }, Play.MenuIds(wolf));
    }

    [Fact]
    public void B3_TameRefusals()
    {
        Play.Start();
        EntityWolfPetK23G1C wolf = Play.Wolf(3, 0);
        GameHost.Use(wolf, "wolfpet_tame");          // no bone
        GameHost.Step();
        Assert.Equal("Missing: Wolf Chew Bone x1", Play.Toasts().Last());
        Assert.Equal(0, wolf.WolfPetWildTameTreats);
        GameHost.GiveItem("wolfpetChewBone", 3);
        GameHost.Use(wolf, "wolfpet_tame");
        GameHost.Wait(10f);
        GameHost.Use(wolf, "wolfpet_tame");          // cooling down
        GameHost.Step();
        // Ten seconds after the first treat, 20 or 21 seconds remain, and no bone is taken.
        Assert.Matches("^The wolf is wary - wait 2[01]s$", Play.Toasts().Last());
        Assert.Equal((1, 2), (wolf.WolfPetWildTameTreats, Play.Carried("wolfpetChewBone")));
        // A downed wolf is refused; an owned one offers no Tame at all.
        GameHost.Wait(21f);
        // The earlier 21 s wait ended the cooldown, so this refusal comes from the wolf being
        // downed and not from the cooldown.
        GameHost.Hit(wolf, null, 5000);
        Assert.True(wolf.WolfPetDowned);
        GameHost.Use(wolf, "wolfpet_tame");
        Assert.True(Play.Logged("TAME_DENIED wolf=" + wolf.entityId));
        Assert.Equal((1, 2), (wolf.WolfPetWildTameTreats, Play.Carried("wolfpetChewBone")));
        EntityWolfPetK23G1C owned = Play.Wolf(-3, 0);
        owned.WolfPetOwnerKey = PlayerKey;
        // Use fails on an owned wolf, and no bone is taken.
        Assert.False(GameHost.Use(owned, "wolfpet_tame"));
        Assert.Equal(2, Play.Carried("wolfpetChewBone"));
    }

    [Fact]
    public void B4_Claim()
    {
        Play.Start();
        EntityWolfPetK23G1C wolf = Play.TamedWolf();
        OpenClaim(wolf);
        Assert.Contains(StandIn.Drawn, c => c.Text == "Claim this wolf?");
        Assert.Equal("", wolf.WolfPetOwnerKey);
        // Claiming sets the owner, command 0 (Follow) and a bond of at least 25, then closes the
        // dialog.
        Assert.True(GameHost.Click("Claim (Enter)"));
        Assert.Equal(PlayerKey, wolf.WolfPetOwnerKey);
        Assert.Equal((byte)0, wolf.WolfPetCommand);   // Follow
        Assert.True(wolf.WolfPetBond >= 25f);
        Assert.StartsWith("Wolf claimed!", Play.Toasts().Last());
        Assert.DoesNotContain(StandIn.Drawn, c => c.Text == "Claim this wolf?");
    }

    [Fact]
    public void B4_ClaimDialogKeysAndRefusals()
    {
        Play.Start();
        EntityWolfPetK23G1C wolf = Play.TamedWolf();
        // Cancel and Esc leave it wild; Enter claims.
        OpenClaim(wolf);
        // Both Cancel here and Escape below close the dialog without claiming.
        GameHost.Click("Cancel");
        OpenClaim(wolf);
        GameHost.Press(KeyCode.Escape);
        Assert.Equal("", wolf.WolfPetOwnerKey);
        // Too far when confirming.
        OpenClaim(wolf, 7f);
        // At 7 m the dialog still opens, but confirming with Enter is refused.
        GameHost.Press(KeyCode.Return);
        Assert.Equal("Move closer to the wolf before claiming.", Play.Toasts().Last());
        Assert.Equal("", wolf.WolfPetOwnerKey);
        // Tamed by someone else: the dialog does not open.
        wolf.WolfPetWildTamerKey = "platform:Someone";
        OpenClaim(wolf);
        Assert.Equal("Offer more Wolf Chew Bones to earn trust first.", Play.Toasts().Last());
        Assert.DoesNotContain(StandIn.Drawn, c => c.Text == "Claim this wolf?");
        wolf.WolfPetWildTamerKey = PlayerKey;
        // Owned by now, with the menu still showing Claim this frame.
        GameHost.Menu(wolf);
        wolf.WolfPetOwnerKey = "platform:Someone";
        Assert.True(GameHost.Use(wolf, "wolfpet_claim"));
        Assert.True(Play.Logged("STALE_CLAIM_BLOCKED wolf=" + wolf.entityId));
        wolf.WolfPetOwnerKey = "";
        // Once the owner key is cleared again, the player's own tamer key lets the claim go
        // through.
        OpenClaim(wolf);
        GameHost.Press(KeyCode.Return);
        Assert.Equal(PlayerKey, wolf.WolfPetOwnerKey);
    }

    [Fact]
    public void B5_StrayClaimable()
    {
        Play.Start();
        EntityWolfPetK23G1C wolf = Play.OwnedWolf();
        wolf.WolfPetBond = 0f;                       // neglected: no bond, starving, grace nearly over
        wolf.WolfPetHunger = 0f;
        wolf.WolfPetNeglectSeconds = 299f;
        GameHost.Wait(2f);
        // Becoming a stray clears the owner key, raises a toast and puts Claim back in the menu.
        Assert.True(wolf.WolfPetStray);
        Assert.Equal("", wolf.WolfPetOwnerKey);
        Assert.Equal("Your neglected wolf has become a Stray. It can be claimed again.", Play.Toasts().Last());
        Assert.Equal("wolfpet_claim", Play.MenuIds(wolf)[1]);
        OpenClaim(wolf);
        GameHost.Press(KeyCode.Return);
        Assert.Equal(PlayerKey, wolf.WolfPetOwnerKey);
        // Claiming a stray again clears its stray flag.
        Assert.False(wolf.WolfPetStray);
    }
}
