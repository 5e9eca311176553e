// Stands in for the game's world, entity side (not the real game): the entity and player lists, ids,
// spawn and removal, the clock, ground height, despawn checks, unloading entities far from every
// player and loading them back, and saving the whole world to a file. (Blocks are in Game/Data.)
using System;
using System.Collections.Generic;
using System.IO;
using UnityEngine;

public abstract class WorldBase { }

/// <summary>A list with a lookup by key, as the game keeps its entities.</summary>
public class DictionaryList<TKey, TValue>
{
    public readonly Dictionary<TKey, TValue> dict = new Dictionary<TKey, TValue>();
    public readonly List<TValue> list = new List<TValue>();
    public void Add(TKey _key, TValue _value) { dict[_key] = _value; list.Add(_value); }
    public void Remove(TKey _key) { TValue v; if (dict.TryGetValue(_key, out v)) { dict.Remove(_key); list.Remove(v); } }
}

public partial class World : WorldBase
{
    /// <summary>Areas within LoadRadius of a player are loaded; entities past UnloadRadius from all players unload.</summary>
    public const float LoadRadius = 80f, UnloadRadius = 96f, DespawnDistance = 48f;
    /// <summary>1000 ticks an in-game hour, 24000 a day; an in-game hour lasts 150 s of game time.</summary>
    public const float TicksPerSecond = 1000f / 150f;
    private const int SaveMagic = 0x57534156;
    private const byte SaveVersion = 1;

    public DictionaryList<int, Entity> Entities = new DictionaryList<int, Entity>();
    public DictionaryList<int, EntityPlayer> Players = new DictionaryList<int, EntityPlayer>();
    public ulong worldTime;
    // Ids never repeat within a process, so state kept by id never meets a new entity.
    private static int nextEntityId = 1;
    private readonly List<StoredEntity> unloaded = new List<StoredEntity>();
    private float tickCarry, nextDespawnCheck, nextAreaCheck;

    private sealed class StoredEntity { public int Id; public string ClassName; public Vector3 Position; public byte[] Data; }

    public static int NewEntityId() { return nextEntityId++; }

    public Entity GetEntity(int _entityId)
    {
        Entity e;
        return Entities.dict.TryGetValue(_entityId, out e) ? e : null;
    }

    public EntityPlayerLocal GetPrimaryPlayer()
    {
        foreach (EntityPlayer p in Players.list) if (p is EntityPlayerLocal) return (EntityPlayerLocal)p;
        return null;
    }

    public void SpawnEntityInWorld(Entity _entity)
    {
        if (_entity == null || _entity.addedToWorld) return;
        if (_entity.entityId < 0) _entity.entityId = NewEntityId();
        if (Entities.dict.ContainsKey(_entity.entityId))
        {
            Debug.LogError("[Game] SPAWN_REFUSED id " + _entity.entityId + " is taken");
            return;
        }
        nextEntityId = Math.Max(nextEntityId, _entity.entityId + 1);
        Entities.Add(_entity.entityId, _entity);
        EntityPlayer player = _entity as EntityPlayer;
        if (player != null) Players.Add(player.entityId, player);
        _entity.addedToWorld = true;
        _entity.position.y = GroundHeight(_entity.position.x, _entity.position.z, _entity.position.y);
        _entity.SetPosition(_entity.position);
        _entity.ResetLastTickPos(_entity.position);
        _entity.gameObject.SetActive(true);
    }

    /// <summary>Takes the entity out of the world (OnEntityUnload, then gone); riders get off first.</summary>
    public void RemoveEntity(int _entityId, EnumRemoveEntityReason _reason)
    {
        Entity e = GetEntity(_entityId);
        if (e == null) return;
        EntityVehicle vehicle = e.attachedTo as EntityVehicle;
        if (vehicle != null) vehicle.Dismount();
        vehicle = e as EntityVehicle;
        if (vehicle != null) vehicle.Dismount();
        Entities.Remove(_entityId);
        Players.Remove(_entityId);
        e.addedToWorld = false;
        try { e.OnEntityUnload(); }
        catch (Exception ex) { Debug.LogError("[Game] OnEntityUnload failed for #" + _entityId + ": " + ex); }
        e.gameObject.SetActive(false);
        UnityEngine.Object.Destroy(e.gameObject);
    }

