// Jobs H1-H4: the food and water bowl blocks, the bowl window, the stock kept per world in a file,
// and wolves eating from bowls; each through the game's own paths (block menu, mouse, keys, frames).
using System;
using System.IO;
using System.Linq;
using UnityEngine;
using Xunit;

public class BowlTests
{
    /// <summary>A new game (a save of its own, so its bowl stock file is its own); its save name.</summary>
    static string NewGame()
    {
        Play.Start();
        return GamePrefs.GetString(EnumGamePrefs.GameName);
    }
    static bool WindowOpen() { return Play.Shown("BOWL STORAGE"); }

    // Cell centres of the window's grids, measured from their section titles (cells 68 px, 4 px apart).
    static Vector2 Cell(string title, float below, int i)
    {
        Rect r = StandIn.Drawn.First(c => c.Text == title).Rect;
        return new Vector2(r.x + 34f + i % 9 * 72.17f, r.y + below + 34f + i / 9 * 72.17f);
    }
    static Vector2 BagSlot(int i) { return Cell("BACKPACK", 36f, i); }
    static Vector2 BowlSlot(int i) { return Cell("BOWL STORAGE", 37f, i); }

    static void Open(Vector3i bowl) { Assert.True(GameHost.UseBlock(bowl, "wolfpet_bowl_open")); GameHost.Step(); }
    static void Click(Vector2 at, int button = 0, bool shift = false)
    {
        StandIn.MouseDown(button, at, shift); GameHost.Step();
        StandIn.MouseUp(button, at); GameHost.Step();
    }
    static void Drag(Vector2 from, Vector2 to, bool ctrl = false)
    {
        StandIn.MouseDown(0, from, false, ctrl); GameHost.Step();
        StandIn.MouseDrag(to); GameHost.Step();
        StandIn.MouseUp(0, to); GameHost.Step();
    }

    /// <summary>Puts the items into the bowl as a player does: the window, a Shift-click on their backpack slot, Esc.</summary>
    static void Stock(Vector3i bowl, string item, int count)
    {
        GameHost.GiveItem(item, count);
        Open(bowl);
        Click(BagSlot(0), 0, true);
        GameHost.Press(KeyCode.Escape);
    }

    /// <summary>A new game with a food bowl at (3,0,3), the items in the backpack and the bowl's window open.</summary>
    static Vector3i NewGameAtFoodBowl(params (string Item, int Count)[] items)
    {
        NewGame();
        Vector3i bowl = new Vector3i(3, 0, 3);
        GameHost.PlaceBlock("wolfpetFoodBowl", bowl);
        foreach (var i in items) GameHost.GiveItem(i.Item, i.Count);
        Open(bowl);
        return bowl;
    }

    [Fact]
    public void H1_BowlBlock()
    {
        NewGame();
        Vector3i food = new Vector3i(3, 0, 3), water = new Vector3i(5, 0, 3);
        Assert.True(GameHost.PlaceBlock("wolfpetFoodBowl", food));
        Assert.True(GameHost.PlaceBlock("wolfpetWaterBowl", water));
        Assert.Equal("Food Bowl (0/64)", GameHost.BlockText(food));
        Assert.Equal("Water Bowl (0/64)", GameHost.BlockText(water));
        Assert.Equal(new[] { "wolfpet_bowl_open", "wolfpet_bowl_info", "wolfpet_bowl_pickup" }, GameHost.BlockCommands(food));

        Stock(food, "foodRawMeat", 3);
        Assert.Equal("Food Bowl (3/64)", GameHost.BlockText(food));
        Assert.True(GameHost.UseBlock(food, "wolfpet_bowl_info")); GameHost.Step();
        Assert.Contains("Food Bowl: 3/64 items. Open inventory with E.", Play.Toasts());

        // A stocked bowl stays; an empty one goes into the backpack.
        Assert.True(GameHost.UseBlock(food, "wolfpet_bowl_pickup")); GameHost.Step();
        Assert.Contains("Empty the bowl before picking it up.", Play.Toasts());
        Assert.Equal("Food Bowl (3/64)", GameHost.BlockText(food));
        Assert.True(GameHost.UseBlock(water, "wolfpet_bowl_pickup"));
        Assert.Null(GameHost.BlockText(water));
        Assert.Equal(1, Play.Carried("wolfpetWaterBowl"));

        // Removing the block deletes its stock: a bowl placed there again is empty.
        Assert.True(GameHost.RemoveBlock(food));
        Assert.True(GameHost.PlaceBlock("wolfpetFoodBowl", food));
        Assert.Equal("Food Bowl (0/64)", GameHost.BlockText(food));
    }

