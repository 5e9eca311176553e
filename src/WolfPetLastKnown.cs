/*
 * Keeps a per-player, per-world cache of the local player's owned wolf pets and shows fixed map
 * markers for cached wolves that are missing from the loaded entity list. Poll drives it on a
 * timer. Each pass calls BeginSession to pick the scope, copies position, name, downed state and
 * home spot from live owned pets into Cache, reconciles the markers, and writes the binary file at
 * most every four seconds. The public kennel and forget helpers edit the same Cache and save at
 * once. All state is static and shared, so a change of world or scope first flushes the old
 * records, drops every marker and reloads, before anything else reads Cache.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using HarmonyLib;
using UnityEngine;

// WolfPet last-known cache. Player-scoped only. Persists a tiny binary
// record for currently loaded owned wolves. The cache never creates wolves,
// vanilla Waypoints, or reads opaque SaveInformation metadata. Wolf genome GUIDs
// remain birth-time/potential identities only.
public static class WolfPetLastKnown {
    /// <summary>
    /// One cached wolf record. KennelPos counts only while KennelSet is true, and it is reset to
    /// zero whenever the home spot is cleared.
    /// </summary>
    sealed class Known {
        public int Id;
        public Vector3 Position;
        public string Name;
        public bool Downed;
        public bool KennelSet;
        public Vector3 KennelPos;
    }

    /// <summary>
    /// Snapshot handed to CachedAssignedAt callers, so they never hold the live Known objects from
    /// Cache.
    /// </summary>
    public sealed class KennelRecord {
        public int Id;
        public string Name;
        public bool Downed;
    }

    /// <summary>
    /// Header value that Load checks first; a file starting with anything else is rejected as a
    /// whole.
    /// </summary>
    private const int Magic = 0x574C5033; // WLP3
    /// <summary>
    /// Flush always writes this version, which adds the home-spot fields; Load also accepts version
    /// 1 files, which lack them.
    /// </summary>
    private const int Format = 2;
    /// <summary>
    /// Keyed by entityId and holds only records for the current session; BeginSession clears it on
    /// every change.
    /// </summary>
    private static readonly Dictionary<int, Known> Cache = new Dictionary<int, Known>();
    /// <summary>
    /// Ids already passed to Log as unloaded, so each missing wolf is logged once until it is seen
    /// loaded again.
    /// </summary>
    private static readonly HashSet<int> MissingLogged = new HashSet<int>();
    /// <summary>
    /// Warning keys already printed; Warn drops repeats, and BeginSession empties the set so a new
    /// session can warn again.
    /// </summary>
    private static readonly HashSet<string> Warnings = new HashSet<string>();
    private static World activeWorld;
    private static string currentScope = "";
    private static string savePath = "";
    /// <summary>
    /// True while Cache differs from the file; Flush does nothing when it is false and clears it
    /// only after a successful write.
    /// </summary>
    private static bool dirty;
    private static float nextPoll;
    /// <summary>
    /// Earliest Time.time for a timed save in Poll; the forget and home-clearing helpers ignore it
    /// and flush at once.
    /// </summary>
    private static float nextSave;
    /// <summary>
    /// Makes the reflection audit run once per process, on the first Poll that has a save path.
    /// </summary>
    private static bool didApiScan;

    // Deterministic FIXED markers for missing cached wolves. Owner-only,
    // cleared on owner/world/scope changes, never vanilla Waypoints.
    sealed class Ghost { public object Nav; public Vector3 Position; public string Label; }
    /// <summary>
    /// Markers currently registered, keyed by wolf id; each keeps the label and position it was
    /// built from, so reconciling can tell when it is stale.
    /// </summary>
    private static readonly Dictionary<int, Ghost> Ghosts = new Dictionary<int, Ghost>();
    /// <summary>
    /// The manager instance the markers were registered with, needed to unregister them and to
    /// notice when the engine replaces it.
    /// </summary>
    private static object navManager;
    private static MethodInfo ghostRegister, ghostRemove, ghostGetPosition;
    private static Type navClassType;
    private static bool navApiResolved;
    /// <summary>
    /// Returns every cached wolf whose home lies in the block at pos. Each coordinate is floored
    /// before comparing, so a home at (10.7, 5.0, -3.2) matches block (10, 5, -4).
    /// </summary>
    public static List<KennelRecord> CachedAssignedAt(EntityPlayerLocal owner, Vector3i pos) {
        List<KennelRecord> result = new List<KennelRecord>();
        World world = GameManager.Instance == null ? null : GameManager.Instance.World;
        if (owner == null || world == null) return result;
        // Makes sure Cache belongs to this owner and world, so records from another scope are
        // never returned.
        BeginSession(owner, world);
        // An empty path means no scope could be resolved and Cache was cleared, so there is
        // nothing to report.
        if (string.IsNullOrEmpty(savePath)) return result;
        foreach (Known k in Cache.Values) {
            if (!k.KennelSet) continue;
            if (Mathf.FloorToInt(k.KennelPos.x)==pos.x && Mathf.FloorToInt(k.KennelPos.y)==pos.y && Mathf.FloorToInt(k.KennelPos.z)==pos.z)
                result.Add(new KennelRecord { Id=k.Id, Name=k.Name, Downed=k.Downed });
        }
        return result;
    }

    /// <summary>
    /// Clears one pet's stored home and writes the file straight away instead of waiting for the
    /// Poll save timer.
    /// </summary>
    public static void ClearCachedHome(EntityWolfPetK23G1C pet, EntityPlayerLocal owner) {
        if (pet == null || owner == null) return;
        World world = GameManager.Instance == null ? null : GameManager.Instance.World;
        if (world == null) return;
        BeginSession(owner, world);
        Known k;
        // A save happens only when a home was actually set; a missing record or one with no home
        // leaves the file untouched.
        if (Cache.TryGetValue(pet.entityId, out k) && k.KennelSet) { k.KennelSet=false; k.KennelPos=Vector3.zero; dirty=true; Flush(); }
    }

    /// <summary>
    /// Detaches every cached wolf whose home lies in the block at pos, using the same floored match
    /// as CachedAssignedAt. It works on whatever session is active and does not switch scope.
    /// </summary>
    public static void DetachCachedAt(Vector3i pos) {
        if (string.IsNullOrEmpty(savePath)) return;
        foreach (Known k in Cache.Values) {
            if (!k.KennelSet) continue;
            if (Mathf.FloorToInt(k.KennelPos.x)==pos.x && Mathf.FloorToInt(k.KennelPos.y)==pos.y && Mathf.FloorToInt(k.KennelPos.z)==pos.z) {
                k.KennelSet=false; k.KennelPos=Vector3.zero; dirty=true;
            }
        }
        // dirty may also be set by earlier unsaved Poll changes, and those are written in the same
        // flush.
        if (dirty) Flush();
    }

    public static void Report() {
    }

    private static void Log(string s) {
    }
    /// <summary>
    /// Each key prints at most once per session; keys that include an id or exception type let
    /// separate cases still show.
    /// </summary>
    private static void Warn(string key, string s) {
        if (!Warnings.Add(key)) return;
        Debug.LogWarning("[WolfPet K3I] " + s);
    }
    /// <summary>
    /// Returns the first 12 bytes of the SHA-256 of the UTF-8 text as 24 lowercase hex characters,
    /// which stays the same for equal input.
    /// </summary>
    private static string Hash(string s) { using (SHA256 h = SHA256.Create()) { byte[] b = h.ComputeHash(Encoding.UTF8.GetBytes(s)); return BitConverter.ToString(b, 0, 12).Replace("-", "").ToLowerInvariant(); } }

    /// <summary>
    /// Reads a string game preference by reflection through a static GetString that takes the
    /// preference enum. Any failure, including Enum.Parse throwing on an unknown fieldName, yields
    /// an empty string.
    /// </summary>
    private static string Pref(string fieldName) {
        try {
            Assembly asm = typeof(EntityAlive).Assembly;
            Type gp = asm.GetType("GamePrefs");
            Type eg = asm.GetType("EnumGamePrefs");
            if (gp == null || eg == null || !eg.IsEnum) return "";
            object enumValue = Enum.Parse(eg, fieldName, false);
            foreach (MethodInfo m in gp.GetMethods(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static)) {
                if (m.Name != "GetString") continue;
                ParameterInfo[] ps = m.GetParameters();
                if (ps.Length == 1 && ps[0].ParameterType == eg && m.ReturnType == typeof(string))
                    return (string) m.Invoke(null, new object[] { enumValue });
            }
        } catch (Exception) { }
        return "";
    }
    /// <summary>
    /// Builds the scope from the save name, world name and owner key, so each player in each world
    /// gets a separate file; an empty result keeps the disk cache off.
    /// </summary>
    private static string ResolveScope(EntityPlayerLocal player, World world) {
        string owner = WolfPetK23G1C.PlayerKey(player);
        if (string.IsNullOrEmpty(owner) || world == null) return "";
        string gameName = Pref("GameName"), worldName = Pref("GameWorld");
        if (string.IsNullOrEmpty(gameName) || string.IsNullOrEmpty(worldName)) {
            // Without both names, two worlds could map to the same scope, so the cache is turned
            // off instead of shared.
            Warn("scope", "WORLD_SCOPE_UNAVAILABLE GameName=" + !string.IsNullOrEmpty(gameName) + " GameWorld=" + !string.IsNullOrEmpty(worldName) + "; disk cache disabled to prevent cross-world leaks");
            return "";
        }
        return Hash("WolfPet-K3I|" + gameName + "|" + worldName + "|" + owner);
    }

    /// <summary>
    /// Switches all static state to the given player and world. A call with the same world object
    /// and scope returns at once, so every entry point can call it cheaply.
    /// </summary>
    private static void BeginSession(EntityPlayerLocal player, World world) {
        string scope = ResolveScope(player, world);
        if (object.ReferenceEquals(activeWorld, world) && currentScope == scope) return;
        // Flush the old scope first. This deliberately preserves the previous exact
        // record if the world changes again before the save timer expires.
        Flush();
        // The markers belong to the old session, so they are removed while navManager still points
        // at the instance they were registered with.
        ClearGhosts("world_or_owner_changed");
        activeWorld = world;
        currentScope = scope;
        savePath = "";
        Cache.Clear(); MissingLogged.Clear(); Warnings.Clear(); dirty = false;
        // No scope leaves savePath empty, which every other method treats as cache disabled.
        if (string.IsNullOrEmpty(scope)) return;
        try {
            string appData = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
            string dir = Path.Combine(appData, "7DaysToDie", "WolfPet", "Tracking");
            savePath = Path.Combine(dir, "WolfPet_" + scope + ".dat");
            Load();
            Log("WORLD_CACHE_READY scope=" + scope + " records=" + Cache.Count + " file=" + savePath);
        } catch (Exception ex) { savePath = ""; Warn("setup", "CACHE_SETUP_ERROR " + (ex.GetBaseException() == null ? ex.Message : ex.GetBaseException().Message)); }
        nextSave = Time.time + 4f;
    }

    /// <summary>
    /// Rejects NaN, infinity and any coordinate of 100000 or more in magnitude. It is used for live
    /// positions and for records read from disk.
    /// </summary>
    private static bool ValidPosition(Vector3 p) {
        return !float.IsNaN(p.x) && !float.IsNaN(p.y) && !float.IsNaN(p.z) &&
               !float.IsInfinity(p.x) && !float.IsInfinity(p.y) && !float.IsInfinity(p.z) &&
               Mathf.Abs(p.x) < 100000f && Mathf.Abs(p.y) < 100000f && Mathf.Abs(p.z) < 100000f;
    }

    /// <summary>
    /// Reads the file into a temporary dictionary and copies it into Cache only if every record
    /// parsed; one bad record discards the whole file.
    /// </summary>
    private static void Load() {
        if (string.IsNullOrEmpty(savePath) || !File.Exists(savePath)) return;
        try {
            Dictionary<int, Known> loaded = new Dictionary<int, Known>();
            using (FileStream fs = new FileStream(savePath, FileMode.Open, FileAccess.Read, FileShare.Read))
            using (BinaryReader br = new BinaryReader(fs)) {
                if (br.ReadInt32() != Magic) throw new InvalidDataException("Wrong cache magic");
                // Because && binds tighter than ||, the scope string is read only when the version
                // is 1 or 2. A stored scope other than currentScope rejects a file that hashed to
                // the same name.
                int version = br.ReadInt32(); if (version != 1 && version != 2 || br.ReadString() != currentScope) throw new InvalidDataException("Wrong scope or version");
                // Counts outside 0 to 2048 are rejected before any record is read, which bounds
                // the loop on a damaged file.
                int count = br.ReadInt32(); if (count < 0 || count > 2048) throw new InvalidDataException("Invalid count=" + count);
                for (int i = 0; i < count; i++) {
                    Known k = new Known();
                    k.Id = br.ReadInt32();
                    k.Position = new Vector3(br.ReadSingle(), br.ReadSingle(), br.ReadSingle());
                    k.Name = WolfPetK23G1C.CleanWolfName(br.ReadString());
                    k.Downed = br.ReadBoolean();
                    // An invalid home position only clears KennelSet and does not reject the
                    // record.
                    if (version >= 2) { k.KennelSet=br.ReadBoolean(); k.KennelPos=new Vector3(br.ReadSingle(), br.ReadSingle(), br.ReadSingle()); if (k.KennelSet && !ValidPosition(k.KennelPos)) k.KennelSet=false; }
                    if (k.Id <= 0 || !ValidPosition(k.Position)) throw new InvalidDataException("Invalid record #" + i);
                    // If the file holds an id twice, the later record wins.
                    loaded[k.Id] = k;
                }
            }
            foreach (KeyValuePair<int, Known> kv in loaded) Cache[kv.Key] = kv.Value;
            Log("CACHE_LOADED count=" + Cache.Count);
        } catch (Exception ex) { Warn("load", "CACHE_LOAD_FAILED (no records used) " + (ex.GetBaseException() == null ? ex.Message : ex.GetBaseException().Message)); }
    }

    /// <summary>
    /// Writes all of Cache to a temporary file and then swaps it in, so a failed write leaves the
    /// previous file in place.
    /// </summary>
    private static void Flush() {
        if (!dirty || string.IsNullOrEmpty(savePath) || string.IsNullOrEmpty(currentScope)) return;
        string tmp = savePath + ".tmp";
        try {
            Directory.CreateDirectory(Path.GetDirectoryName(savePath));
            using (FileStream fs = new FileStream(tmp, FileMode.Create, FileAccess.Write, FileShare.None))
            using (BinaryWriter bw = new BinaryWriter(fs)) {
                // The order must match Load: magic, format, scope string, count, then the records.
                bw.Write(Magic); bw.Write(Format); bw.Write(currentScope); bw.Write(Cache.Count);
                foreach (Known k in Cache.Values) {
                    bw.Write(k.Id);
                    bw.Write(k.Position.x); bw.Write(k.Position.y); bw.Write(k.Position.z);
                    // A null name is written as empty text.
                    bw.Write(k.Name ?? ""); bw.Write(k.Downed);
                    // The home fields are written even when KennelSet is false, so every record
                    // has the same layout.
                    bw.Write(k.KennelSet); bw.Write(k.KennelPos.x); bw.Write(k.KennelPos.y); bw.Write(k.KennelPos.z);
                }
                bw.Flush(); fs.Flush();
            }
            // File.Replace needs an existing target. If it fails with an IO or platform error, the
            // temp file is copied over and then deleted.
            if (File.Exists(savePath)) {
                try { File.Replace(tmp, savePath, null); }
                catch (IOException) { File.Copy(tmp, savePath, true); File.Delete(tmp); }
                catch (PlatformNotSupportedException) { File.Copy(tmp, savePath, true); File.Delete(tmp); }
            } else File.Move(tmp, savePath);
            // Cleared only here, so a failed save keeps the changes pending for the next attempt.
            dirty = false;
            Log("CACHE_SAVED records=" + Cache.Count);
        } catch (Exception ex) { Warn("save:" + ex.GetType().Name, "CACHE_SAVE_FAILED " + (ex.GetBaseException() == null ? ex.Message : ex.GetBaseException().Message)); }
    }

    /// <summary>
    /// Removes one owned pet's record and marker and saves at once; pets of other owners are
    /// ignored.
    /// </summary>
    public static void Forget(EntityWolfPetK23G1C pet, EntityPlayerLocal player, string why) {
        if (pet == null || player == null || !WolfPetK23G1C.IsOwner(pet, player)) return;
        World world = GameManager.Instance == null ? null : GameManager.Instance.World;
        if (world == null) return;
        BeginSession(player, world);
        if (string.IsNullOrEmpty(savePath)) return;
        // Only a record that existed causes a save; forgetting an uncached pet changes nothing.
        if (Cache.Remove(pet.entityId)) { MissingLogged.Remove(pet.entityId); RemoveGhost(pet.entityId, "unclaim_or_take"); dirty = true; Flush(); Log("CACHE_REMOVED wolf=" + pet.entityId + " reason=" + why); }
    }

    /// <summary>
    /// Main entry point, limited to one pass every 0.8 seconds of game time.
    /// </summary>
    public static void Poll(EntityPlayerLocal player) {
        if (player == null || Time.time < nextPoll) return;
        nextPoll = Time.time + 0.8f;
        World world = GameManager.Instance == null ? null : GameManager.Instance.World;
        if (world == null) return;
        BeginSession(player, world);
        if (string.IsNullOrEmpty(savePath)) return;
        if (!didApiScan) { didApiScan = true; AuditNavApi(); }
        try {
            // Reaches the loaded entities by reflection through a field named Entities and its
            // inner field list. If either is missing, the pass stops with a one-time warning.
            FieldInfo wf = AccessTools.Field(world.GetType(), "Entities");
            object collection = wf == null ? null : wf.GetValue(world);
            FieldInfo lf = collection == null ? null : AccessTools.Field(collection.GetType(), "list");
            System.Collections.IEnumerable entities = lf == null ? null : lf.GetValue(collection) as System.Collections.IEnumerable;
            if (entities == null) { Warn("entities", "ENTITY_LIST_UNAVAILABLE"); return; }
            HashSet<int> loaded = new HashSet<int>();
            foreach (object o in entities) {
                EntityWolfPetK23G1C pet = o as EntityWolfPetK23G1C;
                if (pet == null || pet.IsDead() || !WolfPetK23G1C.IsOwner(pet, player)) continue;
                int id = pet.entityId;
                Vector3 pos = pet.position;
                if (id <= 0 || !ValidPosition(pos)) continue;
                loaded.Add(id);
                Known k;
                // A newly seen owned wolf gets a record and marks the cache dirty before its
                // fields are filled below.
                if (!Cache.TryGetValue(id, out k)) { k = new Known(); k.Id = id; Cache[id] = k; dirty = true; Log("CACHE_NEW_OWNED wolf=" + id); }
                string name = WolfPetK23G1C.CleanWolfName(pet.WolfPetCustomName);
                // An unnamed wolf gets a label from its id, for example "Wolf #42".
                if (string.IsNullOrEmpty(name)) name = "Wolf #" + id;
                bool set=pet.WolfPetKennelSet; Vector3 kp=set?pet.WolfPetKennelPos:Vector3.zero;
                // Small jitter is ignored. The record changes only if the wolf moved more than 0.5
                // units (squared 0.25), its home moved more than 0.1 units, or the name, downed or
                // home flag differ.
                if ((k.Position - pos).sqrMagnitude > 0.25f || k.Name != name || k.Downed != pet.WolfPetDowned || k.KennelSet!=set || (k.KennelPos-kp).sqrMagnitude>0.01f) { k.Position=pos; k.Name=name; k.Downed=pet.WolfPetDowned; k.KennelSet=set; k.KennelPos=kp; dirty=true; }
                MissingLogged.Remove(id);
            }
            // Cached wolves not seen in this pass keep their record and are logged once through
            // MissingLogged.
            foreach (Known k in Cache.Values) {
                if (!loaded.Contains(k.Id) && MissingLogged.Add(k.Id)) Log("LAST_KNOWN_UNLOADED wolf=" + k.Id +
                " name=" + k.Name +
                " pos=" + k.Position.ToString("F1") +
                " (record retained; K3J ghost marker will be requested)");
            }
            // Runs after the loaded set is complete, so only wolves absent from this pass get a
            // marker.
            ReconcileGhosts(loaded, player);
            // Timed save: with changes pending, it writes at most once every four seconds.
            if (dirty && Time.time >= nextSave) { Flush(); nextSave = Time.time + 4f; }
        } catch (Exception ex) { Warn("poll", "CACHE_POLL_ERROR " + (ex.GetBaseException() == null ? ex.Message : ex.GetBaseException().Message)); }
    }

    /// <summary>
    /// Looks up the marker register and unregister methods once and caches them. It returns false
    /// when either is missing, which turns markers off for the rest of the process.
    /// </summary>
    private static bool ResolveGhostApi() {
        if (navApiResolved) return ghostRegister != null && ghostRemove != null;
        navApiResolved = true;
        try {
            Type manager = typeof(EntityAlive).Assembly.GetType("NavObjectManager");
            navClassType = typeof(EntityAlive).Assembly.GetType("NavObject");
            if (manager == null || navClassType == null) throw new InvalidOperationException("NavObjectManager or NavObject missing");
            BindingFlags f=BindingFlags.Public|BindingFlags.NonPublic|BindingFlags.Instance;
            foreach (MethodInfo m in manager.GetMethods(f)) {
                ParameterInfo[] ps=m.GetParameters();
                // Only the overload with exactly these six parameter types is accepted.
                if (m.Name=="RegisterNavObject" && ps.Length==6 && ps[0].ParameterType==typeof(string) && ps[1].ParameterType==typeof(Vector3) && ps[2].ParameterType==typeof(string) && ps[3].ParameterType==typeof(bool) && ps[4].ParameterType==typeof(int) && ps[5].ParameterType==typeof(Entity)) ghostRegister=m;
                if (m.Name=="UnRegisterNavObject" && ps.Length==1 && ps[0].ParameterType==navClassType) ghostRemove=m;
            }
            ghostGetPosition = navClassType.GetMethod("GetPosition", f, null, Type.EmptyTypes, null);
            if (ghostRegister == null || ghostRemove == null) throw new MissingMethodException("RegisterNavObject(Vector3) or UnRegisterNavObject(NavObject)");
            return true;
        } catch (Exception ex) { Warn("ghostapi", "[K3J] GHOST_API_MISSING " + (ex.GetBaseException()==null?ex.Message:ex.GetBaseException().Message)); return false; }
    }

    private static object GetNavManager() {
        if (!ResolveGhostApi()) return null;
        try {
            Type manager=ghostRegister.DeclaringType;
            // Never allocate the singleton before it exists and never
            // construct NavObjectManager directly. Only the marker Register and cleanup
            // wrappers execute while the real instance is alive.
            PropertyInfo hasInstance=manager.GetProperty("HasInstance",BindingFlags.Public|BindingFlags.NonPublic|BindingFlags.Static);
            // When the type has HasInstance and it is false, null is returned without reading
            // Instance.
            if (hasInstance!=null && hasInstance.PropertyType==typeof(bool) && !((bool)hasInstance.GetValue(null,null))) return null;
            PropertyInfo instance=manager.GetProperty("Instance",BindingFlags.Public|BindingFlags.NonPublic|BindingFlags.Static);
            return instance==null?null:instance.GetValue(null,null);
        } catch (Exception ex) { Warn("navmanager", "[K3J] GHOST_MANAGER_ERROR "+(ex.GetBaseException()==null?ex.Message:ex.GetBaseException().Message)); return null; }
    }

    /// <summary>
    /// The entry is dropped from Ghosts first, so a failed unregister leaves no stale entry behind.
    /// </summary>
    private static void RemoveGhost(int id, string reason) {
        Ghost g; if (!Ghosts.TryGetValue(id, out g)) return;
        Ghosts.Remove(id);
        try {
            if (navManager != null && g.Nav != null && ghostRemove != null) ghostRemove.Invoke(navManager, new object[] { g.Nav });
        } catch (Exception ex) { Warn("removeghost:" + id, "[K3J] GHOST_REMOVE_ERROR wolf=" + id + " " + (ex.GetBaseException()==null?ex.Message:ex.GetBaseException().Message)); }
    }
    private static void ClearGhosts(string reason) {
        // The keys are copied because RemoveGhost edits Ghosts during the loop.
        List<int> ids = new List<int>(Ghosts.Keys);
        foreach (int id in ids) RemoveGhost(id, reason);
        navManager = null;
    }
    /// <summary>
    /// Builds the marker text, for example "Rex [DOWNED] [LAST]", or "Wolf #7 [LAST]" for a healthy
    /// unnamed wolf.
    /// </summary>
    private static string GhostLabel(Known k) {
        string label = string.IsNullOrEmpty(k.Name) ? ("Wolf #" + k.Id) : k.Name;
        if (k.Downed) label += " [DOWNED]";
        return label + " [LAST]";
    }
    /// <summary>
    /// Brings the markers in line with Cache. Unloaded cached wolves get one marker each, loaded or
    /// forgotten wolves lose theirs, and changed records are registered again.
    /// </summary>
    private static void ReconcileGhosts(HashSet<int> loaded, EntityPlayerLocal player) {
        if (string.IsNullOrEmpty(savePath) || player == null) return;
        object manager = GetNavManager();
        if (manager == null) return;
        // If the engine's manager changed, the old markers are unregistered from the old instance
        // before navManager is replaced.
        if (navManager != null && !object.ReferenceEquals(navManager, manager)) ClearGhosts("manager_changed");
        navManager = manager;
        // Remove ghosts for loaded/deleted wolves and cap deterministic marker count.
        foreach (int id in new List<int>(Ghosts.Keys))
            if (loaded.Contains(id) || !Cache.ContainsKey(id)) RemoveGhost(id, loaded.Contains(id) ? "live_wolf_reloaded" : "record_removed");
        // The counter moves for every cached record, loaded ones included, so only the first 128
        // records in Cache order are considered.
        int count = 0;
        foreach (Known k in Cache.Values) {
            if (++count > 128) { Warn("maxghosts", "[K3J] GHOST_LIMIT_REACHED (128)"); break; }
            if (loaded.Contains(k.Id)) continue;
            string label=GhostLabel(k);
            Ghost existing;
            if (Ghosts.TryGetValue(k.Id, out existing)) {
                // A marker is kept when its label is unchanged and it moved less than 0.5 units;
                // otherwise it is rebuilt.
                if (existing.Label == label && (existing.Position - k.Position).sqrMagnitude < 0.25f) continue;
                RemoveGhost(k.Id, "cached_data_updated");
            }
            object nav = null;
            try {
                // The marker id is the wolf id plus a fixed offset, so wolf 42 gives 1000000042.
                int navId = 1000000000 + k.Id;
                // The two name strings depend on the downed state, and no entity is passed.
                nav = ghostRegister.Invoke(manager, new object[] { k.Downed ? "wolfpet_downed" : "wolfpet_owned", k.Position, k.Downed ? "ui_game_symbol_wolfpet_map_downed" : "ui_game_symbol_wolfpet_map_healthy", true, navId, null });
                if (nav == null) { Warn("register_null:"+k.Id, "[K3J] GHOST_REGISTER_NULL wolf="+k.Id); continue; }
                // The real registry can return one active NavObject
                // for multiple equal-position markers. Never cache/bind the same NavObject twice.
                int reuseOwner=0;
                // Checks by reference against every stored marker, so a returned object already
                // owned by another wolf is never stored twice.
                foreach (KeyValuePair<int,Ghost> pair in Ghosts) if (object.ReferenceEquals(pair.Value.Nav, nav)) { reuseOwner=pair.Key; break; }
                if (reuseOwner!=0) { Warn("ghostreuse:"+k.Id, "[K3L] GHOST_SHARED_NAV_OBJECT wolf="+k.Id+" reusedBy="+reuseOwner+" ghostNavId="+navId+" (kept first registration only)"); continue; }
                // GetPosition() is the visible NavObject state. LastSetPosition is only the
                // smoothing target and can briefly report the requested world spawn while the
                // visible UI remains on the old floating origin.
                Vector3 effective = k.Position;
                // The engine's visible position is read only to compare it with the saved world
                // position below.
                if (ghostGetPosition != null) effective = (Vector3) ghostGetPosition.Invoke(nav, null);
                Vector3 trackedWorld = k.Position;
                PropertyInfo tracked = navClassType.GetProperty("TrackedPosition", BindingFlags.Public|BindingFlags.NonPublic|BindingFlags.Instance);
                if (tracked != null && tracked.PropertyType == typeof(Vector3)) trackedWorld = (Vector3)tracked.GetValue(nav, null);
                // Local drift means rendering floating-origin coordinates, not lost world position.
                if ((effective - k.Position).sqrMagnitude > 4f) Warn("localpos:"+k.Id, "[K3K] GHOST_ENGINE_LOCAL_POS wolf="+k.Id+" savedWorld="+k.Position.ToString("F1")+" enginePos="+effective.ToString("F1")+" (floating origin is expected; retaining marker)");
                Ghost g=new Ghost(); g.Nav=nav; g.Position=k.Position; g.Label=label; Ghosts[k.Id]=g;
            } catch (Exception ex) {
                // If registration succeeded but a later step threw, the marker is unregistered, so
                // none is left without an entry in Ghosts.
                if (nav != null) { try { ghostRemove.Invoke(manager, new object[] { nav }); } catch (Exception) { } }
                Warn("registerghost:"+k.Id, "[K3J] GHOST_REGISTER_ERROR wolf="+k.Id+" "+ex.GetBaseException());
            }
        }
    }

    // Exact game-binding diagnostics for the marker integration.
    private static void AuditNavApi() {
        // Lists the constructors, methods and fields of the two marker types whose names contain
        // these keywords, up to 14, 45 and 20 per type, and passes each one to Log.
        try {
            Type alive = typeof(EntityAlive);
            Type[] types = new Type[] { alive.Assembly.GetType("NavObjectManager"), alive.Assembly.GetType("NavObject") };
            foreach (Type t in types) {
                if (t == null) { Log("NAVAPI_TYPE_MISSING"); continue; }
                Log("NAVAPI_TYPE " + t.FullName);
                int printed=0; foreach (ConstructorInfo c in t.GetConstructors(BindingFlags.Public|BindingFlags.NonPublic|BindingFlags.Instance)) { if (printed++<14) Log("NAVAPI_CTOR " + c); }
                printed=0;
                foreach (MethodInfo m in t.GetMethods(BindingFlags.Public|BindingFlags.NonPublic|BindingFlags.Instance|BindingFlags.Static|BindingFlags.DeclaredOnly)) {
                    string n=m.Name.ToLowerInvariant();
                    if (n.Contains("nav") || n.Contains("register") || n.Contains("position") || n.Contains("transform") || n.Contains("instance") || n.Contains("track")) { if (printed++<45) Log("NAVAPI_METHOD " + m); }
                }
                printed=0;
                foreach (FieldInfo f in t.GetFields(BindingFlags.Public|BindingFlags.NonPublic|BindingFlags.Instance|BindingFlags.Static|BindingFlags.DeclaredOnly)) {
                    string n=f.Name.ToLowerInvariant();
                    if (n.Contains("inst") || n.Contains("nav") || n.Contains("position") || n.Contains("track") || n.Contains("world")) { if (printed++<20) Log("NAVAPI_FIELD " + f.FieldType.Name + " " + f.Name); }
                }
            }
        } catch (Exception ex) { Warn("api", "NAVAPI_AUDIT_ERROR " + (ex.GetBaseException()==null?ex.Message:ex.GetBaseException().Message)); }
    }
}
