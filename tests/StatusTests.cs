// Jobs C6-C8: the status window with its tabs, rename and release.
using System.Linq;
using UnityEngine;
using Xunit;

public class StatusTests
{
    /// <summary>The texts the status window draws.</summary>
    static string[] Window() { return StandIn.Drawn.Where(c => c.Owner is WolfPetStatusUi && c.Kind != "Texture").Select(c => c.Text).ToArray(); }

    /// <summary>
    /// Play.Start names a new save, so no remembered wolf or bowl stock from an earlier test leaks
    /// into this one.
    /// </summary>
    static EntityWolfPetK23G1C OpenOnOwnedWolf()
    {
        Play.Start();
        EntityWolfPetK23G1C wolf = Play.OwnedWolf();
        // Waiting out the claim toast keeps Play.LastToast from reading "Wolf claimed!" where a
        // test expects a toast raised by the window's own buttons.
        GameHost.Wait(4.1f);                              // the claim toast is gone
        Assert.True(GameHost.Use(wolf, "wolfpet_status"));
        // One Step lets the window draw, since Window only sees what StandIn.Drawn holds after a
        // frame.
        GameHost.Step();
        return wolf;
    }

    [Fact]
    public void C6_StatusWindow()
    {
        EntityWolfPetK23G1C wolf = OpenOnOwnedWolf();
        string[] w = Window();
        Assert.Contains("OVERVIEW", w);
        Assert.Contains(wolf.Health + " / " + wolf.GetMaxHealth(), w);
        // The overview rows are checked in order: SkipWhile drops the texts before "HEALTH" and
        // Take(14) keeps seven label and value pairs. Hunger, thirst and bond are shown as rounded
        // percents, so a hunger of 66.4 reads "66%", while infection is shown with one decimal.
        Assert.Equal(new[] { "HEALTH", wolf.Health + " / " + wolf.GetMaxHealth(), "HUNGER", Mathf.RoundToInt(wolf.WolfPetHunger) + "%", "THIRST", Mathf.RoundToInt(wolf.WolfPetThirst) + "%",
            "BOND", Mathf.RoundToInt(wolf.WolfPetBond) + "%", "INFECTION", "0.0%", "GENETIC GRADE", WolfPetGenetics.RarityShort(wolf.WolfPetRarity), "LIFE STAGE", "ADULT" },
            w.SkipWhile(t => t != "HEALTH").Take(14));
        Assert.Contains("COAT  " + WolfPetFurTint.FurName(wolf.WolfPetFur).ToUpperInvariant(), w);
        Assert.Contains("CURRENT ORDER   FOLLOW", w);
        // Click reports whether a button with that label could be clicked, so a missing tab fails
        // the assert here.
        Assert.True(GameHost.Click("CARE"));
        Assert.Contains("NUTRITION & RECOVERY", Window());
        Assert.Contains("Infection: 0.0%", Window());
        Assert.True(GameHost.Click("GENETICS"));
        w = Window();
        // Gene speed is shown as a multiplier with two decimals, so 1.1 reads "x1.10".
        Assert.Contains("x" + wolf.WolfPetGeneSpeed.ToString("0.00"), w);
        Assert.Contains("MOTHER   " + WolfPetFamily.ParentDisplay(wolf, true) + "     FATHER   " + WolfPetFamily.ParentDisplay(wolf, false), w);
        Assert.Contains("SEX / BODY SIZE   " + WolfPetSexSize.SexName(wolf.WolfPetSex) + "  " + WolfPetSexSize.Percent(wolf), w);
        Assert.True(GameHost.Click("HOME"));
        Assert.Contains("ASSIGNMENT   NOT ASSIGNED", Window());
        Assert.Contains("HOME: " + WolfPetHomeLife.Status(wolf) + "  |  AGE: ADULT", Window());
        Assert.True(GameHost.Click("X  CLOSE"));
        Assert.Empty(Window());
        // Closing the window hands the cursor back to the game, locked again.
        Assert.Equal(CursorLockMode.Locked, Cursor.lockState);
    }

