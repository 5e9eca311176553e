/*
 * Keeps a per-world stock of food and water at bowl blocks and sends hungry or thirsty wolves to
 * eat from them. A bowl is recognized by comparing the block type at a position with a block ID
 * found through reflection, and each bowl's item counts live in Stocks, keyed by "x,y,z".
 * EnsureSession opens a session lazily for the current World and loads a stock file whose name
 * comes from a hash of the game and world names. Every stock change goes through ChangeItem, which
 * updates memory, saves, and restores the old stock if the save fails. Tick picks a bowl goal for
 * a needy wolf near its kennel, and TickMovement walks the wolf there and calls EatOne after a
 * short pause.
 */
using System;
using System.IO;
using System.Reflection;
using System.Collections.Generic;
using System.Security.Cryptography;
using System.Text;
using UnityEngine;
using HarmonyLib;

// Bowl stock per world session and wolf feeding goals.
// Bowl stock files are scoped by a fingerprint of the game and world preferences.
public static class WolfPetBowls
{
    /// <summary>
    /// Upper limit on total portions in one bowl, summed over all its item kinds; ChangeItem, Load
    /// and both deposit paths enforce it.
    /// </summary>
    public const int Capacity = 64;
    /// <summary>
    /// Squared distance, so a wolf more than 8 blocks from its kennel gets no bowl goal in Tick and
    /// loses any goal it had.
    /// </summary>
    private const float HomeDistanceSqr = 8f * 8f;
    /// <summary>
    /// Squared radius of 5 blocks around the kennel: FindNearKennel accepts bowl cells only inside
    /// it and uses it as its starting best distance.
    /// </summary>
    private const float BowlSearchSqr = 5f * 5f;
    /// <summary>
    /// Squared horizontal arrival radius used by TickMovement, which is 1.8 blocks.
    /// </summary>
    private const float ArrivePlanarSqr = 3.24f;
    /// <summary>
    /// Header word written first in the stock file; Load rejects any file whose first int differs.
    /// </summary>
    private const int StockMagic = unchecked((int)0x57504232);
    /// <summary>
    /// Format written by Save. Load still reads format 1, in which each station holds a single
    /// count of a default item.
    /// </summary>
    private const int StockFormat = 2;
    /// <summary>
    /// One allowed bowl item: its item name, its display label, and how many points of hunger or
    /// thirst one portion restores.
    /// </summary>
    private sealed class FoodChoice
    {
        public string Key;
        public string Label;
        public float Value;
        public FoodChoice(string key, string label, float value)
        {
            Key = key; Label = label; Value = value;
        }
    }
    /// <summary>
    /// Order matters: EatOne takes the first entry that has stock, so Raw Meat is eaten before
    /// better meats when several are stocked.
    /// </summary>
    private static readonly FoodChoice[] Foods = new FoodChoice[]
    {
        new FoodChoice("foodRawMeat", "Raw Meat", 35f),
        new FoodChoice("foodGrilledMeat", "Grilled Meat", 42f),
        new FoodChoice("foodBoiledMeat", "Boiled Meat", 45f),
        new FoodChoice("foodCharredMeat", "Charred Meat", 28f)
    };
    /// <summary>
    /// As with Foods, EatOne serves Boiled Water before Pure Mineral Water whenever both are
    /// stocked.
    /// </summary>
    private static readonly FoodChoice[] Drinks = new FoodChoice[]
    {
        new FoodChoice("drinkJarBoiledWater", "Boiled Water", 40f),
        new FoodChoice("drinkJarPureMineralWater", "Pure Mineral Water", 50f)
    };
    /// <summary>
    /// Stock at one bowl position. Water records which bowl kind the stock belongs to, and Items
    /// maps item name to portion count; an item whose count drops to zero is removed rather than
    /// kept.
    /// </summary>
    private sealed class Station
    {
        public bool Water;
        public readonly Dictionary<string, int> Items = new Dictionary<string, int>();
    }
    /// <summary>
    /// A wolf's current trip to a bowl. Created and LastProgress drive the overall and no-progress
    /// timeouts, Reached stays 0 until the wolf first gets in range, and BestDistance is the
    /// smallest horizontal distance seen so far.
    /// </summary>
    private sealed class Goal
    {
        public bool Water;
        public Vector3i Pos;
        public float Created;
        public float Reached;
        public float LastProgress;
        public float BestDistance = float.MaxValue;
    }
    /// <summary>
    /// Stock per bowl, keyed by Key(pos). It is cleared whenever a new session opens and then
    /// filled by Load.
    /// </summary>
    private static readonly Dictionary<string, Station> Stocks = new Dictionary<string, Station>();
    /// <summary>
    /// Active bowl goals by entity id. Tick skips the search for any wolf that has an entry here
    /// until the goal ends.
    /// </summary>
    private static readonly Dictionary<int, Goal> Goals = new Dictionary<int, Goal>();
    /// <summary>
    /// Earliest time each wolf may search for a bowl again. Each search sets it to now + 6, and a
    /// failed trip sets a longer delay.
    /// </summary>
    private static readonly Dictionary<int, float> NextCheck = new Dictionary<int, float>();
    /// <summary>
    /// Keys already warned about, so WarnOnce logs each kind of problem only once while the process
    /// runs.
    /// </summary>
    private static readonly HashSet<string> Warnings = new HashSet<string>();
    /// <summary>
    /// World whose session is open. EnsureSession compares it by reference to decide whether to
    /// reopen.
    /// </summary>
    private static World sessionWorld;
    private static string sessionScope = "";
    /// <summary>
    /// Full path of the stock file. Empty means there is no usable session: Save refuses to write,
    /// and the next EnsureSession tries to open again.
    /// </summary>
    private static string sessionPath = "";
    /// <summary>
    /// -2 means the block ID has not been looked up yet. BlockId stores the found index here, or -1
    /// after a failed lookup.
    /// </summary>
    private static int foodType = -2;
    private static int waterType = -2;
    /// <summary>
    /// The World.GetBlock overload found by BindWorld, cached for the world type held in
    /// cachedWorldType.
    /// </summary>
    private static MethodInfo cachedGetBlock;
    private static Type cachedWorldType;

