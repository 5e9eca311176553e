// The start: loads the mod from this program's folder as the game loads a mod, makes a world with
// the local player, then reads typed commands, one a line, from standard input and prints what the
// player sees (toasts, open windows, menus) and the log lines each command caused.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using UnityEngine;

public static class Program
{
    static readonly Dictionary<string, (string Usage, Action<string[]> Run)> Commands = new Dictionary<string, (string, Action<string[]>)>();
    static List<string> lastScreen = new List<string>();

    /// <summary>
    /// Registers every command first, starts the game host from the program's folder, then runs one
    /// read-run-report cycle per input line until input ends or the user types quit or exit.
    /// </summary>
    public static int Main()
    {
        Add("help", "help", a => { foreach (var c in Commands) Console.WriteLine("  " + c.Value.Usage); });
        // V(a, 2) takes x from a[2], z from a[3] and y from an optional a[4]. So "spawn wolf 10 20
        // 3" spawns at (10, 3, 20), and without the last number y is 0.
        Add("spawn", "spawn <class> <x> <z> [y]", a => Say("spawned " + Describe(GameHost.Spawn(a[1], V(a, 2)))));
        // The dx and dz offsets are added to the entity's current position. An optional sixth
        // token becomes a y offset through V.
        Add("spawn-near", "spawn-near <class> <id> <dx> <dz>  (spawn beside an entity)", a => Say("spawned " + Describe(GameHost.Spawn(a[1], E(a[2]).position + V(a, 3)))));
        Add("list", "list", a => { foreach (Entity e in GameHost.Entities()) Say(Describe(e)); });
        Add("show", "show <id>  (an entity's state)", a => Show(E(a[1])));
        // The count defaults to 1 when it is omitted.
        Add("give", "give <item> [count]", a => Say(GameHost.GiveItem(a[1], a.Length > 2 ? int.Parse(a[2]) : 1) ? "given" : "not given"));
        Add("hold", "hold <item|none>", a => Say(GameHost.HoldItem(a[1]) ? "holding " + a[1] : "not carried"));
        Add("items", "items", a => GameHost.ListItems().ForEach(Say));
        // More than two tokens means coordinates; otherwise a[1] is an entity id and the target is
        // 1.5 m along +x from it. A Step runs before the position is printed so the move has been
        // applied.
        Add("goto", "goto <x> <z> | goto <id>  (1.5 m beside it)", a => { GameHost.Goto(a.Length > 2 ? V(a, 1) : E(a[1]).position + new Vector3(1.5f, 0f, 0f)); GameHost.Step(); Say("at " + GameHost.Player.position); });
        Add("face", "face <id> | face <x> <z>", a => { if (a.Length > 2) GameHost.Face(V(a, 1)); else GameHost.Face(E(a[1])); GameHost.Step(); Say("facing"); });
        Add("menu", "menu <id>", a => ShowMenu(E(a[1])));
        Add("use", "use <id> <command|number>", a => Say(GameHost.Use(E(a[1]), a[2]) ? "used " + a[2] : "not offered"));
        Add("place", "place <block> <x> <y> <z>", a => Say(GameHost.PlaceBlock(a[1], P(a, 2)) ? "placed" : "not placed"));
        Add("block", "block <x> <y> <z>  (focus text and menu)", a => { Say(GameHost.BlockText(P(a, 1)) ?? "air"); GameHost.BlockCommands(P(a, 1)).ForEach(c => Say("  " + c)); });
        Add("buse", "buse <x> <y> <z> <command|number>", a => Say(GameHost.UseBlock(P(a, 1), a[4]) ? "used " + a[4] : "not offered"));
        Add("remove", "remove <x> <y> <z>", a => Say(GameHost.RemoveBlock(P(a, 1)) ? "removed" : "nothing there"));
        Add("blocks", "blocks", a => GameHost.ListBlocks().ForEach(Say));
        Add("kennel", "kennel <x> <y> <z>  (a kennel or bed: its info panel, row by row)", a => { Say(GameHost.UseBlock(P(a, 1), "wolfpet_kennel_info") ? "opened" : "not offered"); GameHost.Step();
            foreach (var row in StandIn.Drawn.Where(c => c.Kind == "Label" && c.Owner != null && c.Owner.GetType().Name == "WolfPetKennelInfoPanel").GroupBy(c => Mathf.RoundToInt(c.Rect.y))) Say("| " + string.Join(" | ", row.Select(c => c.Text))); });
        Add("press", "press <key>  (a tap)", a => GameHost.Press(K(a[1])));
        Add("hold-key", "hold-key <key> <seconds>", a => GameHost.HoldKey(K(a[1]), F(a[2])));
        Add("keydown", "keydown <key>", a => { StandIn.KeyDown(K(a[1])); GameHost.Step(); });
        Add("keyup", "keyup <key>", a => { StandIn.KeyUp(K(a[1])); GameHost.Step(); });
        Add("click", "click <button text>", a => Say(GameHost.Click(string.Join(" ", a.Skip(1))) ? "clicked" : "no such button"));
        // The button is a[3] and defaults to 0. Shift and ctrl are set when those words appear
        // anywhere on the line.
        Add("mousedown", "mousedown <x> <y> [button] [shift] [ctrl]", a => { StandIn.MouseDown(a.Length > 3 ? int.Parse(a[3]) : 0, new Vector2(F(a[1]), F(a[2])), a.Contains("shift"), a.Contains("ctrl")); GameHost.Step(); });
        Add("mouseup", "mouseup <x> <y> [button] [shift] [ctrl]", a => { StandIn.MouseUp(a.Length > 3 ? int.Parse(a[3]) : 0, new Vector2(F(a[1]), F(a[2])), a.Contains("shift"), a.Contains("ctrl")); GameHost.Step(); });
        Add("drag", "drag <x> <y>  (move the pressed mouse)", a => { StandIn.MouseDrag(new Vector2(F(a[1]), F(a[2]))); GameHost.Step(); });
        Add("scroll", "scroll <x> <y> <delta>", a => { StandIn.Scroll(new Vector2(F(a[1]), F(a[2])), F(a[3])); GameHost.Step(); });
        Add("type", "type <text>", a => GameHost.Type(string.Join(" ", a.Skip(1))));
        Add("leftclick", "leftclick  (use the held item)", a => GameHost.UseHeldItem());
        Add("screen", "screen", a => { lastScreen = GameHost.ScreenText(); lastScreen.ForEach(l => Console.WriteLine("  | " + l)); });
        Add("wait", "wait <seconds>", a => GameHost.Wait(F(a[1])));
        // Hours are multiplied by 1000 before the cast to ulong, so "clock 2.5" advances by 2500
        // and any fraction left after the multiply is dropped. Steps default to 1.
        Add("clock", "clock <hours> [steps]  (advance the world clock, in steps with 0.4 s of play after each)", a => { GameHost.AdvanceClock((ulong)(F(a[1]) * 1000f), a.Length > 2 ? int.Parse(a[2]) : 1); GameHost.Step(); Say("worldTime " + GameHost.World.worldTime); });
        // The attacker id is the token after "by"; without "by" the attacker is null. The hit
        // counts as ranged only when the word "ranged" appears. A non-living id fails the cast,
        // and the main loop reports that as an error.
        Add("hit", "hit <id> <amount> [by <id>] [melee|ranged]", a => Say("dealt " + GameHost.Hit((EntityAlive)E(a[1]), a.Contains("by") ? E(a[Array.IndexOf(a, "by") + 1]) : null, int.Parse(a[2]), a.Contains("ranged"))));
        Add("seed", "seed <n>  (seed the engine's random numbers)", a => { UnityEngine.Random.InitState(int.Parse(a[1])); Say("seeded"); });
        Add("health", "health <id> <hp>  (the game sets an entity's health)", a => { ((EntityAlive)E(a[1])).Health = int.Parse(a[2]); Say("health set"); });
        Add("buff", "buff <id> <factor>  (a buff scaling the game's max health)", a => { ((EntityAlive)E(a[1])).Stats.Health.MaxScale = F(a[2]); Say("max health x" + a[2]); });
        Add("board", "board <vehicle id>", a => Say(GameHost.Board(E(a[1]) as EntityVehicle) ? "boarded" : "cannot board"));
        Add("drive", "drive <x> <z>", a => Say(GameHost.Drive(V(a, 1)) ? "driving" : "not in a vehicle"));
        Add("leave", "leave", a => Say(GameHost.Leave() ? "got off" : "not in a vehicle"));
        Add("remote", "remote <platform id> <x> <z>", a => Say("remote player " + Describe(GameHost.AddRemotePlayer(a[1], V(a, 2)))));
        Add("party", "party <id> <id> ...", a => { GameHost.MakeParty(a.Skip(1).Select(x => (EntityPlayer)E(x)).ToArray()); Say("party made"); });
        Add("save", "save <file>", a => { GameHost.SaveWorld(a[1]); Say("saved"); });
        Add("load", "load <file>", a => { GameHost.LoadWorld(a[1]); GameHost.Step(); Say("loaded"); });
        Add("markers", "markers", a => GameHost.MapMarkers().ForEach(Say));
        Add("windows", "windows  (the game's open window groups)", a => GameHost.OpenWindows().ForEach(Say));

        // The number of log and sound entries already printed, so each command prints only the
        // entries it added.
        int logSeen = 0, soundSeen = 0;
        GameHost.Start(AppContext.BaseDirectory);
        Console.WriteLine("World ready; the local player is entity " + GameHost.Player.entityId + ". Type help for commands.");
        foreach (string l in ModManager.InitLog) Console.WriteLine("  log: " + l);
        // Skips the log lines produced while starting, so the first command does not repeat them.
        logSeen = StandIn.Log.Count;
        string line;
        while ((line = Console.ReadLine()) != null)
        {
            // Empty entries are removed, so repeated spaces between arguments do not create blank
            // tokens.
            string[] a = line.Trim().Split(' ', StringSplitOptions.RemoveEmptyEntries);
            // Blank lines and lines starting with # are skipped without being echoed or stepped.
            if (a.Length == 0 || a[0].StartsWith("#")) continue;
            if (a[0] == "quit" || a[0] == "exit") break;
            Console.WriteLine("> " + line.Trim());
            // When the log has become shorter than the printed count, printing restarts from its
            // first entry so that new lines are not skipped.
            if (StandIn.Log.Count < logSeen) logSeen = 0;
            try
            {
                // An extra Step after every command lets its effects reach the log, the screen and
                // the windows before they are reported.
                if (Commands.TryGetValue(a[0], out var c)) { c.Run(a); GameHost.Step(); }
                else Say("unknown command; type help");
            }
            catch (Exception ex) when (ex is IndexOutOfRangeException || ex is FormatException || ex is ArgumentException || ex is InvalidCastException || ex is NullReferenceException)
            {
                Say("error: " + ex.Message);
            }
            for (; logSeen < StandIn.Log.Count; logSeen++) Console.WriteLine("  log: " + StandIn.Log[logSeen]);
            for (; soundSeen < StandIn.Sounds.Count; soundSeen++) Console.WriteLine("  sound: " + StandIn.Sounds[soundSeen]);
            List<string> screen = GameHost.ScreenText();
            // The screen is printed only when it changed since the last command. After "screen"
            // itself it is skipped, because that command already printed it.
            if (a[0] != "screen" && !screen.SequenceEqual(lastScreen)) { Console.WriteLine("  screen:"); screen.ForEach(l => Console.WriteLine("  | " + l)); }
            lastScreen = screen;
            // Open windows are listed after every command, whether or not they changed.
            foreach (string w in GameHost.OpenWindows()) Console.WriteLine("  window open: " + w);
        }
        return 0;
    }