    [Fact]
    public void H2_BowlWindow()
    {
        Vector3i bowl = NewGameAtFoodBowl(("foodRawMeat", 10));
        Assert.True(Play.Shown("FOOD BOWL") && Play.Shown("0 / 64"));

        // Drag the whole stack into the bowl, then back into the backpack.
        Drag(BagSlot(0), BowlSlot(1));
        Assert.True(Play.Shown("10 / 64") && Play.Shown("Stored 10 x Raw Meat"));
        Assert.Equal(0, Play.Carried("foodRawMeat"));
        Drag(BowlSlot(0), BagSlot(20));
        Assert.True(Play.Shown("0 / 64") && Play.Shown("Returned 10 x Raw Meat"));
        Assert.Equal(10, Play.Carried("foodRawMeat"));

        // Each item's icon is its cell of the game's item icon atlas.
        UIAtlas atlas = Resources.FindObjectsOfTypeAll(typeof(UIAtlas)).Cast<UIAtlas>().First(a => a.name == "ItemIconAtlas");
        UIAtlasSprite s = atlas.GetSprite("foodRawMeat");
        string icon = "ItemIconAtlas_texture @" + s.x + "," + (atlas.texture.height - s.y - s.height) + " 64x64";
        Assert.True(Play.Shown(icon));

        Assert.True(GameHost.Click("X"));
        Assert.False(WindowOpen());

        // The game's atlases outlive a world: the next game's window draws the same icons.
        NewGame();
        GameHost.PlaceBlock("wolfpetFoodBowl", bowl);
        Open(bowl);
        Assert.True(Play.Shown(icon));
    }

    [Fact]
    public void H2_BowlWindowGestures()
    {
        NewGameAtFoodBowl(("foodRawMeat", 10), ("drinkJarBoiledWater", 2));

        Click(BagSlot(0), 1);                      // right click: one
        Assert.Equal(9, Play.Carried("foodRawMeat"));
        Drag(BagSlot(0), BowlSlot(0), true);       // Ctrl-drag: half, rounded up
        Assert.Equal(4, Play.Carried("foodRawMeat"));
        Assert.True(Play.Shown("6 / 64"));
        Click(BagSlot(0), 0, true);                // Shift-click: all
        Assert.Equal(0, Play.Carried("foodRawMeat"));
        Click(BowlSlot(0), 1);                     // and back: one, then all
        Assert.Equal(1, Play.Carried("foodRawMeat"));
        Click(BowlSlot(0), 0, true);
        Assert.Equal(10, Play.Carried("foodRawMeat"));
        Assert.True(Play.Shown("0 / 64"));

        // Water does not go into a food bowl; a drag released off the bowl moves nothing.
        Click(BagSlot(1), 0, true);
        Assert.True(Play.Shown("This item does not belong in this bowl."));
        Assert.Equal(2, Play.Carried("drinkJarBoiledWater"));
        Drag(BagSlot(0), new Vector2(1300f, 600f));
        Assert.Equal(10, Play.Carried("foodRawMeat"));

        // The second page: the wheel and the arrows; a stack there is used by its own slot.
        Click(BagSlot(0), 0, true);
        GameHost.GiveItem("meleeToolClub", 48);
        GameHost.GiveItem("foodGrilledMeat", 4);   // slot 49: the second page's fifth cell
        Assert.True(Play.Shown("Page 1 / 2"));
        StandIn.Scroll(BagSlot(0), 1f); GameHost.Step();
        Assert.True(Play.Shown("Page 2 / 2"));
        Click(BagSlot(4), 0, true);
        Assert.True(Play.Shown("Stored 4 x Grilled Meat") && Play.Shown("14 / 64"));
        Assert.True(GameHost.Click("<") && Play.Shown("Page 1 / 2"));
        Assert.True(GameHost.Click(">") && Play.Shown("Page 2 / 2"));

        // A full backpack takes nothing back.
        GameHost.GiveItem("meleeToolClub", 11);
        Click(BowlSlot(0), 1);
        Assert.True(Play.Shown("Cannot withdraw. Make room in your backpack first.") && Play.Shown("14 / 64"));

        // Esc closes the window and opens no game menu.
        GameHost.Press(KeyCode.Escape);
        Assert.False(WindowOpen());
        Assert.Empty(GameHost.OpenWindows());
    }

