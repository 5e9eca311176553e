// Stands in for the game's combat (not the real game): damage sources, damage and death, attack
// targets, the melee AI task, hostile entities chasing players, and the held item's use.
// Written from the mod's calls; the game runs at 20 ticks a second for attack times.
using System;
using System.Runtime.CompilerServices;
using UnityEngine;

public enum EnumDamageSource { Internal, External }
public enum EnumDamageTypes { None, Melee, Ranged }

/// <summary>What dealt a hit: the attacker's id, melee or ranged, and the weapon if any.</summary>
public class DamageSource
{
    public EnumDamageSource damageSource;
    public EnumDamageTypes damageType;
    public int ownerEntityId = -1;
    public ItemValue itemValue;
    public DamageSource(EnumDamageSource _damageSource, EnumDamageTypes _damageType) { damageSource = _damageSource; damageType = _damageType; }
    public int getEntityId() { return ownerEntityId; }
}

public abstract class EAIBase
{
    protected EntityAlive theEntity;
    public virtual void SetData(EntityAlive _entity) { theEntity = _entity; }
    public abstract bool CanExecute();
    public virtual void Start() { }
    public virtual void Update() { }
}

/// <summary>Bites the attack target once it is close, every GetMaxAttackTime ticks.</summary>
public class EAIMeleeAttackTarget : EAIBase
{
    /// <summary>The task starts within EngageRange; a bite lands within BiteReach.</summary>
    public const float EngageRange = 1.5f, BiteReach = 2f;
    private float attackTimeout;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public override bool CanExecute() { return TargetWithin(EngageRange); }

    /// <summary>A started attack goes on while the target lives within BiteReach.</summary>
    public bool Continue() { return TargetWithin(BiteReach); }

    private bool TargetWithin(float _range)
    {
        EntityAlive t = theEntity.GetAttackTarget();
        return t != null && !t.IsDead() && theEntity.IsAttackValid() && Vector3.Distance(theEntity.position, t.position) <= _range;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public override void Start() { attackTimeout = 5f; }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public override void Update()
    {
        EntityAlive t = theEntity.GetAttackTarget();
        if (t == null) return;
        theEntity.MoveHelper.Stop();
        theEntity.FaceTowards(t.position);
        attackTimeout -= Time.deltaTime * 20f;
        if (attackTimeout > 0f || Vector3.Distance(theEntity.position, t.position) > BiteReach) return;
        attackTimeout = theEntity.Attack(false) ? theEntity.GetMaxAttackTime() : 5f;
    }
}

public partial class EntityAlive
{
    /// <summary>Hostile entities notice players this close.</summary>
    public const float SightRange = 24f;
    protected EAIMeleeAttackTarget meleeTask;
    private bool meleeRunning;
    private EntityAlive attackTarget;
    private float attackTargetTime;

    public EntityAlive GetAttackTarget()
    {
        return attackTarget != null && attackTarget.addedToWorld ? attackTarget : null;
    }

    /// <summary>Sets the target for the given number of ticks; null clears it.</summary>
    public void SetAttackTarget(EntityAlive _attackTarget, int _attackTargetTime)
    {
        attackTarget = _attackTarget;
        attackTargetTime = _attackTarget == null ? 0f : _attackTargetTime;
    }

    public bool IsAttackValid() { return !IsDead() && attachedTo == null; }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public virtual int GetMaxAttackTime() { return attackTime; }

    /// <summary>Takes the damage from health; returns the damage dealt. Death comes at 0.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public virtual int DamageEntity(DamageSource _damageSource, int _strength, bool _criticalHit, float _impulseScale)
    {
        if (IsDead() || _strength <= 0) return 0;
        int before = Health;
        Health = Mathf.Max(0, before - _strength);
        return before - Health;
    }

    /// <summary>Bites the attack target when it is within reach.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public virtual bool Attack(bool _isReleased)
    {
        EntityAlive t = GetAttackTarget();
        if (_isReleased || IsDead() || t == null || t.IsDead() || Vector3.Distance(position, t.position) > EAIMeleeAttackTarget.BiteReach) return false;
        FaceTowards(t.position);
        t.DamageEntity(new DamageSource(EnumDamageSource.External, EnumDamageTypes.Melee) { ownerEntityId = entityId }, attackDamage, false, 1f);
        return true;
    }

    /// <summary>
    /// The held item's primary action (action 0 pressed): a gun shoots the entity in the line of
    /// sight up to 60 m, anything else strikes one within 2.5 m.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public virtual bool UseHoldingItem(int _actionIndex, bool _isReleased)
    {
        if (_actionIndex != 0 || _isReleased || inventory == null || IsDead()) return false;
        ItemStack held = inventory.holdingItemStack;
        ItemClass ic = held == null || held.IsEmpty() ? null : held.itemValue.ItemClass;
        bool ranged = ic != null && ic.GetItemName().StartsWith("gun", StringComparison.OrdinalIgnoreCase);
        EntityAlive target = LookedAt(ranged ? 60f : 2.5f);
        if (target == null) return false;
        int damage = ic == null ? attackDamage : ic.Properties.GetInt("EntityDamage", ranged ? 40 : attackDamage);
        DamageSource ds = new DamageSource(EnumDamageSource.External, ranged ? EnumDamageTypes.Ranged : EnumDamageTypes.Melee) { ownerEntityId = entityId, itemValue = ic == null ? null : held.itemValue };
        target.DamageEntity(ds, damage, false, 1f);
        return true;
    }

    /// <summary>The nearest living entity within 0.7 m of the line of sight (eye height, heading and pitch).</summary>
    public EntityAlive LookedAt(float _range)
    {
        World w = GameWorld();
        if (w == null) return null;
        Vector3 eye = position + Vector3.up * 1.6f;
        Vector3 dir = Quaternion.Euler(rotation.x, rotation.y, 0f) * Vector3.forward;
        EntityAlive best = null;
        float bestT = _range;
        foreach (Entity e in w.Entities.list.ToArray())
        {
            EntityAlive a = e as EntityAlive;
            if (a == null || a == this || a.IsDead()) continue;
            Vector3 v = a.position + Vector3.up * 0.8f - eye;
            float t = Vector3.Dot(v, dir);
            if (t < 0f || t > bestT || (v - dir * t).magnitude > 0.7f) continue;
            best = a; bestT = t;
        }
        return best;
    }

    /// <summary>
    /// Target upkeep (a target lasts its ticks; hostiles keep chasing a player in sight and pick the
    /// nearest one), then the melee task when it can run, else a chase toward the target.
    /// </summary>
    protected virtual void UpdateAI(float _dt)
    {
        attackTargetTime -= _dt * 20f;
        EntityAlive t = GetAttackTarget();
        if (t != null && (t.IsDead() || attackTargetTime <= 0f)) { SetAttackTarget(null, 0); t = null; }
        World w = GameWorld();
        if (hostile && w != null)
        {
            EntityPlayer p = w.NearestPlayer(position, SightRange);
            if (t == null && p != null) { SetAttackTarget(p, 100); t = p; }
            else if (t != null && t == p) attackTargetTime = Mathf.Max(attackTargetTime, 100f);
        }
        if (t == null)
        {
            if (meleeRunning) { meleeRunning = false; moveHelper.Stop(); }
            return;
        }
        if (meleeRunning ? meleeTask.Continue() : meleeTask.CanExecute())
        {
            if (!meleeRunning) { meleeRunning = true; meleeTask.Start(); }
            meleeTask.Update();
            return;
        }
        meleeRunning = false;
        moveHelper.Go(t.position, moveSpeedAggro, 1.2f);
    }
}