    /// <summary>Loaded means within LoadRadius (horizontally) of some player.</summary>
    public bool IsChunkAreaLoaded(Vector3 _pos) { return DistanceToNearestPlayer(_pos) <= LoadRadius; }

    /// <summary>A loaded spot with air for feet and head and solid ground at most two cells below.</summary>
    public bool CanMobsSpawnAtPos(Vector3 _pos)
    {
        if (!IsChunkAreaLoaded(_pos)) return false;
        int x = Mathf.FloorToInt(_pos.x), y = Mathf.FloorToInt(_pos.y), z = Mathf.FloorToInt(_pos.z);
        if (GetBlock(new Vector3i(x, y, z)).type != 0 || GetBlock(new Vector3i(x, y + 1, z)).type != 0) return false;
        return GetBlock(new Vector3i(x, y - 1, z)).type != 0 || GetBlock(new Vector3i(x, y - 2, z)).type != 0;
    }

    /// <summary>Top of the highest solid cell at or below one step above fromY; fromY when nothing is below.</summary>
    public float GroundHeight(float _x, float _z, float _fromY)
    {
        int x = Mathf.FloorToInt(_x), z = Mathf.FloorToInt(_z), top = Mathf.FloorToInt(_fromY + EntityMoveHelper.StepHeight);
        for (int y = top; y >= top - 64; y--) if (GetBlock(new Vector3i(x, y, z)).type != 0) return y + 1;
        return _fromY;
    }

    /// <summary>Horizontal distance to the nearest player; infinity with none.</summary>
    public float DistanceToNearestPlayer(Vector3 _pos)
    {
        float best = float.PositiveInfinity;
        foreach (EntityPlayer p in Players.list)
        {
            float dx = p.position.x - _pos.x, dz = p.position.z - _pos.z;
            best = Mathf.Min(best, Mathf.Sqrt(dx * dx + dz * dz));
        }
        return best;
    }

    /// <summary>The nearest living player within range, or null.</summary>
    public EntityPlayer NearestPlayer(Vector3 _pos, float _range)
    {
        EntityPlayer best = null;
        foreach (EntityPlayer p in Players.list)
        {
            float d = Vector3.Distance(p.position, _pos);
            if (!p.IsDead() && d <= _range) { best = p; _range = d; }
        }
        return best;
    }

    /// <summary>The world's per-frame work: the clock, removal of the dead, despawn checks, loading and unloading.</summary>
    public void Tick(float _dt)
    {
        tickCarry += _dt * TicksPerSecond;
        ulong whole = (ulong)tickCarry;
        worldTime += whole;
        tickCarry -= whole;
        foreach (Entity e in Entities.list.ToArray())
        {
            EntityAlive a = e as EntityAlive;
            if (a != null && !(a is EntityPlayer) && a.deathTime >= 0f && a.IsDead() && Time.time - a.deathTime > 10f)
                RemoveEntity(a.entityId, EnumRemoveEntityReason.Killed);
        }
        if (Time.time >= nextDespawnCheck && Players.list.Count > 0)
        {
            nextDespawnCheck = Time.time + 4f;
            foreach (Entity e in Entities.list.ToArray())
                if (e is EntityAlive && !(e is EntityPlayer) && e.addedToWorld) ((EntityAlive)e).CheckDespawn();
        }
        if (Time.time >= nextAreaCheck)
        {
            nextAreaCheck = Time.time + 1f;
            UpdateLoadedArea();
        }
    }

