/*
 * Carries a pet wolf along while its local owner is attached to a vehicle entity, by hiding and
 * freezing the same wolf instance rather than replacing it. Tick runs for each wolf and owner pair
 * and returns true while this class controls the wolf's movement for that tick. On boarding,
 * BeginRide records the enabled state of the wolf's renderers, colliders and rigidbodies and then
 * disables them. While the owner rides, RelayParkedRide hops the hidden wolf to a point 12m behind
 * the owner whenever it falls 28m behind. After dismount, FindSafeDrop picks standing space near
 * the owner, MoveSafely moves entity and scene root together, Restore writes the recorded state
 * back, and an ExitWatch guards the wolf for four seconds. All shared state is static: Rides and
 * ExitWatches are keyed by wolf entityId, and reflection lookups are cached once per process.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using UnityEngine;

// Strict vehicle API (AttachedToEntity must be a vehicle entity).
// One wolf may ride while mounted. Mounted wolves stay parked/hidden; on
// disembark the wolf is restored at a safe site near its owner and later
// bond/grounding is left to the normal retained systems.
public static class WolfPetVehicle
{
    /// <summary>
    /// Horizontal reach for boarding, compared as a squared distance in BeginRide: a wolf 8m from
    /// its owner on flat ground boards, one 11m away does not.
    /// </summary>
    private const float BoardRadius = 10f;
    /// <summary>
    /// Largest height difference between wolf and owner that still allows boarding; it is checked
    /// before the horizontal test, so a wolf 4m below its owner is refused even when directly
    /// beneath.
    /// </summary>
    private const float VerticalBoardLimit = 3.5f;
    /// <summary>
    /// MinDropDistance and MaxDropDistance are the inner and outer ring radii searched by
    /// FindSafeDrop; its three tiers lerp between them, giving rings of 4, 5.5 and 7 metres.
    /// </summary>
    private const float MinDropDistance = 4f;
    private const float MaxDropDistance = 7f;

    /// <summary>
    /// State of one active ride, stored in Rides under the wolf's entityId from boarding until
    /// disembark, the unhide fallback or Forget.
    /// </summary>
    private sealed class Ride
    {
        public EntityWolfPetK23G1C Pet;
        /// <summary>
        /// PlayerKey of the owner at boarding; Tick ends the ride as soon as the current owner's
        /// key differs.
        /// </summary>
        public string OwnerKey;
        /// <summary>
        /// Wolf position when the ride began; the exit watch treats a wolf found within 4m of this
        /// spot after dismount as pulled back there.
        /// </summary>
        public Vector3 BeforeBoard;
        public EntityPlayer Owner;
        /// <summary>
        /// Time of the last throttled warning for this ride; it is shared by the chunk-relay wait
        /// (every 3s) and the safe-ground wait (every 2s).
        /// </summary>
        public float LastDropWarning;
        /// <summary>
        /// Zero while mounted; set on the first unmounted tick and used for the 0.75s grace and the
        /// 5s fallback.
        /// </summary>
        public float DismountStarted;
        public Vector3 LastMountedOwnerPosition;
        /// <summary>
        /// Read directly from owner.AttachedToEntity at boarding; FindSafeDrop uses it to keep the
        /// drop site away from the vehicle body.
        /// </summary>
        public Entity Vehicle;
        /// <summary>
        /// Pre-ride canCCMove, valid only once ControllerStateSaved is set; the flag stops later
        /// FreezeWolfForRide calls from overwriting it with the false value they set themselves.
        /// </summary>
        public bool WasCanCCMove;
        public bool ControllerStateSaved;
        /// <summary>
        /// Next time the mounted tick re-applies hiding and freezing, which happens once per
        /// second.
        /// </summary>
        public float NextHiddenRefresh;
        /// <summary>
        /// Throttle time and hop counter for RelayParkedRide; LastRelayTime is seeded at boarding,
        /// so the first relay cannot happen sooner than half a second later.
        /// </summary>
        public float LastRelayTime;
        public int RelayCount;
        /// <summary>
        /// Each list records a component's state once, when first seen; Restore writes these values
        /// back, so the first-seen state always wins.
        /// </summary>
        public readonly List<RendererSnapshot> Renderers = new List<RendererSnapshot>();
        public readonly List<ColliderSnapshot> Colliders = new List<ColliderSnapshot>();
        public readonly List<BodySnapshot> Bodies = new List<BodySnapshot>();
    }
    /// <summary>
    /// Post-dismount guard for one wolf, kept in ExitWatches under its entityId; it lives at most 4
    /// seconds and may resnap the wolf to SafeSite at most twice.
    /// </summary>
    private sealed class ExitWatch { public EntityWolfPetK23G1C Pet; public EntityPlayer Owner; public Vector3 SafeSite; public Vector3 BeforeBoard; public float Since; public float NextLog; public int Resnaps; }

    private sealed class RendererSnapshot
    {
        public Renderer Target;
        public bool WasEnabled;
    }
    private sealed class ColliderSnapshot
    {
        public Collider Target;
        public bool WasEnabled;
    }
    private sealed class BodySnapshot
    {
        public Rigidbody Target;
        public bool WasKinematic;
        public bool UsedGravity;
    }

    /// <summary>
    /// Active rides keyed by wolf entityId; while an entry exists the wolf is hidden and frozen.
    /// </summary>
    private static readonly Dictionary<int, Ride> Rides = new Dictionary<int, Ride>();
    /// <summary>
    /// An entry exists only from a successful disembark until the watch expires or is cancelled.
    /// </summary>
    private static readonly Dictionary<int, ExitWatch> ExitWatches = new Dictionary<int, ExitWatch>();
    /// <summary>
    /// Codes already warned about; WarnOnce keeps each code to one log line for the whole process
    /// lifetime.
    /// </summary>
    private static readonly HashSet<string> Warnings = new HashSet<string>();
    /// <summary>
    /// Members resolved from RideMembers on the player type during the first IsVehicleRide call;
    /// only the one named AttachedToEntity decides mounted state, and the others only feed log
    /// snapshots.
    /// </summary>
    private static readonly List<MemberInfo> rideAccessors = new List<MemberInfo>();
    /// <summary>
    /// Names probed once on the player type; each name resolves to at most one member, trying a
    /// parameterless method first, then a property, then a field.
    /// </summary>
    private static readonly string[] RideMembers = new[] { "GetAttachedEntity", "GetAttachedToEntity", "GetVehicle", "GetVehicleEntity", "GetAttachedVehicle", "IsInVehicle", "IsOnVehicle", "IsRidingVehicle", "IsRiding", "IsAttachedToEntity", "AttachedToEntity", "AttachedEntity", "AttachedToEntityId", "AttachedEntityId", "attachedToEntityId", "attachedEntityId", "attachedToEntity", "attachedEntity", "AttachedVehicle", "attachedVehicle", "VehicleEntity", "vehicleEntity", "isAttachedToEntity", "isRiding", "isInVehicle" };
    /// <summary>
    /// FindVisual lookup for VisualPosition; the flag ensures the lookup runs once, even when it
    /// finds nothing.
    /// </summary>
    private static MethodInfo nativeVisualProbe; private static bool visualProbeScanned;
    private static bool reflectionScanned;
    private static readonly HashSet<int> moveHelperStopReported = new HashSet<int>();
    private static readonly HashSet<int> physicsAuditReported = new HashSet<int>();
    private static readonly HashSet<int> nativeSyncAuditReported = new HashSet<int>();
    /// <summary>
    /// Teleport method found once by TryNativeTeleport; it stays null if neither candidate name
    /// exists.
    /// </summary>
    private static MethodInfo nativeSetPosition; private static MethodInfo nativeTeleport; private static bool teleportScanned;
    /// <summary>
    /// Stop method cached for one helper type; StopOldMoveHelper looks it up again whenever a
    /// helper of a different runtime type appears.
    /// </summary>
    private static MethodInfo moveHelperStop; private static Type moveHelperStopType;
    private static FieldInfo positionField; private static PropertyInfo positionProperty;
    private static bool moveScanned;
    /// <summary>
    /// GetBlock overload and block-type accessor found once by ReadVoxelType; if either is missing,
    /// every voxel read returns false and FindSafeDrop relies on its raycast pass.
    /// </summary>
    private static MethodInfo voxelGetBlock; private static FieldInfo voxelTypeField; private static PropertyInfo voxelTypeProperty;
    private static bool voxelScanned;
    private static float nextFeatureReport;
    private static float nextMountSnapshot;
    /// <summary>
    /// Throttle for the boarding-denied warning, shared by all wolves.
    /// </summary>
    private static float nextBoardDenied;
    private static readonly List<MemberInfo> extraRideAccessors = new List<MemberInfo>();
    /// <summary>
    /// Mount transition tracking is global rather than per wolf: it remembers the last owner and
    /// mounted value seen by any Tick call, so a transition is logged once per change.
    /// </summary>
    private static bool lastMountValue;
    private static bool mountPreviouslyReported;
    private static int lastMountOwner = -1;

    /// <summary>
    /// Writes one fixed feature line to the log.
    /// </summary>
    public static void Report()
    {
        Debug.Log("[WolfPet K16k24a] SP_RELEASE_CANDIDATE_STATIC_PORTRAIT NO_DEV_HOTKEYS GUN_BOND_PENALTY_30_60 VEHICLE_STRICT_ATTACHED_ONLY VEHICLE_EXIT_HELPER_STOP HOME_STROLL_PACING LEGACY_FOLLOW_RESTORED NO_FRESH_ENTITY_EXIT VEHICLE_NATIVE_SETPOSITION_2ARG VEHICLE_PARKED_STASIS VEHICLE_PHYSICS_SCENE_COORDS VEHICLE_CHUNK_RELAY HOME_MICROWALK_FALLBACK GO_HOME_MAX_50M WOLF_HOME_PEER_AVOIDANCE HOME_BEST_SAFE_STEP HOME_PEER_SOURCE_RESILIENT HOME_NATURAL_PACING OPTIONAL_WOLF_HP_NAME: K16k13 same-entity vehicle/legacy Follow retained; K16k15/16 home AI, Go Home and peer avoidance retained; static Stats art; MP unsupported; SP release QA pending.");
    }

    /// <summary>
    /// HashSet.Add returns false for a code already present, so repeat calls with that code log
    /// nothing even if the message differs; codes built from an index or an exception type warn
    /// once per distinct value.
    /// </summary>
    private static void WarnOnce(string code, string message)
    {
        if (Warnings.Add(code)) Debug.LogWarning("[WolfPet K16j] " + message);
    }

    /// <summary>
    /// Walks the type and all its base types, matching lowercase class names against vehicle words,
    /// so a subclass of any matching class counts too; for example a class named MyMinibikeRig
    /// matches through "minibike".
    /// </summary>
    private static bool VehicleType(Type type)
    {
        for (Type current = type; current != null; current = current.BaseType)
        {
            string name = current.Name.ToLowerInvariant();
            if (name.IndexOf("vehicle", StringComparison.Ordinal) >= 0 ||
                name.IndexOf("motorcycle", StringComparison.Ordinal) >= 0 ||
                name.IndexOf("minibike", StringComparison.Ordinal) >= 0 ||
                name.IndexOf("gyrocopter", StringComparison.Ordinal) >= 0 ||
                name.IndexOf("bicycle", StringComparison.Ordinal) >= 0 ||
                name.IndexOf("vjeep", StringComparison.Ordinal) >= 0) return true;
        }
        return false;
    }

    /// <summary>
    /// Methods are invoked with no arguments and properties without an index; anything else is cast
    /// to FieldInfo, which throws for other member kinds, so callers wrap this in try/catch.
    /// </summary>
    private static object ReadMember(MemberInfo member, object target)
    {
        if (member is MethodInfo) return ((MethodInfo)member).Invoke(target, null);
        if (member is PropertyInfo) return ((PropertyInfo)member).GetValue(target, null);
        return ((FieldInfo)member).GetValue(target);
    }

    private static bool IsTrueVehicleValue(object raw, string name)
    {
        return IsTrueVehicleValue(raw, name, 0);
    }

    /// <summary>
    /// Bools are taken as they are, entities are judged by type, components by the names of their
    /// transform and its parents, integers as entity IDs looked up in the world, and other objects
    /// by recursing into their members.
    /// </summary>
    private static bool IsTrueVehicleValue(object raw, string name, int depth)
    {
        if (raw == null) return false;
        if (raw is bool) return (bool)raw;
        if (raw is Entity) return VehicleType(raw.GetType());
        if (raw is Component)
        {
            Component component = (Component)raw;
            try
            {
                // Walks from the component up through every parent transform, so an object nested
                // anywhere under a root whose name contains a vehicle word counts; an exception
                // during the walk yields false.
                for (Transform t = component.transform; t != null; t = t.parent)
                {
                    string lower = t.name.ToLowerInvariant();
                    if (lower.Contains("vehicle") || lower.Contains("motorcycle") || lower.Contains("minibike") || lower.Contains("gyro") || lower.Contains("bicycle") || lower.Contains("jeep")) return true;
                }
            }
            catch { }
            return false;
        }
        if (VehicleType(raw.GetType())) return true;
        // Integers are treated as entity IDs, and zero or negative means no entity; a long outside
        // int range makes Convert throw, which also yields false. For example, 5 resolves to the
        // entity with ID 5 and is true only if its type passes VehicleType.
        if (raw is int || raw is uint || raw is short || raw is long)
        {
            int id; try { id = Convert.ToInt32(raw); } catch { return false; }
            if (id <= 0) return false;
            try
            {
                World world = GameManager.Instance == null ? null : GameManager.Instance.World;
                Entity vehicle = world == null ? null : world.GetEntity(id);
                return vehicle != null && VehicleType(vehicle.GetType());
            }
            catch { return false; }
        }
        // Recursion stops after two nested levels and only enters types whose names mention
        // attach, vehicle, seat, mount or riding, so unrelated objects are never searched.
        if (depth >= 2) return false;
        string rawName = raw.GetType().Name.ToLowerInvariant();
        bool mountRelatedType = rawName.Contains("attach") || rawName.Contains("vehicle") ||
            rawName.Contains("seat") || rawName.Contains("mount") || rawName.Contains("riding");
        if (!mountRelatedType) return false;
        const BindingFlags flags = BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance;
        foreach (FieldInfo field in raw.GetType().GetFields(flags))
        {
            string memberName = field.Name.ToLowerInvariant();
            // Only members whose names mention entity, vehicle, parent or target are followed;
            // values that refer back to the object itself are skipped to avoid an immediate loop.
            if (!memberName.Contains("entity") && !memberName.Contains("vehicle") && !memberName.Contains("parent") && !memberName.Contains("target")) continue;
            try { object nested = field.GetValue(raw); if (nested != null && !ReferenceEquals(nested, raw) && IsTrueVehicleValue(nested, field.Name, depth + 1)) return true; } catch { }
        }
        foreach (PropertyInfo property in raw.GetType().GetProperties(flags))
        {
            string memberName = property.Name.ToLowerInvariant();
            if (!property.CanRead || property.GetIndexParameters().Length != 0) continue;
            if (!memberName.Contains("entity") && !memberName.Contains("vehicle") && !memberName.Contains("parent") && !memberName.Contains("target")) continue;
            try { object nested = property.GetValue(raw, null); if (nested != null && !ReferenceEquals(nested, raw) && IsTrueVehicleValue(nested, property.Name, depth + 1)) return true; } catch { }
        }
        return false;
    }

    /// <summary>
    /// Matches on lowercase substrings, so a member named IsMountedOnSomething passes through
    /// "mounted".
    /// </summary>
    private static bool LikelyMountMember(string member)
    {
        string lower = member.ToLowerInvariant();
        return lower.Contains("attach") || lower.Contains("riding") || lower.Contains("mounted") || lower.Contains("mountentity") || lower.Contains("invehicle") || lower.Contains("onvehicle") || lower.Contains("currentvehicle") || lower.Contains("seated");
    }

    /// <summary>
    /// Collects up to 48 extra accessors from the player type's hierarchy that have mount-related
    /// names and were not already found from RideMembers, then logs their names; these values
    /// appear only in log snapshots.
    /// </summary>
    private static void DiscoverMountedState(Type type)
    {
        const BindingFlags flags = BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.FlattenHierarchy;
        HashSet<string> known = new HashSet<string>();
        // Keys combine the declaring type and the member name, so a member seen again while
        // walking up base types is added only once.
        foreach (MemberInfo member in rideAccessors) known.Add(member.DeclaringType.FullName + "." + member.Name);
        for (Type current = type; current != null && current != typeof(object); current = current.BaseType)
            foreach (MemberInfo member in current.GetMembers(flags))
            {
                // Once 48 members are collected nothing more is added; the loop for each remaining
                // type exits at its first member.
                if (extraRideAccessors.Count >= 48) break;
                if (!LikelyMountMember(member.Name)) continue;
                string key = member.DeclaringType.FullName + "." + member.Name;
                if (known.Contains(key)) continue;
                try
                {
                    MethodInfo method = member as MethodInfo;
                    PropertyInfo property = member as PropertyInfo;
                    if (method != null)
                    {
                        // Methods are kept only if named Get… or Is…, non-generic, non-void and
                        // parameterless, because ReadMember invokes them with no arguments.
                        if ((!member.Name.StartsWith("Get", StringComparison.Ordinal) && !member.Name.StartsWith("Is", StringComparison.Ordinal)) ||
                            method.ContainsGenericParameters || method.ReturnType == typeof(void) || method.GetParameters().Length != 0) continue;
                    }
                    else
                    {
                        if (property != null && (!property.CanRead || property.GetIndexParameters().Length != 0)) continue;
                    }
                    // Events, constructors and nested types are neither methods, properties nor
                    // fields, so they are dropped here.
                    if (method == null && property == null && !(member is FieldInfo)) continue;
                    extraRideAccessors.Add(member); known.Add(key);
                }
                catch { }
            }
        List<string> names = new List<string>();
        foreach (MemberInfo member in extraRideAccessors) names.Add(member.DeclaringType.Name + "." + member.Name);
        Debug.Log("[WolfPet K16k5] VEHICLE_EXTRA_PROBES=" + (names.Count == 0 ? "none" : string.Join(",", names.ToArray())));
    }

    /// <summary>
    /// Entities become their type name and ID, such as "EntityX#42"; bools become "bool:true" or
    /// "bool:false"; integers become their type name and value; anything else becomes just its type
    /// name.
    /// </summary>
    private static string DescribeMountValue(object value)
    {
        if (value == null) return "null";
        if (value is Entity)
        {
            Entity entity = (Entity)value;
            return entity.GetType().Name + "#" + entity.entityId;
        }
        if (value is bool) return ((bool)value ? "bool:true" : "bool:false");
        if (value is int || value is uint || value is short || value is long) return value.GetType().Name + ":" + Convert.ToString(value);
        return value.GetType().Name;
    }

    /// <summary>
    /// Reads at most 15 primary and 24 extra probe members from the owner and logs them; a read
    /// that throws is recorded as ERR with the exception type instead of ending the loop.
    /// </summary>
    private static void SnapshotMountState(EntityPlayer owner, bool mounted)
    {
        List<string> states = new List<string>();
        int limit = 0;
        foreach (MemberInfo member in rideAccessors)
        {
            if (++limit > 15) break;
            try { states.Add(member.Name + "=" + DescribeMountValue(ReadMember(member, owner))); }
            catch (Exception ex) { states.Add(member.Name + "=ERR:" + ex.GetType().Name); }
        }
        limit = 0;
        foreach (MemberInfo member in extraRideAccessors)
        {
            if (++limit > 24) break;
            try { states.Add(member.DeclaringType.Name + "." + member.Name + "=" + DescribeMountValue(ReadMember(member, owner))); }
            catch (Exception ex) { states.Add(member.Name + "=ERR:" + ex.GetType().Name); }
        }
        Debug.Log("[WolfPet K16k5] VEHICLE_MOUNT_SNAPSHOT owner=" + owner.entityId + " mounted=" + (mounted ? "true" : "false") + " " + (states.Count == 0 ? "none" : string.Join(",", states.ToArray())));
    }

    /// <summary>
    /// Walks the owner transform's parent chain, matching names case-insensitively against vehicle
    /// words; any exception yields false after a single warning.
    /// </summary>
    private static bool ParentIsVehicle(EntityPlayer owner)
    {
        try
        {
            Transform child = owner.transform;
            for (Transform parent = child == null ? null : child.parent; parent != null; parent = parent.parent)
            {
                string name = parent.name;
                if (name.IndexOf("vehicle", StringComparison.OrdinalIgnoreCase) >= 0 ||
                    name.IndexOf("motorcycle", StringComparison.OrdinalIgnoreCase) >= 0 ||
                    name.IndexOf("minibike", StringComparison.OrdinalIgnoreCase) >= 0 ||
                    name.IndexOf("bicycle", StringComparison.OrdinalIgnoreCase) >= 0 ||
                    name.IndexOf("gyro", StringComparison.OrdinalIgnoreCase) >= 0) return true;
            }
        }
        catch (Exception ex) { WarnOnce("parentProbe", "VEHICLE_PARENT_PROBE_WARN " + ex.GetType().Name); }
        return false;
    }

    /// <summary>
    /// The first call resolves probe members on the runtime type of whatever owner it receives and
    /// logs them. Every call then reads only the AttachedToEntity member and returns true only when
    /// it holds an entity whose type passes VehicleType.
    /// </summary>
    private static bool IsVehicleRide(EntityPlayer owner)
    {
        if (owner == null) return false;
        if (!reflectionScanned)
        {
            // The flag is set before the scan starts, so the scan runs once per process even if it
            // throws partway through.
            reflectionScanned = true;
            const BindingFlags flags = BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance;
            Type playerType = owner.GetType();
            foreach (string name in RideMembers)
                try
                {
                    // For each name, a parameterless non-void method wins over a property, and a
                    // property wins over a field; the first match is added and the next name is
                    // tried.
                    MethodInfo method = playerType.GetMethod(name, flags, null, Type.EmptyTypes, null);
                    if (method != null && method.ReturnType != typeof(void) && !method.ContainsGenericParameters)
                    { rideAccessors.Add(method); continue; }
                    PropertyInfo property = playerType.GetProperty(name, flags);
                    if (property != null && property.CanRead && property.GetIndexParameters().Length == 0)
                    { rideAccessors.Add(property); continue; }
                    FieldInfo field = playerType.GetField(name, flags);
                    if (field != null) rideAccessors.Add(field);
                }
                catch (Exception ex) { WarnOnce("probe_" + name, "VEHICLE_MEMBER_PROBE_FAILED: " + name + " " + ex.GetType().Name); }
            string[] detected = new string[rideAccessors.Count];
            for (int i = 0; i < detected.Length; i++) detected[i] = rideAccessors[i].Name;
            Debug.Log("[WolfPet K16k3] VEHICLE_DETECT_PROBES=" + (detected.Length == 0 ? "none" : string.Join(",", detected)) +
                " playerType=" + playerType.FullName + " parentFallback=true");
            // When no name matched, up to 32 member names mentioning vehicle, attach, riding or
            // seat are logged to help diagnosis.
            if (detected.Length == 0)
            {
                // Discovery only; does not feed behavior or alter bonds.
                List<string> hints = new List<string>();
                foreach (MemberInfo member in playerType.GetMembers(flags))
                {
                    string lower = member.Name.ToLowerInvariant();
                    if ((lower.Contains("vehicle") || lower.Contains("attach") || lower.Contains("riding") || lower.Contains("seat")) && hints.Count < 32) hints.Add(member.Name);
                }
                Debug.Log("[WolfPet K16k3] VEHICLE_API_HINTS=" + (hints.Count == 0 ? "none" : string.Join(",", hints.ToArray())));
            }
            if (detected.Length == 0) WarnOnce("noRideMember", "VEHICLE_NO_EXPLICIT_MEMBER: checking vehicle-seat hierarchy; report this log if boarding still fails");
            DiscoverMountedState(playerType);
        }
        // Only the first member named AttachedToEntity is read; the method returns on it whether
        // the read succeeds or throws.
        foreach (MemberInfo member in rideAccessors)
        {
            if (member.Name != "AttachedToEntity") continue;
            // Non-null accessor alone is not proof: the attached entity must
            // be of a vehicle type.
            try { Entity attached = ReadMember(member, owner) as Entity; return attached != null && VehicleType(attached.GetType()); }
            catch (Exception ex) { WarnOnce("strict_attached", "VEHICLE_STRICT_READ_WARN AttachedToEntity " + ex.GetType().Name); return false; }
        }
        // Without an AttachedToEntity member the owner never counts as mounted, so no ride can
        // ever start.
        WarnOnce("strict_unavailable", "VEHICLE_STRICT_API_UNAVAILABLE AttachedToEntity not found; auto-carry disabled to protect wolves");
        return false;
    }

    /// <summary>
    /// Calls the parameterless Stop, or failing that StopMove, on the wolf's move helper so a path
    /// in progress does not keep driving the wolf. A null helper is ignored, and the helper and
    /// method pair is logged once per wolf.
    /// </summary>
    private static void StopOldMoveHelper(EntityWolfPetK23G1C pet)
    {
        try
        {
            object helper = WolfPetK23G1C.GetMoveHelperForVehicle(pet);
            if (helper == null) return;
            Type type = helper.GetType();
            // The cache is keyed on the helper's runtime type, so a method found on one helper
            // type is never invoked on another.
            if (moveHelperStopType != type)
            {
                moveHelperStopType = type;
                const BindingFlags flags = BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance;
                moveHelperStop = type.GetMethod("Stop", flags, null, Type.EmptyTypes, null);
                if (moveHelperStop == null) moveHelperStop = type.GetMethod("StopMove", flags, null, Type.EmptyTypes, null);
            }
            if (moveHelperStop != null) moveHelperStop.Invoke(helper, null);
            if (moveHelperStopReported.Add(pet.entityId)) Debug.Log("[WolfPet K16k8] VEHICLE_HELPER_STOP wolf=" + pet.entityId + " helper=" + type.Name + " method=" + (moveHelperStop == null ? "missing" : moveHelperStop.Name));
        }
        catch (Exception ex) { WarnOnce("moveHelperStop", "VEHICLE_HELPER_STOP_WARN " + ex.GetBaseException().GetType().Name); }
    }

    /// <summary>
    /// Stops the move helper, then zeroes forward input through SetMoveForward(0f) if the wolf's
    /// type has that method, then clears MovementRunning; other entity types are ignored. Unlike
    /// StopHomeStroll, it leaves native follow in place.
    /// </summary>
    public static void StopFollowDirectInput(EntityAlive wolf)
    {
        EntityWolfPetK23G1C pet = wolf as EntityWolfPetK23G1C;
        if (pet == null) return;
        StopOldMoveHelper(pet);
        try
        {
            const BindingFlags flags = BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance;
            MethodInfo method = pet.GetType().GetMethod("SetMoveForward", flags, null, new[] { typeof(float) }, null);
            if (method != null) method.Invoke(pet, new object[] { 0f });
        }
        catch (Exception ex) { WarnOnce("followZeroWalk", "FOLLOW_ZERO_WALK_WARN " + ex.GetBaseException().GetType().Name); }
        pet.MovementRunning = false;
    }

    /// <summary>
    /// Same stop sequence as StopFollowDirectInput, but native follow is cleared first so the
    /// follow target cannot restart movement.
    /// </summary>
    public static void StopHomeStroll(EntityWolfPetK23G1C pet)
    {
        if (pet == null) return;
        WolfPetK23G1C.ClearNativeFollow(pet);
        StopOldMoveHelper(pet);
        try
        {
            const BindingFlags flags = BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance;
            MethodInfo method = pet.GetType().GetMethod("SetMoveForward", flags, null, new[] { typeof(float) }, null);
            if (method != null) method.Invoke(pet, new object[] { 0f });
        }
        catch (Exception ex) { WarnOnce("zeroWalkInput", "HOME_STROLL_ZERO_WALK_WARN " + ex.GetBaseException().GetType().Name); }
        pet.MovementRunning = false;
    }

    /// <summary>
    /// Finds an instance TeleportTo or Teleport(Vector3) on EntityAlive once, then invokes it on
    /// the wolf; any failure returns false after a single warning.
    /// </summary>
    private static bool TryNativeTeleport(EntityWolfPetK23G1C pet, Vector3 destination)
    {
        try
        {
            if (!teleportScanned)
            {
                teleportScanned = true;
                const BindingFlags flags = BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance;
                foreach (string name in new[] { "TeleportTo", "Teleport" })
                {
                    nativeTeleport = typeof(EntityAlive).GetMethod(name, flags, null, new[] { typeof(UnityEngine.Vector3) }, null);
                    if (nativeTeleport != null && !nativeTeleport.IsStatic) break;
                    nativeTeleport = null;
                }
                Debug.Log("[WolfPet K16k8] VEHICLE_NATIVE_TELEPORT_API " + (nativeTeleport == null ? "unavailable" : nativeTeleport.Name));
            }
            if (nativeTeleport == null) return false;
            object result = nativeTeleport.Invoke(pet, new object[] { destination });
            // A void method returns null, which is not a bool, so it counts as success.
            return !(result is bool) || (bool)result;
        }
        catch (Exception ex) { WarnOnce("nativeTeleport", "VEHICLE_NATIVE_TELEPORT_WARN " + ex.GetBaseException().GetType().Name); return false; }
    }

    /// <summary>
    /// Moves each rigidbody from its recorded start position by the same scene delta and zeroes the
    /// velocities of non-kinematic bodies; returns how many bodies moved. The arrays must be
    /// index-aligned, otherwise nothing moves and 0 is returned. Example: a body at (10,2,5) with
    /// delta (3,0,-1) ends at (13,2,4).
    /// </summary>
    private static int ReconcileWolfPhysics(EntityWolfPetK23G1C pet, UnityEngine.Vector3[] before, Rigidbody[] bodies, UnityEngine.Vector3 unityDelta)
    {
        if (bodies == null || before == null || bodies.Length != before.Length) return 0;
        int updated = 0;
        for (int i = 0; i < bodies.Length; i++)
        {
            Rigidbody body = bodies[i];
            if (body == null) continue;
            try
            {
                body.position = before[i] + unityDelta;
                if (!body.isKinematic)
                {
                    body.velocity = UnityEngine.Vector3.zero;
                    body.angularVelocity = UnityEngine.Vector3.zero;
                }
                updated++;
            }
            catch (Exception ex)
            {
                // The warning code includes the index, so each body slot warns once.
                WarnOnce("rigidbody_" + i, "VEHICLE_PHYSICS_BODY_WARN " + ex.GetBaseException().GetType().Name);
            }
        }
        return updated;
    }

    /// <summary>
    /// Moves the wolf so that entity data, the native target and Unity scene objects agree on one
    /// position. Returns true once the entity position is set, even when the scene step is skipped
    /// because no owner is found; returns false only if an exception occurs. With disembarking set,
    /// it logs the before and after native state and the physics reseat once per wolf.
    /// </summary>
    private static bool MoveSafely(EntityWolfPetK23G1C pet, UnityEngine.Vector3 position, bool disembarking = false)
    {
        if (pet == null) return false;
        try
        {
            UnityEngine.Vector3 beforeEntity = pet.position;
            UnityEngine.Vector3 beforeTarget = pet.targetPos;
            bool beforePending = pet.isUpdatePosition;
            // Clear the old native target before the relocation window. A
            // nonzero vector with isUpdatePosition true can otherwise compete
            // on ticks where the native update function runs.
            WolfPetK23G1C.ClearNativeFollow(pet);
            StopOldMoveHelper(pet);
            // Pending update is off and the target already equals the destination before
            // SetPosition runs, so the call cannot be steered toward the old target.
            pet.isUpdatePosition = false;
            pet.targetPos = position;
            pet.SetPosition(position, true);
            // The destination must become the authority directly; do not
            // leave a stale target to yank the wolf away afterwards.
            pet.targetPos = position;
            pet.isUpdatePosition = false;
            // prevPos, the last tick position and motion are reset to the destination, so the next
            // tick finds no movement to carry on from the old spot.
            pet.prevPos = position;
            pet.ResetLastTickPos(position);
            pet.motion = UnityEngine.Vector3.zero;
            if (disembarking && nativeSyncAuditReported.Add(pet.entityId))
                Debug.Log("[WolfPet K16k11] VEHICLE_NATIVE_SETPOSITION_2ARG wolf=" + pet.entityId +
                    " before=" + beforeEntity.ToString("F1") + " oldTarget=" + beforeTarget.ToString("F1") +
                    " oldPending=" + beforePending + " destination=" + position.ToString("F1") +
                    " updated=" + pet.position.ToString("F1") + " newTarget=" + pet.targetPos.ToString("F1") +
                    " newPending=" + pet.isUpdatePosition);

            // Place the wolf's scene root using the owner's current
            // scene-to-entity offset and apply the same rigid delta to its
            // rigidbodies. Native ReloadModel/swap/rebind is intentionally
            // absent.
            EntityPlayer owner = WolfPetK23G1C.FindOwner(pet);
            if (owner != null && pet.transform != null && owner.transform != null)
            {
                // Owner transform position minus owner entity position gives the scene offset, and
                // adding it converts an entity position into scene coordinates. An offset of 50000
                // or more on any axis is taken as invalid, and the scene step is skipped.
                UnityEngine.Vector3 ownerScene = owner.transform.position - owner.position;
                if (Mathf.Abs(ownerScene.x) < 50000f && Mathf.Abs(ownerScene.y) < 50000f && Mathf.Abs(ownerScene.z) < 50000f)
                {
                    UnityEngine.Vector3 sceneTarget = position + ownerScene;
                    // Example: destination (100,60,200), owner offset (-50,0,-50) and wolf root at
                    // (40,60,140) give sceneTarget (50,60,150) and sceneDelta (10,0,10), which is
                    // applied to every rigidbody.
                    UnityEngine.Vector3 sceneDelta = sceneTarget - pet.transform.position;
                    Rigidbody[] bodies = pet.transform.GetComponentsInChildren<Rigidbody>(true);
                    UnityEngine.Vector3[] beforeBodies = new UnityEngine.Vector3[bodies.Length];
                    // Body positions are recorded before the root moves, because moving the root
                    // also moves the transforms of child bodies.
                    for (int i = 0; i < bodies.Length; i++) beforeBodies[i] = bodies[i] == null ? UnityEngine.Vector3.zero : bodies[i].position;
                    CharacterController[] controllers = pet.transform.GetComponentsInChildren<CharacterController>(true);
                    bool[] controllerStates = new bool[controllers.Length];
                    try
                    {
                        for (int i = 0; i < controllers.Length; i++)
                        {
                            if (controllers[i] == null) continue;
                            controllerStates[i] = controllers[i].enabled;
                            // Enabled character controllers are switched off for the jump so they
                            // do not resolve collisions along it; only those that were enabled are
                            // switched back on.
                            if (controllerStates[i]) controllers[i].enabled = false;
                        }
                        pet.transform.position = sceneTarget;
                        int updated = ReconcileWolfPhysics(pet, beforeBodies, bodies, sceneDelta);
                        if (disembarking && physicsAuditReported.Add(pet.entityId))
                            Debug.Log("[WolfPet K16k10] VEHICLE_NATIVE_PHYSICS_RESEAT wolf=" + pet.entityId +
                                " rigidbodies=" + bodies.Length + " updated=" + updated +
                                " controllers=" + controllers.Length + " world=" + position.ToString("F1") +
                                " scene=" + sceneTarget.ToString("F1") + " sceneDelta=" + sceneDelta.ToString("F1"));
                    }
                    finally
                    {
                        // Inside finally, so transforms are synced to the physics scene and
                        // controllers are re-enabled even if the move throws.
                        Physics.SyncTransforms();
                        for (int i = 0; i < controllers.Length; i++) if (controllers[i] != null && controllerStates[i]) controllers[i].enabled = true;
                    }
                }
            }
            pet.MovementRunning = false;
            // The stop is repeated after relocation so a helper re-armed during the move does not
            // pull the wolf back.
            StopOldMoveHelper(pet);
            Physics.SyncTransforms();
            return true;
        }
        catch (Exception ex)
        {
            WarnOnce("moveFailed", "VEHICLE_MOVE_FAILED: " + ex.GetBaseException().GetType().Name);
            return false;
        }
    }

    /// <summary>
    /// Saves canCCMove once, disables it, zeroes motion and makes every rigidbody kinematic without
    /// gravity. It runs again on every hidden refresh, and bodies seen for the first time are
    /// recorded before being changed, so Restore returns each body to its pre-ride flags.
    /// </summary>
    private static void FreezeWolfForRide(Ride ride)
    {
        if (ride == null || ride.Pet == null) return;
        if (!ride.ControllerStateSaved) { ride.WasCanCCMove = ride.Pet.canCCMove; ride.ControllerStateSaved = true; }
        ride.Pet.canCCMove = false;
        ride.Pet.motion = UnityEngine.Vector3.zero;
        ride.Pet.MovementRunning = false;
        if (ride.Pet.transform == null) return;
        foreach (Rigidbody body in ride.Pet.transform.GetComponentsInChildren<Rigidbody>(true))
        {
            if (body == null) continue;
            bool seen = false;
            for (int i = 0; i < ride.Bodies.Count; i++)
                if (ride.Bodies[i].Target == body) { seen = true; break; }
            if (!seen) ride.Bodies.Add(new BodySnapshot { Target = body, WasKinematic = body.isKinematic, UsedGravity = body.useGravity });
            // Velocities are cleared before switching to kinematic, so no stored momentum is
            // released when Restore makes the body dynamic again.
            if (!body.isKinematic) { body.velocity = UnityEngine.Vector3.zero; body.angularVelocity = UnityEngine.Vector3.zero; body.isKinematic = true; }
            if (body.useGravity) body.useGravity = false;
        }
    }

    // Per-owner per-tick continuity. The player remains the native mount and
    // true owner. Once the parked wolf falls far behind, it is relayed to a
    // spot 12m behind the mounted owner, at most every half second. It does
    // not switch ownership, SpawnEntityServer the instance, or invoke native
    // reload/generation swaps.
    private static void RelayParkedRide(Ride ride, EntityPlayer owner, float now)
    {
        if (ride == null || ride.Pet == null || owner == null) return;
        EntityWolfPetK23G1C pet = ride.Pet;
        // Horizontal distance ignores height, and height is tested on its own against 12m.
        UnityEngine.Vector3 delta = owner.position - pet.position;
        float horizontal = Mathf.Sqrt(delta.x * delta.x + delta.z * delta.z);
        // Example: owner at x=100 and wolf at x=60 on equal height give a horizontal distance of
        // 40 and direction (1,0,0), so the destination is x=88 at the owner's height plus 0.1m. A
        // wolf 20m behind and 5m below is left where it is.
        if (horizontal < 28f && Mathf.Abs(delta.y) < 12f) return;
        if (now - ride.LastRelayTime < 0.50f) return;
        UnityEngine.Vector3 direction = new UnityEngine.Vector3(delta.x, 0f, delta.z);
        // A wolf exactly above or below the owner gives no horizontal direction, so no hop is
        // made.
        if (direction.sqrMagnitude < 1e-3f) return;
        direction.Normalize();
        // Stay carried, on the player's side but never inside the vehicle.
        UnityEngine.Vector3 destination = owner.position - direction * 12f;
        destination.y = owner.position.y + 0.1f;
        try
        {
            World world = GameManager.Instance == null ? null : GameManager.Instance.World;
            // No unverified SpawnEntityServer migration at range. Keep the
            // last valid authority position while the chunk is not loaded.
            if (world == null || !world.IsChunkAreaLoaded(destination))
            {
                if (now - ride.LastDropWarning > 3f)
                {
                    ride.LastDropWarning = now;
                    Debug.LogWarning("[WolfPet K16k13] VEHICLE_CHUNK_RELAY_WAIT wolf=" + pet.entityId + " distance=" + horizontal.ToString("F1") + " chunkLoaded=" + (world != null && world.IsChunkAreaLoaded(destination)));
                }
                return;
            }
            // During chunk migration the entity may be absent from the world
            // while a stale Unity root remains. Skip the cycle.
            if (world.GetEntity(pet.entityId) != pet) return;
            // Same write order as in MoveSafely for the entity fields; rigidbodies and the move
            // helper are not touched here.
            pet.isUpdatePosition = false;
            pet.targetPos = destination;
            pet.SetPosition(destination, true);
            pet.targetPos = destination; pet.isUpdatePosition = false; pet.prevPos = destination;
            pet.ResetLastTickPos(destination);
            pet.motion = UnityEngine.Vector3.zero;
            pet.MovementRunning = false;
            if (pet.transform != null && owner.transform != null)
            {
                UnityEngine.Vector3 scene = owner.transform.position - owner.position;
                if (Mathf.Abs(scene.x) < 50000f && Mathf.Abs(scene.y) < 50000f && Mathf.Abs(scene.z) < 50000f)
                    pet.transform.position = destination + scene;
            }
            // LastMountedOwnerPosition is updated only after a successful hop.
            ride.LastRelayTime = now; ride.RelayCount++; ride.LastMountedOwnerPosition = owner.position;
            Debug.Log("[WolfPet K16k13] VEHICLE_CHUNK_RELAY wolf=" + pet.entityId + " hop=" + ride.RelayCount +
                " distanceBefore=" + horizontal.ToString("F1") + " parked=" + pet.position.ToString("F1") +
                " owner=" + owner.position.ToString("F1") + " chunk=" + pet.chunkPosAddedEntityTo);
        }
        catch (Exception ex) { WarnOnce("chunkRelay_" + ex.GetType().Name, "VEHICLE_CHUNK_RELAY_ERROR " + ex.GetBaseException().GetType().Name); }
    }
    /// <summary>
    /// Re-hides renderers and colliders under the wolf root, including any that appeared after
    /// boarding; each new component's current enabled state is recorded before it is disabled, so
    /// Restore can put it back.
    /// </summary>
    private static void EnforceRideHidden(Ride ride)
    {
        if (ride == null || ride.Pet == null || ride.Pet.transform == null) return;
        foreach (Renderer renderer in ride.Pet.transform.GetComponentsInChildren<Renderer>(true))
        {
            if (renderer == null) continue;
            bool seen = false;
            for (int i = 0; i < ride.Renderers.Count; i++) if (ride.Renderers[i].Target == renderer) { seen = true; break; }
            if (!seen) ride.Renderers.Add(new RendererSnapshot { Target = renderer, WasEnabled = renderer.enabled });
            if (renderer.enabled) renderer.enabled = false;
        }
        foreach (Collider collider in ride.Pet.transform.GetComponentsInChildren<Collider>(true))
        {
            if (collider == null) continue;
            bool seen = false;
            for (int i = 0; i < ride.Colliders.Count; i++) if (ride.Colliders[i].Target == collider) { seen = true; break; }
            if (!seen) ride.Colliders.Add(new ColliderSnapshot { Target = collider, WasEnabled = collider.enabled });
            if (collider.enabled) collider.enabled = false;
        }
    }

    /// <summary>
    /// Writes back every recorded enabled, kinematic and gravity flag plus the saved canCCMove,
    /// skipping destroyed components. It neither clears the lists nor removes the ride from Rides,
    /// so callers remove the entry.
    /// </summary>
    private static void Restore(Ride ride)
    {
        if (ride == null) return;
        foreach (RendererSnapshot snapshot in ride.Renderers)
            if (snapshot.Target != null) snapshot.Target.enabled = snapshot.WasEnabled;
        foreach (ColliderSnapshot snapshot in ride.Colliders)
            if (snapshot.Target != null) snapshot.Target.enabled = snapshot.WasEnabled;
        foreach (BodySnapshot body in ride.Bodies)
            if (body.Target != null)
            {
                body.Target.isKinematic = body.WasKinematic;
                body.Target.useGravity = body.UsedGravity;
            }
        if (ride.ControllerStateSaved && ride.Pet != null) ride.Pet.canCCMove = ride.WasCanCCMove;
    }

    /// <summary>
    /// Returns the scene position of the wolf's visual for logs, using the non-public static
    /// FindVisual on WolfPetDownedVisual found once by reflection; returns "none" when there
    /// is no visual and "error" when the call fails.
    /// </summary>
    private static string VisualPosition(EntityWolfPetK23G1C pet)
    {
        try
        {
            if (!visualProbeScanned) { visualProbeScanned = true; nativeVisualProbe = typeof(WolfPetDownedVisual).GetMethod("FindVisual", BindingFlags.Static | BindingFlags.NonPublic); }
            Transform visual = nativeVisualProbe == null ? null : nativeVisualProbe.Invoke(null, new object[] { pet }) as Transform;
            return visual == null ? "none" : visual.position.ToString("F1");
        }
        catch (Exception ex) { WarnOnce("visualProbe", "VEHICLE_VISUAL_PROBE_FAILED " + ex.GetType().Name); return "error"; }
    }

    /// <summary>
    /// Returns true while the watch holds the wolf still, which makes Tick return before any ride
    /// logic. The watch ends when the owner is mounted again, the wolf or owner instance differs,
    /// the wolf is downed or dead or has a command other than 0, or more than 4 seconds have
    /// passed.
    /// </summary>
    private static bool TickExitWatch(EntityWolfPetK23G1C pet, EntityPlayer owner, float now, bool mounted)
    {
        ExitWatch watch;
        if (!ExitWatches.TryGetValue(pet.entityId, out watch)) return false;
        if (mounted || !ReferenceEquals(watch.Pet, pet) || !ReferenceEquals(watch.Owner, owner) ||
            pet.WolfPetDowned || pet.IsDead() || pet.WolfPetCommand != (byte)WolfPetK23G1C.Mode.Follow)
        {
            ExitWatches.Remove(pet.entityId); return false;
        }
        float elapsed = now - watch.Since;
        if (elapsed > 4f) { ExitWatches.Remove(pet.entityId); return false; }

        // The owner counts as present within 12m of the safe site; every resnap and hold requires
        // this, so an owner who walks away releases the wolf.
        UnityEngine.Vector3 ownerSiteOffset = owner.position - watch.SafeSite;
        bool ownerHere = ownerSiteOffset.sqrMagnitude < 12f * 12f;
        UnityEngine.Vector3 drift = pet.position - watch.SafeSite;
        // Resnap a wolf that left the safe site, either pulled back to where
        // it boarded or carried far away, while its owner is still there.
        bool escaped = drift.sqrMagnitude > 5f * 5f;
        // 16 is 4 squared, meaning within 4m of the boarding spot.
        bool nearBeforeBoard = (pet.position - watch.BeforeBoard).sqrMagnitude < 16f;
        bool farFromSite = drift.sqrMagnitude > 12f * 12f;
        // Example: site (10,0,10), boarding spot (30,0,10), wolf at (29,0,10) gives a drift of
        // 19m, so it is escaped and far from the site, and it is also 1m from the boarding spot. A
        // wolf at (16,0,10) has drifted 6m but is neither near the boarding spot nor far away, so
        // structuralFault stays false.
        bool structuralFault = escaped && (nearBeforeBoard || farFromSite);
        // At most two resnaps, and only within the first 3 seconds.
        if (ownerHere && structuralFault && watch.Resnaps < 2 && elapsed < 3f)
        {
            UnityEngine.Vector3 badEntity = pet.position;
            UnityEngine.Vector3 badTarget = pet.targetPos;
            bool badPending = pet.isUpdatePosition;
            // Clear the old authority before moving it. A second 2-arg
            // SetPosition would otherwise return at its own same-target guard.
            WolfPetK23G1C.ClearNativeFollow(pet);
            if (MoveSafely(pet, watch.SafeSite, true))
            {
                watch.Resnaps++;
                Debug.LogWarning("[WolfPet K16k8] VEHICLE_EXIT_POSITION_RESNAP wolf=" + pet.entityId + " count=" + watch.Resnaps +
                    " elapsed=" + elapsed.ToString("F1") + " previous=" + badEntity.ToString("F1") + " oldTarget=" + badTarget.ToString("F1") + " oldPending=" + badPending +
                    " safe=" + watch.SafeSite.ToString("F1"));
            }
        }
        // NextLog starts at the creation time, so the first tick logs immediately and later ticks
        // log every 0.8s.
        if (now >= watch.NextLog)
        {
            watch.NextLog = now + 0.8f;
            Debug.Log("[WolfPet K16k8] VEHICLE_EXIT_POSITION_AUDIT wolf=" + pet.entityId +
                " t=" + elapsed.ToString("F1") + " entity=" + pet.position.ToString("F1") +
                " root=" + (pet.transform == null ? "none" : pet.transform.position.ToString("F1")) +
                " visual=" + VisualPosition(pet) + " owner=" + owner.position.ToString("F1") +
                " site=" + watch.SafeSite.ToString("F1") + " beforeBoard=" + watch.BeforeBoard.ToString("F1") +
                " target=" + pet.targetPos.ToString("F1") + " pending=" + pet.isUpdatePosition + " resnaps=" + watch.Resnaps);
        }
        // Hold motion and follow for the first moment after the exit, or
        // while a fault persists, as long as the owner stays near the site.
        if ((elapsed < 1.1f || (structuralFault && elapsed < 3f)) && ownerHere)
        {
            pet.MovementRunning = false;
            WolfPetK23G1C.ClearNativeFollow(pet);
            return true;
        }
        return false;
    }

    /// <summary>
    /// Drops any exit watch, and for an active ride tries a safe relocation near the owner only if
    /// the owner is no longer mounted, then restores the recorded components and removes the ride.
    /// Restore runs even when relocation fails, so the wolf becomes visible wherever it is.
    /// </summary>
    public static void Forget(EntityAlive entity)
    {
        if (entity == null) return;
        ExitWatches.Remove(entity.entityId);
        Ride ride;
        if (!Rides.TryGetValue(entity.entityId, out ride)) return;
        bool relocated = false;
        UnityEngine.Vector3 safe;
        // Emergency reconciliation after an interrupted ride: relocate near
        // the owner only once the owner is no longer mounted.
        if (ride.Pet != null && ride.Owner != null && !IsVehicleRide(ride.Owner) && FindSafeDrop(ride.Pet, ride.Owner, out safe))
        {
            // No vehicle is passed to FindSafeDrop here, so the vehicle-gap check is skipped.
            relocated = MoveSafely(ride.Pet, safe, true);
        }
        Restore(ride);
        Rides.Remove(entity.entityId);
        Debug.Log("[WolfPet K16k5c] RIDE_INTERRUPTED wolf=" + entity.entityId + " relocatedNearOwner=" + relocated +
            " position=" + (ride.Pet == null ? "unknown" : ride.Pet.position.ToString("F1")));
    }

    /// <summary>
    /// Starts a ride only when the owner is on a vehicle, owns the wolf, and the wolf is alive, not
    /// downed, not a stray, in command 0, not heading home, defending, recalling or manually
    /// attacking, and within the board limits. Returns true only once the wolf is hidden, frozen
    /// and registered in Rides.
    /// </summary>
    private static bool BeginRide(EntityWolfPetK23G1C pet, EntityPlayer owner)
    {
        if (!IsVehicleRide(owner)) return false;
        if (pet.WolfPetDowned || pet.IsDead() || pet.WolfPetStray || pet.WolfPetCommand != (byte)WolfPetK23G1C.Mode.Follow ||
            WolfPetHome.IsHeadingHome(pet.entityId) || WolfPetFamily.IsDefending(pet) ||
            WolfPetOrders.IsRecalling(pet) || WolfPetOrders.HasManualAttack(pet)) return false;
        if (!WolfPetK23G1C.IsOwner(pet, owner)) return false;
        UnityEngine.Vector3 delta = pet.position - owner.position;
        if (Mathf.Abs(delta.y) > VerticalBoardLimit) return false;
        delta.y = 0f;
        if (delta.sqrMagnitude > BoardRadius * BoardRadius) return false;

        UnityEngine.Vector3 before = pet.position;
        // Vehicle is read straight from AttachedToEntity rather than through the reflected
        // accessors.
        Ride ride = new Ride
        {
            Pet = pet,
            Owner = owner,
            OwnerKey = WolfPetK23G1C.PlayerKey(owner),
            BeforeBoard = before,
            Vehicle = owner.AttachedToEntity,
            LastMountedOwnerPosition = owner.position
        };
        try
        {
            // Cancel retained patrol, flair, facing, and movement state but do
            // not convert the host wolf into a second nearby owner.
            WolfPetK23G1C.ClearNativeFollow(pet);
            StopOldMoveHelper(pet);
            WolfPetBowls.Cancel(pet.entityId);
            pet.SetAttackTarget(null, 0);
            pet.isUpdatePosition = false;
            pet.targetPos = before;
            pet.prevPos = before;
            pet.ResetLastTickPos(before);
            pet.motion = UnityEngine.Vector3.zero;
            pet.MovementRunning = false;
            // Hide and stop the actual host Entity instead of discarding it.
            // Never disable the entity root: the same instance must be able
            // to resume following its owner.
            if (pet.transform != null)
            {
                foreach (Renderer renderer in pet.transform.GetComponentsInChildren<Renderer>(true))
                {
                    // Every renderer and collider is recorded here unconditionally before being
                    // disabled; later EnforceRideHidden calls find them already recorded and skip
                    // them.
                    ride.Renderers.Add(new RendererSnapshot { Target = renderer, WasEnabled = renderer.enabled });
                    renderer.enabled = false;
                }
                // Keep movement colliders from shoving the mounted/parked body
                // toward the player; restoration re-enables exactly those
                // previously enabled colliders on the same instance.
                foreach (Collider collider in pet.transform.GetComponentsInChildren<Collider>(true))
                {
                    ride.Colliders.Add(new ColliderSnapshot { Target = collider, WasEnabled = collider.enabled });
                    collider.enabled = false;
                }
            }
            FreezeWolfForRide(ride);
            Rides[pet.entityId] = ride;
            // Seeding the relay time delays the first relay by half a second.
            ride.LastRelayTime = Time.time;
            EnforceRideHidden(ride);
            ride.NextHiddenRefresh = Time.time + 1f;
            Debug.Log("[WolfPet K16k12] VEHICLE_PARKED_STASIS wolf=" + pet.entityId + " owner=" + owner.entityId +
                " park=" + before.ToString("F1") + " vehicle=" + (ride.Vehicle == null ? "none" : ride.Vehicle.GetType().Name) +
                " bodies=" + ride.Bodies.Count + " relayThreshold=28m");
            return true;
        }
        catch (Exception ex)
        {
            // Restore returns any components already changed before the failure.
            Restore(ride);
            WarnOnce("rideInit", "VEHICLE_RIDE_START_FAILED: " + ex.GetType().Name);
            return false;
        }
    }

    /// <summary>
    /// Uses a GetBlock overload found once by reflection, preferring GetBlock(Vector3i) and
    /// otherwise calling GetBlock(int, Vector3i) with 0 as the first argument. The block type comes
    /// from the first of type, Type, blockID or BlockID found as a field or property. Returns false
    /// when the API is missing, the value is null or negative, or the read throws.
    /// </summary>
    private static bool ReadVoxelType(World world, int x, int y, int z, out int type)
    {
        type = -1;
        if (world == null) return false;
        try
        {
            if (!voxelScanned)
            {
                voxelScanned = true;
                const BindingFlags methodFlags = BindingFlags.Public | BindingFlags.Instance;
                foreach (MethodInfo method in world.GetType().GetMethods(methodFlags))
                {
                    if (method.Name != "GetBlock" || method.ReturnType != typeof(BlockValue)) continue;
                    var parameters = method.GetParameters();
                    if (parameters.Length == 1 && parameters[0].ParameterType == typeof(Vector3i)) { voxelGetBlock = method; break; }
                    // A two-argument overload is kept only while no one-argument overload has been
                    // found; a later one-argument match still replaces it and ends the search.
                    if (voxelGetBlock == null && parameters.Length == 2 && parameters[0].ParameterType == typeof(int) && parameters[1].ParameterType == typeof(Vector3i)) voxelGetBlock = method;
                }
                const BindingFlags fieldFlags = BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance;
                foreach (string name in new[] { "type", "Type", "blockID", "BlockID" })
                {
                    voxelTypeField = typeof(BlockValue).GetField(name, fieldFlags);
                    voxelTypeProperty = typeof(BlockValue).GetProperty(name, fieldFlags);
                    if (voxelTypeField != null || voxelTypeProperty != null) break;
                }
                if (voxelGetBlock == null || (voxelTypeField == null && voxelTypeProperty == null))
                    WarnOnce("voxelApi", "VEHICLE_VOXEL_API_UNAVAILABLE: no usable GetBlock/BlockValue.type; physics fallback only");
                else
                    Debug.Log("[WolfPet K16k5c] VEHICLE_VOXEL_API_READY get=" + voxelGetBlock.GetParameters().Length + " blockType=available");
            }
            if (voxelGetBlock == null || (voxelTypeField == null && voxelTypeProperty == null)) return false;
            Vector3i position = new Vector3i(x, y, z);
            object block = voxelGetBlock.GetParameters().Length == 1 ?
                voxelGetBlock.Invoke(world, new object[] { position }) :
                voxelGetBlock.Invoke(world, new object[] { 0, position });
            object value = voxelTypeField != null ? voxelTypeField.GetValue(block) : voxelTypeProperty.GetValue(block, null);
            if (value == null) return false;
            type = Convert.ToInt32(value);
            return type >= 0;
        }
        catch (Exception ex)
        {
            WarnOnce("voxelRead", "VEHICLE_VOXEL_READ_FAILED " + ex.GetBaseException().GetType().Name);
            return false;
        }
    }

    /// <summary>
    /// A standing cell needs a non-zero block type under the feet and type 0 in both the feet and
    /// head cells; any unreadable cell fails. Example: feetY 64 needs 63 non-zero and 64 and 65
    /// zero.
    /// </summary>
    private static bool VoxelStandingSpace(World world, int x, int feetY, int z)
    {
        int floor; if (!ReadVoxelType(world, x, feetY - 1, z, out floor) || floor == 0) return false;
        int feet; if (!ReadVoxelType(world, x, feetY, z, out feet) || feet != 0) return false;
        int head; if (!ReadVoxelType(world, x, feetY + 1, z, out head) || head != 0) return false;
        return true;
    }

    /// <summary>
    /// The horizontal gap must be at least 4m for motorcycle, bicycle or minibike class names and
    /// 5.5m for anything else; a null vehicle always passes.
    /// </summary>
    private static bool FarEnoughFromVehicle(UnityEngine.Vector3 candidate, Entity vehicle)
    {
        if (vehicle == null) return true;
        UnityEngine.Vector3 delta = candidate - vehicle.position; delta.y = 0f;
        string vehicleName = vehicle.GetType().Name.ToLowerInvariant();
        float minimum = vehicleName.Contains("motorcycle") || vehicleName.Contains("bicycle") || vehicleName.Contains("minibike") ? 4f : 5.5f;
        return delta.sqrMagnitude >= minimum * minimum;
    }

    /// <summary>
    /// Returns the first site that has standing space, lies within 1.8m of the owner's height,
    /// keeps clear of the vehicle and leaves room for a capsule. A voxel search runs first, then a
    /// raycast search; drop stays zero when both fail.
    /// </summary>
    private static bool FindSafeDrop(EntityWolfPetK23G1C pet, EntityPlayer owner, out UnityEngine.Vector3 drop, Entity vehicle = null)
    {
        drop = UnityEngine.Vector3.zero;
        if (pet == null || owner == null) return false;
        UnityEngine.Vector3 ownerPosition = owner.position;
        UnityEngine.Vector3 ownerSceneOffset = owner.transform == null ? UnityEngine.Vector3.zero : owner.transform.position - owner.position;
        // The salt turns the start angle per wolf, so two wolves dropped together search from
        // different angles. Example: ID 171 gives salt 3, an offset of 39 degrees, so samples fall
        // at 39, 61.5, 84 degrees and so on.
        int salt = Math.Abs(pet.entityId) % 8;
        World world = GameManager.Instance == null ? null : GameManager.Instance.World;
        if (world != null)
        {
            // Height offsets tried from the owner's floor, nearest level first: same, one down,
            // one up, two down, two up, three down.
            int[] dy = new[] { 0, -1, 1, -2, 2, -3 };
            int floor = Mathf.FloorToInt(ownerPosition.y);
            // Each of the three rings (4, 5.5 and 7m) gets 16 samples 22.5 degrees apart; the
            // first candidate that passes every test wins, so nearer rings take priority.
            for (int radiusTier = 0; radiusTier < 3; radiusTier++)
            for (int sample = 0; sample < 16; sample++)
            {
                float angle = (sample * 22.5f + salt * 13f) * Mathf.Deg2Rad;
                float distance = Mathf.Lerp(MinDropDistance, MaxDropDistance, radiusTier / 2f);
                UnityEngine.Vector3 probe = ownerPosition + new UnityEngine.Vector3(Mathf.Cos(angle) * distance, 0f, Mathf.Sin(angle) * distance);
                int x = Mathf.FloorToInt(probe.x), z = Mathf.FloorToInt(probe.z);
                for (int index = 0; index < dy.Length; index++)
                {
                    int feet = floor + dy[index];
                    if (!VoxelStandingSpace(world, x, feet, z)) continue;
                    // The candidate is centred in its block, 0.1m above the floor; with the owner
                    // at y 64.3 and feet at 63, the height difference is 1.2, which is within the
                    // 1.8 limit.
                    UnityEngine.Vector3 candidate = new UnityEngine.Vector3(x + 0.5f, feet + 0.1f, z + 0.5f);
                    if (Mathf.Abs(candidate.y - ownerPosition.y) > 1.8f) continue;
                    if (!FarEnoughFromVehicle(candidate, vehicle)) continue;
                    UnityEngine.Vector3 sceneCandidate = candidate + ownerSceneOffset;
                    // A capsule of radius 0.42 from 0.65 to 1.45m above the candidate, tested in
                    // scene coordinates, must not overlap any non-trigger collider in the default
                    // raycast layers.
                    if (Physics.CheckCapsule(sceneCandidate + UnityEngine.Vector3.up * 0.65f,
                        sceneCandidate + UnityEngine.Vector3.up * 1.45f, 0.42f, Physics.DefaultRaycastLayers,
                        QueryTriggerInteraction.Ignore)) continue;
                    drop = candidate;
                    Debug.Log("[WolfPet K16k12] VEHICLE_EXIT_SAFE_SITE wolf=" + pet.entityId +
                        " source=voxel location=" + drop.ToString("F1") + " scene=" + sceneCandidate.ToString("F1") +
                        " vehicleGap=" + (vehicle == null ? "unknown" : UnityEngine.Vector3.Distance(vehicle.position, drop).ToString("F1")));
                    return true;
                }
            }
        }

        // Backup for unknown world/voxel API. Still ground-based, not sky.
        for (int radiusTier = 0; radiusTier < 3; radiusTier++)
        for (int sample = 0; sample < 12; sample++)
        {
            // Twelve samples 30 degrees apart, with the salt shifting each wolf's start by 17
            // degrees per step.
            float angle = (sample * 30f + salt * 17f) * Mathf.Deg2Rad;
            float distance = Mathf.Lerp(MinDropDistance, MaxDropDistance, radiusTier / 2f);
            UnityEngine.Vector3 probe = ownerPosition + new UnityEngine.Vector3(Mathf.Cos(angle) * distance, 0f, Mathf.Sin(angle) * distance);
            UnityEngine.RaycastHit hit;
            // The ray starts 2.3m above the probe and reaches 5.2m, so it finds ground from 2.3m
            // above to 2.9m below the owner's height.
            if (!Physics.Raycast(probe + ownerSceneOffset + UnityEngine.Vector3.up * 2.3f, UnityEngine.Vector3.down,
                out hit, 5.2f, Physics.DefaultRaycastLayers, QueryTriggerInteraction.Ignore)) continue;
            // A normal with y below 0.72 means a slope steeper than about 44 degrees, and such
            // hits are skipped.
            if (hit.normal.y < 0.72f) continue;
            // The hit point is converted back to entity coordinates and raised 0.12m.
            UnityEngine.Vector3 candidate = hit.point - ownerSceneOffset + UnityEngine.Vector3.up * 0.12f;
            if (Mathf.Abs(candidate.y - ownerPosition.y) > 1.8f) continue;
            if (!FarEnoughFromVehicle(candidate, vehicle)) continue;
            UnityEngine.Vector3 sceneCandidate = candidate + ownerSceneOffset;
            if (Physics.CheckCapsule(sceneCandidate + UnityEngine.Vector3.up * 0.65f, sceneCandidate + UnityEngine.Vector3.up * 1.45f,
                0.42f, Physics.DefaultRaycastLayers, QueryTriggerInteraction.Ignore)) continue;
            drop = candidate;
            Debug.Log("[WolfPet K16k12] VEHICLE_EXIT_SAFE_SITE wolf=" + pet.entityId + " source=physics location=" + drop.ToString("F1"));
            return true;
        }
        return false;
    }

    /// <summary>
    /// Uses a minimum distance of 2m.
    /// </summary>
    public static bool HomeStrollLineClear(EntityWolfPetK23G1C pet, UnityEngine.Vector3 target)
    {
        return HomeStrollLineClear(pet, target, 2f);
    }

    /// <summary>
    /// True only when the target is between max(0.85, minDistance) and 7.2m away horizontally, the
    /// feet and head cells along the straight path are open, and a non-zero block lies under the
    /// walking level at the target. Any failed voxel read or a missing world gives false.
    /// </summary>
    public static bool HomeStrollLineClear(EntityWolfPetK23G1C pet, UnityEngine.Vector3 target, float minDistance)
    {
        World world = GameManager.Instance == null ? null : GameManager.Instance.World;
        if (pet == null || world == null) return false;
        UnityEngine.Vector3 delta = target - pet.position; delta.y = 0f;
        float distance = delta.magnitude;
        if (distance < Mathf.Max(0.85f, minDistance) || distance > 7.2f) return false;
        int floor = Mathf.FloorToInt(pet.position.y);
        int block;
        int feetX = Mathf.FloorToInt(pet.position.x), feetZ = Mathf.FloorToInt(pet.position.z);
        if (!ReadVoxelType(world, feetX, floor, feetZ, out block)) return false;
        // If the wolf's feet cell is solid, the whole walk is checked one level higher, which
        // first needs the two cells above it to be open.
        if (block != 0)
        {
            if (!ReadVoxelType(world, feetX, floor + 1, feetZ, out block) || block != 0) return false;
            int head;
            if (!ReadVoxelType(world, feetX, floor + 2, feetZ, out head) || head != 0) return false;
            floor += 1;
        }
        // Samples every 0.35m along the horizontal line; for example, 3.5m gives 10 samples, the
        // last one exactly at the target.
        int steps = Mathf.CeilToInt(distance / 0.35f);
        for (int i = 1; i <= steps; i++)
        {
            UnityEngine.Vector3 sample = pet.position + delta * (i / (float)steps);
            int x = Mathf.FloorToInt(sample.x), z = Mathf.FloorToInt(sample.z);
            if (!ReadVoxelType(world, x, floor, z, out block) || block != 0) return false;
            if (!ReadVoxelType(world, x, floor + 1, z, out block) || block != 0) return false;
        }
        int floorTarget;
        return ReadVoxelType(world, Mathf.FloorToInt(target.x), floor - 1, Mathf.FloorToInt(target.z), out floorTarget)
            && floorTarget != 0;
    }

    // Returns true while the relationship owns direct vehicle authority. This
    // precedes owner-appointed Follow, appointed-guard, native follow, patrol,
    // Go Home, recall and flair flow for the same host wolf.
    public static bool Tick(EntityWolfPetK23G1C pet, EntityPlayer owner, float now)
    {
        if (pet == null) return false;
        // A missing owner or one that is not the local player ends any ride or watch through
        // Forget.
        if (owner == null) { Forget(pet); return false; }
        if (!(owner is EntityPlayerLocal)) { Forget(pet); return false; }

        // Mounted state is read once here and shared by the watch and the ride logic below.
        bool mounted = IsVehicleRide(owner);
        // An active exit watch takes precedence over all other handling in this tick.
        if (TickExitWatch(pet, owner, now, mounted)) return true;
        Ride ride;
        bool running = Rides.TryGetValue(pet.entityId, out ride);
        UnityEngine.Vector3 wolfDeltaForProbe = pet.position - owner.position;
        float probeDistance = Mathf.Sqrt(wolfDeltaForProbe.x * wolfDeltaForProbe.x + wolfDeltaForProbe.z * wolfDeltaForProbe.z);
        // Logs and snapshots on the first mounted tick after an unmounted tick or an owner change;
        // because the state is global, one wolf's tick can consume the transition before
        // another's.
        if (mounted && (!mountPreviouslyReported || lastMountOwner != owner.entityId || !lastMountValue))
        {
            Debug.Log("[WolfPet K16k5] VEHICLE_MOUNT_TRANSITION owner=" + owner.entityId +
                " mounted=true wolf=" + pet.entityId + " mode=" + pet.WolfPetCommand +
                " distance=" + probeDistance.ToString("F1"));
            SnapshotMountState(owner, mounted);
            nextMountSnapshot = now + 4f;
        }
        mountPreviouslyReported = true;
        lastMountOwner = owner.entityId;
        lastMountValue = mounted;
        // A probe snapshot is taken every 4 seconds while the owner is mounted or the wolf is
        // riding.
        if (now >= nextMountSnapshot && (running || mounted))
        {
            nextMountSnapshot = now + 4f;
            SnapshotMountState(owner, mounted);
        }

        if (!running)
        {
            if (!mounted) return false;
            // The reason mirrors BeginRide's checks in the same order and is logged at most every
            // 3 seconds across all wolves; BeginRide is still called and makes the actual
            // decision.
            if (now >= nextBoardDenied)
            {
                string denyReason = "none";
                if (pet.WolfPetDowned) denyReason = "downed";
                else if (pet.IsDead()) denyReason = "dead";
                else if (pet.WolfPetStray) denyReason = "stray";
                else if (pet.WolfPetCommand != (byte)WolfPetK23G1C.Mode.Follow) denyReason = "not_follow";
                else if (!WolfPetK23G1C.IsOwner(pet, owner)) denyReason = "not_owner";
                else if (WolfPetHome.IsHeadingHome(pet.entityId)) denyReason = "heading_home";
                else if (WolfPetFamily.IsDefending(pet)) denyReason = "defending";
                else if (WolfPetOrders.IsRecalling(pet)) denyReason = "recall";
                else if (WolfPetOrders.HasManualAttack(pet)) denyReason = "manual_attack";
                else {
                    UnityEngine.Vector3 boardDelta = pet.position - owner.position;
                    float boardHorizontal = Mathf.Sqrt(boardDelta.x * boardDelta.x + boardDelta.z * boardDelta.z);
                    if (Mathf.Abs(boardDelta.y) > VerticalBoardLimit) denyReason = "height";
                    else if (boardHorizontal > BoardRadius) denyReason = "too_far";
                }
                if (denyReason != "none")
                {
                    nextBoardDenied = now + 3f;
                    Debug.LogWarning("[WolfPet K16k5] VEHICLE_BOARD_BLOCKED wolf=" + pet.entityId +
                        " reason=" + denyReason + " distance=" + probeDistance.ToString("F1"));
                }
            }
            return BeginRide(pet, owner);
        }

        // The ride ends at once if the wolf is downed, dead or given a command other than 0, or if
        // the owner's key changed; Forget then relocates only when the owner is off the vehicle.
        if (pet.WolfPetDowned || pet.IsDead() || pet.WolfPetCommand != (byte)WolfPetK23G1C.Mode.Follow ||
            ride.OwnerKey != WolfPetK23G1C.PlayerKey(owner))
        {
            Debug.LogWarning("[WolfPet K16k11] VEHICLE_RIDE_INTERRUPTED_REASON wolf=" + pet.entityId +
                " mounted=" + mounted + " downed=" + pet.WolfPetDowned + " dead=" + pet.IsDead() +
                " command=" + pet.WolfPetCommand + " ownerChanged=" + (ride.OwnerKey != WolfPetK23G1C.PlayerKey(owner)));
            Forget(pet);
            return false;
        }

        if (mounted)
        {
            // Owner and last mounted position are refreshed on every mounted tick, and resetting
            // DismountStarted restarts the grace if the owner remounts during it.
            ride.Owner = owner;
            ride.LastMountedOwnerPosition = owner.position;
            ride.DismountStarted = 0f;
            // Keep the player and wolf in the same chunk/frame. A parked mob
            // at its pet origin can otherwise display beside a mounted player
            // even though no internal target changed.
            RelayParkedRide(ride, owner, now);
            pet.motion = UnityEngine.Vector3.zero;
            pet.MovementRunning = false;
            // Hiding and freezing are re-applied once per second to catch components that were
            // reset or added while the wolf was parked.
            if (now >= ride.NextHiddenRefresh)
            {
                ride.NextHiddenRefresh = now + 1f;
                EnforceRideHidden(ride);
                FreezeWolfForRide(ride);
            }
            return true;
        }

        // Be patient after the player dismounts. Field testing showed
        // the mounted render to continue briefly after the player stood, and
        // a premature MoveSafely could replace the eventual dismount position.
        if (ride.DismountStarted <= 0f) ride.DismountStarted = now;
        // Returns true during the 0.75s grace, so the wolf stays hidden and frozen under this
        // class.
        if (now - ride.DismountStarted < 0.75f) return true;

        UnityEngine.Vector3 drop;
        // Here the vehicle is passed, so drop sites must keep clear of it.
        if (FindSafeDrop(pet, owner, out drop, ride.Vehicle))
        {
            // Move once to the safe site; the exit watch then takes over as
            // the single fallback owner.
            WolfPetK23G1C.ClearNativeFollow(pet);
            bool moved = MoveSafely(pet, drop, true);
            if (moved)
            {
                Restore(ride);
                Rides.Remove(pet.entityId);
                // The ride entry is removed and the watch starts at the same time, with SafeSite
                // and BeforeBoard carried over for resnap checks.
                ExitWatches[pet.entityId] = new ExitWatch { Pet = pet, Owner = owner, SafeSite = drop, BeforeBoard = ride.BeforeBoard, Since = now, NextLog = now, Resnaps = 0 };
                Debug.Log("[WolfPet K16k12] RIDE_DISEMBARKED wolf=" + pet.entityId + " site=" + drop.ToString("F1") +
                    " owner=" + owner.position.ToString("F1") + " entity=" + pet.position.ToString("F1") +
                    " root=" + (pet.transform == null ? "none" : pet.transform.position.ToString("F1")) +
                    " visual=" + VisualPosition(pet));
                return true;
            }
        }
        // While no site is found, the search repeats every tick and this warning appears at most
        // every 2 seconds.
        if (now - ride.LastDropWarning > 2f)
        {
            ride.LastDropWarning = now;
            Debug.LogWarning("[WolfPet K16k5c] RIDE_DROP_WAIT_SAFE_GROUND wolf=" + pet.entityId +
                " owner=" + owner.position.ToString("F1") + " lastWolf=" + pet.position.ToString("F1"));
        }
        // Measured from the first unmounted tick, so the fallback fires 5 seconds after dismount,
        // which is 4.25 seconds after searching began.
        if (now - ride.DismountStarted >= 5f)
        {
            // No verified ground: prefer a visible fallback to an invisible
            // wolf. Do not keep guessing or claim a teleport quietly.
            Restore(ride); Rides.Remove(pet.entityId);
            Debug.LogWarning("[WolfPet K16k5c] RIDE_UNHIDE_FALLBACK wolf=" + pet.entityId +
                " reason=no_verified_safe_ground position=" + pet.position.ToString("F1") +
                " beforeBoard=" + ride.BeforeBoard.ToString("F1"));
            // Returns false so other systems take the visible wolf from where it stands.
            return false;
        }
        // The wolf stays hidden and frozen under this class while the search continues.
        return true;
    }
}
