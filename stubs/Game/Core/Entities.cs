// Stands in for the game's entities (not the real game): the entity base, living entities with health
// and stats, animals, zombies, entity classes and the factory, the activation menu and the save streams.
// Written from the mod's calls; positions are authoritative and copied to the transform each update.
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.CompilerServices;
using UnityEngine;

public enum EnumRemoveEntityReason { Killed, Despawned, Unloaded }
public enum StreamModeWrite { Persistency, ToClient }
public enum StreamModeRead { Persistency, FromServer }

public class PooledBinaryWriter : BinaryWriter { public PooledBinaryWriter(Stream _stream) : base(_stream) { } }
public class PooledBinaryReader : BinaryReader { public PooledBinaryReader(Stream _stream) : base(_stream) { } }

/// <summary>One entry of an entity's activation menu.</summary>
public class EntityActivationCommand
{
    private string commandId;
    public string icon, text, tooltip;
    public bool enabled = true;
    public EntityActivationCommand(string _commandId, string _icon, string _text, string _tooltip)
    { commandId = _commandId; icon = _icon; text = _text; tooltip = _tooltip; }
    /// <summary>Host-side read of the command id.</summary>
    public string Id { get { return commandId; } }
}

public class Stat
{
    public float Value, BaseMax;
    /// <summary>A buff's factor on the max (1 without one).</summary>
    public float MaxScale = 1f;
    public float ModifiedMax { get { return BaseMax * MaxScale; } }
}

public class EntityStats { public Stat Health = new Stat(); }

/// <summary>Registered entity kinds: a name, the C# class and its properties.</summary>
public class EntityClass
{
    public static readonly Dictionary<int, EntityClass> list = new Dictionary<int, EntityClass>();
    public string entityClassName;
    public Type classType;
    public Dictionary<string, string> Properties = new Dictionary<string, string>();

    static EntityClass() { ResetToGameClasses(); }

    /// <summary>Adds a class, or replaces the one of that name (keeping its id).</summary>
    public static int Register(string name, Type classType, Dictionary<string, string> props)
    {
        int id = FromString(name);
        if (id < 0) id = list.Count;
        list[id] = new EntityClass { entityClassName = name, classType = classType, Properties = props ?? new Dictionary<string, string>() };
        return id;
    }

    /// <summary>The class id of a name; -1 when unknown.</summary>
    public static int FromString(string _name)
    {
        foreach (KeyValuePair<int, EntityClass> p in list) if (p.Value.entityClassName == _name) return p.Key;
        return -1;
    }

    /// <summary>Back to the game's own classes only (player, zombie, dire wolf, wolf, vehicle).</summary>
    public static void ResetToGameClasses()
    {
        // This stub builds a fixed set of six classes in code, each with only a few properties,
        // while the game reads its entity classes and their much larger property sets from its
        // entity configuration files.
        list.Clear();
        Register("playerMale", typeof(EntityPlayerLocal), Props("MaxHealth=100"));
        Register("playerMaleRemote", typeof(EntityPlayer), Props("MaxHealth=100"));
        Register("zombieBoe", typeof(EntityZombie), Props("MaxHealth=150", "MoveSpeed=0.4", "MoveSpeedAggro=0.6", "AttackDamage=10", "AttackTime=1.5", "Hostile=true"));
        Register("animalWolf", typeof(EntityAnimal), Props("MaxHealth=250", "MoveSpeed=0.5", "MoveSpeedAggro=1.2", "AttackDamage=12", "AttackTime=1.2"));
        Register("animalDireWolf", typeof(EntityAnimal), Props("MaxHealth=400", "MoveSpeed=0.6", "MoveSpeedAggro=1.3", "AttackDamage=18", "AttackTime=1.2", "Hostile=true"));
        Register("vehicleMinibike", typeof(EntityVehicle), Props("MaxHealth=500"));
    }

    private static Dictionary<string, string> Props(params string[] _pairs)
    {
        Dictionary<string, string> d = new Dictionary<string, string>();
        foreach (string p in _pairs) { int i = p.IndexOf('='); d[p.Substring(0, i)] = p.Substring(i + 1); }
        return d;
    }

