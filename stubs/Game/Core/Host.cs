// Stands in for the game's start and the player's hands (not the real game): what the example and
// the tests call to start the game with the mod, step frames, spawn, focus and use menus, move and
// turn the player, hit, add remote players and parties, ride vehicles, save and load, and advance
// the clock. Blocks, items and the map are in Game/Data/GameHostData.cs.
using System;
using System.Collections.Generic;
using UnityEngine;

public partial class GameHost
{
    /// <summary>Game time of one frame.</summary>
    public const float Dt = 0.05f;
    public const string LocalPlatformId = "Local_76561190000000001";
    public static Mod Mod;
    public static GameManager Game;
    public static World World;
    public static EntityPlayerLocal Player;

    /// <summary>A fresh game: engine reset, the mod loaded from its folder, then GameManager, the world and the local player at the origin.</summary>
    public static void Start(string _modFolder)
    {
        StandIn.Reset();
        // The user's data and config folders exist on a player's machine; the mod keeps its files there.
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData, Environment.SpecialFolderOption.Create);
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData, Environment.SpecialFolderOption.Create);
        EntityClass.ResetToGameClasses();
        Mod = ModManager.LoadMod(_modFolder);
        Game = new GameObject("GameManager").AddComponent<GameManager>();
        GameManager.Instance = Game;
        World = new World();
        Game.World = World;
        Player = (EntityPlayerLocal)EntityFactory.CreateEntity(EntityClass.FromString("playerMale"), Vector3.zero);
        Player.platformUserIdentifier = new PlatformUserIdentifierAbs(LocalPlatformId);
        World.SpawnEntityInWorld(Player);
        Game.persistentPlayers.Players.Add(new PersistentPlayerData(Player.platformUserIdentifier, Player.entityId));
        Cursor.lockState = CursorLockMode.Locked;
        Cursor.visible = false;
        Step();
    }

    public static void Step(int _frames = 1) { for (int i = 0; i < _frames; i++) StandIn.Frame(Dt); }
    public static void Wait(float _seconds) { Step(Mathf.Max(1, Mathf.CeilToInt(_seconds / Dt - 0.001f))); }

    /// <summary>Spawns an entity of the class at the spot (on the ground).</summary>
    public static Entity Spawn(string _className, Vector3 _pos)
    {
        int id = EntityClass.FromString(_className);
        if (id < 0) throw new ArgumentException("Unknown entity class " + _className);
        Entity e = EntityFactory.CreateEntity(id, _pos);
        World.SpawnEntityInWorld(e);
        return e;
    }

    /// <summary>Every entity in the world, players included.</summary>
    public static List<Entity> Entities() { return new List<Entity>(World.Entities.list); }

    /// <summary>The entity's focus text as the player sees it.</summary>
    public static string FocusText(Entity _e) { return _e == null ? null : _e.GetActivationText(); }

    /// <summary>The entity's activation menu as the game builds it for the local player.</summary>
    public static EntityActivationCommand[] Menu(Entity _e)
    {
        EntityAlive a = _e as EntityAlive;
        return a == null ? new EntityActivationCommand[0] : a.GetActivationCommands(Player);
    }

    /// <summary>Uses a menu command by id (or 1-based number); false when the menu does not offer it.</summary>
    public static bool Use(Entity _e, string _command)
    {
        EntityActivationCommand[] cmds = Menu(_e);
        int number;
        for (int i = 0; i < cmds.Length; i++)
            if (cmds[i].enabled && (cmds[i].Id == _command || (int.TryParse(_command, out number) && number == i + 1)))
            {
                ((EntityAlive)_e).OnEntityActivated(cmds[i], Player);
                return true;
            }
        return false;
    }

    /// <summary>Puts the local player at the spot (on the ground).</summary>
    public static void Goto(Vector3 _pos)
    {
        _pos.y = World.GroundHeight(_pos.x, _pos.z, _pos.y);
        Player.SetPosition(_pos);
    }

    public static void Face(Vector3 _point) { Player.LookAt(_point); }
    public static void Face(Entity _e) { Player.LookAt(_e.position + Vector3.up * 0.8f); }

    /// <summary>A hit through DamageEntity: by an attacker (or nobody), melee or ranged. Returns the damage dealt.</summary>
    public static int Hit(EntityAlive _target, Entity _attacker, int _amount, bool _ranged = false)
    {
        DamageSource ds = new DamageSource(EnumDamageSource.External, _ranged ? EnumDamageTypes.Ranged : EnumDamageTypes.Melee);
        ds.ownerEntityId = _attacker == null ? -1 : _attacker.entityId;
        return _target.DamageEntity(ds, _amount, false, 1f);
    }

    /// <summary>A player on another machine: in the world and in the persistent records under its platform id.</summary>
    public static EntityPlayer AddRemotePlayer(string _platformId, Vector3 _pos)
    {
        EntityPlayer p = (EntityPlayer)EntityFactory.CreateEntity(EntityClass.FromString("playerMaleRemote"), _pos);
        p.isEntityRemote = true;
        World.SpawnEntityInWorld(p);
        Game.persistentPlayers.Players.Add(new PersistentPlayerData(new PlatformUserIdentifierAbs(_platformId), p.entityId));
        return p;
    }

    /// <summary>Puts the players in one party (the first one's, or a new one).</summary>
    public static Party MakeParty(params EntityPlayer[] _players)
    {
        Party party = _players.Length > 0 && _players[0].Party != null ? _players[0].Party : new Party();
        foreach (EntityPlayer p in _players) party.AddPlayer(p);
        return party;
    }

    public static bool Board(EntityVehicle _vehicle) { return _vehicle != null && _vehicle.Mount(Player); }

    /// <summary>Drives the vehicle the player rides toward the point (it moves as frames pass).</summary>
    public static bool Drive(Vector3 _target)
    {
        EntityVehicle v = Player.AttachedToEntity as EntityVehicle;
        if (v == null) return false;
        v.DriveTo(_target);
        return true;
    }

    public static bool Leave()
    {
        EntityVehicle v = Player.AttachedToEntity as EntityVehicle;
        if (v == null) return false;
        v.Dismount();
        return true;
    }

    public static void SaveWorld(string _path) { World.Save(_path); }
    public static void LoadWorld(string _path) { World.Load(_path); }
    /// <summary>Moves the clock forward as the game's time command does; in several steps with 0.4 s of play after each, so that what counts ticks sees every step.</summary>
    public static void AdvanceClock(ulong _ticks, int _steps = 1)
    {
        for (int i = 0; i < _steps; i++) { World.worldTime += _ticks / (ulong)_steps + (i == 0 ? _ticks % (ulong)_steps : 0UL); if (_steps > 1) Wait(0.4f); }
    }

    /// <summary>The game's open window groups (e.g. "ingameMenu").</summary>
    public static List<string> OpenWindows() { return new List<string>(Game.xui.OpenGroups); }

    // ---- the player's keys and mouse ----

    /// <summary>A key tap: down for one frame, then up.</summary>
    public static void Press(KeyCode _key) { StandIn.KeyDown(_key); Step(); StandIn.KeyUp(_key); Step(); }

    /// <summary>Holds a key down for the given game time, then lets it go.</summary>
    public static void HoldKey(KeyCode _key, float _seconds) { StandIn.KeyDown(_key); Wait(_seconds); StandIn.KeyUp(_key); Step(); }

    /// <summary>A left click at a screen point (GUI coordinates): press, a frame, release, a frame.</summary>
    public static void ClickAt(Vector2 _pos, int _button = 0)
    {
        StandIn.MouseDown(_button, _pos); Step();
        StandIn.MouseUp(_button, _pos); Step();
    }

    /// <summary>Clicks the drawn button whose text is (or, failing that, contains) the text; false when none is on screen.</summary>
    public static bool Click(string _text)
    {
        DrawnControl hit = null;
        foreach (DrawnControl c in StandIn.Drawn)
            if (c.Kind == "Button" && c.Enabled && c.Text != null && string.Equals(c.Text.Trim(), _text, StringComparison.OrdinalIgnoreCase)) { hit = c; break; }
        if (hit == null)
            foreach (DrawnControl c in StandIn.Drawn)
                if (c.Kind == "Button" && c.Enabled && c.Text != null && c.Text.IndexOf(_text, StringComparison.OrdinalIgnoreCase) >= 0) { hit = c; break; }
        if (hit == null) return false;
        ClickAt(new Vector2(hit.Rect.x + hit.Rect.width / 2f, hit.Rect.y + hit.Rect.height / 2f));
        return true;
    }

    /// <summary>Uses the held item: a left click in the world at the middle of the screen.</summary>
    public static void UseHeldItem() { ClickAt(new Vector2(Screen.width / 2f, Screen.height / 2f)); }

    /// <summary>Types text into the focused text field.</summary>
    public static void Type(string _text) { StandIn.TypeText(_text); Step(); }

    /// <summary>What the screen shows: text fields and every drawn control with text, in drawing order, but plain colour fills (the white texture tinted).</summary>
    public static List<string> ScreenText()
    {
        List<string> lines = new List<string>();
        foreach (DrawnControl c in StandIn.Drawn)
            if ((c.Kind == "TextField" || !string.IsNullOrEmpty(c.Text)) && !(c.Kind == "Texture" && c.Text == Texture2D.whiteTexture.name)) lines.Add(c.ToString());
        return lines;
    }
}