    [Fact]
    public void Status_OwnerOnly_ClosesWhenTheWolfIsGoneOrNoLongerOwned()
    {
        // The window follows the wolf's ownership frame by frame: it closes on the next Step when
        // the owner key changes, and it can be reopened once the key is restored.
        EntityWolfPetK23G1C wolf = OpenOnOwnedWolf();
        Assert.False(GameHost.Use(Play.Wolf(-3, 0), "wolfpet_status"));   // a wild wolf offers no status
        string key = wolf.WolfPetOwnerKey;
        // Any key other than the local player's makes the wolf someone else's, so both the open
        // window and a new Use are refused.
        wolf.WolfPetOwnerKey = "platform:Someone_Else";
        GameHost.Step();
        Assert.Empty(Window());
        Assert.False(GameHost.Use(wolf, "wolfpet_status"));
        wolf.WolfPetOwnerKey = key;
        GameHost.Step();
        Assert.True(GameHost.Use(wolf, "wolfpet_status"));
        GameHost.Step();
        Assert.NotEmpty(Window());
        GameHost.Goto(wolf.position + new Vector3(150f, 0f, 0f));           // the wolf's area unloads
        GameHost.Wait(1.5f);
        // GetEntity returning null confirms the unload before the test checks that the window went
        // away with the wolf.
        Assert.Null(GameHost.World.GetEntity(wolf.entityId));
        Assert.Empty(Window());
        Assert.Equal(CursorLockMode.Locked, Cursor.lockState);
    }

    [Fact]
    public void Status_EscapeStepsBackFromReleaseAndRenameThenCloses()
    {
        // Escape steps back one level at a time, from the release confirmation or the rename panel
        // to the tab, and only a press on the tab closes the window.
        EntityWolfPetK23G1C wolf = OpenOnOwnedWolf();
        Assert.True(GameHost.Click("UNCLAIM..."));
        Assert.Contains("RELEASE WOLF - CONFIRMATION", Window());
        GameHost.Press(KeyCode.Escape);
        Assert.DoesNotContain("RELEASE WOLF - CONFIRMATION", Window());
        Assert.Contains("OVERVIEW", Window());
        // R opens the rename panel straight from the overview tab.
        GameHost.Press(KeyCode.R);
        Assert.Contains("RENAME YOUR COMPANION", Window());
        GameHost.Press(KeyCode.Escape);
        Assert.DoesNotContain("RENAME YOUR COMPANION", Window());
        Assert.Contains("HEALTH", Window());
        GameHost.Press(KeyCode.Escape);
        Assert.Empty(Window());
        Assert.Empty(GameHost.OpenWindows());             // the game's menu stays shut
        // Backing out of the confirmation with Escape leaves the owner key in place, so the wolf
        // is not released.
        Assert.NotEqual("", wolf.WolfPetOwnerKey);
    }

    [Fact]
    public void C7_Rename()
    {
        // The typed name is saved with Enter and becomes the wolf's activation text as well as a
        // line in the window.
        EntityWolfPetK23G1C wolf = OpenOnOwnedWolf();
        GameHost.Press(KeyCode.R);
        GameHost.Type("Rex");
        GameHost.Press(KeyCode.Return);
        Assert.Equal("Rex", wolf.WolfPetCustomName);
        Assert.Equal("Rex", wolf.GetActivationText());
        Assert.Contains("Rex", Window());
    }

    [Fact]
    public void Rename_SavesTheCleanedName()
    {
        EntityWolfPetK23G1C wolf = OpenOnOwnedWolf();
        wolf.WolfPetCustomName = "A\u0007ce";             // an old name with a control character
        Assert.True(GameHost.Click("RENAME (R)"));
        // Counting the old name with its control character, the first 24 characters end at
        // "Hunte". Dropping the control character and the angle and square brackets then leaves
        // "Ace the Great Hunte".
        GameHost.Type(" <the> [Great] Hunter of the North");   // the field keeps 24 characters
        Assert.True(GameHost.Click("SAVE NAME"));
        Assert.Equal("Ace the Great Hunte", wolf.WolfPetCustomName);
        Assert.Equal("Ace the Great Hunte", wolf.GetActivationText());
        // Saving returns the window to its tabs, so "HEALTH" is drawn again.
        Assert.Contains("HEALTH", Window());
    }

