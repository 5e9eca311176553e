using System; using System.Collections.Generic; using System.Reflection; using System.Text; using UnityEngine; using HarmonyLib;
/// <summary>
/// Every collection below is static, so it is shared by all wolves in the process and keyed by
/// entityId; an entry stays until SetMode, ClearNavigationCaches or ClearRuntimeForUnload removes
/// it, even after the entity is gone.
/// </summary>
public static class WolfPetK23G1C {
    /// <summary>
    /// The numeric values are persisted in WolfPetCommand and packed as wolfpet_command: Follow is
    /// 0, Stay 1, Free 2. Tick maps any stored byte above Free back to Follow and PlaceWolf clamps
    /// to 0..2, so reordering or inserting members changes how saved wolves behave.
    /// </summary>
    public enum Mode { Follow, Stay, Free }
    /// <summary>
    /// IsPet compares entity class names against this, and PlaceWolf resolves it through
    /// EntityClass.FromString to create the wolf, so it must match the registered entity class
    /// exactly.
    /// </summary>
    public const string ClassName = "petWolfK23G1C";
    /// <summary>
    /// TokenInBag and HandlePlaceInput recognize a packed wolf only by this item name.
    /// </summary>
    private const string PackedWolfItem = "wolfpetPackedWolf";
    public static readonly HashSet<int> OwnershipWarning = new HashSet<int>();
    /// <summary>
    /// Runtime mode per wolf. Tick refills a missing entry from the persisted WolfPetCommand byte,
    /// so removing an entry only causes a restore on the next tick.
    /// </summary>
    public static readonly Dictionary<int, Mode> Modes = new Dictionary<int, Mode>();
    /// <summary>
    /// Free-mode roam centre. Tick restores it from WolfPetAnchor when the wolf has one, or else
    /// takes the wolf's current position the first time Free movement runs.
    /// </summary>
    public static readonly Dictionary<int, Vector3> Anchors = new Dictionary<int, Vector3>();
    /// <summary>
    /// Current Free-mode roam target; while none is present a new one is picked once NextTargetTime
    /// has passed.
    /// </summary>
    public static readonly Dictionary<int, Vector3> Targets = new Dictionary<int, Vector3>();
    public static readonly Dictionary<int, float> NextTargetTime = new Dictionary<int, float>();
    /// <summary>
    /// Time of the last accepted Tick pass; calls less than 0.35 s after it are skipped.
    /// </summary>
    public static readonly Dictionary<int, float> LastTick = new Dictionary<int, float>();
    /// <summary>
    /// Time of the last care update; TickCare derives its step from it.
    /// </summary>
    public static readonly Dictionary<int, float> CareLastTick = new Dictionary<int, float>();
    /// <summary>
    /// Start position of the current Free-mode stuck window, paired with LastMovementCheck; the
    /// target is dropped if the wolf covers under 0.5 m in 8.5 s.
    /// </summary>
    public static readonly Dictionary<int, Vector3> LastPosition = new Dictionary<int, Vector3>();
    public static readonly Dictionary<int, float> LastMovementCheck = new Dictionary<int, float>();
    /// <summary>
    /// Follow stuck probe: position and time sampled at most every 5 s by AuditFollowStuck, plus
    /// the time of the last FOLLOW_STUCK warning, which is limited to one per 12 s.
    /// </summary>
    private static readonly Dictionary<int, Vector3> FollowAuditPosition = new Dictionary<int, Vector3>();
    private static readonly Dictionary<int, float> FollowAuditTime = new Dictionary<int, float>();
    private static readonly Dictionary<int, float> FollowAuditLastLog = new Dictionary<int, float>();
    /// <summary>
    /// Sidestep recovery: detour waypoint, its expiry time, the 15 s cooldown before another
    /// detour, and the side (+1 or -1), which flips on each new detour.
    /// </summary>
    private static readonly Dictionary<int, Vector3> RecoveryWaypoint = new Dictionary<int, Vector3>();
    private static readonly Dictionary<int, float> RecoveryUntil = new Dictionary<int, float>();
    private static readonly Dictionary<int, float> RecoveryCooldown = new Dictionary<int, float>();
    private static readonly Dictionary<int, int> RecoveryDirection = new Dictionary<int, int>();
    /// <summary>
    /// Native path bookkeeping for TryNativeFollow: last requested destination, time of the next
    /// routine request, last run flag, message throttle time and the time an asynchronous plan
    /// began.
    /// </summary>
    private static readonly Dictionary<int, Vector3> NavLastDestination = new Dictionary<int, Vector3>();
    private static readonly Dictionary<int, float> NavNextRequest = new Dictionary<int, float>();
    private static readonly Dictionary<int, bool> NavLastRunning = new Dictionary<int, bool>();
    private static readonly Dictionary<int, float> NavLastMessage = new Dictionary<int, float>();
    private static readonly Dictionary<int, float> NavPendingSince = new Dictionary<int, float>();
    /// <summary>
    /// Wolves whose native navigation is switched off after an exception, a 10 s planning timeout
    /// or three stalled repaths. They use legacy Move until SetMode or ClearNavigationCaches
    /// removes them; ClearNativeFollow keeps them.
    /// </summary>
    private static readonly HashSet<int> NavDisabled = new HashSet<int>();
    private static readonly HashSet<int> NavUnsupportedLogged = new HashSet<int>();
    /// <summary>
    /// Set by AuditFollowStuck so the next TryNativeFollow drops the current path and requests a
    /// fresh one regardless of timers.
    /// </summary>
    private static readonly HashSet<int> NavForceRepath = new HashSet<int>();
    /// <summary>
    /// Time and count of stuck-driven repaths; both are reset when the wolf moves at least 0.6 m
    /// within one probe window.
    /// </summary>
    private static readonly Dictionary<int, float> NavStuckLastRepath = new Dictionary<int, float>();
    private static readonly Dictionary<int, int> NavStuckRepathAttempts = new Dictionary<int, int>();
    private static readonly HashSet<int> NavRouteAcquiredLog = new HashSet<int>();
    /// <summary>
    /// Wolves already told that the move helper reflection is missing, so that error is logged once
    /// per wolf.
    /// </summary>
    public static readonly HashSet<int> Warned = new HashSet<int>();
    public static readonly HashSet<int> Bound = new HashSet<int>();
    /// <summary>
    /// Owner position and time of the last sample, and the horizontal speed derived from them, per
    /// wolf.
    /// </summary>
    public static readonly Dictionary<int, Vector3> OwnerSamplePosition = new Dictionary<int, Vector3>();
    public static readonly Dictionary<int, float> OwnerSampleTime = new Dictionary<int, float>();
    public static readonly Dictionary<int, float> OwnerSpeed = new Dictionary<int, float>();
    /// <summary>
    /// Latches for ShouldRun's hysteresis and the last running flag recorded by TraceMovement.
    /// </summary>
    public static readonly Dictionary<int, bool> SprintStates = new Dictionary<int, bool>();
    public static readonly Dictionary<int, bool> CatchupStates = new Dictionary<int, bool>();
    public static readonly Dictionary<int, bool> RunningStates = new Dictionary<int, bool>();
    public static readonly Dictionary<int, float> LastDiagnostic = new Dictionary<int, float>();
    /// <summary>
    /// Private engine members reached through Harmony's AccessTools when the class loads. A member
    /// that doesn't resolve stays null, and the dependent feature then does nothing instead of
    /// throwing: Move checks MoveHelperField and MoveMethod, and CommandId returns null without
    /// CommandIdField.
    /// </summary>
    private static readonly FieldInfo MoveHelperField = AccessTools.Field(typeof(EntityAlive), "moveHelper");
    private static readonly FieldInfo CommandIdField = AccessTools.Field(typeof(EntityActivationCommand), "commandId");
    private static readonly FieldInfo ActivationCommandsField = AccessTools.Field(typeof(Entity), "activationCommands");
    private static readonly FieldInfo ActivationLastFrameField = AccessTools.Field(typeof(Entity), "lastUpdateFrameOfActivationCommands");
    private static readonly FieldInfo ActivationLastPlayerField = AccessTools.Field(typeof(Entity), "lastUpdateActivationCommandsPlayerId");
    private static readonly FieldInfo ActivationLastEnabledField = AccessTools.Field(typeof(Entity), "lastUpdateHadEnabledActivationCommands");
    private static readonly MethodInfo MoveMethod = AccessTools.Method(typeof(EntityMoveHelper), "SetMoveTo", new Type[] { typeof(Vector3), typeof(bool), typeof(float) });
    /// <summary>
    /// Shared pseudo-random source for Free-mode targets and pauses; in this class it is used only
    /// from Tick.
    /// </summary>
    private static readonly System.Random Random = new System.Random();
    /// <summary>
    /// Keys of ID-lookup warnings already logged. HashSet.Add returns false on a repeat, which
    /// suppresses duplicate log lines for the whole process.
    /// </summary>
    private static readonly HashSet<string> KeyDiagnostics = new HashSet<string>();
    /// <summary>
    /// Maps each care command to the items it accepts. UseCare picks the first item the player
    /// carries, in listed order, so the order is the preference order; the heal command accepts
    /// only bandages.
    /// </summary>
    private static readonly Dictionary<string, string[]> CareItems = new Dictionary<string, string[]> {
        { "wolfpet_feed", new string[] { "foodRawMeat", "foodGrilledMeat", "foodBoiledMeat", "foodCharredMeat" } },
        { "wolfpet_water", new string[] { "drinkJarBoiledWater", "drinkJarPureMineralWater" } },
        { "wolfpet_heal", new string[] { "medicalFirstAidBandage" } }
    };
    /// <summary>
    /// Earliest time the same care command may run again, keyed "entityId:command".
    /// </summary>
    private static readonly Dictionary<string, float> CareNextUse = new Dictionary<string, float>();
    private static readonly HashSet<string> CareWarnings = new HashSet<string>();
    /// <summary>
    /// Wolves with a TakeWolf in progress; a second Take for the same wolf returns at once until
    /// the first one's finally block removes the id.
    /// </summary>
    private static readonly HashSet<int> TransferBusy = new HashSet<int>();
    /// <summary>
    /// One placement throttle shared by every player and every packed item, set to now + 1 s on
    /// each attempt.
    /// </summary>
    private static float NextPlaceTime = 0f;
    /// <summary>
    /// Earliest time Tick's health-cap audit may run again for a wolf; attempts are spaced 3 s
    /// apart.
    /// </summary>
    private static readonly Dictionary<int, float> NativeStatNextAudit = new Dictionary<int, float>();


    /// <summary>
    /// Sanitizes a display name. It trims, drops control characters and the four bracket
    /// characters, keeps at most 24 of the remaining characters, then trims again; for example "
    /// &lt;b&gt;Rex&lt;/b&gt; " becomes "bRex/b". Null or empty input gives an empty string, never
    /// null.
    /// </summary>
    public static string CleanWolfName(string value) {
        if (string.IsNullOrEmpty(value)) return "";
        value = value.Trim();
        StringBuilder sb = new StringBuilder();
        foreach (char ch in value) {
            // The cap counts kept characters and is checked before appending, so filtered
            // characters don't use up the 24.
            if (sb.Length >= 24) break;
            if (char.IsControl(ch) || ch == '<' || ch == '>' || ch == '[' || ch == ']') continue;
            sb.Append(ch);
        }
        // The second trim removes spaces exposed next to a dropped bracket or left at the
        // 24-character cut.
        return sb.ToString().Trim();
    }

    /// <summary>
    /// Only the owner reaches the status UI from here; an unowned wolf never passes IsOwner,
    /// because an empty stored owner key cannot equal a non-empty player key.
    /// </summary>
    public static void RequestRename(EntityAlive wolf, EntityPlayerLocal player) {
        var pet = wolf as EntityWolfPetK23G1C;
        if (pet == null || player == null || !IsOwner(wolf, player)) return;
        WolfPetStatusUi.Open(pet, true);
    }