    /// <summary>Unloads (stores) entities past UnloadRadius from every player and loads back stored ones within LoadRadius.</summary>
    public void UpdateLoadedArea()
    {
        if (Players.list.Count == 0) return;
        foreach (Entity e in Entities.list.ToArray())
        {
            if (e is EntityPlayer || DistanceToNearestPlayer(e.position) <= UnloadRadius) continue;
            if (e.IsSavedToFile()) unloaded.Add(Capture(e));
            RemoveEntity(e.entityId, EnumRemoveEntityReason.Unloaded);
        }
        for (int i = 0; i < unloaded.Count; i++)
        {
            if (DistanceToNearestPlayer(unloaded[i].Position) > LoadRadius) continue;
            StoredEntity s = unloaded[i];
            unloaded.RemoveAt(i--);
            Restore(s);
        }
    }

    private static StoredEntity Capture(Entity _e)
    {
        MemoryStream ms = new MemoryStream();
        using (PooledBinaryWriter bw = new PooledBinaryWriter(ms)) _e.Write(bw, StreamModeWrite.Persistency);
        return new StoredEntity { Id = _e.entityId, ClassName = _e.EntityClass == null ? "" : _e.EntityClass.entityClassName, Position = _e.position, Data = ms.ToArray() };
    }

    /// <summary>Creates the entity by its class and reads it back; a record it refuses is dropped with an error.</summary>
    private void Restore(StoredEntity _s)
    {
        Entity e = EntityFactory.CreateEntity(EntityClass.FromString(_s.ClassName), _s.Position);
        if (e == null) { Debug.LogError("[Game] ENTITY_LOAD_REFUSED unknown class " + _s.ClassName); return; }
        e.entityId = _s.Id;
        try
        {
            using (PooledBinaryReader br = new PooledBinaryReader(new MemoryStream(_s.Data))) e.Read(SaveVersion, br, StreamModeRead.Persistency);
        }
        catch (Exception ex)
        {
            Debug.LogError("[Game] ENTITY_LOAD_REFUSED " + _s.ClassName + ": " + ex.GetType().Name + " " + ex.Message);
            UnityEngine.Object.Destroy(e.gameObject);
            return;
        }
        SpawnEntityInWorld(e);
        if (!e.addedToWorld) UnityEngine.Object.Destroy(e.gameObject);
    }

    /// <summary>Writes the clock, the blocks and every saved entity, loaded or not (id, class, position, then its Write).</summary>
    public void Save(string _path)
    {
        List<StoredEntity> all = new List<StoredEntity>(unloaded);
        foreach (Entity e in Entities.list) if (!(e is EntityPlayer) && e.IsSavedToFile()) all.Add(Capture(e));
        using (PooledBinaryWriter bw = new PooledBinaryWriter(File.Create(_path)))
        {
            bw.Write(SaveMagic); bw.Write(SaveVersion); bw.Write(worldTime);
            WriteBlocks(bw);
            bw.Write(all.Count);
            foreach (StoredEntity s in all)
            {
                bw.Write(s.Id); bw.Write(s.ClassName); bw.Write(s.Position.x); bw.Write(s.Position.y); bw.Write(s.Position.z);
                bw.Write(s.Data.Length); bw.Write(s.Data);
            }
        }
    }

    /// <summary>Replaces every entity but the players, the blocks and the clock with a save's, then loads the near ones.</summary>
    public void Load(string _path)
    {
        using (PooledBinaryReader br = new PooledBinaryReader(new MemoryStream(File.ReadAllBytes(_path))))
        {
            if (br.ReadInt32() != SaveMagic || br.ReadByte() != SaveVersion) throw new InvalidDataException("Not a world save: " + _path);
            foreach (Entity e in Entities.list.ToArray()) if (!(e is EntityPlayer)) RemoveEntity(e.entityId, EnumRemoveEntityReason.Unloaded);
            unloaded.Clear();
            worldTime = br.ReadUInt64();
            ReadBlocks(br);
            int n = br.ReadInt32();
            for (int i = 0; i < n; i++)
            {
                StoredEntity s = new StoredEntity { Id = br.ReadInt32(), ClassName = br.ReadString(), Position = new Vector3(br.ReadSingle(), br.ReadSingle(), br.ReadSingle()) };
                s.Data = br.ReadBytes(br.ReadInt32());
                unloaded.Add(s);
            }
        }
        UpdateLoadedArea();
    }
}