    /// <summary>
    /// A name registered twice keeps its latest usage and handler.
    /// </summary>
    static void Add(string name, string usage, Action<string[]> run) { Commands[name] = (usage, run); }
    static void Say(string s) { Console.WriteLine("  " + s); }
    static float F(string s) { return float.Parse(s, CultureInfo.InvariantCulture); }
    /// <summary>
    /// Reads x and z from two tokens and y from an optional third. For tokens "4", "7", "2" at i,
    /// the result is (4, 2, 7).
    /// </summary>
    static Vector3 V(string[] a, int i) { return new Vector3(F(a[i]), a.Length > i + 2 ? F(a[i + 2]) : 0f, F(a[i + 1])); }
    /// <summary>
    /// Unlike V, block positions are read in x, y, z order and all three are required.
    /// </summary>
    static Vector3i P(string[] a, int i) { return new Vector3i(int.Parse(a[i]), int.Parse(a[i + 1]), int.Parse(a[i + 2])); }
    /// <summary>
    /// Key names match case-insensitively, so "escape" and "Escape" both give KeyCode.Escape.
    /// </summary>
    static KeyCode K(string s) { return (KeyCode)Enum.Parse(typeof(KeyCode), s, true); }

    /// <summary>
    /// Turns an unknown id into an ArgumentException, which the main loop prints as an error
    /// instead of passing a null on.
    /// </summary>
    static Entity E(string id)
    {
        Entity e = GameHost.World.GetEntity(int.Parse(id));
        if (e == null) throw new ArgumentException("no entity " + id);
        return e;
    }