    /// <summary>
    /// Rewrites the stored custom name in its cleaned form; PlaceWolf calls it right after
    /// spawning.
    /// </summary>
    public static void ApplyNativeWolfName(EntityWolfPetK23G1C pet, string reason) {
        if (pet == null) return;
        pet.WolfPetCustomName = CleanWolfName(pet.WolfPetCustomName);
    }
    /// <summary>
    /// Pet identity here rests only on the entity class name, while the other methods cast to
    /// EntityWolfPetK23G1C instead.
    /// </summary>
    public static bool IsPet(EntityAlive wolf) {
        return wolf != null && wolf.EntityClass != null && wolf.EntityClass.entityClassName == ClassName;
    }
    /// <summary>
    /// Searches an object graph by reflection for a stable platform user identifier. An object
    /// whose type name contains PlatformUserIdentifier yields its ToString with a "platform:"
    /// prefix. Otherwise every instance field and non-indexed property is read: members of that
    /// type are searched recursively, and below depth 2, members named like a platform or user id
    /// give either a string longer than 11 characters with an "id:" prefix or another recursive
    /// search. The source argument is only built up during recursion and not otherwise read.
    /// </summary>
    private static string StableIdFromObject(object obj, string source, int depth) {
        // The depth limit stops the search two levels below the starting object, so cyclic
        // references cannot recurse without end.
        if (obj == null || depth > 2) return null;
        Type type = obj.GetType();
        string typeName = type.Name;
        // ToString on a type that doesn't override it returns the type's full name, so that text
        // is rejected as not being an identifier.
        if (typeName.Contains("PlatformUserIdentifier") || type.FullName.Contains("PlatformUserIdentifier")) {
            string text = obj.ToString();
            if (!string.IsNullOrEmpty(text) && text != type.FullName && text != typeName) return "platform:" + text;
        }
        // Reflection does not promise member order, so when several members could yield an id,
        // whichever is met first wins.
        MemberInfo[] members = type.GetMembers(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
        for (int i = 0; i < members.Length; i++) {
            MemberInfo member = members[i];
            try {
                object value = null;
                Type memberType = null;
                if (member is FieldInfo) { FieldInfo f = (FieldInfo)member; memberType = f.FieldType; value = f.GetValue(obj); }
                else if (member is PropertyInfo) { PropertyInfo p = (PropertyInfo)member; if (p.GetIndexParameters().Length != 0) continue; memberType = p.PropertyType; value = p.GetValue(obj, null); }
                else continue;
                // Null values and members that are neither fields nor properties never contribute.
                if (value == null || memberType == null) continue;
                string lowerName = member.Name.ToLowerInvariant();
                if (memberType.Name.Contains("PlatformUserIdentifier") || memberType.FullName.Contains("PlatformUserIdentifier")) {
                    string nested = StableIdFromObject(value, source + "." + member.Name, depth + 1);
                    if (!string.IsNullOrEmpty(nested)) return nested;
                }
                // Strings of 11 characters or fewer are skipped rather than accepted as an id; an
                // exception from any single member is swallowed below so one failing getter
                // doesn't end the search.
                if (depth < 2 && (lowerName.Contains("platform") || lowerName.Contains("primaryid") || lowerName == "userid" || lowerName == "useridentifier")) {
                    if (memberType == typeof(string)) { string s = value as string; if (!string.IsNullOrEmpty(s) && s.Length > 11) return "id:" + s; }
                    else if (!memberType.IsPrimitive && memberType != typeof(string)) { string nested = StableIdFromObject(value, source + "." + member.Name, depth + 1); if (!string.IsNullOrEmpty(nested)) return nested; }
                }
            } catch (Exception) {}
        }
        return null;
    }
    /// <summary>
    /// Resolves the owner key used by every ownership check. Sources are tried in order: reflection
    /// on the player entity; for a non-local player, WolfPetMpFoundation.RemotePlayerKey; for
    /// the local player, the object returned by GameManager's GetPersistentLocalPlayer. When all
    /// fail the result is null, with no entityId fallback, and claiming, ownership and placement
    /// all refuse.
    /// </summary>
    public static string PlayerKey(EntityPlayer player) {
        if (player == null) return null;
        string stable = StableIdFromObject(player, "player", 0); if (!string.IsNullOrEmpty(stable)) return stable;
        if (!(player is EntityPlayerLocal)) { stable = WolfPetMpFoundation.RemotePlayerKey(player); if (!string.IsNullOrEmpty(stable)) return stable; }
        EntityPlayerLocal local = player as EntityPlayerLocal;
        if (local != null) {
            try {
                GameManager gm = GameManager.Instance;
                if (gm != null) {
                    // The getter is looked up by name on every call; if the method doesn't exist
                    // this step is skipped.
                    MethodInfo getter = AccessTools.Method(gm.GetType(), "GetPersistentLocalPlayer", Type.EmptyTypes);
                    if (getter != null) {
                        object persistent = getter.Invoke(gm, null);
                        stable = StableIdFromObject(persistent, "persistentLocalPlayer", 0);
                        if (!string.IsNullOrEmpty(stable)) return stable;
                        // Each distinct diagnostic key ("record", "exception" or a player type
                        // name) logs at most once per process.
                        if (KeyDiagnostics.Add("record")) Debug.LogWarning("[WolfPet K2.3G1C] PersistentLocalPlayer type=" + (persistent == null ? "null" : persistent.GetType().FullName) + " has no resolved platform key");
                    }
                }
            } catch (Exception ex) { if (KeyDiagnostics.Add("exception")) Debug.LogWarning("[WolfPet K2.3G1C] ID lookup exception=" + ex.GetType().Name + " " + ex.Message); }
        }
        if (KeyDiagnostics.Add(player.GetType().FullName)) Debug.LogWarning("[WolfPet K2.3G1C] Owner ID unavailable for " + player.GetType().FullName + ". Claim denied; entityId fallback forbidden.");
        return null;
    }

    /// <summary>
    /// True only when the player yields a non-empty key equal to the wolf's stored key. A null or
    /// non-pet wolf, an unresolved player key or an unowned wolf all give false.
    /// </summary>
    public static bool IsOwner(EntityAlive wolf, EntityPlayer player) {
        EntityWolfPetK23G1C pet = wolf as EntityWolfPetK23G1C;
        string key = PlayerKey(player);
        return pet != null && !string.IsNullOrEmpty(key) && key == pet.WolfPetOwnerKey;
    }

    /// <summary>
    /// Claims an unowned, locally simulated wolf for the local player. Refusals happen in order:
    /// not a pet, remote, or already owned; taming not complete according to
    /// WolfPetWildTaming.CanClaim; no stable key. Only after every check passes does it write:
    /// owner key, stray flag, taming fields, ensured traits, a bond floor, Follow mode and a
    /// dropped interaction menu cache.
    /// </summary>
    public static bool TryClaim(EntityAlive wolf, EntityPlayerLocal player) {
        EntityWolfPetK23G1C pet = wolf as EntityWolfPetK23G1C;
        if (pet == null || pet.isEntityRemote || !string.IsNullOrEmpty(pet.WolfPetOwnerKey)) { Debug.LogWarning("[WolfPet K2.3G1C] CLAIM_DENIED wolfType=" + (wolf == null ? "null" : wolf.GetType().FullName) + " alreadyOwned=" + (pet != null && !string.IsNullOrEmpty(pet.WolfPetOwnerKey))); return false; }
        string key = PlayerKey(player);
        // CanClaim receives the key even when it is null; the null-key refusal comes right after
        // it.
        if (!WolfPetWildTaming.CanClaim(pet, key)) { Debug.LogWarning("[WolfPet K13] CLAIM_DENIED_NOT_TAMED wolf=" + pet.entityId + " progress=" + pet.WolfPetWildTameTreats + "/" + WolfPetWildTaming.TreatsNeeded); return false; }
        if (string.IsNullOrEmpty(key)) { Debug.LogWarning("[WolfPet K2.3G1C] Cannot claim: stable player ID unavailable; no auto-binding. PlayerType=" + (player == null ? "null" : player.GetType().FullName)); return false; }
        // The wolf counts as newly tamed from the wild when it is not a stray; this flag only
        // decides the WILD_TAMED log line.
        bool wasWild = !pet.WolfPetStray;
        WolfPetWildWander.Forget(pet.entityId); pet.WolfPetOwnerKey = key;
        pet.WolfPetStray = false;
        // Claim replaces the wild taming state instead of retaining it.
        pet.WolfPetWildTameTreats = WolfPetWildTaming.TreatsNeeded;
        pet.WolfPetWildTamerKey = ""; pet.WolfPetWildTameCooldown = 0f;
        if (wasWild) Debug.Log("[WolfPet K13] WILD_TAMED wolf=" + pet.entityId + " success=true");
        // Trait systems are run with reason "claim" so the wolf carries complete genetics, sex,
        // size, genome and loyalty data from its first owned tick.
        WolfPetGenetics.Ensure(pet, "claim"); WolfPetSexSize.Ensure(pet, "claim"); WolfPetFamily.EnsureGenome(pet); WolfPetLoyalty.Ensure(pet);
        // Bond floor: a wolf claimed with bond 10 starts owned at 25, while a higher bond is kept.
        if (pet.WolfPetBond < 25f) pet.WolfPetBond = 25f;
        SetMode(pet, Mode.Follow);
        // The engine can serve a once-per-frame cached command list;
        // invalidate the current wolf so the next frame rebuilds it.
        InvalidateActivationCommands(pet, "claim_success");
        return true;
    }
    /// <summary>
    /// Releases an owned wolf to ownerless. It requires the local owner and that the world's entity
    /// for this id is this exact object, which rules out a stale reference. The wolf is put in Free
    /// mode while still owned, other systems forget it, kennel and breeding are turned off, the
    /// roam anchor is pinned where it stands and the attack target is cleared. Ownership and taming
    /// fields are then reset.
    /// </summary>
    public static bool TryUnclaim(EntityWolfPetK23G1C pet, EntityPlayerLocal player) {
        if (pet == null || player == null || pet.isEntityRemote || GameManager.Instance == null || GameManager.Instance.World == null || GameManager.Instance.World.GetEntity(pet.entityId) != pet || !IsOwner(pet, player)) { Debug.LogWarning("[WolfPet K2.5J] UNCLAIM_DENIED wolf=" + (pet == null ? -1 : pet.entityId)); return false; }
        int id = pet.entityId;
        WolfPetWildWander.Forget(pet.entityId);
        SetMode(pet, Mode.Free);
        WolfPetLastKnown.Forget(pet, player, "unclaim");
        WolfPetSurvival.Forget(id);
        WolfPetZombieInfection.Forget(id);
        WolfPetTreat.Forget(id);
        WolfPetLoyalty.Forget(id);
        WolfPetHome.Forget(id);
        WolfPetNativeAnimations.Forget(id);
        pet.WolfPetKennelSet = false;
        pet.WolfPetKennelPos = Vector3.zero;
        pet.WolfPetBreedingEnabled = false;
        pet.WolfPetAnchor = pet.position;
        pet.WolfPetAnchorSet = true;
        pet.SetAttackTarget(null, 0);
        pet.WolfPetOwnerKey = "";
        pet.WolfPetStray = false;
        // Treats go back to 0, while TryClaim sets 4, so a released wolf starts taming over from
        // nothing.
        pet.WolfPetWildTameTreats = 0;
        pet.WolfPetWildTamerKey = "";
        pet.WolfPetWildTameCooldown = 0f;
        InvalidateActivationCommands(pet, "unclaim_success");
        return true;
    }

    /// <summary>
    /// Makes the engine rebuild this wolf's interaction command list by nulling the cached list and
    /// setting the cached frame and player id to -1 and the enabled flag to false. Without the list
    /// field nothing is written; the other three are reset only when they resolved. Failures are
    /// logged, not thrown.
    /// </summary>
    public static void InvalidateActivationCommands(EntityWolfPetK23G1C pet, string reason) {
        if (pet == null) return;
        try {
            if (ActivationCommandsField == null) { Debug.LogWarning("[WolfPet K2.5J] MENU_CACHE_FIELD_MISSING wolf=" + pet.entityId); return; }
            ActivationCommandsField.SetValue(pet, null);
            if (ActivationLastFrameField != null) ActivationLastFrameField.SetValue(pet, -1);
            if (ActivationLastPlayerField != null) ActivationLastPlayerField.SetValue(pet, -1);
            if (ActivationLastEnabledField != null) ActivationLastEnabledField.SetValue(pet, false);
        } catch (Exception ex) {
            Debug.LogWarning("[WolfPet K2.5J] MENU_CACHE_INVALIDATE_FAILED wolf=" + pet.entityId + " reason=" + reason + " error=" + ex.GetType().Name + " " + ex.Message);
        }
    }

    /// <summary>
    /// Reads the private command id by reflection; null when the field didn't resolve or its value
    /// isn't a string.
    /// </summary>
    public static string CommandId(EntityActivationCommand command) {
        return CommandIdField == null ? null : CommandIdField.GetValue(command) as string;
    }

    /// <summary>
    /// Switches a wolf's mode and resets everything tied to its previous movement. Vehicle, bowl,
    /// order and kennel-go states are cancelled first. Then the persisted command byte and anchor
    /// are written, home life is turned off, the roam target and recovery state are cleared, native
    /// navigation is re-enabled with its path dropped, and the run latches reset. The wolf must not
    /// be null. Stay and Free end with a walk order to the wolf's own position, which halts it.
    /// </summary>
    public static void SetMode(EntityAlive wolf, Mode mode) {
        WolfPetVehicle.Forget(wolf);
        WolfPetBowls.Cancel(wolf.entityId);
        WolfPetOrders.Cancel(wolf.entityId);
        WolfPetHome.CancelGo(wolf.entityId);
        var pet = wolf as EntityWolfPetK23G1C; if (pet != null) { pet.WolfPetCommand = (byte)mode; pet.WolfPetHomeLifeEnabled = false; pet.WolfPetAnchor = wolf.position; pet.WolfPetAnchorSet = true; }
        Modes[wolf.entityId] = mode;
        Anchors[wolf.entityId] = wolf.position;
        Targets.Remove(wolf.entityId);
        // Free mode picks its first roam target 0.5 s later rather than on the very next tick.
        NextTargetTime[wolf.entityId] = Time.time + 0.5f;
        // Starts a fresh Free-mode stuck window from the current position and time.
        LastPosition[wolf.entityId] = wolf.position;
        LastMovementCheck[wolf.entityId] = Time.time;
        RecoveryWaypoint.Remove(wolf.entityId);
        RecoveryUntil.Remove(wolf.entityId);
        RecoveryCooldown.Remove(wolf.entityId);
        ClearNativeFollow(wolf);
        // Removing NavDisabled gives native navigation another chance after every mode change.
        NavStuckLastRepath.Remove(wolf.entityId); NavStuckRepathAttempts.Remove(wolf.entityId); NavDisabled.Remove(wolf.entityId); NavUnsupportedLogged.Remove(wolf.entityId);
        // Only OwnerSampleTime is removed, so SampleOwnerSpeed, which needs both position and
        // time, skips one measurement and returns the stored speed once before sampling again.
        SprintStates.Remove(wolf.entityId); CatchupStates.Remove(wolf.entityId); RunningStates.Remove(wolf.entityId); OwnerSampleTime.Remove(wolf.entityId);
        wolf.MovementRunning = false;
        if (mode == Mode.Stay || mode == Mode.Free) Move(wolf, wolf.position, false);
    }

    /// <summary>
    /// Exposes the move helper to the vehicle code; returns null when the wolf is null, the field
    /// is missing or reading throws.
    /// </summary>
    public static object GetMoveHelperForVehicle(EntityAlive wolf) {
        if (wolf == null || MoveHelperField == null) return null;
        try { return MoveHelperField.GetValue(wolf); } catch { return null; }
    }

    /// <summary>
    /// Issues a direct walk or run order through the private SetMoveTo(Vector3, bool, float). Base
    /// speed is 1.15 when running or 0.6 when walking. A wolf of rarity above 0 multiplies it by
    /// its speed gene clamped to 0.8–1.35, and a born pup also by its growth-stage factor; for
    /// example a running rare wolf with gene 1.2 moves at 1.15 × 1.2 = 1.38. The second argument is
    /// always false.
    /// </summary>
    public static void Move(EntityAlive wolf, Vector3 target, bool running) {
        // With the reflection missing, the error is logged once per wolf through Warned and no
        // order is sent.
        if (MoveHelperField == null || MoveMethod == null) { if (Warned.Add(wolf.entityId)) Debug.LogError("[WolfPet K2.3G1C] moveHelper or SetMoveTo(Vector3,bool,float) not available."); return; }
        object helper = MoveHelperField.GetValue(wolf);
        if (helper == null) return;
        wolf.MovementRunning = running;
        float speed = running ? 1.15f : 0.6f;
        var movePet = wolf as EntityWolfPetK23G1C;
        if (movePet != null && (movePet.WolfPetRarity > 0)) speed *= Mathf.Clamp(movePet.WolfPetGeneSpeed, 0.8f, 1.35f);
        if (movePet != null && movePet.WolfPetBornPup) speed *= WolfPetFamily.StageSpeedFactor(movePet);
        MoveMethod.Invoke(helper, new object[] { target, false, speed });
    }

    /// <summary>
    /// Finds the owner among loaded players by computing PlayerKey for each one on every call.
    /// Returns null when the wolf has no owner key or that player isn't in the world.
    /// </summary>
    public static EntityPlayer FindOwner(EntityAlive wolf) {
        EntityWolfPetK23G1C pet = wolf as EntityWolfPetK23G1C;
        if (pet == null || string.IsNullOrEmpty(pet.WolfPetOwnerKey)) return null;
        World world = GameManager.Instance == null ? null : GameManager.Instance.World;
        if (world == null || world.Players == null) return null;
        foreach (EntityPlayer player in world.Players.list) {
            if (player != null && PlayerKey(player) == pet.WolfPetOwnerKey) return player;
        }
        return null;
    }

    /// <summary>
    /// Estimates the owner's horizontal speed from consecutive samples. A gap of 0.08–1.5 s is
    /// measured: 3 m in 0.5 s gives 6 m/s, while anything above 14 m/s is treated as a jump and
    /// read as 0. A gap of 1.5 s or more also gives 0, and a shorter gap keeps the previous speed.
    /// The sample is replaced on every call, so two calls under 0.08 s apart keep the old speed and
    /// restart the window.
    /// </summary>
    public static float SampleOwnerSpeed(EntityAlive wolf, EntityPlayer owner, float now) {
        int id = wolf.entityId;
        float speed;
        if (!OwnerSpeed.TryGetValue(id, out speed)) speed = 0f;
        Vector3 previous;
        float previousTime;
        if (OwnerSamplePosition.TryGetValue(id, out previous) && OwnerSampleTime.TryGetValue(id, out previousTime)) {
            float dt = now - previousTime;
            if (dt > 0.08f && dt < 1.5f) {
                Vector3 delta = owner.position - previous; delta.y = 0f;
                float measured = delta.magnitude / dt;
                speed = measured > 14f ? 0f : measured;
            } else if (dt >= 1.5f) speed = 0f;
        }
        OwnerSamplePosition[id] = owner.position;
        OwnerSampleTime[id] = now;
        OwnerSpeed[id] = speed;
        return speed;
    }

    /// <summary>
    /// Two latched decisions with hysteresis. Sprint turns on at an owner speed of 3.7 and stays on
    /// until the speed drops below 3.0. Catch-up turns on beyond 18 m and stays on until the wolf
    /// is within 7 m. At a speed of 3.3 whichever sprint state is latched continues. The wolf runs
    /// if either latch is on.
    /// </summary>
    public static bool ShouldRun(EntityAlive wolf, float speed, float distance) {
        int id = wolf.entityId;
        bool sprint;
        SprintStates.TryGetValue(id, out sprint);
        // Hysteresis: no run/walk oscillation around one threshold.
        sprint = sprint ? speed >= 3.0f : speed >= 3.7f;
        SprintStates[id] = sprint;

        bool catchup;
        CatchupStates.TryGetValue(id, out catchup);
        catchup = catchup ? distance > 7.0f : distance > 18f;
        CatchupStates[id] = catchup;
        return sprint || catchup;
    }

    /// <summary>
    /// Records the running flag and a timestamp, but only when the flag changed or more than 12 s
    /// passed since the last record.
    /// </summary>
    public static void TraceMovement(EntityAlive wolf, float speed, float distance, bool running, float now) {
        int id = wolf.entityId;
        bool previous;
        float lastLog;
        bool changed = !RunningStates.TryGetValue(id, out previous) || previous != running;
        if (!changed && LastDiagnostic.TryGetValue(id, out lastLog) && now - lastLog <= 12f) return;
        bool sprint, catchup;
        SprintStates.TryGetValue(id, out sprint);
        CatchupStates.TryGetValue(id, out catchup);
        RunningStates[id] = running;
        LastDiagnostic[id] = now;
    }

    /// <summary>
    /// Advances upkeep for one wolf. Ownerless wolves get only trait upkeep and the taming tick.
    /// Owned wolves lose one hunger point per 120 s and one thirst point per 90 s, so full to empty
    /// takes 200 and 150 minutes; then bowls, traits, family, survival and infection tick. Loyalty
    /// and kennel care run only while this exact object is the world's entity for its id.
    /// </summary>
    public static void TickCare(EntityAlive wolf, float now) {
        var pet = wolf as EntityWolfPetK23G1C;
        if (pet == null) return;
        float previous;
        // The first call only records the time, so no meter changes until a second call measures a
        // gap.
        if (!CareLastTick.TryGetValue(wolf.entityId, out previous)) {
            CareLastTick[wolf.entityId] = now;
            return;
        }
        float dt = now - previous;
        // The timestamp moves on before the gap check, so a skipped gap is discarded instead of
        // being applied later.
        CareLastTick[wolf.entityId] = now;
        // A gap of 0 or less, or more than 10 s after a pause or reload, is skipped so the meters
        // don't drop in one large step.
        if (dt <= 0f || dt > 10f) return;
        // A loaded ownerless wolf only gets its wild upkeep and taming tick.
        if (string.IsNullOrEmpty(pet.WolfPetOwnerKey)) { WolfPetGenetics.Ensure(pet, "wild_loaded_tick"); WolfPetSexSize.Ensure(pet, "wild_loaded_tick"); WolfPetFamily.EnsureGenome(pet); WolfPetSexSize.ApplyVisual(pet, now); WolfPetFurTint.Apply(pet, now); WolfPetWildTaming.Tick(pet, dt); return; }
        // Hunger/thirst apply only in the loaded update path.
        // A claimed wolf that despawns freezes its metabolism until it
        // reloads.
        pet.WolfPetHunger = Mathf.Max(0f, pet.WolfPetHunger - dt / 120f);
        // Both meters floor at 0; at full, a 0.35 s tick takes off about 0.003 hunger and 0.004
        // thirst.
        pet.WolfPetThirst = Mathf.Max(0f, pet.WolfPetThirst - dt / 90f);
        WolfPetBowls.Tick(pet, now);
        WolfPetGenetics.Ensure(pet, "loaded_tick");
        WolfPetSexSize.Ensure(pet, "loaded_tick");
        WolfPetFamily.EnsureGenome(pet);
        WolfPetFamily.Tick(pet, dt, now);
        WolfPetSexSize.ApplyVisual(pet, now);
        WolfPetLoyalty.Ensure(pet);
        WolfPetFurTint.Apply(pet, now);
        WolfPetSurvival.Tick(pet, dt);
        WolfPetZombieInfection.Tick(pet, dt);
        // Loyalty and kennel care advance only when this very wolf is
        // resident and valid in the current world.
        World world = GameManager.Instance == null ? null : GameManager.Instance.World;
        if (world == null || world.GetEntity(pet.entityId) != pet) return;
        WolfPetLoyalty.Tick(pet, dt);
        if (!string.IsNullOrEmpty(pet.WolfPetOwnerKey)) WolfPetHome.Tick(pet, dt, now);
    }

    // Defensive backup for old saves or future edits: never let native
    // auto-heal restore a wolf to 1000 maximum HP. The fixed value is
    // also packed by TakeWolf.
    private static int NativeWolfMaxHealth(EntityAlive wolf) {
        // Reads the engine's max health, through the pet's own accessor when it is a pet. Values
        // outside 1..100000 and read failures both give 0, which callers treat as unknown.
        if (wolf == null) return 0;
        try {
            var pet = wolf as EntityWolfPetK23G1C;
            int value = pet == null ? wolf.GetMaxHealth() : pet.WolfPetGetNativeMaxHealth();
            return value > 0 && value <= 100000 ? value : 0;
        } catch (Exception ex) { Debug.LogWarning("[WolfPet K2.5G] NATIVE_MAX_READ_FAILED wolf=" + wolf.entityId + " " + ex.GetType().Name + " " + ex.Message); return 0; }
    }
    /// <summary>
    /// A positive stored fixed max always wins. Otherwise the first valid native value is latched
    /// into WolfPetFixedMaxHealth, so later native changes no longer move the cap. Returns 0 when
    /// neither value is known.
    /// </summary>
    private static int WolfMaxHealth(EntityAlive wolf) {
        var pet = wolf as EntityWolfPetK23G1C;
        if (pet != null && pet.WolfPetFixedMaxHealth > 0) return pet.WolfPetFixedMaxHealth;
        int native = NativeWolfMaxHealth(wolf);
        if (pet != null && native > 0) pet.WolfPetFixedMaxHealth = native;
        return native;
    }

    // Legacy saves may contain fixedMax=0 before mode sync repairs
    // an in-world wolf. Packing both metadata and carried state must use the
    // same positive cap or a fresh wolf with 750/1000 HP is falsely judged to
    // be corrupt on placement.
    public static int ResolveFixedMaxForSave(EntityWolfPetK23G1C wolf) {
        // Uses WolfMaxHealth, so a legacy wolf with a fixed max of 0 gets the current native value
        // latched as a side effect, and the metadata and the carried state then share one positive
        // cap.
        if (wolf == null) return 0;
        return WolfMaxHealth(wolf);
    }

    /// <summary>
    /// Moves the engine health stat's effective maximum to desired by shifting BaseMax by the gap.
    /// With ModifiedMax 1000 and BaseMax 1000, desired 750 sets BaseMax to 750; with modifiers
    /// adding 50, ModifiedMax 1050 over BaseMax 1000 sets BaseMax to 700. It returns true only if
    /// ModifiedMax then lies within 0.25 of desired, so modifiers that don't simply add show up as
    /// false. Current health is never written here.
    /// </summary>
    public static bool SyncNativeHealthStat(EntityWolfPetK23G1C pet, int desired, string reason) {
        // Desired values outside 1..100000 are refused before touching the stat.
        if (pet == null || desired <= 0 || desired > 100000) return false;
        try {
            EntityStats stats = pet.Stats;
            if (stats == null || stats.Health == null) { Debug.LogWarning("[WolfPet K2.5M] STAT_NOT_READY wolf=" + pet.entityId + " reason=" + reason); return false; }
            Stat s = stats.Health;
            float modified = s.ModifiedMax, baseMax = s.BaseMax;
            if (float.IsNaN(modified) || float.IsInfinity(modified) || float.IsNaN(baseMax) || float.IsInfinity(baseMax)) { Debug.LogError("[WolfPet K2.5M] STAT_INVALID_FLOAT wolf=" + pet.entityId + " reason=" + reason); return false; }
            // A gap of 0.25 or less counts as already synced and BaseMax is left unchanged.
            if (Mathf.Abs(modified - desired) > 0.25f) {
                float normalizedBase = baseMax + (desired - modified);
                // A base that would fall outside 1..100000, for example desired 100 while
                // modifiers add 150, is refused without writing.
                if (normalizedBase < 1f || normalizedBase > 100000f) { Debug.LogError("[WolfPet K2.5M] STAT_BASE_OUT_OF_RANGE wolf=" + pet.entityId + " desired=" + desired + " calculatedBase=" + normalizedBase); return false; }
                s.BaseMax = normalizedBase;
            }
            return Mathf.Abs(s.ModifiedMax - desired) <= 0.25f;
        } catch (Exception ex) { Debug.LogError("[WolfPet K2.5M] NATIVE_STAT_SYNC_FAILED wolf=" + pet.entityId + " reason=" + reason + " " + ex.GetType().Name + " " + ex.Message); return false; }
    }
    /// <summary>
    /// Sets the fixed cap. A desired value in 1..100000 is stored and pushed into the native stat;
    /// PlaceWolf then checks the result through WolfMaxHealth and its own sync. Any other value
    /// falls back to the native base max when that is valid, and otherwise only logs a warning.
    /// PlaceWolf passes 0 for legacy items to use the fallback.
    /// </summary>
    private static void TryRestoreMaxHealth(EntityAlive wolf, int desired) {
        var pet = wolf as EntityWolfPetK23G1C;
        if (pet == null) return;
        int baseNative = NativeWolfMaxHealth(wolf);
        if (desired > 0 && desired <= 100000) { pet.WolfPetFixedMaxHealth = desired; SyncNativeHealthStat(pet, desired, "restore"); return; }
        if (baseNative > 0) pet.WolfPetFixedMaxHealth = baseNative;
        else Debug.LogWarning("[WolfPet K2.4H7] HEALTH_MAX_UNRESOLVED wolf=" + wolf.entityId);
    }

    /// <summary>
    /// Opens the status panel for any pet without an ownership check, passing false where
    /// RequestRename passes true.
    /// </summary>
    public static void ShowStatus(EntityAlive wolf) {
        var pet = wolf as EntityWolfPetK23G1C;
        if (pet == null) return;
        string name = string.IsNullOrEmpty(pet.WolfPetCustomName) ? "Companion" : pet.WolfPetCustomName;
        string status = "Wolf " + name +
            " | Health " + (pet.WolfPetDowned ? 0 : wolf.Health) + "/" + WolfMaxHealth(wolf) + (pet.WolfPetDowned ? " | DOWNED - HEAL REQUIRED" : "") + " | Hunger " + Mathf.RoundToInt(pet.WolfPetHunger) + "% | Thirst " + Mathf.RoundToInt(pet.WolfPetThirst) + "%";
        WolfPetStatusUi.Open(pet, false);
    }

    /// <summary>
    /// Finds the player's backpack by reflection. It walks from the runtime type up through base
    /// types and, at each level, returns the first field and then the first non-indexed property
    /// whose type is Bag. The first match ends the search even if its value is null, and a member
    /// that throws is skipped.
    /// </summary>
    private static Bag GetPlayerBag(EntityPlayerLocal player) {
        Type type = player.GetType();
        while (type != null) {
            foreach (FieldInfo field in type.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly)) {
                if (typeof(Bag).IsAssignableFrom(field.FieldType)) { try { return field.GetValue(player) as Bag; } catch { continue; } }
            }
            foreach (PropertyInfo prop in type.GetProperties(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly)) {
                if (typeof(Bag).IsAssignableFrom(prop.PropertyType) && prop.GetIndexParameters().Length == 0) { try { return prop.GetValue(player, null) as Bag; } catch { continue; } }
            }
            type = type.BaseType;
        }
        return null;
    }

