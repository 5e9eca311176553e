// Jobs J1, J2: map markers on loaded owned wolves; the last-known file and markers for wolves out of reach.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using UnityEngine;
using Xunit;

public class MapTests
{
    /// <summary>
    /// Fields mirror one record of the last-known file in the order they are read: id, position,
    /// name, downed flag, home-set flag, home position.
    /// </summary>
    sealed class Record { public int Id; public Vector3 Position; public string Name; public bool Downed, HomeSet; public Vector3 Home; }

    /// <summary>The user's config folder, which Play points at a temporary folder.</summary>
    static string ConfigHome()
    {
        // Running Play's static constructor here makes sure the variable is already set before it
        // is read, even when no test has touched Play yet.
        System.Runtime.CompilerServices.RuntimeHelpers.RunClassConstructor(typeof(Play).TypeHandle);
        return Environment.GetEnvironmentVariable("XDG_CONFIG_HOME");
    }

    /// <summary>The last-known file of this save, world and player: named by a hash of the three.</summary>
    static string TrackingFile()
    {
        // The scope joins four parts with "|": a fixed prefix, the game name, the world and
        // "platform:" plus the local platform id. Changing any one of them gives a different file.
        string scope = string.Join("|", "WolfPet-K3I", GamePrefs.GetString(EnumGamePrefs.GameName), GamePrefs.GetString(EnumGamePrefs.GameWorld), "platform:" + GameHost.LocalPlatformId);
        byte[] hash = System.Security.Cryptography.SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(scope));
        // The file name keeps only the first 12 bytes of the SHA-256 hash, written as 24 lowercase
        // hex digits. Assert.Single fails if no such file, or more than one, exists anywhere under
        // the config folder.
        return Assert.Single(Directory.GetFiles(ConfigHome(), "WolfPet_" + Convert.ToHexString(hash, 0, 12).ToLowerInvariant() + ".dat", SearchOption.AllDirectories));
    }

    /// <summary>The records of the one last-known file (magic, version 2, scope, count, records).</summary>
    static List<Record> Records()
    {
        List<Record> list = new List<Record>();
        using (BinaryReader br = new BinaryReader(File.OpenRead(TrackingFile())))
        {
            // The header must start with the fixed magic number and then version 2. The scope
            // string that follows is read past without being checked.
            Assert.Equal(0x574C5033, br.ReadInt32());
            Assert.Equal(2, br.ReadInt32());
            br.ReadString();
            // The count comes before the records and that many are read, so a count of zero yields
            // an empty list.
            for (int n = br.ReadInt32(); n > 0; n--)
                list.Add(new Record { Id = br.ReadInt32(), Position = new Vector3(br.ReadSingle(), br.ReadSingle(), br.ReadSingle()), Name = br.ReadString(),
                    Downed = br.ReadBoolean(), HomeSet = br.ReadBoolean(), Home = new Vector3(br.ReadSingle(), br.ReadSingle(), br.ReadSingle()) });
        }
        return list;
    }

    /// <summary>A wolf home block placed beside the player.</summary>
    static Vector3i Kennel()
    {
        // The kennel goes 2 cells along x and 1 along z from the player's floored position, at
        // height 0. For example, a player at (3.7, y, -0.2) gives the cell (5, 0, 0).
        Vector3i at = new Vector3i(Mathf.FloorToInt(GameHost.Player.position.x) + 2, 0, Mathf.FloorToInt(GameHost.Player.position.z) + 1);
        Assert.True(GameHost.PlaceBlock("wolfpetKennel", at));
        return at;
    }

    /// <summary>
    /// ToList takes a snapshot, so assertions work on the markers as they were at this moment.
    /// </summary>
    static List<NavObject> Markers() { return NavObjectManager.Instance.NavObjectList.ToList(); }

    /// <summary>
    /// The wolf counts as loaded only when the world returns this very object for its id. An
    /// unloaded wolf, or a different object under the same id, counts as not loaded.
    /// </summary>
    static bool Loaded(EntityWolfPetK23G1C w) { return ReferenceEquals(GameHost.World.GetEntity(w.entityId), w); }


    static void Release(EntityWolfPetK23G1C wolf)
    {
        // Release runs through the status window's overview page, and the release button is
        // clicked only after the word RELEASE has been typed.
        Play.Status(wolf, "OVERVIEW");
        Assert.True(GameHost.Click("UNCLAIM..."));
        GameHost.Type("RELEASE");
        Assert.True(GameHost.Click("RELEASE WOLF"));
    }

    [Fact]
    public void J1_MapMarkers()
    {
        // Each wait of one second gives the markers time to catch up with the wolf's state before
        // they are read.
        Play.Start();
        EntityWolfPetK23G1C wolf = Play.OwnedWolf();
        GameHost.Wait(1f);
        NavObject marker = Assert.Single(Markers());
        Assert.Same(wolf, marker.TrackedEntity);
        Assert.Equal("wolfpet_owned", marker.NavObjectClass.NavObjectClassName);
        Assert.Equal("ui_game_symbol_wolfpet_map_healthy", marker.SpriteName);
        // A 5000-damage hit with no source leaves the wolf downed but still present. The marker
        // keeps tracking the same entity and switches to the downed class and text.
        GameHost.Hit(wolf, null, 5000);
        GameHost.Wait(1f);
        marker = Assert.Single(Markers());
        Assert.Same(wolf, marker.TrackedEntity);
        Assert.Equal("wolfpet_downed", marker.NavObjectClass.NavObjectClassName);
        Assert.Equal("Wolf #" + wolf.entityId + " [DOWNED]", marker.Text);
        GameHost.GiveItem("medicalFirstAidBandage", 1);
        GameHost.Use(wolf, "wolfpet_heal");
        Release(wolf);
        GameHost.Wait(1f);
        // Releasing empties the owner key, and with no owner the marker is removed.
        Assert.Equal("", wolf.WolfPetOwnerKey);
        Assert.Empty(Markers());
    }

    [Fact]
    public void J2_LastKnown()
    {
        Play.Start();
        EntityWolfPetK23G1C wolf = Play.OwnedWolf();
        // Staying keeps the wolf where it is, so moving 150 m away unloads it.
        GameHost.Use(wolf, "wolfpet_stay");
        GameHost.Wait(1f);
        Vector3 last = wolf.position;
        GameHost.Goto(new Vector3(150f, 0f, 0f));
        GameHost.Wait(2f);
        Assert.False(Loaded(wolf));
        // While the wolf is unloaded, its marker stays with no tracked entity, within 0.6 m of
        // where it was left.
        NavObject ghost = Assert.Single(Markers());
        Assert.Null(ghost.TrackedEntity);
        Assert.Equal("wolfpet_owned", ghost.NavObjectClass.NavObjectClassName);
        Assert.True(Vector3.Distance(last, ghost.GetPosition()) < 0.6f);
        GameHost.Goto(new Vector3(5f, 0f, 0f));
        GameHost.Wait(2f);
        // Coming back reloads the wolf, which is looked up again by id. The single marker must now
        // track that object.
        EntityWolfPetK23G1C back = (EntityWolfPetK23G1C)GameHost.World.GetEntity(wolf.entityId);
        NavObject live = Assert.Single(Markers());
        Assert.Same(back, live.TrackedEntity);
    }

    [Fact]
    public void J2_FileHoldsTheWolvesPerPlayerSessionAndWorld_ReadBackNextSession()
    {
        Play.Start();
        EntityWolfPetK23G1C wolf = Play.OwnedWolf();
        // Giving the wolf a home and a name fills every field of the record, so each one can be
        // checked below.
        Kennel();
        Play.Status(wolf, "HOME");
        Assert.True(GameHost.Click("ASSIGN HOME"));
        Assert.True(GameHost.Click("RENAME (R)"));
        GameHost.Type("Rex");
        Assert.True(GameHost.Click("SAVE NAME"));
        GameHost.Press(KeyCode.Escape);
        GameHost.Use(wolf, "wolfpet_stay");
        // The wolf is made downed while staying, and the five-second wait lets the file be written
        // before it is read.
        GameHost.Hit(wolf, null, 5000);
        GameHost.Wait(5f);
        Record r = Assert.Single(Records());
        Assert.Equal(wolf.entityId, r.Id);
        Assert.True(Vector3.Distance(wolf.position, r.Position) < 0.6f);
        Assert.Equal("Rex", r.Name);
        Assert.True(r.Downed && r.HomeSet);
        Assert.Equal(wolf.WolfPetKennelPos, r.Home);
        string save = Path.Combine(ConfigHome(), "map-test.sav");
        GameHost.SaveWorld(save);

        // Another save, another world, another player: none of this player's wolves are remembered.
        string game = GamePrefs.GetString(EnumGamePrefs.GameName), world = GamePrefs.GetString(EnumGamePrefs.GameWorld);
        Play.Start();
        GameHost.Wait(1f);
        Assert.Empty(Markers());
        GamePrefs.SetString(EnumGamePrefs.GameWorld, "Other");
        // The finally block restores the world pref even if the assertion fails, so the later
        // starts use the original world again.
        try { Play.Start(game); GameHost.Wait(1f); Assert.Empty(Markers()); }
        finally { GamePrefs.SetString(EnumGamePrefs.GameWorld, world); }
        Play.Start(game);
        GameHost.Player.platformUserIdentifier = new PlatformUserIdentifierAbs("Someone_Else");
        GameHost.Wait(1f);
        Assert.Empty(Markers());

        // A new session of the same save and world: the file is read back, the wolf shown where it was.
        Play.Start(game);
        GameHost.Wait(1f);
        NavObject ghost = Assert.Single(Markers());
        Assert.Null(ghost.TrackedEntity);
        Assert.Equal("wolfpet_downed", ghost.NavObjectClass.NavObjectClassName);
        // The marker is built from the file alone: it has no entity and the downed class, and its
        // position equals the stored value exactly.
        Assert.Equal(r.Position, ghost.GetPosition());
        GameHost.LoadWorld(save);
        GameHost.Wait(1f);
        // Loading the save brings the wolf back, and the marker moves over to the live entity.
        Assert.Same(GameHost.World.GetEntity(wolf.entityId), Assert.Single(Markers()).TrackedEntity);
    }

    [Fact]
    public void J2_ReleaseTakeAndStrayForgetTheWolf()
    {
        Play.Start();
        EntityWolfPetK23G1C first = Play.OwnedWolf(2f, 0f), second = Play.OwnedWolf(-2f, 0f);
        GameHost.Wait(5f);
        // Both owned wolves are written to the file after the five-second wait.
        Assert.Equal(2, Records().Count);
        // Taken: packed in the backpack, neither remembered nor marked where it stood.
        Assert.True(GameHost.Use(first, "wolfpet_take"));
        GameHost.Wait(5f);
        Assert.Equal(new[] { second.entityId }, Records().Select(r => r.Id));
        Assert.Same(second, Assert.Single(Markers()).TrackedEntity);
        // Turned stray after long neglect at bond 0.
        second.WolfPetBond = 0f; second.WolfPetHunger = 10f; second.WolfPetNeglectSeconds = 299f;
        GameHost.Wait(2f);
        Assert.True(second.WolfPetStray);
        Assert.Empty(Records());
        Assert.Empty(Markers());
        // Placed back it is remembered again, until released.
        Assert.True(GameHost.HoldItem("wolfpetPackedWolf"));
        // Using the held packed wolf places it again. It is then found as the only wolf whose
        // owner key is not empty.
        GameHost.UseHeldItem();
        GameHost.Wait(5f);
        EntityWolfPetK23G1C placed = GameHost.Entities().OfType<EntityWolfPetK23G1C>().Single(w => w.WolfPetOwnerKey != "");
        Assert.Equal(placed.entityId, Assert.Single(Records()).Id);
        Release(placed);
        GameHost.Wait(5f);
        Assert.Empty(Records());
        Assert.Empty(Markers());
    }

    [Fact]
    public void J2_RemovedHomeClearsTheRememberedHomes()
    {
        Play.Start();
        EntityWolfPetK23G1C wolf = Play.OwnedWolf();
        Vector3i kennel = Kennel();
        Play.Status(wolf, "HOME");
        Assert.True(GameHost.Click("ASSIGN HOME"));
        GameHost.Press(KeyCode.Escape);
        // The wolf follows the owner far from its home and stays there; the owner goes back home.
        for (float x = 30f; x <= 120f; x += 30f) { GameHost.Goto(new Vector3(x, 0f, 0f)); GameHost.Wait(8f); }
        Assert.True(wolf.position.x > 100f);
        GameHost.Use(wolf, "wolfpet_stay");
        GameHost.Goto(new Vector3(3f, 0f, 0f));
        GameHost.Wait(5f);
        // The owner returns to 3 m, leaving the staying wolf far enough away to be unloaded while
        // its record still marks a home.
        Assert.False(Loaded(wolf));
        Assert.True(Assert.Single(Records()).HomeSet);
        // Removing the kennel rewrites the record of the unloaded wolf right away: the home-set
        // flag is cleared and the home is zeroed.
        GameHost.RemoveBlock(kennel);
        Record r = Assert.Single(Records());
        Assert.False(r.HomeSet);
        Assert.Equal(Vector3.zero, r.Home);
    }
}