    static string Describe(Entity e)
    {
        EntityAlive a = e as EntityAlive;
        // Falls back to the runtime type name when the entity has no entity class.
        string s = e.entityId + " " + (e.EntityClass == null ? e.GetType().Name : e.EntityClass.entityClassName) + " at " + e.position.ToString("F1");
        if (a != null) s += " health " + a.Health + "/" + a.GetMaxHealth() + (a.IsDead() ? " dead" : "") + (a.GetAttackTarget() != null ? " target " + a.GetAttackTarget().entityId : "");
        FieldInfo owner = e.GetType().GetField("WolfPetOwnerKey");
        // The wolf fields are found by reflection, so Describe works on any entity and adds them
        // only when the type has a public WolfPetOwnerKey field.
        if (owner != null) s += " \"" + e.GetActivationText() + "\" owner=" + (owner.GetValue(e) as string ?? "") + " mode=" + e.GetType().GetField("WolfPetCommand").GetValue(e);
        return s;
    }

    static void ShowMenu(Entity e)
    {
        Say(GameHost.FocusText(e));
        int n = 1;
        // Numbering starts at 1 and counts disabled commands too, so every command keeps its place
        // in the list.
        foreach (EntityActivationCommand c in GameHost.Menu(e)) Say("  " + n++ + ". " + c.Id + (c.enabled ? "" : " (disabled)"));
    }