    /// <summary>
    /// Removes one unit of itemName and proves it by counting again. The bag is tried first and the
    /// belt only when the bag holds none. The count must drop by exactly one, for example 5 to 4;
    /// any other result is logged as uncertain and returns false without trying the belt.
    /// Unregistered items, missing containers and exceptions also give false.
    /// </summary>
    private static bool ConsumeExactlyOne(EntityPlayerLocal player, string itemName) {
        if (player == null) return false;
        ItemValue item;
        try { item = ItemClass.GetItem(itemName); } catch (Exception ex) { Debug.LogWarning("[WolfPet K2.4D] Missing item " + itemName + ": " + ex.Message); return false; }
        if (item == null || item.ItemClass == null) { Debug.LogWarning("[WolfPet K2.4D] Item not registered: " + itemName); return false; }
        Inventory belt = null;
        // The inventory field is looked up on every call; if the lookup fails, belt stays null and
        // only the bag is used.
        try { FieldInfo inventoryField = AccessTools.Field(typeof(EntityAlive), "inventory"); if (inventoryField != null) belt = inventoryField.GetValue(player) as Inventory; } catch (Exception) { }
        Bag bag = GetPlayerBag(player);
        try {
            if (bag != null) {
                int before = bag.GetItemCount(item, -1, -1, true);
                if (before > 0) { bag.DecItem(item, 1, true); int after = bag.GetItemCount(item, -1, -1, true); if (after == before - 1) return true; Debug.LogError("[WolfPet K2.4D] INVENTORY_TRANSACTION_UNCERTAIN bag " + itemName + " before=" + before + " after=" + after); return false; }
            }
            if (belt != null) {
                int before = belt.GetItemCount(item, false, -1, -1, true);
                if (before > 0) { belt.DecItem(item, 1, true); int after = belt.GetItemCount(item, false, -1, -1, true); if (after == before - 1) return true; Debug.LogError("[WolfPet K2.4D] INVENTORY_TRANSACTION_UNCERTAIN belt " + itemName + " before=" + before + " after=" + after); return false; }
            }
        } catch (Exception ex) { Debug.LogError("[WolfPet K2.4D] INVENTORY_EXCEPTION " + ex); return false; }
        return false;
    }