    [Fact]
    public void C8_Release()
    {
        // Release clears the owner key, sets command 2 and anchors the wolf within 0.5 m of where
        // it stood. The window closes and the menu offers Tame again in place of the owner's
        // actions.
        EntityWolfPetK23G1C wolf = OpenOnOwnedWolf();
        Vector3 at = wolf.position;
        Assert.True(GameHost.Click("UNCLAIM..."));
        GameHost.Type("RELEASE");
        Assert.True(GameHost.Click("RELEASE WOLF"));
        Assert.Equal("", wolf.WolfPetOwnerKey);
        Assert.Equal(2, wolf.WolfPetCommand);
        Assert.True(wolf.WolfPetAnchorSet);
        Assert.True(Vector3.Distance(at, wolf.WolfPetAnchor) < 0.5f);
        Assert.Empty(Window());
        Assert.Equal("Wolf released. It will stay here and can be claimed again.", Play.LastToast());
        Assert.Equal(new[] { "wolfpet_hold_e", "wolfpet_tame", "wolfpet_feed", "wolfpet_water", "wolfpet_heal" }, Play.MenuIds(wolf));
    }

    [Fact]
    public void Release_AnyOtherPhraseKeepsTheWolf()
    {
        // The phrase must match "RELEASE" exactly. In lower case the button stays disabled, Click
        // returns false and Enter changes nothing, so the dialog stays open until Cancel.
        EntityWolfPetK23G1C wolf = OpenOnOwnedWolf();
        string key = wolf.WolfPetOwnerKey;
        Assert.True(GameHost.Click("UNCLAIM..."));
        GameHost.Type("release");
        Assert.False(GameHost.Click("RELEASE WOLF"));     // disabled
        GameHost.Press(KeyCode.Return);
        Assert.Equal(key, wolf.WolfPetOwnerKey);
        Assert.Contains("RELEASE WOLF - CONFIRMATION", Window());
        Assert.True(GameHost.Click("CANCEL"));
        Assert.DoesNotContain("RELEASE WOLF - CONFIRMATION", Window());
        Assert.Equal(key, wolf.WolfPetOwnerKey);
    }

    [Fact]
    public void Status_ButtonsReachTheirHandlers()
    {
        EntityWolfPetK23G1C wolf = OpenOnOwnedWolf();
        // Each pair is a button label and the toast it should raise. The labels are clicked in
        // order, so CARE and HOME (null, no toast) switch tabs before their buttons are used. No
        // bone is carried, because TamedWolf spent all four, and the wolf needs no care, so every
        // care button reports a refusal.
        string[][] clicks = {
            new[] { "FEED", "Wolf Hunger is already full" }, new[] { "WATER", "Wolf Thirst is already full" },
            new[] { "HEAL", "Wolf HP is already full" }, new[] { "WOLF TREAT", "Missing: Wolf Chew Bone x1" },
            new[] { "CARE", null }, new[] { "HONEY", "Wolf is not infected" },
            new[] { "HERBAL ANTIBIOTICS", "Wolf is not infected" }, new[] { "ANTIBIOTICS", "Wolf is not infected" },
            new[] { "HOME", null }, new[] { "ASSIGN HOME", "No Wolf Home (Kennel or Bed) within 6m of you or wolf." },
            new[] { "GO HOME", "Assign a Wolf Home first (Wolf Status)" }, new[] { "REMOVE HOME", "This wolf has no assigned home." },
            new[] { "BREEDING: OFF", "Natural breeding allowed. No pregnancy is guaranteed." } };
        foreach (string[] c in clicks)
        {
            // The label is passed as the assert message, so a failure names the button that could
            // not be clicked.
            Assert.True(GameHost.Click(c[0]), c[0]);
            if (c[1] != null) Assert.Equal(c[1], Play.LastToast());
        }
        // Clicking "BREEDING: OFF" switched breeding on, even though its toast only describes
        // natural breeding.
        Assert.True(wolf.WolfPetBreedingEnabled);
        foreach (string mode in new[] { "STAY", "ROAM", "FOLLOW" })
        {
            // Each order button updates the CURRENT ORDER line at once, ending back on FOLLOW as
            // after a claim.
            Assert.True(GameHost.Click(mode));
            Assert.Contains("CURRENT ORDER   " + mode, Window());
        }
    }
}
