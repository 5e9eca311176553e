// Stand-in for the game, host side: what a player does with blocks, items and the map, as the
// example and the tests drive it (place, look at, use and remove blocks; give, hold and list
// items; map markers). Not the real game.
using System.Collections.Generic;

public partial class GameHost
{
    // ---- blocks ----

    /// <summary>Places the named block in an air cell; false for an unknown name or a taken cell.</summary>
    public static bool PlaceBlock(string _blockName, Vector3i _pos)
    {
        World w = World;
        Block b = Block.GetBlockByName(_blockName, true);
        if (w == null || b == null || b.blockID == 0 || w.GetBlock(_pos).type != 0) return false;
        w.SetBlock(_pos, new BlockValue(b.blockID));
        return true;
    }

    /// <summary>The block's focus text, or null for air.</summary>
    public static string BlockText(Vector3i _pos)
    {
        World w = World;
        BlockValue v = w == null ? BlockValue.Air : w.GetBlock(_pos);
        Block b = v.Block;
        return v.type == 0 || b == null ? null : b.GetActivationText(w, v, _pos, Player);
    }

    /// <summary>The block's activation menu as the player sees it (command ids, disabled ones marked).</summary>
    public static List<string> BlockCommands(Vector3i _pos)
    {
        List<string> texts = new List<string>();
        Block b; BlockValue v;
        foreach (BlockActivationCommand c in BlockMenu(_pos, out b, out v)) texts.Add(c.enabled ? c.text : c.text + " (disabled)");
        return texts;
    }

    /// <summary>Picks a command of the block's menu (by id, or by its 1-based number); false when not offered.</summary>
    public static bool UseBlock(Vector3i _pos, string _command)
    {
        Block b; BlockValue v;
        BlockActivationCommand[] cmds = BlockMenu(_pos, out b, out v);
        int number;
        for (int i = 0; i < cmds.Length; i++)
            if (cmds[i].enabled && (cmds[i].text == _command || (int.TryParse(_command, out number) && number == i + 1)))
                return b.OnBlockActivated(cmds[i].text, World, _pos, v, Player);
        return false;
    }

    /// <summary>The block in the cell, its value and its menu for the player; an empty menu for air or a block that offers none.</summary>
    private static BlockActivationCommand[] BlockMenu(Vector3i _pos, out Block _b, out BlockValue _v)
    {
        World w = World;
        _v = w == null ? BlockValue.Air : w.GetBlock(_pos);
        _b = _v.Block;
        if (_v.type == 0 || _b == null || Player == null || !_b.HasBlockActivationCommands(w, _v, _pos, Player)) return new BlockActivationCommand[0];
        return _b.GetBlockActivationCommands(w, _v, _pos, Player) ?? new BlockActivationCommand[0];
    }

    /// <summary>Removes (destroys) the block in the cell; false when it is air.</summary>
    public static bool RemoveBlock(Vector3i _pos)
    {
        World w = World;
        return w != null && w.RemoveBlock(_pos);
    }

    /// <summary>Every placed block: "name at x, y, z".</summary>
    public static List<string> ListBlocks()
    {
        List<string> lines = new List<string>();
        World w = World;
        if (w != null)
            foreach (KeyValuePair<Vector3i, BlockValue> p in w.GetChangedBlocks())
                if (p.Key.y >= 0) lines.Add(p.Value + " at " + p.Key);
        return lines;
    }

    // ---- items ----

    /// <summary>Adds new items to the local player's backpack; false for an unknown item or no room.</summary>
    public static bool GiveItem(string _itemName, int _count)
    {
        EntityPlayerLocal player = Player;
        ItemValue item = ItemClass.GetItem(_itemName, true);
        return player != null && player.bag != null && item.type != 0 && _count > 0 && player.bag.AddItem(new ItemStack(item, _count));
    }

    /// <summary>
    /// Takes the item in hand: selects its toolbelt slot, or moves its first backpack stack (with
    /// its metadata) to the toolbelt. "none" or "" selects an empty slot. False when not carried.
    /// </summary>
    public static bool HoldItem(string _itemName)
    {
        EntityPlayerLocal player = Player;
        Inventory belt = player == null ? null : player.inventory;
        if (player == null || belt == null) return false;
        bool empty = string.IsNullOrEmpty(_itemName) || _itemName == "none";
        ItemClass ic = empty ? null : ItemClass.GetItemClass(_itemName, true);
        if (!empty && ic == null) return false;
        for (int i = 0; i < belt.SlotCount; i++)
            if (empty ? belt.GetItem(i).IsEmpty() : !belt.GetItem(i).IsEmpty() && belt.GetItem(i).itemValue.type == ic.Id) { belt.SetHoldingItemIdx(i); return true; }
        Bag bag = player.bag;
        if (empty || bag == null) return false;
        for (int s = 0; s < bag.SlotCount; s++)
        {
            ItemStack stack = bag.ItemGrid.GetItem(s);
            if (stack.IsEmpty() || stack.itemValue.type != ic.Id) continue;
            int target = belt.holdingItemStack.IsEmpty() ? belt.holdingItemIdx : -1;
            for (int i = 0; i < belt.SlotCount && target < 0; i++) if (belt.GetItem(i).IsEmpty()) target = i;
            if (target < 0) target = belt.holdingItemIdx;
            ItemStack old = belt.GetItem(target);
            belt.SetItem(target, stack);
            bag.SetSlot(s, old);
            belt.SetHoldingItemIdx(target);
            return true;
        }
        return false;
    }

    /// <summary>The local player's toolbelt (held slot marked *) and backpack, one line a filled slot.</summary>
    public static List<string> ListItems()
    {
        List<string> lines = new List<string>();
        EntityPlayerLocal player = Player;
        Inventory belt = player == null ? null : player.inventory;
        if (belt != null)
        {
            lines.Add("Toolbelt (holding slot " + belt.holdingItemIdx + ": " + belt.holdingItemStack + ")");
            for (int i = 0; i < belt.SlotCount; i++) AddSlotLine(lines, i, belt.GetItem(i), i == belt.holdingItemIdx);
        }
        if (player != null && player.bag != null)
        {
            lines.Add("Backpack (" + player.bag.SlotCount + " slots)");
            for (int i = 0; i < player.bag.SlotCount; i++) AddSlotLine(lines, i, player.bag.ItemGrid.GetItem(i), false);
        }
        return lines;
    }

    private static void AddSlotLine(List<string> _lines, int _i, ItemStack _s, bool _held)
    {
        if (_s.IsEmpty()) return;
        int meta = _s.itemValue.MetadataCount;
        _lines.Add("  " + (_held ? "*" : " ") + "[" + _i + "] " + _s + (meta > 0 ? " (" + meta + " metadata)" : ""));
    }

    // ---- map ----

    /// <summary>The map markers of the current world.</summary>
    public static List<string> MapMarkers()
    {
        List<string> lines = new List<string>();
        NavObjectManager m = NavObjectManager.Instance;
        if (m != null) foreach (NavObject n in m.NavObjectList) lines.Add(n.ToString());
        return lines;
    }
}