    /// <summary>
    /// Locates the packed-wolf stack carrying this exact transfer token and returns its slot. Only
    /// a stack of exactly one packed item counts, so each token maps to a single slot from one
    /// Take.
    /// </summary>
    private static bool TokenInBag(Bag bag, string token, out int index) {
        index = -1;
        if (bag == null || bag.ItemGrid == null) return false;
        for (int i = 0; i < bag.SlotCount; i++) {
            ItemStack stack = bag.ItemGrid.GetItem(i);
            if (stack == null || stack.count != 1 || stack.itemValue == null || stack.itemValue.ItemClass == null || stack.itemValue.ItemClass.GetItemName() != PackedWolfItem) continue;
            string stackToken; if (stack.itemValue.TryGetMetadata("wolfpet_transfer_token", out stackToken) && stackToken == token) { index = i; return true; }
        }
        return false;
    }

    // Enum name varies between game builds. It is resolved by name
    // once per takeover, never per frame.
    public static EnumRemoveEntityReason SafeRemovalReasonForInfection() { return SafeRemovalReason(); }
    /// <summary>
    /// Picks an entity removal reason by name: the first of Despawned, Despawn, Removed, Remove and
    /// Unload found in the enum, ignoring case. If none exists it throws InvalidOperationException
    /// listing the enum's names, which TakeWolf triggers before the bag is changed.
    /// </summary>
    private static EnumRemoveEntityReason SafeRemovalReason() {
        string[] names = Enum.GetNames(typeof(EnumRemoveEntityReason));
        string[] preferred = new string[] { "Despawned", "Despawn", "Removed", "Remove", "Unload" };
        foreach (string wanted in preferred) {
            foreach (string name in names) {
                if (string.Equals(name, wanted, StringComparison.OrdinalIgnoreCase))
                    return (EnumRemoveEntityReason)Enum.Parse(typeof(EnumRemoveEntityReason), name);
            }
        }
        throw new InvalidOperationException("No safe entity removal reason: " + string.Join(",", names));
    }

    /// <summary>
    /// Packs an owned, healthy, locally simulated wolf into one inventory item. Everything that can
    /// fail is settled first: world residency, bag, item registration, health cap sync, health
    /// range, bag space and the removal reason. Then the item is added, found again by its token
    /// and read back to confirm the stored hp and max; only then is the wolf removed and its
    /// runtime state cleared. Every failure after the add deletes that item again.
    /// </summary>
    public static void TakeWolf(EntityAlive wolf, EntityPlayerLocal player) {
        var pet = wolf as EntityWolfPetK23G1C;
        if (pet == null || player == null || !IsOwner(wolf, player) || wolf.isEntityRemote) return;
        // A downed wolf must be healed first; it is refused here with a toast.
        if (pet.WolfPetDowned) { WolfPetCareToast.Show("Wolf is downed - heal before Take", false); return; }
        // Add returns false when a Take for this wolf is already running, and this return sits
        // before the try, so the finally of the running call is the only one that removes the id.
        if (!TransferBusy.Add(wolf.entityId)) return;
        try {
            World world = GameManager.Instance == null ? null : GameManager.Instance.World;
            Bag bag = GetPlayerBag(player);
            if (world == null || world.GetEntity(wolf.entityId) != wolf || bag == null) { Debug.LogWarning("[WolfPet K2.4F1] TAKE_DENIED missing world/bag or wolf not active"); return; }
            ItemValue packed = ItemClass.GetItem(PackedWolfItem);
            if (packed == null || packed.ItemClass == null) { Debug.LogError("[WolfPet K2.4F1] TAKE_DENIED packed item not registered"); return; }
            // A fresh GUID in "N" format (32 hex digits, no dashes) marks this one packed item;
            // PlaceWolf later requires the held item to carry the same token.
            string token = Guid.NewGuid().ToString("N");
            packed.SetMetadata("wolfpet_transfer_token", token);
            packed.SetMetadata("wolfpet_owner", pet.WolfPetOwnerKey);
            int sourceMax = WolfMaxHealth(wolf);
            // The native stat must already show the fixed cap before packing, so the packed max
            // matches what the engine reports; otherwise Take aborts with the wolf untouched.
            if (sourceMax <= 0 || !SyncNativeHealthStat(pet, sourceMax, "take_before_pack")) { Debug.LogError("[WolfPet K2.5N] TAKE_ABORT_STAT_UNAVAILABLE wolf=" + wolf.entityId); return; }
            int sourceHp = wolf.Health;
            // Health must lie in 1..max; 800 against a max of 750 aborts and keeps the wolf.
            if (sourceHp <= 0 || sourceHp > sourceMax) { Debug.LogError("[WolfPet K2.5N] TAKE_ABORT_HP_INCONSISTENT wolf=" + wolf.entityId + " current=" + sourceHp + " max=" + sourceMax + " – wolf preserved"); return; }
            packed.SetMetadata("wolfpet_hp", sourceHp);
            if (sourceMax > 0) {
                packed.SetMetadata("wolfpet_max_hp", sourceMax);
                // The max is stored as a number, a verified flag, a text copy and schema 2.
                // PlaceWolf cross-checks number against text and trusts the max only with the flag
                // or a schema of 2 or more.
                packed.SetMetadata("wolfpet_max_hp_verified", 1);
                packed.SetMetadata("wolfpet_max_hp_text", sourceMax.ToString()); // independent copy
                packed.SetMetadata("wolfpet_pack_schema", 2);
            } else Debug.LogWarning("[WolfPet K2.5L] PACK_MAX_UNKNOWN wolf=" + wolf.entityId);
            packed.SetMetadata("wolfpet_hunger", pet.WolfPetHunger);
            packed.SetMetadata("wolfpet_thirst", pet.WolfPetThirst);
            packed.SetMetadata("wolfpet_infection", pet.WolfPetInfection);
            packed.SetMetadata("wolfpet_bond", pet.WolfPetBond);
            packed.SetMetadata("wolfpet_rarity", (int)pet.WolfPetRarity);
            packed.SetMetadata("wolfpet_fur", (int)pet.WolfPetFur);
            packed.SetMetadata("wolfpet_sex", (int)pet.WolfPetSex);
            packed.SetMetadata("wolfpet_born_pup", pet.WolfPetBornPup ? 1 : 0);
            packed.SetMetadata("wolfpet_age", pet.WolfPetAgeSeconds);
            packed.SetMetadata("wolfpet_breeding_cooldown", pet.WolfPetBreedingCooldown);
            packed.SetMetadata("wolfpet_gestation", pet.WolfPetGestationSeconds);
            packed.SetMetadata("wolfpet_sire_rarity", (int)pet.WolfPetSireRarity);
            packed.SetMetadata("wolfpet_sire_fur", (int)pet.WolfPetSireFur);
            packed.SetMetadata("wolfpet_sire_speed", pet.WolfPetSireSpeed);
            packed.SetMetadata("wolfpet_sire_damage", pet.WolfPetSireDamage);
            packed.SetMetadata("wolfpet_sire_attack", pet.WolfPetSireAttack);
            packed.SetMetadata("wolfpet_sire_health", pet.WolfPetSireHealth);
            // Null genome ids and names are packed as empty strings.
            packed.SetMetadata("wolfpet_genome_id", pet.WolfPetGenomeId ?? "");
            packed.SetMetadata("wolfpet_mother_id", pet.WolfPetMotherGenomeId ?? "");
            packed.SetMetadata("wolfpet_father_id", pet.WolfPetFatherGenomeId ?? "");
            packed.SetMetadata("wolfpet_sire_id", pet.WolfPetSireGenomeId ?? "");
            packed.SetMetadata("wolfpet_mother_name", pet.WolfPetMotherName ?? "");
            packed.SetMetadata("wolfpet_father_name", pet.WolfPetFatherName ?? "");
            packed.SetMetadata("wolfpet_sire_name", pet.WolfPetSireName ?? "");
            packed.SetMetadata("wolfpet_size_gene", pet.WolfPetSizeGene);
            packed.SetMetadata("wolfpet_sire_size_gene", pet.WolfPetSireSizeGene);
            packed.SetMetadata("wolfpet_breeding_enabled", pet.WolfPetBreedingEnabled ? 1 : 0);
            // The 64-bit tick counters are stored as decimal text and parsed back with
            // ulong.TryParse in PlaceWolf; an item without the last-world-tick entry is migrated
            // there as the older format.
            packed.SetMetadata("wolfpet_breeding_roll_tick", pet.WolfPetNextConceptionTick.ToString());
            packed.SetMetadata("wolfpet_last_world_tick", pet.WolfPetLastWorldTick.ToString());
            packed.SetMetadata("wolfpet_expected_litter", (int)pet.WolfPetExpectedLitter);
            packed.SetMetadata("wolfpet_gene_speed", pet.WolfPetGeneSpeed);
            packed.SetMetadata("wolfpet_gene_damage", pet.WolfPetGeneDamage);
            packed.SetMetadata("wolfpet_gene_attack", pet.WolfPetGeneAttackSpeed);
            packed.SetMetadata("wolfpet_loyalty_init", pet.WolfPetLoyaltyInitialized ? 1 : 0);
            packed.SetMetadata("wolfpet_neglect", pet.WolfPetNeglectSeconds);
            packed.SetMetadata("wolfpet_social_home", pet.WolfPetSocialHomeTicks.ToString());
            packed.SetMetadata("wolfpet_social_away", pet.WolfPetSocialAwayTicks.ToString());
            packed.SetMetadata("wolfpet_social_penalty", pet.WolfPetSocialPenaltyTicks.ToString());
            packed.SetMetadata("wolfpet_social_together", pet.WolfPetSocialTogetherTicks.ToString());
            packed.SetMetadata("wolfpet_stray", pet.WolfPetStray ? 1 : 0);
            packed.SetMetadata("wolfpet_kennel_set", pet.WolfPetKennelSet ? 1 : 0);
            packed.SetMetadata("wolfpet_kennel_x", pet.WolfPetKennelPos.x);
            packed.SetMetadata("wolfpet_kennel_y", pet.WolfPetKennelPos.y);
            packed.SetMetadata("wolfpet_kennel_z", pet.WolfPetKennelPos.z);
            packed.SetMetadata("wolfpet_command", (int)pet.WolfPetCommand);
            packed.SetMetadata("wolfpet_home_life", pet.WolfPetHomeLifeEnabled ? 1 : 0);
            packed.SetMetadata("wolfpet_name", CleanWolfName(pet.WolfPetCustomName));
            // The source entity id only appears in PlaceWolf's log messages.
            packed.SetMetadata("wolfpet_source_entity", wolf.entityId);
            ItemStack stack = new ItemStack(packed, 1);
            // Bag space is checked before any change, so a full bag refuses Take with nothing
            // altered.
            if (!bag.CanTakeItem(stack)) { Debug.LogWarning("[WolfPet K2.4F1] TAKE_BAG_FULL"); return; }
            // Resolve every external detail before irreversible mutation.
            EnumRemoveEntityReason removeReason = SafeRemovalReason();
            // AddItem may place or merge the stack anywhere, which is why the slot is found again
            // by token rather than assumed.
            if (!bag.AddItem(stack)) { Debug.LogWarning("[WolfPet K2.4F1] TAKE_ADD_FAILED"); return; }
            int index;
            if (!TokenInBag(bag, token, out index)) {
                // Try to remove exact ghost copy; never claim success without the token present.
                try { bag.DecItem(packed, 1, false); } catch { }
                Debug.LogError("[WolfPet K2.4F1] TAKE_UNCERTAIN_ITEM_NOT_FOUND – wolf left untouched; inspect bag");
                return;
            }
            // The stack is read back from the bag rather than from the local ItemValue, so the
            // checks below see what the bag actually stores.
            ItemStack storedStack = bag.ItemGrid.GetItem(index);
            ItemValue storedValue = storedStack == null ? null : storedStack.itemValue;
            // The numeric max must equal the source max, for example 750 read back as 750.
            int storedMax = 0; string storedText = ""; bool maxNumberMatches = storedValue != null && storedValue.TryGetMetadata("wolfpet_max_hp", out storedMax) && storedMax == sourceMax;
            // The text copy must equal the decimal text of the source max, for example "750".
            bool maxTextMatches = storedValue != null && storedValue.TryGetMetadata("wolfpet_max_hp_text", out storedText) && storedText == sourceMax.ToString();
            int storedHp = 0; bool hpMatches = storedValue != null && storedValue.TryGetMetadata("wolfpet_hp", out storedHp) && storedHp == sourceHp;
            // Health must read back identically; a mismatch empties the slot and keeps the wolf.
            if (!hpMatches) { bag.SetSlot(index, ItemStack.Empty); Debug.LogError("[WolfPet K2.5N] TAKE_ABORT_HP_METADATA_MISMATCH wolf preserved"); return; }
            // The packed max must be readable from the bag, as number or as its independent text copy.
            WolfPetMaxHpAudit.Take(pet, sourceHp, sourceMax);
            // The max must survive in at least one form: a slot whose number is missing but whose
            // text copy matches still passes.
            if (sourceMax > 0 && !maxNumberMatches && !maxTextMatches) { bag.SetSlot(index, ItemStack.Empty); Debug.LogError("[WolfPet K2.5L] TAKE_ABORT_MAX_NOT_IN_BAG wolf preserved"); return; }
            try {
                // Removal uses the reason resolved before the item was added.
                world.RemoveEntity(wolf.entityId, removeReason);
                // If the world still returns an entity for this id, the packed copy is taken back
                // out so the wolf and its item don't both exist.
                if (world.GetEntity(wolf.entityId) != null) {
                    if (TokenInBag(bag, token, out int ghostIndex)) bag.SetSlot(ghostIndex, ItemStack.Empty);
                    Debug.LogError("[WolfPet K2.4F1] TAKE_REMOVE_UNCONFIRMED – wolf not intentionally changed");
                    return;
                }
                // Only after confirmed removal are last-known tracking and all runtime
                // dictionaries cleared, so nothing keyed by this id survives the Take.
                WolfPetLastKnown.Forget(pet, player, "take");
                ClearRuntimeForUnload(wolf);
            } catch (Exception removeError) {
                // An exception during removal also deletes the packed copy by its token and logs
                // the error.
                if (TokenInBag(bag, token, out int ghostIndex)) bag.SetSlot(ghostIndex, ItemStack.Empty);
                Debug.LogError("[WolfPet K2.4F1] TAKE_REMOVE_ERROR " + removeError);
            }
        } catch (Exception ex) { Debug.LogError("[WolfPet K2.4F1] TAKE_ERROR " + ex); }
        finally { TransferBusy.Remove(wolf.entityId); }
    }

