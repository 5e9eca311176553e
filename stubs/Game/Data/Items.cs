// Stand-in for the game's items: item classes (registry), item values with metadata, stacks,
// the backpack (Bag) and the toolbelt (Inventory). Not the real game; written from the mod's calls.
using System;
using System.Collections.Generic;

/// <summary>Named string properties read from a config entry (property name -> value).</summary>
public class DynamicProperties
{
    public readonly Dictionary<string, string> Values = new Dictionary<string, string>();
    public bool Contains(string _name) { return Values.ContainsKey(_name); }
    public string GetString(string _name) { string v; return Values.TryGetValue(_name, out v) ? v : ""; }
    public void SetValue(string _name, string _value) { Values[_name] = _value; }
    public int GetInt(string _name, int _default)
    {
        int v; return int.TryParse(GetString(_name), out v) ? v : _default;
    }
    public bool GetBool(string _name) { return string.Equals(GetString(_name), "true", StringComparison.OrdinalIgnoreCase); }
}

/// <summary>An item kind. Type id 0 is "no item".</summary>
public class ItemClass
{
    private static readonly List<ItemClass> byId = new List<ItemClass>();
    private static readonly Dictionary<string, ItemClass> byName = new Dictionary<string, ItemClass>();

    // The game's own items that the mod names (name, stack size).
    private static readonly object[] GameItems = {
        "foodRawMeat", 50, "foodGrilledMeat", 50, "foodBoiledMeat", 50, "foodCharredMeat", 50,
        "drinkJarBoiledWater", 25, "drinkJarPureMineralWater", 25, "medicalFirstAidBandage", 10,
        "foodHoney", 25, "drugHerbalAntibiotics", 10, "drugAntibiotics", 10,
        "gunPistol", 1, "ammo9mmBulletBall", 300, "meleeToolClub", 1 };

    public int Id;
    public string Name;
    public int Stacknumber = 1;
    public DynamicProperties Properties = new DynamicProperties();

    static ItemClass() { ResetToGameItems(); }

    public string GetItemName() { return Name; }
    /// <summary>The atlas sprite of the item: its CustomIcon when set, else its name.</summary>
    public string GetIconName()
    {
        string icon = Properties.GetString("CustomIcon");
        return string.IsNullOrEmpty(icon) ? Name : icon;
    }
    public override string ToString() { return Name; }

    /// <summary>A fresh value of the named item; an unknown name gives the empty value (type 0).</summary>
    public static ItemValue GetItem(string _itemName, bool _caseInsensitive = false)
    {
        ItemClass ic = GetItemClass(_itemName, _caseInsensitive);
        return ic == null ? new ItemValue() : new ItemValue(ic.Id);
    }
    public static ItemClass GetItemClass(string _itemName, bool _caseInsensitive = false)
    {
        if (string.IsNullOrEmpty(_itemName)) return null;
        ItemClass ic;
        if (byName.TryGetValue(_itemName, out ic)) return ic;
        if (_caseInsensitive)
            foreach (ItemClass c in byId)
                if (c != null && string.Equals(c.Name, _itemName, StringComparison.OrdinalIgnoreCase)) return c;
        return null;
    }
    public static ItemClass GetForId(int _type) { return _type > 0 && _type < byId.Count ? byId[_type] : null; }
    public static List<ItemClass> GetAll() { List<ItemClass> all = new List<ItemClass>(byId); all.RemoveAt(0); return all; }

    /// <summary>Adds an item class, or updates the one of that name; the stack size comes from "Stacknumber".</summary>
    public static ItemClass Register(string _name, DynamicProperties _props)
    {
        ItemClass ic = GetItemClass(_name);
        if (ic == null) { ic = new ItemClass { Id = byId.Count, Name = _name }; byId.Add(ic); byName[_name] = ic; }
        if (_props != null) foreach (KeyValuePair<string, string> p in _props.Values) ic.Properties.SetValue(p.Key, p.Value);
        ic.Stacknumber = Math.Max(1, ic.Properties.GetInt("Stacknumber", 1));
        return ic;
    }

    /// <summary>Back to the game's own items only (done when a game starts, before the mods' configs are read).</summary>
    public static void ResetToGameItems()
    {
        byId.Clear(); byName.Clear(); byId.Add(null);
        for (int i = 0; i < GameItems.Length; i += 2)
        {
            DynamicProperties p = new DynamicProperties();
            p.SetValue("Stacknumber", GameItems[i + 1].ToString());
            Register((string)GameItems[i], p);
        }
    }
}

/// <summary>One item of a kind with its own metadata (the packed wolf keeps its data here).</summary>
public class ItemValue
{
    public int type;
    private Dictionary<string, object> metadata;

    public ItemValue() { }
    public ItemValue(int _type) { type = _type; }