    public float GetFloat(string _name, float _default)
    {
        string v; float f;
        return Properties.TryGetValue(_name, out v) && float.TryParse(v, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out f) ? f : _default;
    }
    public bool GetBool(string _name) { string v; return Properties.TryGetValue(_name, out v) && string.Equals(v, "true", StringComparison.OrdinalIgnoreCase); }
}

public static class EntityFactory
{
    /// <summary>Makes an entity of the class at a spot, with a new id; it enters the world by SpawnEntityInWorld.</summary>
    public static Entity CreateEntity(int _et, Vector3 _pos)
    {
        EntityClass ec;
        if (!EntityClass.list.TryGetValue(_et, out ec) || ec.classType == null || !typeof(Entity).IsAssignableFrom(ec.classType)) return null;
        GameObject go = new GameObject(ec.entityClassName);
        go.SetActive(false);
        Entity e = (Entity)go.AddComponent(ec.classType);
        e.entityId = World.NewEntityId();
        e.entityClass = _et;
        e.SetPosition(_pos);
        e.Init(ec);
        return e;
    }
}

/// <summary>The model object of an entity; the visible body is the Animator child under it.</summary>
public class EModelBase : MonoBehaviour
{
    public Transform modelTransform;
}

public class Entity : MonoBehaviour
{
    public int entityId = -1;
    public int entityClass = -1;
    public Vector3 position, rotation, targetPos, prevPos, motion;
    public bool isUpdatePosition, isEntityRemote, canCCMove = true;
    public Vector3i chunkPosAddedEntityTo;
    public EModelBase emodel;
    protected EntityActivationCommand[] activationCommands;
    protected int lastUpdateFrameOfActivationCommands = -1;
    protected int lastUpdateActivationCommandsPlayerId = -1;
    protected bool lastUpdateHadEnabledActivationCommands;
    protected string entityName = "";
    internal Entity attachedTo;
    internal bool addedToWorld;
    internal Vector3 lastTickPos;

    /// <summary>The entity this one rides (a vehicle), or null.</summary>
    public Entity AttachedToEntity { get { return attachedTo; } }
    public EntityClass EntityClass { get { EntityClass ec; return EntityClass.list.TryGetValue(entityClass, out ec) ? ec : null; } }
    public virtual string EntityName { get { return entityName.Length > 0 ? entityName : EntityClass != null ? EntityClass.entityClassName : GetType().Name; } }
    public virtual string LocalizedEntityName { get { return EntityName; } }
    public virtual void SetEntityName(string _name) { entityName = _name ?? ""; }
    public virtual string GetActivationText() { return LocalizedEntityName; }
    public virtual bool IsDead() { return false; }
    public virtual bool IsSavedToFile() { return true; }
    public virtual void OnEntityUnload() { }
    internal protected virtual void Init(EntityClass _ec) { }
    internal static World GameWorld() { return GameManager.Instance == null ? null : GameManager.Instance.World; }

    public virtual void SetPosition(Vector3 _pos, bool _bUpdatePhysics = true)
    {
        position = _pos;
        chunkPosAddedEntityTo = new Vector3i(Mathf.FloorToInt(_pos.x) >> 4, Mathf.FloorToInt(_pos.y) >> 4, Mathf.FloorToInt(_pos.z) >> 4);
        if (_bUpdatePhysics) transform.position = _pos;
    }
    public void ResetLastTickPos(Vector3 _pos) { lastTickPos = _pos; prevPos = _pos; }

    /// <summary>Turns the entity about the vertical axis to look toward a point.</summary>
    public void FaceTowards(Vector3 _point)
    {
        Vector3 d = _point - position;
        if (d.x * d.x + d.z * d.z > 1e-6f) rotation.y = Mathf.Atan2(d.x, d.z) * Mathf.Rad2Deg;
    }

    public virtual void Write(PooledBinaryWriter _bw, StreamModeWrite _mode)
    {
        _bw.Write(rotation.y);
        _bw.Write(entityName ?? "");
    }
    public virtual void Read(byte _version, PooledBinaryReader _br, StreamModeRead _mode)
    {
        rotation.y = _br.ReadSingle();
        entityName = _br.ReadString();
    }

    /// <summary>Stands on the ground unless riding, then shows position and heading on the transform.</summary>
    public virtual void Update()
    {
        if (!addedToWorld) return;
        World w = GameWorld();
        if (attachedTo == null && w != null) position.y = w.GroundHeight(position.x, position.z, position.y);
        prevPos = lastTickPos; lastTickPos = position;
        transform.position = position;
        transform.rotation = Quaternion.Euler(0f, rotation.y, 0f);
    }
}