    /// <summary>
    /// Place trigger: Input.GetMouseButtonDown(0) is true only in the frame the left button goes
    /// down, and the belt's held stack must be a packed wolf. The inventory field is looked up on
    /// every call.
    /// </summary>
    public static void HandlePlaceInput(EntityPlayerLocal player) {
        if (player == null || !Input.GetMouseButtonDown(0)) return;
        Inventory inv = null; FieldInfo fi = AccessTools.Field(typeof(EntityAlive), "inventory"); if (fi != null) inv = fi.GetValue(player) as Inventory;
        ItemStack held = inv == null ? null : inv.holdingItemStack;
        if (held == null || held.itemValue == null || held.itemValue.ItemClass == null || held.itemValue.ItemClass.GetItemName() != PackedWolfItem) return;
        PlaceWolf(held.itemValue, player);
    }

    /// <summary>
    /// Spawns a wolf from packed metadata. Order: global 1 s throttle, required fields, optional
    /// traits with defaults, legacy time migration, the max-health contract, owner and held-token
    /// checks, and a spawn spot. Then it creates, fills and spawns the wolf, enforces the cap and
    /// exact health, sets the mode, and only then consumes the held item. Each failure after the
    /// spawn removes the new wolf and leaves the item in hand.
    /// </summary>
    public static void PlaceWolf(ItemValue item, EntityPlayerLocal player) {
        if (item == null || player == null || Time.time < NextPlaceTime) return;
        // The throttle is armed before any validation, so even a refused click blocks every
        // placement for 1 s.
        NextPlaceTime = Time.time + 1f;
        World world = GameManager.Instance == null ? null : GameManager.Instance.World;
        if (world == null) return;
        string owner, token; int hp, sourceEntity, command; float hunger, thirst;
        float infection = 0f, bond = 0f;
        // Strict metadata contract. No heal may replace a
        // missing/torn restore field. Compatibility is limited to
        // fields genuinely introduced by later releases.
        if (!item.TryGetMetadata("wolfpet_transfer_token", out token) || !item.TryGetMetadata("wolfpet_owner", out owner) || !item.TryGetMetadata("wolfpet_source_entity", out sourceEntity) || !item.TryGetMetadata("wolfpet_hp", out hp) || !item.TryGetMetadata("wolfpet_hunger", out hunger) || !item.TryGetMetadata("wolfpet_thirst", out thirst) || !item.TryGetMetadata("wolfpet_command", out command) || string.IsNullOrEmpty(token)) { Debug.LogWarning("[WolfPet K2.4F2] PLACE_INVALID_METADATA"); return; }
        // Infection and bond are optional; absent values read as 0, and both are clamped to 0..100
        // next.
        item.TryGetMetadata("wolfpet_infection", out infection);
        item.TryGetMetadata("wolfpet_bond", out bond);
        infection = Mathf.Clamp(infection, 0f, 100f); bond = Mathf.Clamp(bond, 0f, 100f);
        int homeLife = 0;
        float geneSpeed = 1f, geneDamage = 1f, geneAttack = 1f;
        int rarity = 0, fur = 0, sex = 0;
        // Gestation -1 is the absent value; the migration below treats only a gestation of 0 or
        // more as running.
        int bornPup = 0, sireRarity = 0, sireFur = 0; float age = 0f, cooldown = 0f, gestation = -1f;
        float sireSpeed = 1f, sireDamage = 1f, sireAttack = 1f; int sireHealth = 0;
        string genome = "", motherGenome = "", fatherGenome = "", sireGenome = ""; string motherName = "", fatherName = "", sireName = ""; float sizeGene = 1f, sireSizeGene = 1f;
        int breedingEnabled = 0, expectedLitter = 0;
        string conceptionRaw = "", lastTickRaw = "";
        ulong nextConception = 0UL, lastWorldTick = 0UL;
        item.TryGetMetadata("wolfpet_home_life", out homeLife);
        item.TryGetMetadata("wolfpet_rarity", out rarity);
        item.TryGetMetadata("wolfpet_fur", out fur);
        item.TryGetMetadata("wolfpet_sex", out sex);
        item.TryGetMetadata("wolfpet_born_pup", out bornPup);
        item.TryGetMetadata("wolfpet_age", out age);
        item.TryGetMetadata("wolfpet_breeding_cooldown", out cooldown);
        // An out argument is overwritten even when the key is missing, so defaults that must
        // survive a failed read are reassigned afterwards.
        if (!item.TryGetMetadata("wolfpet_gestation", out gestation)) gestation = -1f;
        item.TryGetMetadata("wolfpet_sire_rarity", out sireRarity);
        item.TryGetMetadata("wolfpet_sire_fur", out sireFur);
        if (!item.TryGetMetadata("wolfpet_sire_speed", out sireSpeed)) sireSpeed = 1f;
        if (!item.TryGetMetadata("wolfpet_sire_damage", out sireDamage)) sireDamage = 1f;
        if (!item.TryGetMetadata("wolfpet_sire_attack", out sireAttack)) sireAttack = 1f;
        item.TryGetMetadata("wolfpet_sire_health", out sireHealth);
        item.TryGetMetadata("wolfpet_genome_id", out genome);
        item.TryGetMetadata("wolfpet_mother_id", out motherGenome);
        item.TryGetMetadata("wolfpet_father_id", out fatherGenome);
        item.TryGetMetadata("wolfpet_sire_id", out sireGenome);
        item.TryGetMetadata("wolfpet_mother_name", out motherName);
        item.TryGetMetadata("wolfpet_father_name", out fatherName);
        item.TryGetMetadata("wolfpet_sire_name", out sireName);
        if (!item.TryGetMetadata("wolfpet_size_gene", out sizeGene)) sizeGene = 1f;
        if (!item.TryGetMetadata("wolfpet_sire_size_gene", out sireSizeGene)) sireSizeGene = 1f;
        item.TryGetMetadata("wolfpet_breeding_enabled", out breedingEnabled);
        item.TryGetMetadata("wolfpet_expected_litter", out expectedLitter);
        item.TryGetMetadata("wolfpet_breeding_roll_tick", out conceptionRaw);
        item.TryGetMetadata("wolfpet_last_world_tick", out lastTickRaw);
        // Empty or unparseable text leaves the tick counter at 0.
        ulong.TryParse(conceptionRaw, out nextConception);
        ulong.TryParse(lastTickRaw, out lastWorldTick);
        // Real-time migration from the older request-count format.
        if (string.IsNullOrEmpty(lastTickRaw)) {
            // A pup age of 900 becomes 900 / 1800 × 32400 = 16200 s.
            if (bornPup == 1) age = UnityEngine.Mathf.Clamp(age / 1800f * 32400f, 0f, 32400f);
            // A gestation of 300 becomes 300 / 600 × 14400 = 7200 s and forces one expected pup.
            if (gestation >= 0f) { gestation = UnityEngine.Mathf.Clamp(gestation / 600f * 14400f, 0f, 14400f); expectedLitter = 1; }
            // A cooldown of 1350 becomes 21600 s for sex 2 or 5400 s otherwise, capped at 43200.
            if (cooldown > 0f) cooldown = UnityEngine.Mathf.Clamp(cooldown / 2700f * (sex == 2 ? 43200f : 10800f), 0f, 43200f);
        }
        item.TryGetMetadata("wolfpet_gene_speed", out geneSpeed);
        item.TryGetMetadata("wolfpet_gene_damage", out geneDamage);
        item.TryGetMetadata("wolfpet_gene_attack", out geneAttack);
        int loyaltyInit = 0;
        float neglect = 0f;
        item.TryGetMetadata("wolfpet_loyalty_init", out loyaltyInit);
        item.TryGetMetadata("wolfpet_neglect", out neglect);
        string socialHomeRaw = "", socialAwayRaw = "", socialPenaltyRaw = "";
        ulong socialHome = 0, socialAway = 0, socialPenalty = 0;
        // Social counters are parsed only when present and stay 0 otherwise.
        if (item.TryGetMetadata("wolfpet_social_home", out socialHomeRaw)) ulong.TryParse(socialHomeRaw, out socialHome);
        if (item.TryGetMetadata("wolfpet_social_away", out socialAwayRaw)) ulong.TryParse(socialAwayRaw, out socialAway);
        if (item.TryGetMetadata("wolfpet_social_penalty", out socialPenaltyRaw)) ulong.TryParse(socialPenaltyRaw, out socialPenalty);
        string socialTogetherRaw = ""; ulong socialTogether = 0;
        if (item.TryGetMetadata("wolfpet_social_together", out socialTogetherRaw)) ulong.TryParse(socialTogetherRaw, out socialTogether);
        int stray = 0, kennelSet = 0;
        float kx = 0f, ky = 0f, kz = 0f;
        item.TryGetMetadata("wolfpet_stray", out stray);
        item.TryGetMetadata("wolfpet_kennel_set", out kennelSet);
        item.TryGetMetadata("wolfpet_kennel_x", out kx);
        item.TryGetMetadata("wolfpet_kennel_y", out ky);
        item.TryGetMetadata("wolfpet_kennel_z", out kz);
        // Compatibility: stored rarity==0 implies its decoded
        // genes are neutral by construction.
        if (rarity == 0) { geneSpeed = 1f; geneDamage = 1f; geneAttack = 1f; }
        // Stored health below 1 refuses placement without changes.
        if (hp < 1) { Debug.LogWarning("[WolfPet K2.5E] PLACE_INVALID_HEALTH hp=" + hp); return; }
        // Tri-state max field. false = malformed/conflicting
        // (refuse), v0 (absent) = missing (bounded legacy, no spawn),
        // v1 = must equal text copy, v2+ = trusted current contract.
        int typedMax = 0, maxVerified = 0, packSchema = 0; string maxText = ""; int parsedMaxText = 0;
        // The numeric max counts only when it lies in 1..100000.
        bool hasTypedMax = item.TryGetMetadata("wolfpet_max_hp", out typedMax) && typedMax > 0 && typedMax <= 100000;
        bool hasMaxText = item.TryGetMetadata("wolfpet_max_hp_text", out maxText);
        // The text copy counts only when it parses to a value in 1..100000.
        bool hasParsedMaxText = hasMaxText && int.TryParse(maxText, out parsedMaxText) && parsedMaxText > 0 && parsedMaxText <= 100000;
        bool maxVerifiedRead = item.TryGetMetadata("wolfpet_max_hp_verified", out maxVerified) && maxVerified == 1;
        item.TryGetMetadata("wolfpet_pack_schema", out packSchema);
        // Number 750 with text "750" passes; number 750 with text "800" is a conflict and keeps
        // the item; text "750" alone is adopted as the max.
        if (hasTypedMax) {
            if (hasParsedMaxText && typedMax != parsedMaxText) { Debug.LogError("[WolfPet K2.5L] PLACE_MAX_CONFLICT typed=" + typedMax + " text=" + parsedMaxText + " – item preserved"); return; }
        } else if (hasParsedMaxText) typedMax = parsedMaxText;
        bool hasMax = hasTypedMax || hasParsedMaxText;
        // Schema 2 or later items must carry a max, so a newer item that lost both copies is
        // refused rather than spawned uncapped.
        if (packSchema >= 2 && !hasMax) { Debug.LogError("[WolfPet K2.5L] PLACE_MAX_MISSING_NEW_PACK – item preserved, no wolf spawned"); return; }
        // Stored health above the stored max, for example 800 over 750, refuses placement.
        if (hasMax && hp > typedMax) { Debug.LogError("[WolfPet K2.5N] PLACE_ABORT_INVALID_HP_METADATA source=" + sourceEntity + " current=" + hp + " storedMax=" + typedMax + " – item preserved"); return; }
        // The placing player's key must equal the packed owner key; an unresolved key always
        // fails.
        if (string.IsNullOrEmpty(PlayerKey(player)) || PlayerKey(player) != owner) { Debug.LogWarning("[WolfPet K2.4F2] PLACE_OWNER_DENIED"); return; }
        Inventory inv = null;
        try { FieldInfo fi = AccessTools.Field(typeof(EntityAlive), "inventory"); if (fi != null) inv = fi.GetValue(player) as Inventory; } catch (Exception) { }
        if (inv == null || inv.holdingItemStack == null || inv.holdingItemStack.itemValue == null) { Debug.LogWarning("[WolfPet K2.4F2] PLACE_NOT_HELD"); return; }
        string heldToken;
        // The item that passed validation must be the one held now, because DecHoldingItem later
        // consumes whatever is held.
        if (!inv.holdingItemStack.itemValue.TryGetMetadata("wolfpet_transfer_token", out heldToken) || heldToken != token) { Debug.LogWarning("[WolfPet K2.4F2] PLACE_TOKEN_MISMATCH"); return; }
        Vector3 spawnPos = Vector3.zero;
        bool found = false;
        // Direction for the first spawn spot: the camera's forward when there is a main camera,
        // flattened onto the ground plane.
        Vector3 forward = player.transform.forward;
        Camera cam = Camera.main;
        if (cam != null) forward = cam.transform.forward;
        forward.y = 0f;
        // Looking almost straight up or down leaves a horizontal part under 0.1, so world forward
        // is used instead.
        if (forward.sqrMagnitude < 0.01f) forward = Vector3.forward;
        forward.Normalize();
        // Six spots are tried in order: 2.3 m ahead, then 2 m along +x, -x, +z and -z, then the
        // +x/+z diagonal, each 0.2 m above the player's feet.
        Vector3[] candidates = new Vector3[] {
            player.position + forward * 2.3f + Vector3.up * 0.2f,
            player.position + new Vector3(2f, 0.2f, 0f),
            player.position + new Vector3(-2f, 0.2f, 0f),
            player.position + new Vector3(0f, 0.2f, 2f),
            player.position + new Vector3(0f, 0.2f, -2f),
            player.position + new Vector3(2f, 0.2f, 2f)
        };
        // The first spot passing CanMobsSpawnAtPos wins; if all six fail the item is kept.
        for (int i = 0; i < candidates.Length; i++) {
            if (world.CanMobsSpawnAtPos(candidates[i])) { spawnPos = candidates[i]; found = true; break; }
        }
        if (!found) { Debug.LogWarning("[WolfPet K2.4H5] PLACE_REJECT ALL_6_CANDIDATES – item preserved; move to open terrain"); return; }
        EntityWolfPetK23G1C created = null;
        try {
            // The entity is created but not yet in the world, so every trait can be written before
            // it spawns.
            int cid = EntityClass.FromString(ClassName);
            created = EntityFactory.CreateEntity(cid, spawnPos) as EntityWolfPetK23G1C;
            if (created == null) { Debug.LogError("[WolfPet K2.4F2] PLACE_CREATE_FAILED"); return; }
            string rawName; if (!item.TryGetMetadata("wolfpet_name", out rawName)) rawName = "";
            created.WolfPetCustomName = CleanWolfName(rawName);
            created.WolfPetOwnerKey = owner;
            // The command is clamped to 0..2, a valid Mode.
            created.WolfPetCommand = (byte)Mathf.Clamp(command, 0, 2);
            // The anchor is the spawn spot, not the position where the wolf was taken.
            created.WolfPetAnchor = spawnPos;
            created.WolfPetAnchorSet = true;
            created.WolfPetHunger = Mathf.Clamp(hunger, 0f, 100f);
            created.WolfPetThirst = Mathf.Clamp(thirst, 0f, 100f);
            created.WolfPetInfection = infection;
            created.WolfPetBond = bond;
            created.WolfPetRarity = (byte)Mathf.Clamp(rarity, 0, 4);
            created.WolfPetFur = (byte)Mathf.Clamp(fur, 0, 5);
            created.WolfPetSex = (byte)Mathf.Clamp(sex, 0, 2);
            created.WolfPetBornPup = bornPup == 1;
            // Age and the breeding timers are capped at 100 hours, 360000 s; gestation keeps -1 as
            // its lowest value.
            created.WolfPetAgeSeconds = Mathf.Clamp(age, 0f, 3600f * 100f);
            created.WolfPetBreedingCooldown = Mathf.Clamp(cooldown, 0f, 3600f * 100f);
            created.WolfPetGestationSeconds = Mathf.Clamp(gestation, -1f, 3600f * 100f);
            created.WolfPetSireRarity = (byte)Mathf.Clamp(sireRarity, 0, 4);
            created.WolfPetSireFur = (byte)Mathf.Clamp(sireFur, 0, 5);
            created.WolfPetSireSpeed = Mathf.Clamp(sireSpeed, 0.5f, 1.5f);
            created.WolfPetSireDamage = Mathf.Clamp(sireDamage, 0.5f, 1.5f);
            created.WolfPetSireAttack = Mathf.Clamp(sireAttack, 0.5f, 1.5f);
            created.WolfPetSireHealth = Mathf.Clamp(sireHealth, 0, 100000);
            created.WolfPetGenomeId = genome ?? "";
            created.WolfPetMotherGenomeId = motherGenome ?? "";
            created.WolfPetFatherGenomeId = fatherGenome ?? "";
            created.WolfPetSireGenomeId = sireGenome ?? "";
            created.WolfPetMotherName = CleanWolfName(motherName);
            created.WolfPetFatherName = CleanWolfName(fatherName);
            created.WolfPetSireName = CleanWolfName(sireName);
            created.WolfPetSizeGene = Mathf.Clamp(sizeGene, 0.9f, 1.14f);
            created.WolfPetSireSizeGene = Mathf.Clamp(sireSizeGene, 0.9f, 1.14f);
            created.WolfPetBreedingEnabled = breedingEnabled == 1;
            created.WolfPetExpectedLitter = (byte)Mathf.Clamp(expectedLitter, 0, 3);
            created.WolfPetNextConceptionTick = nextConception;
            // The last world tick is set to the current tick rather than to any packed value.
            created.WolfPetLastWorldTick = WolfPetFamily.WorldTick();
            created.WolfPetGeneSpeed = Mathf.Clamp(geneSpeed, 0.8f, 1.35f);
            created.WolfPetGeneDamage = Mathf.Clamp(geneDamage, 0.8f, 1.48f);
            created.WolfPetGeneAttackSpeed = Mathf.Clamp(geneAttack, 0.8f, 1.35f);
            created.WolfPetLoyaltyInitialized = loyaltyInit == 1;
            created.WolfPetNeglectSeconds = Mathf.Clamp(neglect, 0f, 100000f);
            // Social tick counters are capped at 24000, 48000, 6000 and 24000 respectively.
            created.WolfPetSocialHomeTicks = Math.Min(socialHome, 24000UL);
            created.WolfPetSocialAwayTicks = Math.Min(socialAway, 48000UL);
            created.WolfPetSocialPenaltyTicks = Math.Min(socialPenalty, 6000UL);
            created.WolfPetSocialTogetherTicks = Math.Min(socialTogether, 24000UL);
            created.WolfPetStray = stray == 1;
            created.WolfPetKennelSet = kennelSet == 1;
            created.WolfPetKennelPos = new Vector3(kx, ky, kz);
            // Before the spawn the cap is written only when trusted, meaning verified or schema 2
            // or later; the same write repeats after the spawn.
            if (hasMax) {
                // only a verified or current-schema max is trusted
                if (maxVerifiedRead || packSchema >= 2) TryRestoreMaxHealth(created, typedMax);
            }
            world.SpawnEntityInWorld(created);
            // The world must return this exact object for its id, or placement stops with the item
            // kept.
            if (world.GetEntity(created.entityId) != created) { Debug.LogError("[WolfPet K2.4F2] PLACE_SPAWN_UNCONFIRMED – item preserved"); return; }
            ApplyNativeWolfName(created, "place_after_spawn");
            // Any missing cap or positive truth-value mismatch aborts
            // this whole attempt before item consumption.
            if (hasMax && (maxVerifiedRead || packSchema >= 2)) TryRestoreMaxHealth(created, typedMax);
            else {
                // An untrusted stored max is only logged; the cap then comes from the native base
                // through TryRestoreMaxHealth(created, 0).
                if (hasMax) Debug.LogWarning("[WolfPet K2.5L] LEGACY_MAX_IGNORED stored=" + typedMax + " current=" + hp);
                TryRestoreMaxHealth(created, 0); // genuine legacy bounded fallback
            }
            // Reading the cap also latches the native value when no fixed max was set.
            int actualMax = WolfMaxHealth(created);
            // A trusted stored max must match the cap actually in force, or the new wolf is
            // removed and the item kept.
            if (hasMax && (maxVerifiedRead || packSchema >= 2) && actualMax != typedMax) { Debug.LogError("[WolfPet K2.5L] PLACE_CAP_MISMATCH requested=" + typedMax + " actual=" + actualMax + " – packed item preserved"); world.RemoveEntity(created.entityId, SafeRemovalReason()); return; }
            // Health to write: stored health bounded by the actual cap, and at least 1. With hp
            // 600 and cap 750 this gives 600; with hp 900 under a legacy cap of 750 it gives 750,
            // which fails the exact-health check below.
            int desiredHealth = Math.Max(1, actualMax > 0 ? Math.Min(hp, actualMax) : hp);
            // With a trusted max the native stat must show it before health is written; otherwise
            // the wolf is removed.
            if (hasMax && (maxVerifiedRead || packSchema >= 2) && !SyncNativeHealthStat(created, typedMax, "before_health_write")) {
                Debug.LogError("[WolfPet K2.5M] PLACE_STAT_CAP_FAILED storedCurrent=" + hp + " storedMax=" + typedMax + " – packed item preserved");
                world.RemoveEntity(created.entityId, SafeRemovalReason());
                return;
            }
            // Health is read back because the engine may clamp the write; a difference removes the
            // wolf and keeps the item.
            created.Health = desiredHealth;
            if (created.Health != desiredHealth) {
                Debug.LogError("[WolfPet K2.5M] PLACE_CURRENT_MISMATCH desired=" + desiredHealth + " actual=" + created.Health + " max=" + created.GetMaxHealth() + " nativeStatMax=" + (created.Stats != null && created.Stats.Health != null ? created.Stats.Health.ModifiedMax.ToString("F1") : "MISSING") + " – packed item preserved");
                world.RemoveEntity(created.entityId, SafeRemovalReason());
                return;
            }
            // Placed health must equal the packed health exactly, which also rejects legacy items
            // whose fallback cap is below their stored health.
            if (hp != created.Health) {
                Debug.LogError("[WolfPet K2.5N] PLACE_ABORT_HP_NOT_IDENTICAL source=" + sourceEntity + " requested=" + hp + " actual=" + created.Health + " – item preserved");
                world.RemoveEntity(created.entityId, SafeRemovalReason());
                return;
            }
            // SetMode writes the command and anchor again, resets runtime state and turns home
            // life off, so home life is restored after it.
            SetMode(created, (Mode)created.WolfPetCommand);
            // Home life comes back only for a wolf with a kennel, in Stay mode and with an owner.
            created.WolfPetHomeLifeEnabled = homeLife == 1 && created.WolfPetKennelSet && created.WolfPetCommand == (byte)Mode.Stay && !string.IsNullOrEmpty(created.WolfPetOwnerKey);
            // The item is consumed last; if the decrement fails, the new wolf is removed so only
            // the item remains.
            if (!inv.DecHoldingItem(1)) {
                world.RemoveEntity(created.entityId, SafeRemovalReason());
                Debug.LogError("[WolfPet K2.4F2] PLACE_CONSUME_FAILED – spawn rolled back; item remains");
                return;
            }
            // The health trace, spawn guard and audit start only after the item was consumed.
            WolfPetHealthTrace.Start(created, desiredHealth, actualMax, sourceEntity);
            WolfPetSpawnHealthGuard.Start(created, desiredHealth, actualMax, sourceEntity);
            WolfPetMaxHpAudit.Place(created, hp, typedMax);
        } catch (Exception ex) {
            // Any exception removes the new wolf if it is in the world.
            Debug.LogError("[WolfPet K2.4F2] PLACE_ERROR " + ex);
            if (created != null && world.GetEntity(created.entityId) == created) { try { world.RemoveEntity(created.entityId, SafeRemovalReason()); } catch { } }
        }
    }

