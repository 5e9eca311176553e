// Stands in for the game's players and game manager (not the real game): players with backpack,
// toolbelt and party, the local player's own movement, look, camera and item use, platform ids and
// persistent player records, vehicles that carry a rider, the window list (XUi) and the GameManager
// whose Update runs the world's per-frame work and the game's Escape handling.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

/// <summary>A platform user id; its text is the id.</summary>
public class PlatformUserIdentifierAbs
{
    public readonly string CombinedString;
    /// <summary>
    /// In this stub the identifier is a plain class built straight from any text and kept as given,
    /// whereas the game's PlatformUserIdentifierAbs is abstract: real identifiers come from
    /// platform-specific subclasses, which build the combined string from a platform name and an
    /// id.
    /// </summary>
    public PlatformUserIdentifierAbs(string _combinedString) { CombinedString = _combinedString; }
    public override string ToString() { return CombinedString; }
}

public class PersistentPlayerData
{
    public PlatformUserIdentifierAbs PrimaryId;
    public int EntityId;
    public PersistentPlayerData(PlatformUserIdentifierAbs _primaryId, int _entityId) { PrimaryId = _primaryId; EntityId = _entityId; }
}

/// <summary>The game's records of the players known to this world.</summary>
public class PersistentPlayerList
{
    public readonly List<PersistentPlayerData> Players = new List<PersistentPlayerData>();
    public PersistentPlayerData GetPlayerDataFromEntityID(int _entityId)
    {
        foreach (PersistentPlayerData d in Players) if (d.EntityId == _entityId) return d;
        return null;
    }
}

public class Party
{
    public readonly List<EntityPlayer> MemberList = new List<EntityPlayer>();
    public void AddPlayer(EntityPlayer _player)
    {
        if (_player.Party != null && _player.Party != this) _player.Party.MemberList.Remove(_player);
        if (!MemberList.Contains(_player)) MemberList.Add(_player);
        _player.Party = this;
    }
}

public class EntityPlayer : EntityAlive
{
    public Bag bag;
    public Party Party;

    public bool IsInPartyOfPlayer(EntityPlayer _other)
    {
        return Party != null && _other != null && _other != this && Party.MemberList.Contains(_other);
    }
    public override bool canDespawn() { return false; }
    public override bool IsSavedToFile() { return false; }
    internal protected override void Init(EntityClass _ec)
    {
        base.Init(_ec);
        bag = new Bag(60);
        inventory = new Inventory(this, 10);
    }
    protected override void UpdateAI(float _dt) { }
}

public class EntityPlayerLocal : EntityPlayer
{
    public const float WalkSpeed = 4f, RunSpeed = 7f, EyeHeight = 1.6f, TurnDegreesPerSecond = 120f;
    public PlatformUserIdentifierAbs platformUserIdentifier;
    private bool controllable = true;
    private Camera playerCamera;

    private static float Axis(KeyCode _plus, KeyCode _minus) { return (Input.GetKey(_plus) ? 1f : 0f) - (Input.GetKey(_minus) ? 1f : 0f); }

    /// <summary>W/A/S/D: x sideways, y forward.</summary>
    public Vector2 OnValue_InputMoveVector { [MethodImpl(MethodImplOptions.NoInlining)] get { return new Vector2(Axis(KeyCode.D, KeyCode.A), Axis(KeyCode.W, KeyCode.S)); } }
    /// <summary>Arrow keys: x turns, y looks up and down.</summary>
    public Vector2 OnValue_InputSmoothLook { [MethodImpl(MethodImplOptions.NoInlining)] get { return new Vector2(Axis(KeyCode.RightArrow, KeyCode.LeftArrow), Axis(KeyCode.UpArrow, KeyCode.DownArrow)); } }
    public Vector2 OnValue_InputRawLook { [MethodImpl(MethodImplOptions.NoInlining)] get { return OnValue_InputSmoothLook; } }

    public void SetControllable(bool _b) { controllable = _b; }
    public bool IsControllable { get { return controllable; } }

    internal protected override void Init(EntityClass _ec)
    {
        base.Init(_ec);
        GameObject cam = new GameObject("PlayerCamera");
        cam.tag = "MainCamera";
        cam.transform.SetParent(transform, false);
        playerCamera = cam.AddComponent<Camera>();
        UpdateCamera();
    }

    /// <summary>Looks toward a point: heading, and pitch from eye height.</summary>
    public void LookAt(Vector3 _point)
    {
        FaceTowards(_point);
        Vector3 d = _point - (position + Vector3.up * EyeHeight);
        rotation.x = -Mathf.Atan2(d.y, Mathf.Sqrt(d.x * d.x + d.z * d.z)) * Mathf.Rad2Deg;
        UpdateCamera();
    }