    public ItemClass ItemClass { get { return ItemClass.GetForId(type); } }
    public bool IsEmpty() { return type == 0; }
    public int MetadataCount { get { return metadata == null ? 0 : metadata.Count; } }

    public void SetMetadata(string _key, object _value)
    {
        if (metadata == null) metadata = new Dictionary<string, object>();
        metadata[_key] = _value;
    }
    public bool TryGetMetadata(string _key, out int _value) { return TryGet(_key, out _value); }
    public bool TryGetMetadata(string _key, out float _value) { return TryGet(_key, out _value); }
    public bool TryGetMetadata(string _key, out string _value) { return TryGet(_key, out _value); }

    // A missing key or a value of another type gives false and the type's default.
    private bool TryGet<T>(string _key, out T _value)
    {
        object raw;
        if (metadata != null && _key != null && metadata.TryGetValue(_key, out raw) && raw is T) { _value = (T)raw; return true; }
        _value = default(T);
        return false;
    }

    public ItemValue Clone()
    {
        ItemValue copy = new ItemValue(type);
        if (metadata != null) copy.metadata = new Dictionary<string, object>(metadata);
        return copy;
    }

    /// <summary>Same kind and same metadata (what lets two stacks merge).</summary>
    public bool SameAs(ItemValue _other)
    {
        if (_other == null || _other.type != type || _other.MetadataCount != MetadataCount) return false;
        if (metadata != null)
            foreach (KeyValuePair<string, object> p in metadata)
            {
                object o;
                if (!_other.metadata.TryGetValue(p.Key, out o) || !Equals(o, p.Value)) return false;
            }
        return true;
    }
    public override string ToString() { return ItemClass == null ? "(none)" : ItemClass.GetItemName(); }
}

/// <summary>A count of one item value.</summary>
public class ItemStack
{
    public ItemValue itemValue;
    public int count;

    public ItemStack() : this(new ItemValue(), 0) { }
    public ItemStack(ItemValue _itemValue, int _count) { itemValue = _itemValue ?? new ItemValue(); count = _count; }

    public static ItemStack Empty { get { return new ItemStack(); } }
    public bool IsEmpty() { return count <= 0 || itemValue == null || itemValue.type == 0; }
    public ItemStack Clone() { return IsEmpty() ? new ItemStack() : new ItemStack(itemValue.Clone(), count); }
    public override string ToString() { return IsEmpty() ? "(empty)" : itemValue + " x" + count; }
}

/// <summary>Slots of stacks; shared by the backpack and the toolbelt. Stored stacks are copies.</summary>
public class ItemGrid
{
    private readonly ItemStack[] slots;

    public ItemGrid(int _slotCount)
    {
        slots = new ItemStack[Math.Max(0, _slotCount)];
        for (int i = 0; i < slots.Length; i++) slots[i] = new ItemStack();
    }
    public int SlotCount { get { return slots.Length; } }
    public ItemStack GetItem(int _idx) { return _idx >= 0 && _idx < slots.Length ? slots[_idx] : new ItemStack(); }
    public void SetItem(int _idx, ItemStack _stack)
    {
        if (_idx < 0 || _idx >= slots.Length) return;
        slots[_idx] = _stack == null ? new ItemStack() : _stack.Clone();
    }
    public ItemStack[] GetSlots()
    {
        ItemStack[] copy = new ItemStack[slots.Length];
        for (int i = 0; i < slots.Length; i++) copy[i] = slots[i].Clone();
        return copy;
    }