    [Fact]
    public void H2_BowlHoldsAtMost64()
    {
        NewGameAtFoodBowl(("foodRawMeat", 50), ("foodGrilledMeat", 20));
        Click(BagSlot(0), 0, true);
        Click(BagSlot(1), 0, true);
        Assert.True(Play.Shown("Stored 14 x Grilled Meat") && Play.Shown("64 / 64"));
        Assert.Equal(6, Play.Carried("foodGrilledMeat"));
        Click(BagSlot(1), 1);
        Assert.True(Play.Shown("Cannot store: item not supported, bowl full or bag changed."));
        Assert.Equal(6, Play.Carried("foodGrilledMeat"));
    }

    /// <summary>
    /// An owned wolf following its owner at the origin, the kennel at (3,0,0) as its home (HOME tab,
    /// ASSIGN HOME) and a food bowl at (5,0,3) holding raw meat.
    /// </summary>
    static readonly Vector3i HomeBowl = new Vector3i(5, 0, 3);
    static EntityWolfPetK23G1C WolfAtHome(int portions)
    {
        EntityWolfPetK23G1C wolf = Play.OwnedWolf();
        GameHost.Goto(Vector3.zero);
        GameHost.Wait(5f);
        GameHost.PlaceBlock("wolfpetKennel", new Vector3i(3, 0, 0));
        GameHost.PlaceBlock("wolfpetFoodBowl", HomeBowl);
        Stock(HomeBowl, "foodRawMeat", portions);
        Assert.True(GameHost.Use(wolf, "wolfpet_status")); GameHost.Step();
        Assert.True(GameHost.Click("HOME") && GameHost.Click("ASSIGN HOME"));
        GameHost.Press(KeyCode.Escape);
        Assert.True(wolf.WolfPetKennelSet);
        return wolf;
    }

    [Fact]
    public void H4_WolfEatsFromBowl()
    {
        NewGame();
        EntityWolfPetK23G1C wolf = WolfAtHome(3);
        wolf.WolfPetHunger = 50f;   // as after 100 minutes of game time
        Assert.True(EatsWithin(30f, HomeBowl));
        Assert.InRange(wolf.WolfPetHunger, 84f, 85f);
        Assert.True(Play.Flat(wolf.position, new Vector3(5.5f, 0f, 3.5f)) <= 1.9f);
    }

    static int Portions(Vector3i bowl) { return int.Parse(GameHost.BlockText(bowl).Split('(')[1].Split('/')[0]); }

    /// <summary>True once the bowl's stock has gone down by one within the time; false if it did not change or changed otherwise.</summary>
    static bool EatsWithin(float seconds, Vector3i bowl)
    {
        int stock = Portions(bowl);
        for (float t = 0f; t < seconds; t += GameHost.Dt)
        {
            GameHost.Step();
            if (Portions(bowl) != stock) return Portions(bowl) == stock - 1;
        }
        return false;
    }


    [Fact]
    public void H4_NoBowlTripWhenStayingRecalledOrDefending()
    {
        NewGame();
        EntityWolfPetK23G1C wolf = WolfAtHome(3);

        // Told to stay (J), a hungry wolf stays where it is; sent home (L), it stays at home and eats.
        GameHost.Press(KeyCode.J);
        Vector3 spot = wolf.position;
        wolf.WolfPetHunger = 50f;
        Assert.False(EatsWithin(15f, HomeBowl));
        Assert.True(Play.Flat(wolf.position, spot) < 0.5f);
        GameHost.Press(KeyCode.L);
        Assert.True(EatsWithin(30f, HomeBowl));

        // Recalled (X) by its owner away from home, it comes to the owner and stays with them.
        wolf.WolfPetHunger = 50f;
        GameHost.Goto(new Vector3(-8f, 0f, -2f));
        GameHost.Press(KeyCode.X);
        for (int i = 0; i < 200 && Play.Flat(wolf.position, GameHost.Player.position) > 2.8f; i++)
        {
            GameHost.Step();
            Assert.Equal("Food Bowl (2/64)", GameHost.BlockText(HomeBowl));
        }
        Assert.False(EatsWithin(15f, HomeBowl));
        // Back near home with its owner, it eats.
        GameHost.Goto(new Vector3(-1f, 0f, -3f));
        Assert.True(EatsWithin(30f, HomeBowl));

        // Defending itself against a zombie at its side, it fights first and eats after.
        wolf.WolfPetHunger = 50f;
        EntityAlive zombie = (EntityAlive)GameHost.Spawn("zombieBoe", wolf.position + new Vector3(1.5f, 0f, 0f));
        for (int i = 0; i < 1200 && !zombie.IsDead(); i++)
        {
            GameHost.Step();
            Assert.Equal("Food Bowl (1/64)", GameHost.BlockText(HomeBowl));
        }
        Assert.True(zombie.IsDead());
        Assert.True(EatsWithin(30f, HomeBowl));
    }