    // ---------------- Care inventory ----------------
    // Per-resource counts only.

    public static Bag PlayerBagForBowls(EntityPlayerLocal player) { return player == null ? null : GetPlayerBag(player); }

    /// <summary>
    /// Counts the item in the bag first and then the belt; an unregistered item or any exception
    /// reads as not present.
    /// </summary>
    public static bool HasCareItem(EntityPlayerLocal player, string itemName) {
        if (player == null) return false;
        try {
            ItemValue item = ItemClass.GetItem(itemName);
            if (item == null || item.ItemClass == null) return false;
            Bag bag = GetPlayerBag(player);
            if (bag != null && bag.GetItemCount(item, -1, -1, true) > 0) return true;
            FieldInfo inventoryField = AccessTools.Field(typeof(EntityAlive), "inventory");
            Inventory belt = inventoryField == null ? null : inventoryField.GetValue(player) as Inventory;
            return belt != null && belt.GetItemCount(item, false, -1, -1, true) > 0;
        } catch (Exception ex) {
            Debug.LogWarning("[WolfPet K2.4H1] CARE_COUNT_FAILED " + ex.Message);
            return false;
        }
    }

    /// <summary>
    /// Checks presence, then removes one unit with the recount proof in ConsumeExactlyOne.
    /// </summary>
    public static bool TryConsumeCareItem(EntityPlayerLocal owner, string resource) {
        return owner != null && HasCareItem(owner, resource) && ConsumeExactlyOne(owner, resource);
    }