    // The entity's state as the player could learn it: position, health, model scale, tilt and tint, pose,
    // and every field the mod keeps on the wolf.
    static void Show(Entity e)
    {
        Say(Describe(e));
        // The native ModifiedMax is printed next to the health that Describe already showed, so a
        // fixed cap can be compared with the stat it overrides.
        if (e is EntityAlive) Say("attack time " + ((EntityAlive)e).GetMaxAttackTime() + " ticks, native max health " + ((EntityAlive)e).Stats.Health.ModifiedMax);
        Animator anim = e.GetComponentInChildren<Animator>(true);
        if (anim != null) Say("model scale " + anim.transform.localScale.ToString("F2") + " tilt " + anim.transform.localRotation.eulerAngles.z.ToString("F0") + " pose " + (anim.gameObject.StandInPose ?? "-"));
        SkinnedMeshRenderer skin = e.GetComponentInChildren<SkinnedMeshRenderer>(true);
        // Guards against an empty material array and a null first material before they are read.
        if (skin != null && skin.sharedMaterials.Length > 0 && skin.sharedMaterials[0] != null)
        {
            Texture2D tex = skin.sharedMaterials[0].mainTexture as Texture2D;
            Say("material " + skin.sharedMaterials[0].name + (tex == null ? "" : " texture " + tex.name + " first pixel " + tex.GetPixels32()[0]));
        }
        if (skin != null) Say((skin.enabled ? "shown" : "hidden") + ", " + (e.canCCMove ? "free to move" : "frozen") + (e.AttachedToEntity == null ? "" : ", riding " + e.AttachedToEntity.entityId));
        // Lists every public instance field whose name starts with WolfPet, including ones
        // Describe already printed.
        foreach (FieldInfo f in e.GetType().GetFields(BindingFlags.Public | BindingFlags.Instance).Where(f => f.Name.StartsWith("WolfPet")))
            Say(f.Name + " = " + f.GetValue(e));
    }
}