    /// <summary>
    /// Returns the restore points for an item in the list of the given bowl kind, or 0 when the
    /// item is not there, for example a meat asked for with water true.
    /// </summary>
    public static float CareValue(bool water, string item)
    {
        var choices = water ? Drinks : Foods;
        foreach (var choice in choices) if (choice.Key == item) return choice.Value;
        return 0f;
    }
    /// <summary>
    /// Food names are searched before drinks, and an unknown name is returned unchanged as its own
    /// label.
    /// </summary>
    public static string CareLabel(string item)
    {
        foreach (var food in Foods) if (food.Key == item) return food.Label;
        foreach (var drink in Drinks) if (drink.Key == item) return drink.Label;
        return item;
    }

    public static int ChoicesCount(bool water) { return water ? Drinks.Length : Foods.Length; }
    /// <summary>
    /// An out-of-range index gives an empty string instead of throwing, so callers can index
    /// without checking bounds first.
    /// </summary>
    public static string ChoiceName(bool water, int index)
    {
        var choices = water ? Drinks : Foods;
        return index < 0 || index >= choices.Length ? "" : choices[index].Key;
    }
    public static string ChoiceLabel(bool water, int index)
    {
        var choices = water ? Drinks : Foods;
        return index < 0 || index >= choices.Length ? "" : choices[index].Label;
    }
    /// <summary>
    /// True only when the choice at this index exists and the item registry returns an item with a
    /// class for its name; any exception counts as not registered.
    /// </summary>
    public static bool Registered(bool water, int index)
    {
        try
        {
            string name = ChoiceName(water, index);
            if (string.IsNullOrEmpty(name)) return false;
            ItemValue value = ItemClass.GetItem(name, false);
            return value != null && value.ItemClass != null;
        }
        catch { return false; }
    }
    public static bool HasActiveGoal(int wolfId) { return Goals.ContainsKey(wolfId); }