public partial class EntityAlive : Entity
{
    protected EntityMoveHelper moveHelper;
    protected GamePath.PathNavigate navigator;
    protected internal Inventory inventory;
    public EntityStats Stats = new EntityStats();
    public bool MovementRunning;
    internal float moveSpeed = 1f, moveSpeedAggro = 1f, deathTime = -1f;
    internal int attackDamage = 10, attackTime = 20;
    internal bool hostile;

    public int Health { get { return Mathf.RoundToInt(Stats.Health.Value); } set { Stats.Health.Value = value; } }
    public virtual int GetMaxHealth() { return Mathf.RoundToInt(Stats.Health.ModifiedMax); }
    public override bool IsDead() { return Health <= 0; }
    public GamePath.PathNavigate getNavigator() { return navigator; }
    internal EntityMoveHelper MoveHelper { get { return moveHelper; } }

    internal protected override void Init(EntityClass _ec)
    {
        float max = _ec.GetFloat("MaxHealth", 100f);
        Stats.Health.BaseMax = max; Stats.Health.Value = max;
        moveSpeed = _ec.GetFloat("MoveSpeed", 1f);
        moveSpeedAggro = _ec.GetFloat("MoveSpeedAggro", moveSpeed);
        attackDamage = Mathf.RoundToInt(_ec.GetFloat("AttackDamage", 10f));
        attackTime = Mathf.Max(1, Mathf.RoundToInt(_ec.GetFloat("AttackTime", 1f) * 20f));
        hostile = _ec.GetBool("Hostile");
        moveHelper = new EntityMoveHelper(this);
        navigator = new GamePath.ASPPathNavigate(this);
        meleeTask = new EAIMeleeAttackTarget();
        meleeTask.SetData(this);
        EntityModel.Build(this, _ec.entityClassName);
    }

    /// <summary>The game's update: health clipped to its max, then AI, path, movement (local only).</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public override void Update()
    {
        if (!addedToWorld) return;
        Stat h = Stats.Health;
        if (h.Value > h.ModifiedMax) h.Value = h.ModifiedMax;
        if (!isEntityRemote)
        {
            if (!IsDead()) { deathTime = -1f; UpdateLive(Time.deltaTime); }
            else if (deathTime < 0f) OnDied();
        }
        base.Update();
    }

    protected virtual void UpdateLive(float _dt)
    {
        UpdateAI(_dt);
        navigator.Plan();
        if (navigator.HasPath()) navigator.UpdateNavigation();
        moveHelper.UpdateMove(_dt);
    }

    private void OnDied()
    {
        deathTime = Time.time;
        SetAttackTarget(null, 0);
        moveHelper.Stop();
        navigator.clearPath();
        Debug.Log("[Game] " + EntityName + " #" + entityId + " died");
    }

    /// <summary>The game's own list: a dead body can be searched.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public virtual void InitLocalActivationCommands(Action<EntityActivationCommand> _addCallback)
    {
        if (IsDead()) _addCallback(new EntityActivationCommand("search", "search", "Search", "Search"));
    }