    /// <summary>
    /// Owned wolves accept care only from their owner; an ownerless wolf accepts it from any
    /// player. A 1 s cooldown per wolf and command is armed before any other check, so a refused
    /// attempt also waits. The item is consumed before any meter changes, and the toast reports the
    /// measured gain.
    /// </summary>
    public static void UseCare(EntityAlive wolf, EntityPlayerLocal player, string command) {
        EntityWolfPetK23G1C pet = wolf as EntityWolfPetK23G1C; if (pet == null || player == null || (!string.IsNullOrEmpty(pet.WolfPetOwnerKey) && !IsOwner(wolf, player))) return;
        string key = wolf.entityId + ":" + command;
        float next; if (CareNextUse.TryGetValue(key, out next) && Time.time < next) return;
        CareNextUse[key] = Time.time + 1.0f;
        string selected = null, label = "", metric = "";
        // An unknown command returns here, after its cooldown is already armed.
        string[] items; if (!CareItems.TryGetValue(command, out items)) return;
        if (command == "wolfpet_feed") metric = "Hunger"; else if (command == "wolfpet_water") metric = "Thirst"; else metric = "HP";
        // The first carried item in CareItems order is chosen; raw meat is therefore used before
        // grilled meat.
        for (int i = 0; i < items.Length; i++) { if (HasCareItem(player, items[i])) { selected = items[i]; break; } }
        label = selected == null ? "appropriate wolf food/water" : (command == "wolfpet_heal" ? "First Aid Bandage" : WolfPetBowls.CareLabel(selected));
        int fixedMax = WolfMaxHealth(wolf);
        // Healing first forces the native stat to the fixed cap; if that fails no bandage is used.
        if (command == "wolfpet_heal" && (fixedMax <= 0 || !SyncNativeHealthStat(pet, fixedMax, "k24_before_heal"))) { Debug.LogWarning("[WolfPet K16k24] HEAL_DENIED_NATIVE_CAP_UNAVAILABLE wolf=" + wolf.entityId); WolfPetCareToast.Show("Wolf health maximum not ready - try again", false); return; }
        // Feeding and watering count as full at 99.9 or more. Health is full only when the wolf is
        // not downed and at its cap, so a downed wolf always accepts a bandage.
        bool full = command == "wolfpet_feed" ? pet.WolfPetHunger >= 99.9f : command == "wolfpet_water" ? pet.WolfPetThirst >= 99.9f : (!pet.WolfPetDowned && wolf.Health >= fixedMax);
        if (full) { WolfPetCareToast.Show("Wolf " + metric + " is already full", false); return; }
        if (selected == null) { WolfPetCareToast.Show(command == "wolfpet_heal" ? "Missing: First Aid Bandage x1" : "Missing compatible wolf " + (command == "wolfpet_feed" ? "food" : "drink"), false); return; }
        if (!ConsumeExactlyOne(player, selected)) { Debug.LogWarning("[WolfPet K2.4H1] CARE_TRANSACTION_FAILED " + selected); WolfPetCareToast.Show("Wolf care failed - check inventory", false); return; }
        // The toast reports the metric's actual before/after gain.
        bool wasDowned = pet.WolfPetDowned;
        // A downed wolf counts as 0 health for the gain, even though Tick holds it at 1.
        float before = command == "wolfpet_feed" ? pet.WolfPetHunger : command == "wolfpet_water" ? pet.WolfPetThirst : (wasDowned ? 0 : wolf.Health);
        // Feeding and watering add the chosen item's CareValue, capped at 100. Healing in the next
        // branch adds 40 to current health, or to 0 for a downed wolf, capped by StageMaxHealth,
        // and clears downed; a downed wolf with stage max 750 comes back at 40.
        if (command == "wolfpet_feed") pet.WolfPetHunger = Mathf.Min(100f, pet.WolfPetHunger + WolfPetBowls.CareValue(false, selected));
        else if (command == "wolfpet_water") pet.WolfPetThirst = Mathf.Min(100f, pet.WolfPetThirst + WolfPetBowls.CareValue(true, selected));
        else { wolf.Health = Math.Min(WolfPetFamily.StageMaxHealth(pet), (wasDowned ? 0 : wolf.Health) + 40); if (wasDowned) pet.WolfPetDowned = false; WolfPetSpawnHealthGuard.NotifyExplicitHeal(wolf.entityId); WolfPetHealthIntegrity.NoteHeal(pet); if (wolf.Health <= 0 || wolf.Health > fixedMax) Debug.LogError("[WolfPet K16k24] HEAL_POSTCONDITION_FAILED wolf=" + wolf.entityId + " actual=" + wolf.Health + " max=" + fixedMax); }
        float after = command == "wolfpet_feed" ? pet.WolfPetHunger : command == "wolfpet_water" ? pet.WolfPetThirst : wolf.Health;
        // Health gain is shown as a whole number, hunger and thirst gains with one decimal.
        float gain = after - before; string amount = command == "wolfpet_heal" ? ((int)gain).ToString() : gain.ToString("0.#");
        WolfPetCareToast.Show(label + " -1  |  Wolf " + metric + " +" + amount, true);
        WolfPetLoyalty.OnCare(pet, command);
    }

    /// <summary>
    /// Public entry so other systems can request native pathing with the same bookkeeping.
    /// </summary>
    public static bool OrderNativeFollow(EntityAlive wolf, Vector3 destination, bool running, float now) {
        return TryNativeFollow(wolf, destination, running, now);
    }

    /// <summary>
    /// Drives the engine's asynchronous path navigator toward destination. True means a path exists
    /// and was advanced this tick; false tells the caller to use legacy Move. Only a navigator of
    /// type ASPPathNavigate is used. A new request needs no plan in flight plus a reason: forced
    /// repath, run flag change, destination moved 3.5 m or more, no path, or 7.5 s since the last
    /// request (4 s interval plus 3.5 s). Any exception disables native navigation for the wolf.
    /// </summary>
    private static bool TryNativeFollow(EntityAlive wolf, Vector3 destination, bool running, float now) {
        int id = wolf.entityId;
        if (NavDisabled.Contains(id)) return false;
        try {
            GamePath.PathNavigate nav = wolf.getNavigator();
            if (nav == null || nav.GetType().Name != "ASPPathNavigate") {
                if (NavUnsupportedLogged.Add(id)) Debug.LogWarning("[WolfPet K2.5H] NAV_UNAVAILABLE wolf=" + id + " navigator=" + (nav == null ? "null" : nav.GetType().FullName) + " using legacy Follow");
                return false;
            }
            bool planning = nav.isPlanningPath();
            bool hasPath = nav.HasPath();
            bool lastRunning; bool runChanged = !NavLastRunning.TryGetValue(id, out lastRunning) || lastRunning != running;
            wolf.MovementRunning = running;

            // Planning is asynchronous. During that window legacy code
            // owns movement; repeated FindPath while planning cancels it.
            float pendingSince;
            // A plan pending more than 10 s without a path is cleared and native navigation is
            // disabled for this wolf.
            if (planning && !hasPath && NavPendingSince.TryGetValue(id, out pendingSince) && now - pendingSince > 10f) {
                nav.clearPath();
                NavDisabled.Add(id); NavPendingSince.Remove(id);
                Debug.LogWarning("[WolfPet K2.5H] NAV_TIMEOUT wolf=" + id + " pending=" + (now - pendingSince).ToString("F1") + "s ; returning to legacy stuck recovery");
                return false;
            }
            // The pending timer stops once a path exists or planning has ended.
            if (hasPath || !planning) NavPendingSince.Remove(id);

            float nextRequest = 0f;
            Vector3 lastDestination;
            bool force = NavForceRepath.Contains(id);
            // Due means forced, a run flag change, no request recorded yet, or the 4 s interval
            // has passed.
            bool due = force || runChanged || (!NavNextRequest.TryGetValue(id, out nextRequest) || now >= nextRequest);
            // A 3.5 m drift of the destination retargets the path.
            bool destinationChanged = !NavLastDestination.TryGetValue(id, out lastDestination) || (lastDestination - destination).sqrMagnitude >= 12.25f;
            // Replanning never starts while a plan is in
            // flight; without a fresh reason an existing path is only
            // re-requested 3.5 s after the regular request interval.
            if (due && !planning && (force || runChanged || destinationChanged || !hasPath || now >= nextRequest + 3.5f)) {
                // A forced repath or run change drops the current path and its pending and route
                // records before requesting again.
                if (force || runChanged) { nav.clearPath(); NavPendingSince.Remove(id); NavRouteAcquiredLog.Remove(id); }
                float speed = running ? 1.15f : 0.6f;
                var navPet = wolf as EntityWolfPetK23G1C;
                if (navPet != null && navPet.WolfPetBornPup) speed *= WolfPetFamily.StageSpeedFactor(navPet);
                wolf.MovementRunning = running;
                wolf.FindPath(destination, speed, false, null);
                NavForceRepath.Remove(id);
                // The pending time is recorded only if the request actually started planning.
                if (nav.isPlanningPath()) NavPendingSince[id] = now;
                NavLastDestination[id] = destination;
                NavLastRunning[id] = running;
                // The next routine request is allowed 4 s later.
                NavNextRequest[id] = now + 4f;
                if (!force) LogNativeNav(id, now, "NAV_PATH_REQUEST target=" + destination + " speed=" + speed.ToString("F2") + " break=false");
                hasPath = nav.HasPath();
            }
            // While a path exists the navigator is advanced every tick and the caller skips legacy
            // movement.
            if (hasPath) {
                NavRouteAcquiredLog.Add(id);
                wolf.MovementRunning = running;
                nav.UpdateNavigation();
                return true;
            }
            return false;
        } catch (Exception ex) {
            NavDisabled.Add(id);
            Debug.LogWarning("[WolfPet K2.5H] NAV_DISABLED wolf=" + id + " reason=" + ex.GetType().Name + " " + ex.Message + " ; legacy movement remains active");
            return false;
        }
    }

    private static void LogNativeNav(int id, float now, string message) {
        float last;
        if (!NavLastMessage.TryGetValue(id, out last) || now - last >= 10f) {
            NavLastMessage[id] = now;
        }
    }
    /// <summary>
    /// Forgets native follow bookkeeping and clears the navigator's path. NavDisabled is kept, so a
    /// wolf already switched to legacy movement stays there.
    /// </summary>
    public static void ClearNativeFollow(EntityAlive wolf) {
        if (wolf == null) return;
        int id = wolf.entityId;
        NavNextRequest.Remove(id); NavLastRunning.Remove(id); NavLastDestination.Remove(id); NavPendingSince.Remove(id); NavForceRepath.Remove(id); NavRouteAcquiredLog.Remove(id);
        try {
            GamePath.PathNavigate nav = wolf.getNavigator();
            if (nav != null) nav.clearPath();
        } catch (Exception ex) { Debug.LogWarning("[WolfPet K2.5H] NAV_CLEAR_WARN wolf=" + id + " " + ex.GetType().Name); }
    }

    // Explicit save/unload/teleport invalidation. Native
    // navigation/wander caches and command line remain runtime-only;
    // only the persisted mode byte travels in the bag item metadata.
    public static void ClearNavigationCaches(EntityAlive wolf) {
        // Full navigation reset: the combat phase is forgotten, the native path cleared, native
        // navigation re-enabled, and the stuck, follow-audit and recovery state dropped.
        if (wolf == null) return;
        int id = wolf.entityId;
        // Forget the reactive combat phase/timers so a transfer,
        // home life, native animation or Go order cannot inherit a
        // stale withdrawal/attack phase.
        WolfPetReactiveCombat.Forget(id);
        ClearNativeFollow(wolf);
        NavLastMessage.Remove(id); NavDisabled.Remove(id); NavUnsupportedLogged.Remove(id); NavStuckLastRepath.Remove(id); NavStuckRepathAttempts.Remove(id);
        FollowAuditPosition.Remove(id); FollowAuditTime.Remove(id); FollowAuditLastLog.Remove(id);
        RecoveryWaypoint.Remove(id); RecoveryUntil.Remove(id); RecoveryCooldown.Remove(id); RecoveryDirection.Remove(id);
    }
    /// <summary>
    /// Drops every per-wolf runtime entry in this class and asks the other systems to forget the
    /// id; TakeWolf calls it after a confirmed removal. Persisted fields on the entity are not
    /// touched.
    /// </summary>
    public static void ClearRuntimeForUnload(EntityAlive wolf) {
        if (wolf == null) return;
        int id = wolf.entityId;
        WolfPetVehicle.Forget(wolf);
        WolfPetOrders.Cancel(id);
        WolfPetBowls.Cancel(id);
        WolfPetWildWander.Forget(id);
        WolfPetFamily.Forget(id);
        NativeStatNextAudit.Remove(id);
        WolfPetHealthTrace.Forget(id);
        WolfPetSpawnHealthGuard.Forget(id);
        ClearNavigationCaches(wolf);
        Modes.Remove(id); Anchors.Remove(id); Targets.Remove(id); NextTargetTime.Remove(id); LastTick.Remove(id); CareLastTick.Remove(id);
        WolfPetSurvival.Forget(id); WolfPetFurTint.Forget(id); WolfPetSexSize.Forget(id); WolfPetLoyalty.Forget(id); WolfPetHome.Forget(id); WolfPetNativeAnimations.Forget(id);
        LastPosition.Remove(id); LastMovementCheck.Remove(id); OwnerSamplePosition.Remove(id); OwnerSampleTime.Remove(id); OwnerSpeed.Remove(id);
        SprintStates.Remove(id); CatchupStates.Remove(id); RunningStates.Remove(id); LastDiagnostic.Remove(id); Warned.Remove(id); Bound.Remove(id);
    }