    /// <summary>
    /// HashSet.Add returns false for a key it already holds, and that is what suppresses repeat
    /// warnings.
    /// </summary>
    private static void WarnOnce(string key, string message)
    {
        if (Warnings.Add(key)) Debug.LogWarning("[WolfPet K12b] " + message);
    }
    /// <summary>
    /// Text key for a block position. For example, (10,-3,7) gives "10,-3,7"; Save splits it back
    /// on commas, so the minus sign survives.
    /// </summary>
    private static string Key(Vector3i pos) { return pos.x + "," + pos.y + "," + pos.z; }
    /// <summary>
    /// Checks membership in the list for this bowl kind only. The two lists share no names, so no
    /// item is allowed in both kinds.
    /// </summary>
    private static bool Allowed(bool water, string item)
    {
        var choices = water ? Drinks : Foods;
        foreach (var choice in choices) if (choice.Key == item) return true;
        return false;
    }
    public static bool CanStore(bool water, string item) { return Allowed(water, item); }
    private static FoodChoice Choice(bool water, string item)
    {
        var choices = water ? Drinks : Foods;
        foreach (var choice in choices) if (choice.Key == item) return choice;
        return null;
    }
    /// <summary>
    /// Sum of all item counts at a station; a null station counts as empty.
    /// </summary>
    private static int Total(Station station)
    {
        if (station == null) return 0;
        int total = 0;
        foreach (var item in station.Items) total += item.Value;
        return total;
    }
    /// <summary>
    /// Finds the numeric block type for a bowl block name. It first calls a static GetBlockByName
    /// that takes a string, plus an optional second parameter, to get the block object. It then
    /// scans Block.list for that same object, or for an entry whose GetBlockName matches
    /// case-insensitively, and returns that entry's index. Only when the list has no match does it
    /// fall back to the block's blockID field or property. A cached -1 is not &gt;= 0, so a failed
    /// lookup runs again on every call, while its warnings print only once.
    /// </summary>
    private static int BlockId(string name, ref int cache)
    {
        if (cache >= 0) return cache;
        try
        {
            const BindingFlags Static = BindingFlags.Public | BindingFlags.Static | BindingFlags.FlattenHierarchy;
            const BindingFlags Instance = BindingFlags.Public | BindingFlags.Instance | BindingFlags.FlattenHierarchy;
            object block = null;
            foreach (var method in typeof(Block).GetMethods(Static))
            {
                if (method.Name != "GetBlockByName") continue;
                var parameters = method.GetParameters();
                if (parameters.Length < 1 || parameters.Length > 2) continue;
                if (parameters[0].ParameterType != typeof(string)) continue;
                try
                {
                    // The second argument is false when that parameter is a bool and a boxed 0
                    // otherwise. An overload whose second parameter accepts neither throws here,
                    // and the empty catch skips it.
                    block = method.Invoke(null, parameters.Length == 1
                        ? new object[] { name }
                        : new object[] { name, parameters[1].ParameterType == typeof(bool) ? (object)false : 0 });
                    if (block != null) break;
                }
                catch { }
            }
            // Prefer the block's index in Block.list over its blockID.
            FieldInfo listField = typeof(Block).GetField("list", Static);
            Array list = listField == null ? null : listField.GetValue(null) as Array;
            if (list != null)
            {
                for (int i = 0; i < list.Length; i++)
                {
                    object registered = list.GetValue(i);
                    if (registered == null) continue;
                    if (block != null && object.ReferenceEquals(registered, block)) { cache = i; return cache; }
                    MethodInfo nameMethod = registered.GetType().GetMethod("GetBlockName", Instance,
                        null, Type.EmptyTypes, null);
                    string registeredName = null;
                    try { if (nameMethod != null) registeredName = nameMethod.Invoke(registered, null) as string; }
                    catch { }
                    if (string.Equals(registeredName, name, StringComparison.OrdinalIgnoreCase))
                    { cache = i; return cache; }
                }
            }
            if (block != null)
            {
                FieldInfo idField = block.GetType().GetField("blockID", Instance);
                PropertyInfo idProperty = block.GetType().GetProperty("blockID", Instance);
                object value = idField != null ? idField.GetValue(block)
                    : idProperty != null ? idProperty.GetValue(block, null) : null;
                // Convert.ToInt32 accepts blockID whatever numeric type it is stored as.
                if (value != null) { cache = Convert.ToInt32(value); return cache; }
            }
        }
        catch (Exception ex) { WarnOnce("registry:" + name, "BOWL_BLOCK_LOOKUP " + ex.GetBaseException().Message); }
        // Reached both after an exception and after a normal run that found no match.
        cache = -1;
        WarnOnce("missing:" + name, "BOWL_BLOCK_NOT_FOUND " + name);
        return -1;
    }
    /// <summary>
    /// Block type of the water or food bowl; each kind uses its own cache field.
    /// </summary>
    private static int TypeOf(bool water)
    {
        return water ? BlockId("wolfpetWaterBowl", ref waterType) : BlockId("wolfpetFoodBowl", ref foodType);
    }
    /// <summary>
    /// Reads an instance field named member, or else a property with that name, and converts it to
    /// int. A null object, a missing member, a null value or a failed conversion all give missing.
    /// The field wins when both a field and a property exist.
    /// </summary>
    private static int ReadNumber(object obj, string member, int missing = -1)
    {
        if (obj == null) return missing;
        try
        {
            const BindingFlags F = BindingFlags.Public | BindingFlags.Instance | BindingFlags.FlattenHierarchy;
            FieldInfo field = obj.GetType().GetField(member, F);
            PropertyInfo property = obj.GetType().GetProperty(member, F);
            object value = field != null ? field.GetValue(obj) : property != null ? property.GetValue(obj, null) : null;
            return value == null ? missing : Convert.ToInt32(value);
        }
        catch { return missing; }
    }
    /// <summary>
    /// Reads a game preference as a string through reflection. It finds GamePrefs and EnumGamePrefs
    /// in the assembly that holds EntityAlive, parses name into the enum, and calls the static
    /// GetString overload that takes that enum. Any failure, including a name that Enum.Parse does
    /// not know (the match is case-sensitive), gives "".
    /// </summary>
    private static string Pref(string name)
    {
        try
        {
            var asm = typeof(EntityAlive).Assembly;
            Type prefsType = asm.GetType("GamePrefs");
            Type enumType = asm.GetType("EnumGamePrefs");
            object pref;
            if (prefsType == null || enumType == null || !enumType.IsEnum) return "";
            pref = Enum.Parse(enumType, name, false);
            foreach (var method in prefsType.GetMethods(BindingFlags.Public | BindingFlags.Static | BindingFlags.FlattenHierarchy))
            {
                var parms = method.GetParameters();
                if (method.Name == "GetString" && parms.Length == 1 && parms[0].ParameterType == enumType
                    && method.ReturnType == typeof(string))
                    return method.Invoke(null, new object[] { pref }) as string ?? "";
            }
        }
        catch (Exception ex) { WarnOnce("pref:" + name, "WORLD_PREF_READ_FAILED " + ex.GetBaseException().Message); }
        return "";
    }
    /// <summary>
    /// Builds the session scope by hashing "WolfPet-K12A|" + world + "|" + game with SHA-256 and
    /// keeping the first 12 bytes as 24 lowercase hex characters; BitConverter's "AB-CD-…" form has
    /// its dashes removed. Returns "" when there is no world or either pref is empty, which stops
    /// EnsureSession from opening a file.
    /// </summary>
    private static string Scope(World world)
    {
        if (world == null) return "";
        string game = Pref("GameName");
        string worldName = Pref("GameWorld");
        if (string.IsNullOrEmpty(game) || string.IsNullOrEmpty(worldName)) return "";
        using (SHA256 sha = SHA256.Create())
        {
            byte[] raw = sha.ComputeHash(Encoding.UTF8.GetBytes("WolfPet-K12A|" + worldName + "|" + game));
            return BitConverter.ToString(raw, 0, 12).Replace("-", "").ToLowerInvariant();
        }
    }
    /// <summary>
    /// Opens or reuses the stock session for this world and returns true only when a usable file
    /// path exists. Opening a new session clears Stocks, Goals and NextCheck before Load, so
    /// positions and goals from another world never carry over.
    /// </summary>
    private static bool EnsureSession(World world)
    {
        if (world == null) return false;
        // Reuse needs both the same World object and a non-empty path. After a failed load the
        // path is empty, so every later call repeats the whole open, including the file read.
        if (object.ReferenceEquals(sessionWorld, world) && !string.IsNullOrEmpty(sessionPath)) return true;
        string scope = Scope(world);
        if (string.IsNullOrEmpty(scope))
        {
            WarnOnce("world-scope", "WORLD_SCOPE_MISSING, no bowl writes");
            return false;
        }
        // sessionScope must be set before Load, because Load compares it with the scope string
        // stored in the file.
        sessionWorld = world;
        sessionScope = scope;
        sessionPath = "";
        Stocks.Clear(); Goals.Clear(); NextCheck.Clear();
        try
        {
            // The file sits in a per-game folder under local application data, and its name
            // carries the scope, so each game and world pair gets its own file.
            string folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "7DaysToDie", "WolfPet", "Bowls");
            sessionPath = Path.Combine(folder, "WolfPet_Bowls_" + scope + ".dat");
            bool existed = File.Exists(sessionPath);
            // Load empties sessionPath when the file is bad, so the result below becomes false and
            // nothing is saved over that file.
            Load();
            if (!string.IsNullOrEmpty(sessionPath))
            {
                int portions = 0;
                foreach (var stock in Stocks.Values) portions += Total(stock);
                Debug.Log("[WolfPet K16k24b] BOWL_SESSION_OPEN scope=" + scope + " file=" + (existed ? "existing" : "missing") + " stations=" + Stocks.Count + " portions=" + portions);
            }
            return !string.IsNullOrEmpty(sessionPath);
        }
        catch (Exception ex)
        {
            sessionPath = "";
            WarnOnce("session", "BOWL_SESSION_FAILED " + ex.GetBaseException().Message);
            return false;
        }
    }
    /// <summary>
    /// Reads the stock file into a temporary dictionary and copies it into Stocks only after the
    /// whole file passes its checks. Any read error or failed check clears Stocks and empties
    /// sessionPath, so nothing is written over the file afterwards. A missing file leaves Stocks
    /// empty and keeps the path, so the first Save creates the file.
    /// </summary>
    private static void Load()
    {
        if (string.IsNullOrEmpty(sessionPath) || !File.Exists(sessionPath)) return;
        try
        {
            var loaded = new Dictionary<string, Station>();
            using (FileStream fs = new FileStream(sessionPath, FileMode.Open, FileAccess.Read, FileShare.Read))
            using (BinaryReader reader = new BinaryReader(fs))
            {
                int magic = reader.ReadInt32(); int format = reader.ReadInt32();
                // Because the scope string is stored inside the file, a file read for the wrong
                // game and world pair fails here.
                if (magic != StockMagic || (format != 1 && format != 2) || reader.ReadString() != sessionScope)
                    throw new InvalidDataException("Wrong bowl scope/format");
                int count = reader.ReadInt32();
                // Bounds on the station count and on the coordinates stop a damaged file from
                // driving huge loops or storing positions far outside these limits.
                if (count < 0 || count > 10000) throw new InvalidDataException("Invalid station count");
                for (int i = 0; i < count; i++)
                {
                    int x = reader.ReadInt32(), y = reader.ReadInt32(), z = reader.ReadInt32();
                    bool water = reader.ReadBoolean();
                    if (Math.Abs(x) > 100000 || Math.Abs(y) > 100000 || Math.Abs(z) > 100000)
                        throw new InvalidDataException("Invalid station location");
                    var stock = new Station { Water = water };
                    // Format 1 example: a water station with amount 3 becomes
                    // {"drinkJarBoiledWater": 3}. An amount of 0 leaves the station empty, so it
                    // is dropped below.
                    if (format == 1)
                    {
                        int amount = reader.ReadInt32();
                        if (amount < 0 || amount > 8) throw new InvalidDataException("Invalid legacy amount");
                        if (amount > 0) stock.Items[water ? "drinkJarBoiledWater" : "foodRawMeat"] = amount;
                    }
                    else
                    {
                        int entries = reader.ReadInt32();
                        if (entries < 0 || entries > 8) throw new InvalidDataException("Invalid item entries");
                        for (int j = 0; j < entries; j++)
                        {
                            string item = reader.ReadString(); int amount = reader.ReadInt32();
                            // Each entry must be allowed for this bowl kind, lie between 1 and
                            // Capacity, and not repeat an item already read; the station total is
                            // then checked against Capacity too.
                            if (!Allowed(water, item) || amount < 1 || amount > Capacity || stock.Items.ContainsKey(item))
                                throw new InvalidDataException("Invalid bowl item");
                            stock.Items[item] = amount;
                        }
                        if (Total(stock) > Capacity) throw new InvalidDataException("Overfilled station");
                    }
                    // Stations with no portions are not kept, which matches ChangeItem, since it
                    // never stores an empty station.
                    if (Total(stock) > 0) loaded[Key(new Vector3i(x, y, z))] = stock;
                }
            }
            foreach (var station in loaded) Stocks[station.Key] = station.Value;
        }
        catch (Exception ex)
        {
            sessionPath = ""; Stocks.Clear();
            WarnOnce("load", "BOWL_STOCK_LOAD_FAILED (read-only): " + ex.GetBaseException().Message);
        }
    }
    /// <summary>
    /// Writes all of Stocks to a temp file and then swaps it in. When a file already exists,
    /// File.Replace keeps the old one as ".previous.dat"; if Replace throws IOException or is not
    /// supported, copies give the same result and the temp file is deleted. Returns false after any
    /// failure, warning once per exception type, and callers then undo their in-memory change.
    /// </summary>
    private static bool Save()
    {
        if (string.IsNullOrEmpty(sessionPath)) return false;
        string tmp = sessionPath + ".tmp";
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(sessionPath));
            using (FileStream fs = new FileStream(tmp, FileMode.Create, FileAccess.Write, FileShare.None))
            using (BinaryWriter writer = new BinaryWriter(fs))
            {
                writer.Write(StockMagic); writer.Write(StockFormat); writer.Write(sessionScope);
                writer.Write(Stocks.Count);
                foreach (var station in Stocks)
                {
                    // Keys are always built by Key, so they split into three integers here.
                    string[] parts = station.Key.Split(',');
                    if (parts.Length != 3) throw new InvalidDataException("Bad bowl position");
                    writer.Write(int.Parse(parts[0])); writer.Write(int.Parse(parts[1])); writer.Write(int.Parse(parts[2]));
                    writer.Write(station.Value.Water);
                    writer.Write(station.Value.Items.Count);
                    foreach (var entry in station.Value.Items) { writer.Write(entry.Key); writer.Write(entry.Value); }
                }
                writer.Flush(); fs.Flush();
            }
            // The old file is replaced only after the temp file has been fully written and closed,
            // so a failed write leaves the old file untouched.
            if (File.Exists(sessionPath))
            {
                string previous = sessionPath + ".previous.dat";
                try { File.Replace(tmp, sessionPath, previous); }
                catch (IOException) { File.Copy(sessionPath, previous, true); File.Copy(tmp, sessionPath, true); File.Delete(tmp); }
                catch (PlatformNotSupportedException) { File.Copy(sessionPath, previous, true); File.Copy(tmp, sessionPath, true); File.Delete(tmp); }
            }
            else File.Move(tmp, sessionPath);
            return true;
        }
        catch (Exception ex)
        {
            WarnOnce("save:" + ex.GetType().Name, "BOWL_SAVE_FAILED " + ex.GetBaseException().Message);
            return false;
        }
    }
    /// <summary>
    /// Finds the World's public GetBlock that returns BlockValue, once per world type. The
    /// (Vector3i) overload wins even when it is found after an (int, Vector3i) one; the
    /// two-argument form is kept only when nothing else matched.
    /// </summary>
    private static void BindWorld(World world)
    {
        if (world == null) return;
        Type worldType = world.GetType();
        if (cachedWorldType == worldType) return;
        cachedWorldType = worldType;
        cachedGetBlock = null;
        foreach (var method in worldType.GetMethods(BindingFlags.Public | BindingFlags.Instance))
        {
            if (method.Name != "GetBlock" || method.ReturnType != typeof(BlockValue)) continue;
            var parms = method.GetParameters();
            if (parms.Length == 1 && parms[0].ParameterType == typeof(Vector3i)) cachedGetBlock = method;
            else if (cachedGetBlock == null && parms.Length == 2 && parms[0].ParameterType == typeof(int)
                && parms[1].ParameterType == typeof(Vector3i)) cachedGetBlock = method;
        }
        if (cachedGetBlock == null) WarnOnce("get", "GET_BLOCK_API_NOT_FOUND");
    }
    /// <summary>
    /// Returns false with a default BlockValue when no overload was found, when the call throws, or
    /// when the result is not a BlockValue. The two-argument form gets 0 as its first argument.
    /// </summary>
    private static bool GetBlock(World world, Vector3i pos, out BlockValue block)
    {
        block = new BlockValue(); BindWorld(world);
        if (cachedGetBlock == null) return false;
        try
        {
            object value = cachedGetBlock.GetParameters().Length == 1
                ? cachedGetBlock.Invoke(world, new object[] { pos })
                : cachedGetBlock.Invoke(world, new object[] { 0, pos });
            if (!(value is BlockValue)) return false;
            block = (BlockValue)value; return true;
        }
        catch (Exception ex) { WarnOnce("get-error", "GET_BLOCK_FAILED " + ex.GetBaseException().Message); return false; }
    }
    /// <summary>
    /// Every stock read or change passes through this check, so stock is only touched at a block
    /// whose type matches the requested bowl kind.
    /// </summary>
    private static bool Valid(World world, Vector3i pos, bool water)
    {
        BlockValue value;
        return world != null && GetBlock(world, pos, out value) && ReadNumber(value, "type") == TypeOf(water);
    }
    /// <summary>
    /// Returns -1 when pos is not a bowl of this kind or no session can open, 0 when there is no
    /// stock or the stored station belongs to the other kind, and otherwise the total portions.
    /// </summary>
    public static int Portions(World world, Vector3i pos, bool water)
    {
        if (!Valid(world, pos, water) || !EnsureSession(world)) return -1;
        Station stock;
        if (!Stocks.TryGetValue(Key(pos), out stock) || stock.Water != water) return 0;
        return Total(stock);
    }
    /// <summary>
    /// Count of one item at a bowl: -1 for an item not allowed in this bowl kind or for an invalid
    /// bowl, and 0 when none is stored.
    /// </summary>
    public static int Stored(World world, Vector3i pos, bool water, string item)
    {
        if (!Allowed(water, item)) return -1;
        int total = Portions(world, pos, water);
        if (total < 0) return -1;
        Station stock; int count;
        if (!Stocks.TryGetValue(Key(pos), out stock) || stock.Water != water || !stock.Items.TryGetValue(item, out count)) return 0;
        return count;
    }
    /// <summary>
    /// Compare-and-set for one item's count. It succeeds only when the current count equals
    /// expected and the new total stays within Capacity. It builds a new Station instead of editing
    /// the old one, so the old object can be put back unchanged if Save fails. Example: with stock
    /// {foodRawMeat: 3, foodGrilledMeat: 2}, raw meat, expected 3 and newCount 4, newTotal is 5 - 3
    /// + 4 = 6, which fits.
    /// </summary>
    private static bool ChangeItem(World world, Vector3i pos, bool water, string item, int expected, int newCount)
    {
        if (!Allowed(water, item) || expected < 0 || newCount < 0 || newCount > Capacity
            || !Valid(world, pos, water) || !EnsureSession(world)) return false;
        string key = Key(pos);
        Station oldStock;
        bool existed = Stocks.TryGetValue(key, out oldStock);
        // A position that already holds stock of the other bowl kind is never overwritten.
        if (existed && oldStock.Water != water) return false;
        int oldCount = 0;
        if (existed) oldStock.Items.TryGetValue(item, out oldCount);
        if (oldCount != expected) return false;
        int newTotal = (existed ? Total(oldStock) : 0) - oldCount + newCount;
        if (newTotal > Capacity) return false;
        var replacement = new Station { Water = water };
        if (existed) foreach (var entry in oldStock.Items) replacement.Items[entry.Key] = entry.Value;
        if (newCount == 0) replacement.Items.Remove(item);
        else replacement.Items[item] = newCount;
        // A station with no items left is removed instead of being stored empty.
        if (replacement.Items.Count > 0) Stocks[key] = replacement; else Stocks.Remove(key);
        if (Save()) return true;
        // Restoring the old reference, or removing the new key, puts memory back in line with what
        // is on disk.
        if (existed) Stocks[key] = oldStock; else Stocks.Remove(key);
        return false;
    }
    /// <summary>
    /// Drops a bowl's stock when its block is removed and saves, putting the stock back in memory
    /// if the save fails. It uses the world from GameManager.
    /// </summary>
    public static void Forget(WorldBase ignored, Vector3i pos)
    {
        World world = GameManager.Instance == null ? null : GameManager.Instance.World;
        if (world == null || !EnsureSession(world)) return;
        string key = Key(pos);
        Station old;
        if (!Stocks.TryGetValue(key, out old)) return;
        int oldTotal = Total(old);
        // Removing a bowl that still held portions is logged once per position.
        if (oldTotal > 0)
            WarnOnce("stock-removed:" + key, "BOWL_STOCK_REMOVED_NONEMPTY pos=" + pos + " portions=" + oldTotal + " (block removed; inspect unexpected disappearance)");
        Stocks.Remove(key);
        if (!Save()) Stocks[key] = old;
    }
    /// <summary>
    /// Counts an item across the bag returned by WolfPetK23G1C.PlayerBagForBowls plus the inventory
    /// field read through AccessTools. Unknown items and any exception count as 0.
    /// </summary>
    public static int PlayerCount(EntityPlayerLocal player, string item)
    {
        if (player == null) return 0;
        try
        {
            ItemValue value = ItemClass.GetItem(item, false);
            if (value == null || value.ItemClass == null) return 0;
            int total = 0;
            var bag = WolfPetK23G1C.PlayerBagForBowls(player);
            if (bag != null) total += bag.GetItemCount(value, -1, -1, true);
            FieldInfo invField = AccessTools.Field(typeof(EntityAlive), "inventory");
            var inventory = invField == null ? null : invField.GetValue(player) as Inventory;
            if (inventory != null) total += inventory.GetItemCount(value, false, -1, -1, true);
            return total;
        }
        catch (Exception ex) { WarnOnce("player-count", "PLAYER_ITEM_READ " + ex.GetBaseException().Message); return 0; }
    }
    /// <summary>
    /// Moves up to count portions from the player into the bowl, one at a time, and returns how
    /// many moved. Each step first raises the stored count and then consumes one item from the
    /// player; if that consume fails, the count is lowered back and the loop stops.
    /// </summary>
    public static int Deposit(EntityPlayerLocal player, Vector3i pos, bool water, string item, int count)
    {
        World world = GameManager.Instance == null ? null : GameManager.Instance.World;
        if (player == null || count <= 0 || !Allowed(water, item) || Portions(world, pos, water) < 0) return 0;
        // Portions was just checked to be non-negative. Example: 60 stored, 10 requested and 3
        // carried give attempts = min(min(10, 4), 3) = 3.
        int capacityLeft = Capacity - Portions(world, pos, water);
        int attempts = Math.Min(Math.Min(count, capacityLeft), PlayerCount(player, item));
        int moved = 0;
        for (int i = 0; i < attempts; i++)
        {
            // Re-read on every step, so expected matches what the last ChangeItem saved.
            int expected = Stored(world, pos, water, item);
            // When this first change fails because the count moved, there is no room, or the save
            // failed, the loop stops before anything is taken from the player.
            if (!ChangeItem(world, pos, water, item, expected, expected + 1)) break;
            if (!WolfPetK23G1C.TryConsumeCareItem(player, item))
            {
                if (!ChangeItem(world, pos, water, item, expected + 1, expected))
                    Debug.LogError("[WolfPet K12b] DEPOSIT_ROLLBACK_FAILED at " + pos + " item=" + item);
                break;
            }
            moved++;
        }
        return moved;
    }
    /// <summary>
    /// Moves items from one backpack slot in a single step. The stock is raised first; then the
    /// slot is rewritten with the remainder and read back. If the read-back count or item name
    /// differs, or an exception occurs, the stock change is undone and 0 is returned; otherwise the
    /// amount moved is returned.
    /// </summary>
    public static int DepositFromBagSlot(EntityPlayerLocal player, Vector3i pos, bool water,
        int slotIndex, string expectedItem, int requested)
    {
        World world = GameManager.Instance == null ? null : GameManager.Instance.World;
        if (player == null || world == null || requested <= 0 || !Allowed(water, expectedItem)) return 0;
        int portions = Portions(world, pos, water);
        if (portions < 0 || portions >= Capacity) return 0;
        int capacityLeft = Capacity - portions;
        Bag bag = WolfPetK23G1C.PlayerBagForBowls(player);
        // The slot must still hold expectedItem, so a slot that changed since the caller looked at
        // it moves nothing.
        if (bag == null || bag.ItemGrid == null || slotIndex < 0 || slotIndex >= bag.SlotCount) return 0;
        ItemStack slot = bag.ItemGrid.GetItem(slotIndex);
        if (slot == null || slot.count < 1 || slot.itemValue == null || slot.itemValue.ItemClass == null
            || slot.itemValue.ItemClass.GetItemName() != expectedItem) return 0;
        // Example: a slot of 10, a request of 20 and 60 portions already stored give capacityLeft
        // 4 and amount = min(min(20, 10), 4) = 4, which leaves 6 in the slot.
        int amount = Math.Min(Math.Min(requested, slot.count), capacityLeft);
        int expected = Stored(world, pos, water, expectedItem);
        if (amount <= 0 || expected < 0 || !ChangeItem(world, pos, water, expectedItem, expected, expected + amount)) return 0;
        try
        {
            int remaining = slot.count - amount;
            bag.SetSlot(slotIndex, remaining > 0 ? new ItemStack(slot.itemValue, remaining) : ItemStack.Empty);
            ItemStack verify = bag.ItemGrid.GetItem(slotIndex);
            int actual = verify == null ? 0 : verify.count;
            // An emptied slot passes on a count of 0 alone; otherwise the remaining stack must
            // still be the expected item.
            if (actual == remaining && (remaining == 0 || (verify.itemValue != null
                && verify.itemValue.ItemClass != null && verify.itemValue.ItemClass.GetItemName() == expectedItem)))
                return amount;
            Debug.LogError("[WolfPet K16c] BACKPACK_SLOT_VERIFY_FAILED at " + slotIndex + " item=" + expectedItem
                + " expected=" + remaining + " actual=" + actual);
        }
        catch (Exception ex) { Debug.LogError("[WolfPet K16c] BACKPACK_TRANSFER_FAILED " + ex); }
        // Reached after a failed check or an exception; ChangeItem only succeeds if the count is
        // still expected + amount.
        if (!ChangeItem(world, pos, water, expectedItem, expected + amount, expected))
            Debug.LogError("[WolfPet K16c] BAG_DEPOSIT_ROLLBACK_FAILED at " + pos + " item=" + expectedItem);
        return 0;
    }
    /// <summary>
    /// Moves up to count portions back into the player's bag, one at a time, and returns how many
    /// moved. Each step lowers the stock first and then adds one item to the bag; when AddItem
    /// fails, the stock is raised back and the loop stops.
    /// </summary>
    public static int Withdraw(EntityPlayerLocal player, Vector3i pos, bool water, string item, int count)
    {
        World world = GameManager.Instance == null ? null : GameManager.Instance.World;
        if (player == null || count <= 0 || !Allowed(water, item) || Portions(world, pos, water) < 0) return 0;
        int moved = 0;
        try
        {
            ItemValue value = ItemClass.GetItem(item, false);
            var bag = WolfPetK23G1C.PlayerBagForBowls(player);
            if (value == null || value.ItemClass == null || bag == null) return 0;
            // Portions and Allowed both passed above, so Stored here is 0 or more and attempts is
            // never negative.
            int attempts = Math.Min(count, Stored(world, pos, water, item));
            for (int i = 0; i < attempts; i++)
            {
                int expected = Stored(world, pos, water, item);
                if (expected < 1 || !ChangeItem(world, pos, water, item, expected, expected - 1)) break;
                if (!bag.AddItem(new ItemStack(value, 1)))
                {
                    if (!ChangeItem(world, pos, water, item, expected - 1, expected))
                        Debug.LogError("[WolfPet K12b] WITHDRAW_ROLLBACK_FAILED " + pos + " item=" + item);
                    break;
                }
                moved++;
            }
        }
        catch (Exception ex) { WarnOnce("withdraw:" + item, "WITHDRAW_FAILED " + ex.GetBaseException().Message); }
        return moved;
    }
    public static void Open(EntityPlayerLocal owner, Vector3i pos, bool water)
    {
        WolfPetBowlInventoryPanel.Open(owner, pos, water);
    }
    /// <summary>
    /// Refilling uses the same inventory panel as Open.
    /// </summary>
    public static void Refill(WorldBase ignored, Vector3i pos, EntityPlayerLocal owner, bool water) { Open(owner, pos, water); }

    /// <summary>
    /// Drops a wolf's goal and its search cooldown, so the next Tick may search right away.
    /// </summary>
    public static void Cancel(int id) { Goals.Remove(id); NextCheck.Remove(id); }
    /// <summary>
    /// Decides whether a wolf near its kennel should go to a bowl and records a Goal, which
    /// TickMovement then carries out. Any condition that rules the wolf out also removes the goal
    /// it already had.
    /// </summary>
    public static void Tick(EntityWolfPetK23G1C pet, float now)
    {
        if (pet == null || pet.isEntityRemote || pet.WolfPetDowned || pet.IsDead()
            || (pet.WolfPetCommand == (byte)WolfPetK23G1C.Mode.Stay && !pet.WolfPetHomeLifeEnabled)
            || !pet.WolfPetKennelSet || string.IsNullOrEmpty(pet.WolfPetOwnerKey)
            || (pet.position - pet.WolfPetKennelPos).sqrMagnitude > HomeDistanceSqr)
        { if (pet != null) Goals.Remove(pet.entityId); return; }
        if (WolfPetFamily.IsDefending(pet) || WolfPetOrders.IsRecalling(pet) || WolfPetOrders.HasManualAttack(pet)
            || WolfPetHome.IsHeadingHome(pet.entityId)
            || (pet.GetAttackTarget() != null && !pet.GetAttackTarget().IsDead())) { Goals.Remove(pet.entityId); return; }
        // There is no need when hunger is above 65 and thirst above 60. A wolf with hunger 50 and
        // thirst 80 still searches, for a food bowl.
        if (pet.WolfPetHunger > 65f && pet.WolfPetThirst > 60f) { Goals.Remove(pet.entityId); return; }
        if (Goals.ContainsKey(pet.entityId)) return;
        float next;
        if (NextCheck.TryGetValue(pet.entityId, out next) && now < next) return;
        // The cooldown is set before the search runs, so a search that finds nothing waits 6
        // seconds before trying again.
        NextCheck[pet.entityId] = now + 6f;
        World world = GameManager.Instance == null ? null : GameManager.Instance.World;
        if (world == null) return;
        // Thirst is checked first: a wolf that is both thirsty and hungry looks for water before
        // food.
        bool needsWater = pet.WolfPetThirst <= 60f;
        Vector3i pos;
        if (!FindNearKennel(world, pet, needsWater, out pos))
        {
            // No water bowl nearby: fall back to a food bowl if the wolf is also hungry.
            if (!needsWater || pet.WolfPetHunger > 65f || !FindNearKennel(world, pet, false, out pos)) return;
            needsWater = false;
        }
        // LastProgress starts at now, so the 12-second no-progress timer counts from the goal's
        // creation.
        Goals[pet.entityId] = new Goal { Water = needsWater, Pos = pos, Created = now, LastProgress = now };
    }
    /// <summary>
    /// Scans the 11 by 11 columns around the kennel cell across three layers, 363 cells in all. It
    /// keeps cells whose center lies within 5 blocks of the kennel and that hold at least one
    /// portion of the right kind, and returns the cell nearest the wolf.
    /// </summary>
    private static bool FindNearKennel(World world, EntityWolfPetK23G1C pet, bool water, out Vector3i best)
    {
        best = new Vector3i();
        if (TypeOf(water) < 0) return false;
        Vector3 kennel = pet.WolfPetKennelPos;
        int ox = Mathf.FloorToInt(kennel.x), oy = Mathf.FloorToInt(kennel.y), oz = Mathf.FloorToInt(kennel.z);
        float bestDist = BowlSearchSqr; bool found = false;
        for (int y = oy - 1; y <= oy + 1; y++) for (int x = -5; x <= 5; x++) for (int z = -5; z <= 5; z++)
        {
            Vector3i p = new Vector3i(ox + x, y, oz + z);
            Vector3 center = new Vector3(p.x + 0.5f, p.y + 0.5f, p.z + 0.5f);
            if ((center - kennel).sqrMagnitude > BowlSearchSqr) continue;
            if (!Valid(world, p, water) || Portions(world, p, water) < 1) continue;
            float d = (center - pet.position).sqrMagnitude;
            // The !found clause takes the first hit even when it is more than 5 blocks from the
            // wolf, because bestDist starts at the kennel radius rather than at infinity.
            if (d < bestDist || !found) { bestDist = d; best = p; found = true; }
        }
        return found;
    }
    /// <summary>
    /// Advances a wolf's bowl goal. It returns true while the goal steers the wolf this tick, and
    /// false when there is no goal or the goal was just dropped by a condition or a timeout.
    /// </summary>
    public static bool TickMovement(EntityWolfPetK23G1C pet, float now)
    {
        if (pet == null) return false;
        Goal goal;
        if (!Goals.TryGetValue(pet.entityId, out goal)) return false;
        if (pet.WolfPetDowned || pet.IsDead() || pet.isEntityRemote
            || (pet.WolfPetCommand == (byte)WolfPetK23G1C.Mode.Stay && !pet.WolfPetHomeLifeEnabled)
            || WolfPetFamily.IsDefending(pet) || WolfPetOrders.IsRecalling(pet) || WolfPetOrders.HasManualAttack(pet)
            || WolfPetHome.IsHeadingHome(pet.entityId)
            || (pet.GetAttackTarget() != null && !pet.GetAttackTarget().IsDead()))
        { Goals.Remove(pet.entityId); return false; }
        World world = GameManager.Instance == null ? null : GameManager.Instance.World;
        // The goal is dropped when the bowl is removed or emptied while the wolf is on its way.
        if (world == null || !Valid(world, goal.Pos, goal.Water) || Portions(world, goal.Pos, goal.Water) < 1)
        { Goals.Remove(pet.entityId); return false; }
        Vector3 center = new Vector3(goal.Pos.x + 0.5f, goal.Pos.y + 0.5f, goal.Pos.z + 0.5f);
        Vector3 d = center - pet.position;
        float planar = d.x * d.x + d.z * d.z;
        // Arrival needs a horizontal distance of at most 1.8 blocks and a height difference of at
        // most 2 blocks.
        if (planar > ArrivePlanarSqr || Mathf.Abs(d.y) > 2f)
        {
            // A trip lasting more than 30 seconds is dropped, with a 20-second search cooldown.
            if (now - goal.Created > 30f) { Goals.Remove(pet.entityId); NextCheck[pet.entityId] = now + 20f; return false; }
            float distance = Mathf.Sqrt(planar);
            // Progress counts only when the distance beats the best so far by more than 0.25.
            // After 12 seconds without such progress the goal is dropped, with an 18-second
            // cooldown.
            if (distance + 0.25f < goal.BestDistance) { goal.BestDistance = distance; goal.LastProgress = now; }
            if (now - goal.LastProgress > 12f) { Goals.Remove(pet.entityId); NextCheck[pet.entityId] = now + 18f; return false; }
            // Stand just beside the bowl, on the wolf's side of it.
            Vector3 away = new Vector3(pet.position.x - center.x, 0f, pet.position.z - center.z);
            float awayLength = away.magnitude;
            // Example: a wolf 3 blocks east of the center gives away (3,0,0) and unit (1,0,0), so
            // the stand point is 1.15 east of the center and 0.2 above it. Within 0.1
            // horizontally, +x is used so there is no division by a near-zero length.
            Vector3 stand = center + (awayLength > 0.1f ? away / awayLength : new Vector3(1f, 0f, 0f)) * 1.15f;
            stand.y = center.y + 0.2f;
            if (!WolfPetK23G1C.OrderNativeFollow(pet, stand, false, now)) WolfPetK23G1C.Move(pet, stand, false);
            return true;
        }
        // On the first tick in range the arrival time is recorded and following and running stop.
        // Eating waits 2.25 seconds after that.
        if (goal.Reached <= 0f)
        {
            goal.Reached = now;
            WolfPetK23G1C.ClearNativeFollow(pet);
            pet.MovementRunning = false;
            return true;
        }
        if (now - goal.Reached < 2.25f) return true;
        // The wolf eats only if the stat is still at or below 70. Either way the goal ends and the
        // wolf may search again after 3 seconds.
        if ((goal.Water ? pet.WolfPetThirst : pet.WolfPetHunger) <= 70f) EatOne(world, pet, goal);
        Goals.Remove(pet.entityId);
        NextCheck[pet.entityId] = now + 3f;
        WolfPetK23G1C.ClearNativeFollow(pet);
        return true;
    }
    /// <summary>
    /// Takes one portion of the first stocked item in list order and adds its value to thirst or
    /// hunger, capped at 100. Example: hunger 50 with Raw Meat (35) gives 85, and thirst 80 with
    /// Pure Mineral Water (50) gives 100. If the stock change cannot be saved, the wolf gets
    /// nothing.
    /// </summary>
    private static void EatOne(World world, EntityWolfPetK23G1C pet, Goal goal)
    {
        var choices = goal.Water ? Drinks : Foods;
        foreach (var choice in choices)
        {
            int count = Stored(world, goal.Pos, goal.Water, choice.Key);
            if (count <= 0) continue;
            if (!ChangeItem(world, goal.Pos, goal.Water, choice.Key, count, count - 1)) return;
            float current = goal.Water ? pet.WolfPetThirst : pet.WolfPetHunger;
            float value = Mathf.Min(100f, current + choice.Value);
            if (goal.Water) pet.WolfPetThirst = value; else pet.WolfPetHunger = value;
            return;
        }
    }
}