    /// <summary>The player's own input each frame: move, look, and the held item on left click.</summary>
    protected override void UpdateLive(float _dt)
    {
        Vector2 move = OnValue_InputMoveVector, look = OnValue_InputSmoothLook, raw = OnValue_InputRawLook;
        if (controllable)
        {
            rotation.y += look.x * TurnDegreesPerSecond * _dt;
            rotation.x = Mathf.Clamp(rotation.x - look.y * TurnDegreesPerSecond * _dt, -80f, 80f);
            Vector3 forward = Quaternion.Euler(0f, rotation.y, 0f) * Vector3.forward;
            Vector3 right = Quaternion.Euler(0f, rotation.y + 90f, 0f) * Vector3.forward;
            Vector3 step = (forward * move.y + right * move.x) * ((Input.GetKey(KeyCode.LeftShift) ? RunSpeed : WalkSpeed) * _dt);
            World w = GameWorld();
            if (attachedTo == null && w != null && step.sqrMagnitude > 0f)
            {
                Vector3 next = position + step;
                float ground = w.GroundHeight(next.x, next.z, position.y);
                if (ground - position.y <= EntityMoveHelper.StepHeight) { next.y = ground; position = next; }
            }
            if (Cursor.lockState == CursorLockMode.Locked)
            {
                if (Input.GetMouseButtonDown(0)) UseHoldingItem(0, false);
                if (Input.GetMouseButtonUp(0)) UseHoldingItem(0, true);
            }
        }
        UpdateCamera();
    }

    private void UpdateCamera()
    {
        if (playerCamera == null) return;
        // Set on the child: the player's transform carries position and heading (from each update).
        playerCamera.transform.localPosition = Vector3.up * EyeHeight;
        playerCamera.transform.localRotation = Quaternion.Euler(rotation.x, 0f, 0f);
    }
}

/// <summary>A vehicle: a player boards it, it drives to a point carrying the rider, the rider gets off beside it.</summary>
public class EntityVehicle : EntityAlive
{
    public const float DriveSpeed = 12f;
    public EntityPlayer rider;
    private bool driving;
    private Vector3 driveTarget;

    public override bool canDespawn() { return false; }
    protected override void UpdateAI(float _dt) { }

    public override void InitLocalActivationCommands(Action<EntityActivationCommand> _addCallback)
    {
        if (rider == null) _addCallback(new EntityActivationCommand("drive", "drive", "Drive", "Drive"));
    }
    public override bool OnEntityActivated(EntityActivationCommand _command, EntityPlayerLocal _playerFocusing)
    {
        return _command != null && _command.Id == "drive" && Mount(_playerFocusing);
    }

    public bool Mount(EntityPlayer _player)
    {
        if (_player == null || rider != null || _player.attachedTo != null || IsDead()) return false;
        rider = _player;
        _player.attachedTo = this;
        Seat();
        return true;
    }

    public void Dismount()
    {
        if (rider == null) return;
        EntityPlayer p = rider;
        rider = null; driving = false;
        p.attachedTo = null;
        Vector3 side = Quaternion.Euler(0f, rotation.y + 90f, 0f) * Vector3.forward;
        World w = GameWorld();
        Vector3 spot = position + side * 1.8f;
        if (w != null) spot.y = w.GroundHeight(spot.x, spot.z, position.y + 1f);
        p.SetPosition(spot);
    }

    public void DriveTo(Vector3 _target) { driveTarget = _target; driving = rider != null; }

    protected override void UpdateLive(float _dt)
    {
        World w = GameWorld();
        if (driving && w != null)
        {
            Vector3 d = driveTarget - position; d.y = 0f;
            float dist = d.magnitude;
            Vector3 next = position + (dist > 0.01f ? d / dist : Vector3.zero) * Mathf.Min(dist, DriveSpeed * _dt);
            float ground = w.GroundHeight(next.x, next.z, position.y);
            if (dist < 0.2f || ground - position.y > EntityMoveHelper.StepHeight) driving = false;
            else { FaceTowards(next); next.y = ground; position = next; }
        }
        Seat();
    }

    private void Seat()
    {
        if (rider == null) return;
        rider.SetPosition(position + Vector3.up * 0.8f);
        rider.rotation.y = rotation.y;
    }
}

/// <summary>The game's window groups; the open ones are listed so the host can show them.</summary>
public class XUi
{
    public readonly List<string> OpenGroups = new List<string>();

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OpenWindowGroup(string _windowGroupName, bool _bModal = true)
    {
        if (string.IsNullOrEmpty(_windowGroupName) || OpenGroups.Contains(_windowGroupName)) return;
        OpenGroups.Add(_windowGroupName);
        if (_bModal) { Cursor.lockState = CursorLockMode.None; Cursor.visible = true; }
    }

    public void CloseWindowGroup(string _windowGroupName)
    {
        if (!OpenGroups.Remove(_windowGroupName) || OpenGroups.Count > 0) return;
        Cursor.lockState = CursorLockMode.Locked; Cursor.visible = false;
    }

    public bool IsOpen(string _windowGroupName) { return OpenGroups.Contains(_windowGroupName); }
}

public class GameManager : MonoBehaviour
{
    public static GameManager Instance;
    public World World;
    public PersistentPlayerList persistentPlayers = new PersistentPlayerList();
    public XUi xui = new XUi();

    public PersistentPlayerData GetPersistentLocalPlayer()
    {
        EntityPlayerLocal p = World == null ? null : World.GetPrimaryPlayer();
        return p == null ? null : persistentPlayers.GetPlayerDataFromEntityID(p.entityId);
    }

    /// <summary>The world's per-frame work, then Escape: closes an open window, else opens the in-game menu.</summary>
    private void Update()
    {
        if (World != null) World.Tick(Time.deltaTime);
        if (!Input.GetKeyDown(KeyCode.Escape)) return;
        if (xui.OpenGroups.Count > 0) xui.CloseWindowGroup(xui.OpenGroups[xui.OpenGroups.Count - 1]);
        else xui.OpenWindowGroup("ingameMenu", true);
    }

    private void OnDestroy() { if (ReferenceEquals(Instance, this)) Instance = null; }
}
