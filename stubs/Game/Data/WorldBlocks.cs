// Stand-in for the game's world, block side: which block stands in each cell. Ground fills every
// cell below y = 0 unless changed; everything else is air unless a block was set there.
// Not the real game; written from the mod's calls. (The entity side of World is in Game/Core.)
using System.Collections.Generic;
using System.IO;

public partial class World
{
    // Cells that differ from the default (ground below y = 0, air above).
    private readonly Dictionary<Vector3i, BlockValue> changedBlocks = new Dictionary<Vector3i, BlockValue>();

    private static BlockValue DefaultBlock(Vector3i _pos)
    {
        if (_pos.y >= 0) return BlockValue.Air;
        Block ground = Block.GetBlockByName(Block.TerrainName);
        return ground == null ? BlockValue.Air : new BlockValue(ground.blockID);
    }

    public BlockValue GetBlock(Vector3i _blockPos)
    {
        BlockValue v;
        return changedBlocks.TryGetValue(_blockPos, out v) ? v : DefaultBlock(_blockPos);
    }
    public BlockValue GetBlock(int _clrIdx, Vector3i _blockPos) { return GetBlock(_blockPos); }

    /// <summary>Puts a block in the cell; the block it replaces gets OnBlockRemoved.</summary>
    public void SetBlock(Vector3i _blockPos, BlockValue _blockValue)
    {
        BlockValue old = GetBlock(_blockPos);
        if (old.type == _blockValue.type) return;
        if (_blockValue.type == DefaultBlock(_blockPos).type) changedBlocks.Remove(_blockPos);
        else changedBlocks[_blockPos] = _blockValue;
        Block oldBlock = old.Block;
        if (old.type != 0 && oldBlock != null) oldBlock.OnBlockRemoved(this, Chunk.ForBlock(_blockPos), _blockPos, old);
    }

    /// <summary>Leaves air in the cell; false when it was air already.</summary>
    public bool RemoveBlock(Vector3i _blockPos)
    {
        if (GetBlock(_blockPos).type == 0) return false;
        SetBlock(_blockPos, BlockValue.Air);
        return true;
    }

    /// <summary>Every cell that differs from the default ground/air, with what stands there.</summary>
    public List<KeyValuePair<Vector3i, BlockValue>> GetChangedBlocks()
    {
        return new List<KeyValuePair<Vector3i, BlockValue>>(changedBlocks);
    }

    /// <summary>Writes the changed cells for the world save (position and block name).</summary>
    public void WriteBlocks(BinaryWriter _bw)
    {
        _bw.Write(changedBlocks.Count);
        foreach (KeyValuePair<Vector3i, BlockValue> p in changedBlocks)
        {
            _bw.Write(p.Key.x); _bw.Write(p.Key.y); _bw.Write(p.Key.z);
            Block b = p.Value.Block;
            _bw.Write(b == null ? "air" : b.GetBlockName());
        }
    }

    /// <summary>Replaces the block cells with those of a save; unknown block names are left out.</summary>
    public void ReadBlocks(BinaryReader _br)
    {
        changedBlocks.Clear();
        int n = _br.ReadInt32();
        for (int i = 0; i < n; i++)
        {
            Vector3i pos = new Vector3i(_br.ReadInt32(), _br.ReadInt32(), _br.ReadInt32());
            Block b = Block.GetBlockByName(_br.ReadString());
            if (b != null) changedBlocks[pos] = new BlockValue(b.blockID);
        }
    }
}