    /// <summary>
    /// Every 5 s or more, a wolf more than 4.5 m from its owner that moved under 0.6 m horizontally
    /// (0.36 is 0.6 squared) counts as stuck. With a native path in use, a repath is forced at most
    /// once per 12 s and the third attempt disables native navigation. Without one, a short
    /// sidestep detour is planned.
    /// </summary>
    private static void AuditFollowStuck(EntityAlive wolf, float ownerDistance, float now) {
        int id = wolf.entityId;
        Vector3 previous; float previousTime;
        // The first call only takes a sample.
        if (!FollowAuditPosition.TryGetValue(id, out previous) || !FollowAuditTime.TryGetValue(id, out previousTime)) {
            FollowAuditPosition[id] = wolf.position;
            FollowAuditTime[id] = now;
            return;
        }
        // Under 5 s since the sample, nothing is updated, so each window spans at least 5 s.
        if (now - previousTime < 5f) return;
        Vector3 delta = wolf.position - previous; delta.y = 0f;
        if (ownerDistance > 4.5f && delta.sqrMagnitude < 0.36f) {
            float lastWarning;
            if (!FollowAuditLastLog.TryGetValue(id, out lastWarning) || now - lastWarning > 12f) {
                Debug.LogWarning("[WolfPet K2.5D] FOLLOW_STUCK wolf=" + id + " ownerDistance=" + ownerDistance.ToString("F2") + " moved=" + delta.magnitude.ToString("F2") + " wolfY=" + wolf.position.y.ToString("F2"));
                FollowAuditLastLog[id] = now;
            }
            bool navHasPath = false;
            // Native navigation counts as active only when enabled for the wolf and the navigator
            // has or is planning a path; exceptions leave it counted as inactive.
            try { GamePath.PathNavigate nav = wolf.getNavigator(); navHasPath = !NavDisabled.Contains(id) && nav != null && nav.GetType().Name == "ASPPathNavigate" && (nav.HasPath() || nav.isPlanningPath()); } catch { }
            if (navHasPath) {
                // Do not treat an active native route as dead merely because
                // the 5-second displacement probe is still warming up. At most
                // one repath per twelve seconds is scheduled; consecutive
                // failures still degrade to Plan B below.
                float lastRepath;
                if (!NavStuckLastRepath.TryGetValue(id, out lastRepath) || now - lastRepath >= 12f) {
                    int attempts = 0; NavStuckRepathAttempts.TryGetValue(id, out attempts); attempts++;
                    NavStuckRepathAttempts[id] = attempts; NavStuckLastRepath[id] = now;
                    // The third stalled attempt, at least 24 s after the first, disables native
                    // navigation so the detour below can take over in this same call.
                    if (attempts >= 3) {
                        NavDisabled.Add(id); ClearNativeFollow(wolf);
                        Debug.LogWarning("[WolfPet K2.5I] NAV_STUCK_FALLBACK wolf=" + id + " after=" + attempts + " stalled path attempts");
                        navHasPath = false;
                    } else { NavForceRepath.Add(id); NavNextRequest[id] = now; }
                }
            }
            float cooldown;
            // A detour starts only without an active native path, without a detour already running
            // and after the 15 s cooldown.
            if (!navHasPath && !RecoveryUntil.ContainsKey(id) && (!RecoveryCooldown.TryGetValue(id, out cooldown) || now >= cooldown)) {
                EntityPlayer owner = FindOwner(wolf);
                if (owner != null) {
                    Vector3 toOwner = owner.position - wolf.position; toOwner.y = 0f;
                    // No detour when the owner is within 1 m horizontally, since no direction can
                    // be derived.
                    if (toOwner.sqrMagnitude > 1f) {
                        toOwner.Normalize();
                        int direction;
                        if (!RecoveryDirection.TryGetValue(id, out direction)) direction = 1;
                        // The side flips on every detour, and the default of 1 makes the first
                        // detour use -1.
                        direction = -direction;
                        RecoveryDirection[id] = direction;
                        // Perpendicular to the owner direction: with the owner along +x, toOwner
                        // is (1,0,0) and the sideways vector is (0,0,1) times the side, so the
                        // first waypoint is 2.5 m toward -z and 1.25 m toward the owner.
                        Vector3 sideways = new Vector3(-toOwner.z, 0f, toOwner.x) * direction;
                        RecoveryWaypoint[id] = wolf.position + sideways * 2.5f + toOwner * 1.25f;
                        // The detour lasts 2.25 s, and the next one can start no sooner than 15 s
                        // later.
                        RecoveryUntil[id] = now + 2.25f;
                        RecoveryCooldown[id] = now + 15f;
                    }
                }
            }
        }
        // Real movement clears the repath count, so only consecutive stalled windows lead to
        // disabling.
        if (delta.sqrMagnitude >= 0.36f) { NavStuckRepathAttempts.Remove(id); NavStuckLastRepath.Remove(id); }
        FollowAuditPosition[id] = wolf.position;
        FollowAuditTime[id] = now;
    }

    /// <summary>
    /// Restores the native stat to the fixed cap when it has drifted by more than 0.25; current
    /// health is not touched.
    /// </summary>
    public static void ReconcileHealthAfterUpdate(EntityAlive wolf) {
        var pet = wolf as EntityWolfPetK23G1C;
        if (pet == null || pet.WolfPetFixedMaxHealth <= 0 || pet.Stats == null || pet.Stats.Health == null) return;
        if (Mathf.Abs(pet.Stats.Health.ModifiedMax - pet.WolfPetFixedMaxHealth) > 0.25f) SyncNativeHealthStat(pet, pet.WolfPetFixedMaxHealth, "k24_post_reconcile");
    }

    /// <summary>
    /// Per-wolf update, run at most once per 0.35 s. It runs the health-cap audit and care, then
    /// lets the first system that claims the wolf end the tick: downed handling, ownerless wander,
    /// vehicle, defense, manual attack, recall, reactive combat, kennel go and bowls. Otherwise
    /// Stay does nothing, Follow moves to a spot beside the owner and Free roams around the anchor.
    /// </summary>
    public static void Tick(EntityAlive wolf) {
        float now = Time.time;
        float previous;
        if (LastTick.TryGetValue(wolf.entityId, out previous) && now - previous < 0.35f) return;
        LastTick[wolf.entityId] = now;
        // A native divergence resyncs the stat capacity to
        // the authoritative fixed value but never touches current health.
        var integrityPet = wolf as EntityWolfPetK23G1C;
        float nextIntegrityAudit;
        if (integrityPet != null && integrityPet.WolfPetFixedMaxHealth > 0 && (!NativeStatNextAudit.TryGetValue(wolf.entityId, out nextIntegrityAudit) || now >= nextIntegrityAudit)) {
            // The next audit time is set before syncing, so a failing sync is retried only 3 s
            // later.
            NativeStatNextAudit[wolf.entityId] = now + 3f;
            SyncNativeHealthStat(integrityPet, integrityPet.WolfPetFixedMaxHealth, "periodic_audit");
        }
        TickCare(wolf, now);
        var pet = wolf as EntityWolfPetK23G1C;
        if (pet != null && pet.WolfPetDowned) {
            // A downed wolf cannot be commanded, defend, follow,
            // go home, ride vehicles or chase anything.
            WolfPetVehicle.Forget(wolf);
            // A downed wolf is held at exactly 1 health, with no target, no running and no native
            // path.
            if (wolf.Health != 1) { wolf.Health = 1; }
            wolf.SetAttackTarget(null, 0);
            wolf.MovementRunning = false;
            ClearNativeFollow(wolf);
            return;
        }
        EntityPlayer owner = FindOwner(wolf);
        // Without a loaded owner, ownerless wolves wander and can be tamed, while an owned wolf
        // whose owner isn't present does nothing this tick.
        if (owner == null) {
            WolfPetVehicle.Forget(wolf);
            // Ownerless wolves wander and can be tamed.
            if (pet != null && string.IsNullOrEmpty(pet.WolfPetOwnerKey)) WolfPetWildWander.Tick(pet, now);
            return;
        }
        if (pet != null && WolfPetVehicle.Tick(pet, owner, now)) return;
        if (pet != null && WolfPetFamily.TickDefense(pet, now)) return;
        // In-world combat pursuit outranks follow/stay leash.
        if (pet != null && WolfPetOrders.HasManualAttack(pet)) { WolfPetHome.CancelGo(pet.entityId); if (WolfPetOrders.TickAttackMovement(pet, now)) return; }
        if (WolfPetOrders.TickRecall(wolf, owner, now)) return;
        if (WolfPetReactiveCombat.Update(wolf, owner, now)) return;
        if (pet != null && WolfPetHome.TickGo(pet, owner, now)) return;
        if (pet != null && WolfPetBowls.TickMovement(pet, now)) return;
        WolfPetCombatAudit.Sample(wolf, owner, now);
        WolfPetCombatDiagnostics.Sample(wolf, now);
        int id = wolf.entityId;
        Mode mode;
        if (!Modes.TryGetValue(id, out mode)) {
            // The mode is restored from the persisted byte, with values above Free read as Follow,
            // and the saved anchor is restored when one was set.
            int restored = pet == null || pet.WolfPetCommand > (byte)Mode.Free ? 0 : pet.WolfPetCommand;
            Modes[id] = mode = (Mode)restored;
            if (pet != null && pet.WolfPetAnchorSet) Anchors[id] = pet.WolfPetAnchor;
        }
        if (WolfPetOrders.TickAttackMovement(wolf, now)) return;
        if (mode == Mode.Stay) return;

        if (mode == Mode.Follow) {
            Vector3 toWolf = wolf.position - owner.position;
            float ownerVerticalDistance = Mathf.Abs(toWolf.y);
            toWolf.y = 0f;
            float ownerHorizontalDistance = toWolf.magnitude;
            // Full 3D distance, used by the catch-up latch and the stuck audit.
            float ownerDistance = Mathf.Sqrt(ownerHorizontalDistance * ownerHorizontalDistance + ownerVerticalDistance * ownerVerticalDistance);
            float ownerSpeed = SampleOwnerSpeed(wolf, owner, now);
            bool shouldRun = ShouldRun(wolf, ownerSpeed, ownerDistance);
            // Within a generous arrival band, hold position instead of
            // FindPath-ing endlessly to an unreachable 3D target.
            if (ownerHorizontalDistance < 2.8f && ownerVerticalDistance < 0.9f) {
                // Resetting the catch-up latch at arrival means the wolf must fall more than 18 m
                // behind again before catch-up running resumes.
                CatchupStates[id] = false;
                wolf.MovementRunning = false;
                ClearNativeFollow(wolf);
                TraceMovement(wolf, ownerSpeed, ownerDistance, false, now);
                return;
            }
            // The stand spot is 1.8 m from the owner on the wolf's side: owner at the origin and
            // wolf at (6,0,0) give (1.8,0,0). Within 5 cm horizontally the spot is the owner's own
            // position.
            Vector3 standSlot = owner.position + (ownerHorizontalDistance > .05f ? toWolf / ownerHorizontalDistance : Vector3.zero) * 1.8f;
            TraceMovement(wolf, ownerSpeed, ownerDistance, shouldRun, now);
            // The audit runs before native pathing, so a repath it forces takes effect in this
            // same tick.
            AuditFollowStuck(wolf, ownerDistance, now);
            if (TryNativeFollow(wolf, standSlot, shouldRun, now)) return;
            Vector3 waypoint;
            float until;
            // A running detour is walked until 2.25 s pass or the wolf is within 0.8 m of the
            // waypoint (0.64 is 0.8 squared).
            if (RecoveryWaypoint.TryGetValue(id, out waypoint) && RecoveryUntil.TryGetValue(id, out until)) {
                Vector3 remaining = wolf.position - waypoint; remaining.y = 0f;
                if (now >= until || remaining.sqrMagnitude < 0.64f) { RecoveryWaypoint.Remove(id); RecoveryUntil.Remove(id); }
                else { Move(wolf, waypoint, false); return; }
            }
            // Legacy fallback: a direct move order to the stand spot, running when either
            // ShouldRun latch is on.
            Move(wolf, standSlot, shouldRun);
            return;
        }

        // Tether: free-roam is always measured from the saved
        // anchor (command arrival), never a floating per-tick origin.
        Vector3 anchor;
        // Without a stored anchor the current position becomes the anchor and is kept from then
        // on.
        if (!Anchors.TryGetValue(id, out anchor)) { anchor = wolf.position; Anchors[id] = anchor; }
        Vector3 anchorDelta = wolf.position - anchor; anchorDelta.y = 0f;
        // 324 is 18 squared; beyond 18 m horizontally the wolf is pathed back toward the anchor at
        // a walk before any roaming, or walked there by legacy Move while no native path runs.
        if (anchorDelta.sqrMagnitude > 324f) { if (!OrderNativeFollow(wolf, anchor, false, now)) Move(wolf, anchor, false); return; } // 18 m hard tether

        float next;
        if (!NextTargetTime.TryGetValue(id, out next)) next = 0f;
        Vector3 target;
        bool hasTarget = Targets.TryGetValue(id, out target);
        if (hasTarget) {
            Vector3 toTarget = target - wolf.position; toTarget.y = 0f;
            // A target within 2.2 m counts as reached: the wolf halts and the next target is
            // chosen after a random 1–3 s pause.
            if (toTarget.sqrMagnitude < 2.2f * 2.2f) {
                Targets.Remove(id);
                ClearNativeFollow(wolf);
                Move(wolf, wolf.position, false);
                NextTargetTime[id] = now + 1f + (float)Random.NextDouble() * 2f;
                return;
            }
            Vector3 recentStart;
            // Each 8.5 s the window is checked; under 0.5 m moved (0.25 is 0.5 squared) drops the
            // target, halts the wolf and retries after 1.5 s.
            if (LastPosition.TryGetValue(id, out recentStart) && LastMovementCheck.TryGetValue(id, out previous) && now - previous >= 8.5f) {
                Vector3 moved = wolf.position - recentStart; moved.y = 0f;
                if (moved.sqrMagnitude < 0.25f) { Targets.Remove(id); NextTargetTime[id] = now + 1.5f; ClearNativeFollow(wolf); Move(wolf, wolf.position, false); hasTarget = false; }
                LastPosition[id] = wolf.position; LastMovementCheck[id] = now;
            }
            // A live target keeps being pursued through native pathing at a walk, else by legacy
            // Move.
            if (hasTarget) { if (!OrderNativeFollow(wolf, target, false, now)) Move(wolf, target, false); return; }
        }
        if (now < next) return;

        // A new target lies 5–11 m from the anchor in a random direction, at the wolf's current
        // height: angle 0 and distance 8 give the anchor plus (8,0,0).
        double angle = Random.NextDouble() * Math.PI * 2.0;
        float distance = 5f + (float)Random.NextDouble() * 6f;
        Vector3 candidate = anchor + new Vector3((float)Math.Cos(angle) * distance, 0f, (float)Math.Sin(angle) * distance);
        candidate.y = wolf.position.y;
        Targets[id] = candidate;
        LastPosition[id] = wolf.position;
        LastMovementCheck[id] = now;
        // While a target exists this time is not checked; arrival or a stuck drop replaces it with
        // a shorter pause.
        NextTargetTime[id] = now + 16f;
        // The old path is cleared and a legacy halt issued before native pathing toward the new
        // target is requested; without a native path a legacy Move walks there instead.
        ClearNativeFollow(wolf);
        Move(wolf, wolf.position, false);
        if (!OrderNativeFollow(wolf, candidate, false, now)) Move(wolf, candidate, false);
    }
}