    /// <summary>The menu as the player sees it: rebuilt once per frame and player, or when cleared.</summary>
    public EntityActivationCommand[] GetActivationCommands(EntityAlive _entityFocusing)
    {
        int playerId = _entityFocusing == null ? -1 : _entityFocusing.entityId;
        if (activationCommands == null || lastUpdateFrameOfActivationCommands != Time.frameCount || lastUpdateActivationCommandsPlayerId != playerId)
        {
            List<EntityActivationCommand> cmds = new List<EntityActivationCommand>();
            InitLocalActivationCommands(cmds.Add);
            activationCommands = cmds.ToArray();
            lastUpdateFrameOfActivationCommands = Time.frameCount;
            lastUpdateActivationCommandsPlayerId = playerId;
            lastUpdateHadEnabledActivationCommands = cmds.Exists(c => c.enabled);
        }
        return activationCommands;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public virtual bool OnEntityActivated(EntityActivationCommand _command, EntityPlayerLocal _playerFocusing)
    {
        if (_command == null || _command.Id != "search" || GameManager.Instance == null) return false;
        GameManager.Instance.xui.OpenWindowGroup("looting");
        return true;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public virtual bool canDespawn() { return true; }

    /// <summary>Run by the world every few seconds: a despawnable entity far from every player goes.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public virtual void CheckDespawn()
    {
        World w = GameWorld();
        if (w == null || isEntityRemote || !canDespawn()) return;
        if (w.DistanceToNearestPlayer(position) > World.DespawnDistance) w.RemoveEntity(entityId, EnumRemoveEntityReason.Despawned);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public override void OnEntityUnload()
    {
        SetAttackTarget(null, 0);
        moveHelper.Stop();
        navigator.clearPath();
    }

    public override void Write(PooledBinaryWriter _bw, StreamModeWrite _mode)
    {
        base.Write(_bw, _mode);
        _bw.Write(Stats.Health.BaseMax);
        _bw.Write(Stats.Health.Value);
    }
    public override void Read(byte _version, PooledBinaryReader _br, StreamModeRead _mode)
    {
        base.Read(_version, _br, _mode);
        Stats.Health.BaseMax = _br.ReadSingle();
        Stats.Health.Value = _br.ReadSingle();
    }
}

public class EntityAnimal : EntityAlive
{
    [MethodImpl(MethodImplOptions.NoInlining)]
    public override int DamageEntity(DamageSource _damageSource, int _strength, bool _criticalHit, float _impulseScale)
    {
        return base.DamageEntity(_damageSource, _strength, _criticalHit, _impulseScale);
    }
}

public class EntityZombie : EntityAlive
{
    internal protected override void Init(EntityClass _ec) { base.Init(_ec); hostile = true; }
}

/// <summary>Builds the visible model: an Animator child with the pose clips and a skinned body with a furred albedo.</summary>
internal static class EntityModel
{
    private static readonly Dictionary<string, Material> Materials = new Dictionary<string, Material>();
    private static readonly string[] Clips = { "animal_wolf_idle", "animal_wolf_death", "animal_wolf_idleSleep", "animal_wolf_idleSleepToIdle", "animal_wolf_sitIdle" };

    public static void Build(EntityAlive _e, string _className)
    {
        // Here the model is put together in code from empty objects, with one generated texture
        // and a few named clips, while the game instantiates each class's model prefab, so the
        // real bone, renderer and animator layout cannot be read from this.
        GameObject model = new GameObject("Model");
        model.transform.SetParent(_e.transform, false);
        Animator animator = model.AddComponent<Animator>();
        animator.runtimeAnimatorController = Controller();
        GameObject body = new GameObject(_className + "_body");
        body.transform.SetParent(model.transform, false);
        body.AddComponent<SkinnedMeshRenderer>().sharedMaterials = new Material[] { Fur(_className) };
        _e.gameObject.AddComponent<CharacterController>();
        _e.gameObject.AddComponent<Rigidbody>();
        _e.emodel = _e.gameObject.AddComponent<EModelBase>();
        _e.emodel.modelTransform = model.transform;
    }

    private static RuntimeAnimatorController Controller()
    {
        AnimationClip[] clips = new AnimationClip[Clips.Length];
        for (int i = 0; i < clips.Length; i++) clips[i] = new AnimationClip(Clips[i], i == 1 ? 1.75f : 2f);
        return new RuntimeAnimatorController(clips);
    }

    // One shared material per class, as a prefab's: grey-brown fur with darker and lighter patches.
    private static Material Fur(string _className)
    {
        Material m;
        if (Materials.TryGetValue(_className, out m) && m != null) return m;
        Texture2D tex = new Texture2D(16, 16, TextureFormat.RGBA32, false) { name = _className + "_albedo" };
        Color32[] px = new Color32[16 * 16];
        for (int y = 0; y < 16; y++)
            for (int x = 0; x < 16; x++)
            {
                int g = 70 + ((x * 7 + y * 11) % 120);
                px[y * 16 + x] = new Color32((byte)(g + 12), (byte)g, (byte)(g - 10), 255);
            }
        tex.SetPixels32(px);
        tex.Apply();
        m = new Material(_className + "_fur");
        m.SetTexture("_MainTex", tex);
        Materials[_className] = m;
        return m;
    }
}
