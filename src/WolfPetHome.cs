/*
 * Tracks a home block, either a kennel or a bed, for each tamed wolf. It finds the numeric id of
 * each home block through reflection over the Block registry and caches it, then identifies the
 * block at a stored position by its name or id. Assign searches a small area around the owner and
 * then the wolf, and stores the centre of the first home cell it finds on the pet. Tick checks
 * that assignment again, hands off to WolfPetHomeLife, and while the wolf stays near home adds
 * up rest time that heals it and raises its bond. TryGoTo starts a go-home order and TickGo drives
 * the wolf toward home on each call. Per-wolf timers and targets live in static dictionaries keyed
 * by entity id, so Forget or CancelGo must run whenever an assignment or order ends.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

public static class WolfPetHome
{
    private static MethodInfo getBlock;

    /// <summary>
    /// Finds the registry index of the wolfpetBed block and caches it in wolfBedType. While no id
    /// has been found, the lookup runs at most once every 12 seconds of game time and returns -1 in
    /// between. It first tries each static GetBlockByName overload, then walks the static
    /// Block.list array. The array index of the first entry that is the same object, or whose name
    /// matches ignoring case, becomes the id.
    /// </summary>
    private static int FindBedBlockId()
    {
        // wolfBedType starts at -2 so the first call falls through. Once a non-negative id is
        // cached, it is returned for the rest of the session with no further reflection.
        if (wolfBedType >= 0) return wolfBedType;
        if (Time.time < nextBedLookup) return -1;
        nextBedLookup = Time.time + 12f;
        try
        {
            BindingFlags s = BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic;
            BindingFlags i = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic;
            object block = null;
            foreach (MethodInfo method in typeof(Block).GetMethods(s))
            {
                if (method.Name != "GetBlockByName") continue;
                ParameterInfo[] p = method.GetParameters();
                // Only overloads that take a string alone, or a string plus one more argument, are
                // tried.
                if (p.Length == 0 || p.Length > 2 || p[0].ParameterType != typeof(string)) continue;
                try
                {
                    // For the second argument, a bool gets false, an int gets 0 and any other type
                    // gets null. If an overload throws, the next one is tried.
                    object[] args = p.Length == 1 ? new object[] { "wolfpetBed" } : new object[] { "wolfpetBed", p[1].ParameterType == typeof(bool) ? (object)false : p[1].ParameterType == typeof(int) ? (object)0 : null };
                    block = method.Invoke(null, args);
                    if (block != null) break;
                }
                catch { }
            }
            FieldInfo list = typeof(Block).GetField("list", s);
            Array blocks = list == null ? null : list.GetValue(null) as Array;
            if (blocks != null)
            {
                for (int n = 0; n < blocks.Length; n++)
                {
                    object value = blocks.GetValue(n);
                    if (value == null) continue;
                    // A reference match with the block returned by GetBlockByName means no names
                    // have to be read for that entry.
                    bool match = block != null && object.ReferenceEquals(value, block);
                    if (!match)
                    {
                        string name = null;
                        MethodInfo method = value.GetType().GetMethod("GetBlockName", i, null, Type.EmptyTypes, null);
                        if (method != null)
                        {
                            try { name = method.Invoke(value, null) as string; } catch { }
                        }
                        // If GetBlockName gives nothing, the first non-empty string among these
                        // four members, field before property, serves as the name.
                        if (string.IsNullOrEmpty(name))
                        {
                            string[] names = new string[] { "blockName", "BlockName", "Name", "name" };
                            for (int c = 0; c < names.Length; c++)
                            {
                                string memberName = names[c];
                                FieldInfo field = value.GetType().GetField(memberName, i);
                                PropertyInfo prop = value.GetType().GetProperty(memberName, i);
                                try { name = field != null ? field.GetValue(value) as string : prop != null ? prop.GetValue(value, null) as string : null; } catch { }
                                if (!string.IsNullOrEmpty(name)) break;
                            }
                        }
                        match = string.Equals(name, "wolfpetBed", StringComparison.OrdinalIgnoreCase);
                    }
                    if (match) { wolfBedType = n; return wolfBedType; }
                }
            }
            // This runs only when the list scan found no match. The block's own type member is
            // then used, and a value of 0 or less is rejected, so 0 is never cached through this
            // path.
            if (block != null)
            {
                int value = ReadType(block);
                if (value > 0) { wolfBedType = value; return wolfBedType; }
            }
        }
        catch (Exception) { }
        return -1;
    }

    /// <summary>
    /// Per-wolf time before which Tick skips its rest check. Each check pushes it 8 seconds ahead.
    /// </summary>
    private static readonly Dictionary<int, float> NextCheck = new Dictionary<int, float>();
    /// <summary>
    /// Per-wolf rest seconds carried between checks. The remainder left after each 60-second award
    /// is kept here.
    /// </summary>
    private static readonly Dictionary<int, float> RestSeconds = new Dictionary<int, float>();
    /// <summary>
    /// Per-wolf time before which ValidateNearbyAssignment will not read the world block again.
    /// </summary>
    private static readonly Dictionary<int, float> NextExistence = new Dictionary<int, float>();
    /// <summary>
    /// Clears every per-wolf entry in this class, plus go-home and home-life state. Without it, a
    /// reused entity id would inherit old timers, rest time or a target.
    /// </summary>
    public static void Forget(int id) { NextCheck.Remove(id); RestSeconds.Remove(id); NextExistence.Remove(id); CancelGo(id); WolfPetHomeLife.Cancel(id); }
    /// <summary>
    /// -2 means the id has not been looked up yet. Any index found stays cached for the session.
    /// </summary>
    private static int kennelType = -2, wolfBedType = -2;
    private static float nextBedLookup = 0f;
    private static float nextRegistryScan = 0f;
    /// <summary>
    /// Works the same way as FindBedBlockId, but for the wolfpetKennel block. It also writes a
    /// single warning per session when the block is not found or the lookup throws.
    /// </summary>
    private static int FindKennelBlockId()
    {
        if (kennelType >= 0) return kennelType;
        if (Time.time < nextRegistryScan) return -1;
        nextRegistryScan = Time.time + 12f;
        try
        {
            BindingFlags s = BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic;
            BindingFlags i = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic;
            object block = null;
            foreach (MethodInfo method in typeof(Block).GetMethods(s))
            {
                if (method.Name != "GetBlockByName") continue;
                ParameterInfo[] p = method.GetParameters();
                if (p.Length == 0 || p.Length > 2 || p[0].ParameterType != typeof(string)) continue;
                try
                {
                    object[] args = p.Length == 1 ? new object[] { "wolfpetKennel" } : new object[] { "wolfpetKennel", p[1].ParameterType == typeof(bool) ? (object)false : p[1].ParameterType == typeof(int) ? (object)0 : null };
                    block = method.Invoke(null, args);
                    if (block != null) break;
                }
                catch { }
            }
            FieldInfo list = typeof(Block).GetField("list", s);
            Array blocks = list == null ? null : list.GetValue(null) as Array;
            if (blocks != null)
            {
                for (int n = 0; n < blocks.Length; n++)
                {
                    object value = blocks.GetValue(n);
                    if (value == null) continue;
                    bool match = block != null && object.ReferenceEquals(value, block);
                    if (!match)
                    {
                        string name = null;
                        MethodInfo method = value.GetType().GetMethod("GetBlockName", i, null, Type.EmptyTypes, null);
                        if (method != null)
                        {
                            try { name = method.Invoke(value, null) as string; } catch { }
                        }
                        if (string.IsNullOrEmpty(name))
                        {
                            string[] names = new string[] { "blockName", "BlockName", "Name", "name" };
                            for (int c = 0; c < names.Length; c++)
                            {
                                string memberName = names[c];
                                FieldInfo field = value.GetType().GetField(memberName, i);
                                PropertyInfo prop = value.GetType().GetProperty(memberName, i);
                                try { name = field != null ? field.GetValue(value) as string : prop != null ? prop.GetValue(value, null) as string : null; } catch { }
                                if (!string.IsNullOrEmpty(name)) break;
                            }
                        }
                        match = string.Equals(name, "wolfpetKennel", StringComparison.OrdinalIgnoreCase);
                    }
                    if (match) { kennelType = n; return kennelType; }
                }
            }
            if (block != null)
            {
                int value = ReadType(block);
                if (value > 0) { kennelType = value; return kennelType; }
            }
            // The warning flag limits the log to once per session, while the 12-second retry
            // continues underneath it.
            if (!warning)
            {
                warning = true;
                Debug.LogWarning("[WolfPet K10FIX] KENNEL_BLOCK_NOT_FOUND check mods XML load");
            }
        }
        catch (Exception ex)
        {
            if (!warning)
            {
                warning = true;
                Debug.LogWarning("[WolfPet K10FIX] BLOCK_LOOKUP_WARN " + ex);
            }
        }
        return -1;
    }
    private static bool warning;
    /// <summary>
    /// Prefers a parameterless GetBlockName that returns a string. It then falls back to the first
    /// non-empty value among four name members. Any exception returns null.
    /// </summary>
    private static string ReadName(object block)
    {
        if (block == null) return null;
        BindingFlags f = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic;
        try
        {
            MethodInfo method = block.GetType().GetMethod("GetBlockName", f, null, Type.EmptyTypes, null);
            if (method != null && method.ReturnType == typeof(string))
            {
                string value = method.Invoke(block, null) as string;
                if (!string.IsNullOrEmpty(value)) return value;
            }
            string[] names = new string[] { "blockName", "BlockName", "Name", "name" };
            for (int n = 0; n < names.Length; n++)
            {
                string memberName = names[n];
                FieldInfo field = block.GetType().GetField(memberName, f);
                PropertyInfo prop = block.GetType().GetProperty(memberName, f);
                object value = field != null ? field.GetValue(block) : prop != null ? prop.GetValue(block, null) : null;
                string name = value as string;
                if (!string.IsNullOrEmpty(name)) return name;
            }
        }
        catch (Exception) { }
        return null;
    }

    /// <summary>
    /// Returns the first non-null value among type, Type, blockID and BlockID, converted with
    /// Convert.ToInt32. Members that throw or do not convert are skipped. Returns -1 when nothing
    /// is readable, and a member holding 0 yields 0.
    /// </summary>
    private static int ReadType(object value)
    {
        if (value == null) return -1;
        BindingFlags f = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic;
        string[] names = new string[] { "type", "Type", "blockID", "BlockID" };
        for (int i = 0; i < names.Length; i++)
        {
            string memberName = names[i];
            try
            {
                FieldInfo field = value.GetType().GetField(memberName, f);
                PropertyInfo prop = value.GetType().GetProperty(memberName, f);
                object raw = field != null ? field.GetValue(value) : prop != null ? prop.GetValue(value, null) : null;
                if (raw != null) return Convert.ToInt32(raw);
            }
            catch (Exception) { }
        }
        return -1;
    }

    /// <summary>
    /// Reads the block at pos through the first public GetBlock overload on World. It supports
    /// either a Vector3i argument or an int and a Vector3i, passing 0 as the int. It takes the type
    /// from the returned value, then finds the Block definition to read its name. A true result
    /// means something was read, not that the block is a home. Callers use false to tell "world
    /// could not be queried" apart from "wrong block".
    /// </summary>
    private static bool ReadWorldBlock(World world, Vector3i pos, out int type, out string name)
    {
        type = -1;
        name = null;
        if (world == null) return false;
        try
        {
            object blockValue = null;
            MethodInfo[] methods = world.GetType().GetMethods(BindingFlags.Public | BindingFlags.Instance);
            for (int index = 0; index < methods.Length; index++)
            {
                MethodInfo method = methods[index];
                if (method.Name != "GetBlock") continue;
                ParameterInfo[] p = method.GetParameters();
                try
                {
                    if (p.Length == 1 && p[0].ParameterType == typeof(Vector3i))
                    {
                        blockValue = method.Invoke(world, new object[] { pos });
                        // The loop stops at the first matching overload even if it returned null,
                        // and then the method reports false.
                        break;
                    }
                    if (p.Length == 2 && p[0].ParameterType == typeof(int) && p[1].ParameterType == typeof(Vector3i))
                    {
                        blockValue = method.Invoke(world, new object[] { 0, pos });
                        break;
                    }
                }
                catch (Exception) { }
            }
            if (blockValue == null) return false;
            type = ReadType(blockValue);
            BindingFlags f = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic;
            object inner = null;
            try
            {
                PropertyInfo prop = blockValue.GetType().GetProperty("Block", f);
                FieldInfo field = blockValue.GetType().GetField("Block", f);
                inner = prop != null ? prop.GetValue(blockValue, null) : field != null ? field.GetValue(blockValue) : null;
            }
            catch (Exception) { }
            // With no Block member, the type indexes Block.list. For example, type 57 resolves to
            // Block.list[57], but only when the array has more than 57 entries.
            if (inner == null && type >= 0)
            {
                FieldInfo list = typeof(Block).GetField("list", BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic);
                Array target = list == null ? null : list.GetValue(null) as Array;
                if (target != null && type < target.Length) inner = target.GetValue(type);
            }
            name = ReadName(inner);
            // Succeeds when either a type of 0 or more or a non-empty name was found. A nameless
            // block with a valid type still counts as readable.
            return type >= 0 || !string.IsNullOrEmpty(name);
        }
        catch (Exception ex)
        {
            Debug.LogWarning("[WolfPet K16k4] HOME_BLOCK_READ_WARN " + ex.GetType().Name);
        }
        return false;
    }

    private static bool IsNamedHome(string name)
    {
        return string.Equals(name, "wolfpetKennel", StringComparison.OrdinalIgnoreCase)
            || string.Equals(name, "wolfpetBed", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// A name match decides the result first. Otherwise the block type is compared with the
    /// resolved bed and kennel ids. Both must be greater than 0, so an unresolved id (-1) or a type
    /// of 0 never matches.
    /// </summary>
    private static bool IsRecognizedHome(World world, Vector3i pos, out bool bed)
    {
        bed = false;
        int actual;
        string actualName;
        if (!ReadWorldBlock(world, pos, out actual, out actualName)) return false;
        if (IsNamedHome(actualName))
        {
            bed = string.Equals(actualName, "wolfpetBed", StringComparison.OrdinalIgnoreCase);
            return true;
        }
        int kennel = FindKennelBlockId();
        int bedType = FindBedBlockId();
        // The bed id is tested before the kennel id, so if the two were ever equal the block would
        // be reported as a bed.
        if (actual > 0 && bedType > 0 && actual == bedType) { bed = true; return true; }
        return actual > 0 && kennel > 0 && actual == kennel;
    }
    private static bool IsHomeBlock(World world, Vector3i pos)
    {
        bool bed;
        return IsRecognizedHome(world, pos, out bed);
    }
    /// <summary>
    /// The stored home is a cell centre, for example (10.5, 64.5, -2.5). Flooring it gives back the
    /// block cell (10, 64, -3).
    /// </summary>
    public static bool IsBedHome(EntityWolfPetK23G1C pet)
    {
        if (pet == null || !pet.WolfPetKennelSet) return false;
        World world = GameManager.Instance == null ? null : GameManager.Instance.World;
        Vector3 p = pet.WolfPetKennelPos;
        bool bed;
        return IsRecognizedHome(world, new Vector3i(Mathf.FloorToInt(p.x), Mathf.FloorToInt(p.y), Mathf.FloorToInt(p.z)), out bed) && bed;
    }
    /// <summary>
    /// Reads World.Entities.list through reflection and collects every pet whose floored home
    /// position equals the given cell. Only entities present in that list are seen. On any failure
    /// it logs and returns the list built so far, which is never null.
    /// </summary>
    public static List<EntityWolfPetK23G1C> AssignedLoadedAt(Vector3i position)
    {
        List<EntityWolfPetK23G1C> result = new List<EntityWolfPetK23G1C>();
        try
        {
            World world = GameManager.Instance == null ? null : GameManager.Instance.World;
            if (world == null) return result;
            FieldInfo ef = AccessTools.Field(world.GetType(), "Entities");
            object collection = ef == null ? null : ef.GetValue(world);
            FieldInfo lf = collection == null ? null : AccessTools.Field(collection.GetType(), "list");
            IEnumerable list = lf == null ? null : lf.GetValue(collection) as IEnumerable;
            if (list == null) return result;
            foreach (object item in list)
            {
                EntityWolfPetK23G1C pet = item as EntityWolfPetK23G1C;
                if (pet == null || !pet.WolfPetKennelSet) continue;
                Vector3 p = pet.WolfPetKennelPos;
                if (Mathf.FloorToInt(p.x) == position.x && Mathf.FloorToInt(p.y) == position.y && Mathf.FloorToInt(p.z) == position.z) result.Add(pet);
            }
        }
        catch (Exception ex)
        {
            Debug.LogWarning("[WolfPet K10MOVE] ASSIGNMENT_SCAN_WARN " + ex.GetType().Name);
        }
        return result;
    }
    /// <summary>
    /// For example, two wolves where one has a custom name "Ash" and one has none would give "Ash,
    /// Wolf #1234". The name passes through WolfPetK23G1C.CleanWolfName before use.
    /// </summary>
    public static string AssignedLabels(Vector3i pos)
    {
        List<EntityWolfPetK23G1C> pets = AssignedLoadedAt(pos);
        if (pets.Count == 0) return "No loaded assignment";
        List<string> labels = new List<string>();
        for (int i = 0; i < pets.Count; i++)
        {
            string name = WolfPetK23G1C.CleanWolfName(pets[i].WolfPetCustomName);
            if (string.IsNullOrEmpty(name)) name = "Wolf #" + pets[i].entityId;
            labels.Add(name);
        }
        return string.Join(", ", labels.ToArray());
    }
    /// <summary>
    /// Clears the home flag, position and home-life flag for each listed wolf and calls Forget on
    /// it. It then drops the cached record for that cell held by WolfPetLastKnown.
    /// </summary>
    public static void DetachAt(Vector3i pos)
    {
        List<EntityWolfPetK23G1C> pets = AssignedLoadedAt(pos);
        for (int i = 0; i < pets.Count; i++) { pets[i].WolfPetKennelSet = false; pets[i].WolfPetKennelPos = Vector3.zero; pets[i].WolfPetHomeLifeEnabled = false; Forget(pets[i].entityId); }
        WolfPetLastKnown.DetachCachedAt(pos);
    }
    /// <summary>
    /// Returns true when the assignment is kept and false only when this call cleared it. Wolves
    /// farther than 12 m from home (144 is 12 squared) keep their assignment without any check.
    /// Nearer wolves are probed at most every 8 seconds.
    /// </summary>
    private static bool ValidateNearbyAssignment(EntityWolfPetK23G1C pet, float now)
    {
        if (pet == null || !pet.WolfPetKennelSet) return false;
        if ((pet.position - pet.WolfPetKennelPos).sqrMagnitude > 144f) return true;
        float next; if (NextExistence.TryGetValue(pet.entityId, out next) && now < next) return true;
        NextExistence[pet.entityId] = now + 8f;
        World world = GameManager.Instance == null ? null : GameManager.Instance.World;
        Vector3 w = pet.WolfPetKennelPos;
        Vector3i pos = new Vector3i(Mathf.FloorToInt(w.x), Mathf.FloorToInt(w.y), Mathf.FloorToInt(w.z));
        if (IsHomeBlock(world, pos)) return true;
        int type; string name;
        // A block that is unreadable keeps the assignment and logs a warning. Only a readable
        // block that is not a home clears it.
        if (!ReadWorldBlock(world, pos, out type, out name))
        {
            Debug.LogWarning("[WolfPet K16k4] HOME_PROBE_UNAVAILABLE wolf=" + pet.entityId + " assignment preserved");
            return true;
        }
        pet.WolfPetKennelSet = false; pet.WolfPetKennelPos = Vector3.zero; pet.WolfPetHomeLifeEnabled = false; Forget(pet.entityId);
        return false;
    }
    /// <summary>
    /// Scans y from -2 to 2 and x and z from -5 to 5 around the floored centre. It accepts only
    /// cells whose centre lies within 6 m (36 is 6 squared). It returns the first home in loop
    /// order, lowest y first, which may not be the nearest one. found is the cell centre, so a
    /// block at (10, 64, -3) gives (10.5, 64.5, -2.5).
    /// </summary>
    private static bool FindNearby(World world, Vector3 center, out Vector3 found)
    {
        found = Vector3.zero;
        int ox = Mathf.FloorToInt(center.x), oy = Mathf.FloorToInt(center.y), oz = Mathf.FloorToInt(center.z);
        for (int y = -2; y <= 2; y++)
            for (int x = -5; x <= 5; x++)
                for (int z = -5; z <= 5; z++)
                {
                    Vector3 p = new Vector3(ox + x + 0.5f, oy + y + 0.5f, oz + z + 0.5f);
                    if ((p - center).sqrMagnitude <= 36f && IsHomeBlock(world, new Vector3i(ox + x, oy + y, oz + z)))
                    {
                        found = p;
                        return true;
                    }
                }
        return false;
    }
    public static void RemoveHome(EntityWolfPetK23G1C pet, EntityPlayerLocal owner)
    {
        if (pet == null || owner == null || !WolfPetK23G1C.IsOwner(pet, owner))
        {
            WolfPetCareToast.Show("Remove Home denied: not this wolf's owner.", false);
            return;
        }
        // Ownership is checked before whether a home exists, so a non-owner always gets the denial
        // message.
        if (!pet.WolfPetKennelSet)
        {
            WolfPetCareToast.Show("This wolf has no assigned home.", false);
            return;
        }
        Vector3 previous = pet.WolfPetKennelPos;
        pet.WolfPetKennelSet = false;
        pet.WolfPetKennelPos = Vector3.zero;
        pet.WolfPetHomeLifeEnabled = false;
        Forget(pet.entityId);
        // Clears the wolf's flags and per-wolf state, then its cached home. The home block itself
        // stays in the world.
        WolfPetLastKnown.ClearCachedHome(pet, owner);
        Debug.Log("[WolfPet K16k4] HOME_REMOVED wolf=" + pet.entityId + " previous=" + previous.ToString("F2"));
        WolfPetCareToast.Show("Home removed for this wolf. Bed / Kennel stays placed.", true);
    }
    /// <summary>
    /// A non-owner returns with no message. The owner's area is searched first and the wolf's area
    /// only if that finds nothing. Assign does not enable home life, which Tick needs for resting;
    /// TryGoTo and TickGo set that flag.
    /// </summary>
    public static void Assign(EntityWolfPetK23G1C pet, EntityPlayerLocal owner)
    {
        if (pet == null || owner == null || !WolfPetK23G1C.IsOwner(pet, owner)) return;
        World world = GameManager.Instance == null ? null : GameManager.Instance.World;
        Vector3 found;
        if (world == null || !(FindNearby(world, owner.position, out found) || FindNearby(world, pet.position, out found)))
        {
            WolfPetCareToast.Show("No Wolf Home (Kennel or Bed) within 6m of you or wolf.", false);
            Debug.LogWarning("[WolfPet K10FIX] KENNEL_ASSIGN_FAILED wolf=" + pet.entityId + " ownerPos=" + owner.position + " wolfPos=" + pet.position + " kennelId=" + FindKennelBlockId() + " bedId=" + FindBedBlockId());
            return;
        }
        pet.WolfPetKennelPos = found;
        pet.WolfPetKennelSet = true;
        Debug.Log("[WolfPet K16k4] HOME_ASSIGN_OK wolf=" + pet.entityId + " pos=" + found.ToString("F2") + " bed=" + IsBedHome(pet));
        WolfPetCareToast.Show("Home assigned! Use Stay near your wolf home to rest.", true);
    }
    /// <summary>
    /// ValidateNearbyAssignment and the home-life tick run on every call, before any gate. Resting
    /// needs all of the following: not downed, Stay mode, home life enabled, hunger and thirst at
    /// 30 or more, and within 5 m of home (25 is 5 squared).
    /// </summary>
    public static void Tick(EntityWolfPetK23G1C pet, float dt, float now)
    {
        if (pet == null) return;
        ValidateNearbyAssignment(pet, now);
        WolfPetHomeLife.Tick(pet, now);
        if (pet == null || pet.WolfPetDowned || !pet.WolfPetKennelSet || pet.WolfPetCommand != (int)WolfPetK23G1C.Mode.Stay || !pet.WolfPetHomeLifeEnabled || pet.WolfPetHunger < 30f || pet.WolfPetThirst < 30f) return;
        if ((pet.position - pet.WolfPetKennelPos).sqrMagnitude > 25f) return;
        World world = GameManager.Instance == null ? null : GameManager.Instance.World;
        float next;
        // Rest is checked at most every 8 seconds per wolf, and each check adds exactly 8 seconds
        // whatever dt is.
        if (NextCheck.TryGetValue(pet.entityId, out next) && now < next) return;
        NextCheck[pet.entityId] = now + 8f;
        // If the home block is not found, this check counts no rest. Validation then decides
        // whether the assignment survives.
        if (!IsHomeBlock(world, new Vector3i(Mathf.FloorToInt(pet.WolfPetKennelPos.x), Mathf.FloorToInt(pet.WolfPetKennelPos.y), Mathf.FloorToInt(pet.WolfPetKennelPos.z)))) { ValidateNearbyAssignment(pet, now); return; }
        float rest = 0f; RestSeconds.TryGetValue(pet.entityId, out rest); rest += 8f;
        // Adding 8 seconds per check, the eighth check reaches 64 and earns an award, leaving 4
        // over. Each later award then comes after another 7 checks, once 4 + 56 reaches 60.
        if (rest >= 60f)
        {
            rest -= 60f;
            int max = pet.GetMaxHealth(); int hp = pet.Health;
            if (max > 0 && hp < max)
            {
                WolfPetK23G1C.SyncNativeHealthStat(pet, max, "k24a_kennel_heal");
                // Heals 1% of max health, with a minimum of 1 point, and caps the result at max.
                // For example, max 300 heals 3, and max 40 gives 0.4, which rounds to 0 and is
                // raised to 1.
                pet.Health = Math.Min(max, hp + Math.Max(1, Mathf.RoundToInt(max * 0.01f)));
                WolfPetHealthIntegrity.NoteHeal(pet);
            }
            // Bond grows by 0.5 per award and is capped at 100. It still grows when health is
            // already full.
            float b = pet.WolfPetBond; pet.WolfPetBond = Mathf.Min(100f, b + 0.5f);
        }
        RestSeconds[pet.entityId] = rest;
    }
    /// <summary>
    /// Active go-home targets per wolf. An entry present means IsHeadingHome is true, and CancelGo
    /// removes it.
    /// </summary>
    private static readonly Dictionary<int, Vector3> GoTargets = new Dictionary<int, Vector3>();
    /// <summary>
    /// Per-wolf time stamp that TickGo pushes 10 seconds ahead whenever it has passed.
    /// </summary>
    private static readonly Dictionary<int, float> GoNextLog = new Dictionary<int, float>();

    /// <summary>
    /// The wolf must be within 35 m of its owner to accept Go Home, and within 50 m of its home.
    /// </summary>
    public const float GoHomeOwnerRadius = 35f;
    public const float GoHomeHouseRadius = 50f;
    public static bool IsHomeTooFar(EntityWolfPetK23G1C pet)
    {
        if (pet == null || !pet.WolfPetKennelSet) return false;
        // Compares squared distances, so the limit is 2500 against 50 squared. A wolf with no home
        // is never too far.
        return (pet.position - pet.WolfPetKennelPos).sqrMagnitude > GoHomeHouseRadius * GoHomeHouseRadius;
    }
    /// <summary>
    /// Tests run in the same order as the gates in TryGoTo, so the first failing reason is the one
    /// reported. The final message covers the case where every listed check passes but the home
    /// block check failed.
    /// </summary>
    public static string GoHomeRejection(EntityWolfPetK23G1C pet, EntityPlayerLocal owner)
    {
        if (pet == null || owner == null) return "Wolf unavailable";
        if (pet.WolfPetDowned || pet.IsDead()) return "Wolf cannot Go Home while downed";
        if (!WolfPetK23G1C.IsOwner(pet, owner)) return "This is not your wolf";
        if (WolfPetFamily.IsDefending(pet)) return "Wolf is protecting pups";
        if ((pet.position - owner.position).sqrMagnitude > GoHomeOwnerRadius * GoHomeOwnerRadius) return "Go Home: wolf must be within 35m of you";
        if (!pet.WolfPetKennelSet) return "Assign a Wolf Home first (Wolf Status)";
        if (IsHomeTooFar(pet)) return "Go Home: wolf is over 50m from its home";
        return "Assigned Wolf Home missing or unavailable";
    }
    public static void CancelGo(int id) { GoTargets.Remove(id); GoNextLog.Remove(id); WolfPetHomeLife.Cancel(id); }
    /// <summary>
    /// Ownership, downed, dead and defending failures return false with no toast. Only distance, a
    /// missing assignment or a missing block show a message, and only when notify is true. On
    /// success the wolf is set to Stay with home life enabled, and its stored home cell centre
    /// becomes the target.
    /// </summary>
    public static bool TryGoTo(EntityWolfPetK23G1C pet, EntityPlayerLocal owner, bool notify)
    {
        if (pet == null || owner == null || pet.WolfPetDowned || pet.IsDead() || !WolfPetK23G1C.IsOwner(pet, owner) || WolfPetFamily.IsDefending(pet)) return false;
        if (!pet.WolfPetKennelSet || (pet.position - owner.position).sqrMagnitude > GoHomeOwnerRadius * GoHomeOwnerRadius || IsHomeTooFar(pet))
        {
            if (notify) WolfPetCareToast.Show(GoHomeRejection(pet, owner), false);
            return false;
        }
        World world = GameManager.Instance == null ? null : GameManager.Instance.World;
        Vector3 p = pet.WolfPetKennelPos;
        if (!IsHomeBlock(world, new Vector3i(Mathf.FloorToInt(p.x), Mathf.FloorToInt(p.y), Mathf.FloorToInt(p.z))))
        {
            if (notify) WolfPetCareToast.Show("Assigned Wolf Home is missing. Please assign again.", false);
            return false;
        }
        WolfPetK23G1C.SetMode(pet, WolfPetK23G1C.Mode.Stay);
        pet.WolfPetHomeLifeEnabled = true;
        GoTargets[pet.entityId] = p;
        if (notify) WolfPetCareToast.Show("Go Home: " + (string.IsNullOrEmpty(pet.WolfPetCustomName) ? "Wolf" : pet.WolfPetCustomName), true);
        return true;
    }
    public static void GoTo(EntityWolfPetK23G1C pet, EntityPlayerLocal owner)
    {
        TryGoTo(pet, owner, true);
    }
    /// <summary>
    /// True from a successful TryGoTo until arrival, or until CancelGo or Forget runs.
    /// </summary>
    public static bool IsHeadingHome(int id) { return GoTargets.ContainsKey(id); }
    /// <summary>
    /// Returns false when no target is active or the order was just cancelled. It returns true both
    /// while moving and on the call that arrives. A change of mode away from Stay, going down, or
    /// losing the home all cancel the order.
    /// </summary>
    public static bool TickGo(EntityWolfPetK23G1C pet, EntityPlayer owner, float now)
    {
        if (pet == null) return false;
        Vector3 t;
        if (!GoTargets.TryGetValue(pet.entityId, out t)) return false;
        if (pet.WolfPetDowned || !pet.WolfPetKennelSet || pet.WolfPetCommand != (int)WolfPetK23G1C.Mode.Stay) { CancelGo(pet.entityId); return false; }
        Vector3 d = t - pet.position;
        // Arrival uses horizontal distance within 3 m (9 is 3 squared) plus a vertical gap of at
        // most 3 m. For example, a gap of (2, 1, 2) gives 8 and 1, so the wolf has arrived.
        float h = d.x * d.x + d.z * d.z;
        if (h <= 9f && Mathf.Abs(d.y) <= 3f)
        {
            CancelGo(pet.entityId);
            // CancelGo also cancels home life through WolfPetHomeLife, so Stay and home life
            // are set again afterwards. This lets Tick's rest gate pass once the wolf is home.
            WolfPetK23G1C.SetMode(pet, WolfPetK23G1C.Mode.Stay);
            pet.WolfPetHomeLifeEnabled = true;
            return true;
        }
        // The wolf is ordered to follow toward the target first. Move is used only when that order
        // reports false, and this repeats on every call until arrival or cancellation.
        bool order = WolfPetK23G1C.OrderNativeFollow(pet, t, true, now);
        if (!order) WolfPetK23G1C.Move(pet, t, true);
        float next;
        if (!GoNextLog.TryGetValue(pet.entityId, out next) || now >= next) GoNextLog[pet.entityId] = now + 10f;
        return true;
    }
}