    [Fact]
    public void H4_ThirstFirstElseFood()
    {
        NewGame();
        EntityWolfPetK23G1C wolf = WolfAtHome(3);
        Vector3i water = new Vector3i(1, 0, 3);
        GameHost.PlaceBlock("wolfpetWaterBowl", water);

        // Thirsty but not hungry: no water stocked, so no trip; hungry too: it falls back to food.
        wolf.WolfPetThirst = 50f;
        Assert.False(EatsWithin(15f, HomeBowl));
        wolf.WolfPetHunger = 50f;
        Assert.True(EatsWithin(30f, HomeBowl));
        Assert.InRange(wolf.WolfPetThirst, 49f, 50f);

        // With water stocked, the still thirsty wolf drinks.
        Stock(water, "drinkJarBoiledWater", 2);
        Assert.True(EatsWithin(30f, water));
        Assert.InRange(wolf.WolfPetThirst, 89f, 90f);
        Assert.Equal(2, Portions(HomeBowl));
    }

    /// <summary>The game's stock file under the user's data folder, named after the scope its session logged.</summary>
    static string StockFile(out string scope)
    {
        scope = StandIn.Log.First(l => l.Contains("BOWL_SESSION_OPEN")).Split("scope=")[1].Split(' ')[0];
        return Directory.GetFiles(DataHome, "WolfPet_Bowls_" + scope + ".dat", SearchOption.AllDirectories).Single();
    }
    static string DataHome { get { return Environment.GetEnvironmentVariable("XDG_DATA_HOME"); } }

    [Fact]
    public void H3_StockKeptPerWorld()
    {
        string game = NewGame();
        Vector3i bowl = new Vector3i(4, 0, -6);
        GameHost.PlaceBlock("wolfpetWaterBowl", bowl);
        Stock(bowl, "drinkJarPureMineralWater", 6);
        string scope, file = StockFile(out scope);

        // The file under the user's data folder holds the station: position, kind and items.
        using (BinaryReader r = new BinaryReader(File.OpenRead(file)))
        {
            Assert.Equal(0x57504232, r.ReadInt32());
            Assert.Equal(2, r.ReadInt32());
            Assert.Equal(scope, r.ReadString());
            Assert.Equal(1, r.ReadInt32());
            Assert.Equal(new[] { 4, 0, -6 }, new[] { r.ReadInt32(), r.ReadInt32(), r.ReadInt32() });
            Assert.True(r.ReadBoolean());
            Assert.Equal(1, r.ReadInt32());
            Assert.Equal("drinkJarPureMineralWater", r.ReadString());
            Assert.Equal(6, r.ReadInt32());
        }
        string save = Path.Combine(DataHome, "bowls.sav");
        GameHost.SaveWorld(save);

        // Next session of the same game: the world is loaded and the stock read back from the file.
        Play.Start(game);
        GameHost.LoadWorld(save);
        Assert.Equal("Water Bowl (6/64)", GameHost.BlockText(bowl));
        Assert.Contains("[WolfPet K16k24b] BOWL_SESSION_OPEN scope=" + scope + " file=existing stations=1 portions=6", StandIn.Log);

        // Another game with the same world save has its own stock.
        NewGame();
        GameHost.LoadWorld(save);
        Assert.Equal("Water Bowl (0/64)", GameHost.BlockText(bowl));
    }

    [Fact]
    public void H3_DamagedStockFileIsLeftAlone()
    {
        string game = NewGame();
        Vector3i bowl = new Vector3i(-4, 0, 6);
        GameHost.PlaceBlock("wolfpetFoodBowl", bowl);
        Stock(bowl, "foodRawMeat", 2);
        string scope, file = StockFile(out scope);
        byte[] damaged = { 1, 2, 3, 4, 5 };
        File.WriteAllBytes(file, damaged);

        // The next session cannot read the stock: the bowl shows "?", keeps its block and does not open.
        Play.Start(game);
        GameHost.PlaceBlock("wolfpetFoodBowl", bowl);
        Assert.Equal("Food Bowl (?/64)", GameHost.BlockText(bowl));
        Assert.True(GameHost.UseBlock(bowl, "wolfpet_bowl_pickup")); GameHost.Step();
        Assert.Contains("Cannot read bowl stock.", Play.Toasts());
        Assert.NotNull(GameHost.BlockText(bowl));
        GameHost.GiveItem("foodRawMeat", 3);
        Open(bowl);
        GameHost.Step();
        Assert.False(WindowOpen());
        Assert.Contains("Bowl no longer available", Play.Toasts());
        Assert.Equal(damaged, File.ReadAllBytes(file));
    }
}