    private static bool Matches(ItemStack _slot, ItemValue _item, bool _ignoreMetadata)
    {
        return !_slot.IsEmpty() && _item != null && _slot.itemValue.type == _item.type
            && (_ignoreMetadata || _slot.itemValue.SameAs(_item));
    }
    public int Count(ItemValue _item, bool _ignoreMetadata, int _onlySlot = -1)
    {
        int n = 0;
        for (int i = 0; i < slots.Length; i++)
            if ((_onlySlot < 0 || i == _onlySlot) && Matches(slots[i], _item, _ignoreMetadata)) n += slots[i].count;
        return n;
    }
    /// <summary>Takes up to count items from the slots, first slot first; returns how many were taken.</summary>
    public int Dec(ItemValue _item, int _count, bool _ignoreMetadata)
    {
        int taken = 0;
        for (int i = 0; i < slots.Length && taken < _count; i++)
        {
            if (!Matches(slots[i], _item, _ignoreMetadata)) continue;
            int t = Math.Min(_count - taken, slots[i].count);
            slots[i].count -= t; taken += t;
            if (slots[i].count <= 0) slots[i] = new ItemStack();
        }
        return taken;
    }
    private static int StackSize(ItemValue _item) { ItemClass ic = _item.ItemClass; return ic == null ? 1 : ic.Stacknumber; }
    /// <summary>How many of the stack's items fit: room on equal stacks plus empty slots.</summary>
    public int Room(ItemStack _stack)
    {
        if (_stack == null || _stack.IsEmpty() || _stack.itemValue.ItemClass == null) return 0;
        int size = StackSize(_stack.itemValue), room = 0;
        foreach (ItemStack s in slots)
            room += s.IsEmpty() ? size : s.itemValue.SameAs(_stack.itemValue) ? Math.Max(0, size - s.count) : 0;
        return room;
    }
    /// <summary>Adds the whole stack (onto equal stacks first, then empty slots) or nothing.</summary>
    public bool Add(ItemStack _stack)
    {
        if (_stack == null || _stack.IsEmpty() || Room(_stack) < _stack.count) return false;
        int size = StackSize(_stack.itemValue), left = _stack.count;
        for (int pass = 0; pass < 2 && left > 0; pass++)
            for (int i = 0; i < slots.Length && left > 0; i++)
            {
                ItemStack s = slots[i];
                if (pass == 0 && !s.IsEmpty() && s.itemValue.SameAs(_stack.itemValue))
                {
                    int t = Math.Min(left, size - s.count);
                    if (t > 0) { s.count += t; left -= t; }
                }
                else if (pass == 1 && s.IsEmpty())
                {
                    int t = Math.Min(left, size);
                    slots[i] = new ItemStack(_stack.itemValue.Clone(), t); left -= t;
                }
            }
        return true;
    }
}

/// <summary>The player's backpack.</summary>
public class Bag
{
    public ItemGrid ItemGrid;

    public Bag(int _slotCount) { ItemGrid = new ItemGrid(_slotCount); }

    public int SlotCount { get { return ItemGrid.SlotCount; } }
    public ItemStack[] GetSlots() { return ItemGrid.GetSlots(); }
    public void SetSlot(int _idx, ItemStack _stack) { ItemGrid.SetItem(_idx, _stack); }
    /// <summary>Count of the item in the bag. Items here have no quality, so -1 (any) is the only filter.</summary>
    public int GetItemCount(ItemValue _itemValue, int _minQuality = -1, int _maxQuality = -1, bool _ignoreMetadata = true)
    {
        return ItemGrid.Count(_itemValue, _ignoreMetadata);
    }
    /// <summary>Removes up to count of the item (of equal metadata unless ignored); returns how many.</summary>
    public int DecItem(ItemValue _itemValue, int _count, bool _ignoreMetadata = true)
    {
        return ItemGrid.Dec(_itemValue, _count, _ignoreMetadata);
    }
    public bool CanTakeItem(ItemStack _itemStack) { return _itemStack != null && !_itemStack.IsEmpty() && ItemGrid.Room(_itemStack) >= _itemStack.count; }
    public bool AddItem(ItemStack _itemStack) { return ItemGrid.Add(_itemStack); }
}

/// <summary>The toolbelt of an entity: slots and the index of the held one.</summary>
public class Inventory
{
    private readonly EntityAlive entity;
    private readonly ItemGrid slots;
    private int holding;

    public Inventory(EntityAlive _entity, int _slotCount) { entity = _entity; slots = new ItemGrid(_slotCount); }

    public int SlotCount { get { return slots.SlotCount; } }
    public int holdingItemIdx { get { return holding; } }
    public ItemStack holdingItemStack { get { return slots.GetItem(holding); } }
    public void SetHoldingItemIdx(int _idx) { if (_idx >= 0 && _idx < slots.SlotCount) holding = _idx; }
    public ItemStack GetItem(int _idx) { return slots.GetItem(_idx); }
    public void SetItem(int _idx, ItemStack _stack) { slots.SetItem(_idx, _stack); }
    public ItemStack[] GetSlots() { return slots.GetSlots(); }
    public bool AddItem(ItemStack _stack) { return slots.Add(_stack); }

    /// <summary>Count of the item on the belt, or in the held slot only; quality filters as in Bag.</summary>
    public int GetItemCount(ItemValue _itemValue, bool _heldOnly = false, int _minQuality = -1, int _maxQuality = -1, bool _ignoreMetadata = true)
    {
        return slots.Count(_itemValue, _ignoreMetadata, _heldOnly ? holding : -1);
    }
    public int DecItem(ItemValue _itemValue, int _count, bool _ignoreMetadata = true)
    {
        return slots.Dec(_itemValue, _count, _ignoreMetadata);
    }
    /// <summary>Uses up count of the held stack; false when it holds fewer.</summary>
    public bool DecHoldingItem(int _count)
    {
        ItemStack held = slots.GetItem(holding);
        if (held.IsEmpty() || held.count < _count) return false;
        held.count -= _count;
        if (held.count <= 0) slots.SetItem(holding, null);
        return true;
    }
}
