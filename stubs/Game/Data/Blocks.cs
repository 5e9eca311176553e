// Stand-in for the game's blocks: block kinds (Block and its registry), block values, block
// positions, activation commands and chunks. Not the real game; written from the mod's calls.
using System;
using System.Collections.Generic;
using UnityEngine;

/// <summary>An integer block position.</summary>
public struct Vector3i : IEquatable<Vector3i>
{
    public int x, y, z;
    public Vector3i(int _x, int _y, int _z) { x = _x; y = _y; z = _z; }
    public bool Equals(Vector3i _o) { return x == _o.x && y == _o.y && z == _o.z; }
    public override bool Equals(object _o) { return _o is Vector3i && Equals((Vector3i)_o); }
    public override int GetHashCode() { return (x * 73856093) ^ (y * 19349663) ^ (z * 83492791); }
    public static bool operator ==(Vector3i _a, Vector3i _b) { return _a.Equals(_b); }
    public static bool operator !=(Vector3i _a, Vector3i _b) { return !_a.Equals(_b); }
    public override string ToString() { return x + ", " + y + ", " + z; }
}

/// <summary>What stands in one block cell: the block kind's type id (0 is air).</summary>
public struct BlockValue
{
    public int type;
    public BlockValue(int _type) { type = _type; }
    public static readonly BlockValue Air = new BlockValue(0);
    public Block Block { get { return type >= 0 && type < Block.list.Length ? Block.list[type] : null; } }
    public override string ToString() { Block b = Block; return b == null ? "type " + type : b.GetBlockName(); }
}

/// <summary>One entry of a block's activation menu; text is the command id.</summary>
public struct BlockActivationCommand
{
    public string text;
    public string icon;
    public bool enabled;
    public bool highlighted;
    public object tag;
    public BlockActivationCommand(string _text, string _icon, bool _enabled, bool _highlighted = false, object _tag = null)
    {
        text = _text; icon = _icon; enabled = _enabled; highlighted = _highlighted; tag = _tag;
    }
}

/// <summary>The 16x16 column of the world that holds a block.</summary>
public class Chunk
{
    public readonly int X, Z;
    public Chunk(int _x, int _z) { X = _x; Z = _z; }
    public static Chunk ForBlock(Vector3i _pos) { return new Chunk(_pos.x >> 4, _pos.z >> 4); }
}

/// <summary>A block kind. Block.list is indexed by type id: 0 air, then the game's and the mods' blocks.</summary>
public class Block
{
    public const string TerrainName = "terrainDirt";
    public static Block[] list = new Block[0];

    public int blockID;
    public string blockName;
    public bool CanPickup;
    public DynamicProperties Properties = new DynamicProperties();

    static Block() { ResetToGameBlocks(); }
    public Block() { }

    public string GetBlockName() { return blockName; }
    public override string ToString() { return blockName; }

    public static Block GetBlockByName(string _blockname, bool _caseInsensitive = false)
    {
        if (string.IsNullOrEmpty(_blockname)) return null;
        foreach (Block b in list)
            if (b != null && string.Equals(b.blockName, _blockname, _caseInsensitive ? StringComparison.OrdinalIgnoreCase : StringComparison.Ordinal))
                return b;
        return null;
    }

    public virtual bool HasBlockActivationCommands(WorldBase world, BlockValue value, Vector3i pos, EntityAlive focusing) { return CanPickup; }
    /// <summary>A block that can be picked up offers "take".</summary>
    public virtual BlockActivationCommand[] GetBlockActivationCommands(WorldBase world, BlockValue value, Vector3i pos, EntityAlive focusing)
    {
        return CanPickup ? new BlockActivationCommand[] { new BlockActivationCommand("take", "hand", true) } : new BlockActivationCommand[0];
    }
    public virtual string GetActivationText(WorldBase world, BlockValue value, Vector3i pos, EntityAlive focusing)
    {
        return CanPickup ? "Take " + blockName : blockName;
    }
    /// <summary>"take" puts the block as its item into the player's backpack and removes it from the world.</summary>
    public virtual bool OnBlockActivated(string command, WorldBase world, Vector3i pos, BlockValue value, EntityPlayerLocal player)
    {
        World w = world as World;
        if (command != "take" || !CanPickup || player == null || w == null || w.GetBlock(pos).type != blockID) return false;
        ItemValue item = ItemClass.GetItem(blockName);
        Bag bag = player.bag;
        ItemStack stack = new ItemStack(item, 1);
        if (item.type == 0 || bag == null || !bag.CanTakeItem(stack)) { Debug.Log("Cannot take " + blockName + ": no room in the backpack"); return false; }
        w.RemoveBlock(pos);
        bag.AddItem(stack);
        return true;
    }
    public virtual void OnBlockRemoved(WorldBase world, Chunk chunk, Vector3i pos, BlockValue value) { }

    /// <summary>Adds a block kind under a new type id; every block is also an item of its name.</summary>
    public static Block Register(Block _block, string _name, DynamicProperties _props)
    {
        _block.blockName = _name;
        _block.blockID = list.Length;
        if (_props != null) _block.Properties = _props;
        _block.CanPickup = _block.Properties.GetBool("CanPickup");
        Block[] grown = new Block[list.Length + 1];
        Array.Copy(list, grown, list.Length);
        grown[_block.blockID] = _block;
        list = grown;
        if (_block.blockID != 0 && ItemClass.GetItemClass(_name) == null) ItemClass.Register(_name, null);
        return _block;
    }

    /// <summary>Back to the game's own blocks only: air (0) and the ground below y = 0.</summary>
    public static void ResetToGameBlocks()
    {
        list = new Block[0];
        Register(new Block(), "air", null);
        Register(new Block(), TerrainName, null);
    }
}
