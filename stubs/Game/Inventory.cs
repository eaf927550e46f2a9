// Stand-in for the game's server inventory: InventoryController and the item elements it holds.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using Bifrost.Cooked;
using ReluProtocol.Enum;

/// <summary>One item instance (the server's view of an item in a slot, on the floor, or in the stash).</summary>
public class ItemElement
{
    public long ItemID { get; internal set; }
    public int ItemMasterID { get; private set; }
    public bool IsFake { get; internal set; }
    public int Price { get; private set; }
    public long Weight { get; set; }
    public bool NeedCheckReleaseOnStartingVolume { get; set; } = true;
    public bool ReserveDestroy { get; set; }
    public bool TurnedOn { get; set; }
    public int FieldSkillMasterID { get; set; }
    public int FieldSkillWaitTicks { get; set; }
    public InventoryController Parent { get; private set; }

    protected ItemElement(int masterId, long itemId, bool fake, int price, InventoryController parent)
    { ItemMasterID = masterId; ItemID = itemId; IsFake = fake; Price = price; Parent = parent; }

    public void SetParent(InventoryController parent) { Parent = parent; }
    public virtual ItemElement Clone() { var copy = (ItemElement)MemberwiseClone(); copy.Parent = null; return copy; }

    /// <summary>An item carrying a field skill (a dropped bomb...) spawns it where the actor stands.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void CheckSpawnFieldSkill(IVroom room, VActor actor)
    {
        if (room == null || actor == null || FieldSkillMasterID <= 0 || FieldSkillWaitTicks > 0) return;
        room.ExecuteFieldSkillSpawn(FieldSkillMasterID, actor.Position);
        FieldSkillMasterID = 0;
    }

    /// <summary>Counts down an armed item's wait, spawning its field skill when it runs out.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void CheckSpawnFieldSkillWaitPeriod(IVroom room, VActor actor)
    {
        if (FieldSkillMasterID <= 0 || FieldSkillWaitTicks <= 0) return;
        if (--FieldSkillWaitTicks == 0) CheckSpawnFieldSkill(room, actor);
    }
}

public class EquipmentItemElement : ItemElement
{
    public int RemainDurability { get; private set; }
    public int RemainAmount { get; private set; }
    public int CustomIntValue { get; private set; }
    public EquipmentItemElement(int masterId, long itemId, bool fake, int durability, int amount, int price, int customIntValue, InventoryController parent)
        : base(masterId, itemId, fake, price, parent)
    { RemainDurability = durability; RemainAmount = amount; CustomIntValue = customIntValue; }
    public void SetDurability(int value) { RemainDurability = Math.Max(0, value); }
    public void SetAmount(int value) { RemainAmount = Math.Max(0, value); }
}

public class ConsumableItemElement : ItemElement
{
    public int RemainCount { get; private set; }
    public ConsumableItemElement(int masterId, long itemId, bool fake, int count, int price, InventoryController parent)
        : base(masterId, itemId, fake, price, parent)
    { RemainCount = count; }
    public void DecreaseCount(int amount) { RemainCount = Math.Max(0, RemainCount - amount); }
}

public class MiscellanyItemElement : ItemElement
{
    public MiscellanyItemElement(int masterId, long itemId, bool fake, int price, InventoryController parent)
        : base(masterId, itemId, fake, price, parent) { }
}

/// <summary>
/// A player's slots, numbered from 1: 1-4 generic, 5-6 dedicated (when the player has them), 7 on as extra generic slots.
/// </summary>
public class InventoryController
{
    private readonly VPlayer _self;
    private readonly Dictionary<int, ItemElement> _inventorySlots = new Dictionary<int, ItemElement>();
    private bool _isRecalculatingSlots;
    private int currentSlot = 1;
    public bool HasDedicatedSlots { get; private set; } = true;
    public bool IsEquipSlotUnlocked { get; private set; }
    public int SlotCount { get; private set; }
    public int UpdatesSent { get; private set; }

    public InventoryController(VPlayer self) { _self = self; RecalculateSlotCount(); }

    public Dictionary<int, ItemElement> GetAllItemElements()
    {
        var result = new Dictionary<int, ItemElement>();
        foreach (var pair in _inventorySlots) if (pair.Value != null) result[pair.Key] = pair.Value;
        return result;
    }

    public int GetCurrentInvenSlotIndex() { return currentSlot; }
    public long GetTotalWeight() { long total = 0; foreach (var item in _inventorySlots.Values) if (item != null) total += item.Weight; return total; }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public int GetDedicatedSlotCount() { return HasDedicatedSlots ? 2 : 0; }

    /// <summary>Makes slots 1..(4 generic + dedicated) exist; empty slots past that go away.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void RecalculateSlotCount()
    {
        _isRecalculatingSlots = true;
        try
        {
            int count = 4 + GetDedicatedSlotCount();
            for (int slot = 1; slot <= count; slot++) if (!_inventorySlots.ContainsKey(slot)) _inventorySlots.Add(slot, null);
            foreach (var slot in new List<int>(_inventorySlots.Keys)) if (slot > count && _inventorySlots[slot] == null) _inventorySlots.Remove(slot);
            SlotCount = count;
        }
        finally { _isRecalculatingSlots = false; }
    }

    /// <summary>0 = generic slot, 1 = dedicated slot, 3 = no such slot.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public int GetSlotKind(int slot)
    {
        if (!_inventorySlots.ContainsKey(slot)) return 3;
        if (HasDedicatedSlots && (slot == 5 || slot == 6)) return 1;
        return 0;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool IsSlotAvailableFor(int slot, ItemElement item)
    {
        ItemElement current;
        return _inventorySlots.TryGetValue(slot, out current) && current == null && GetSlotKind(slot) == 0;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public MsgErrorCode HandleAddItem(ItemElement item, out int slot, bool sendUpdate)
    {
        slot = -1;
        if (item == null) return MsgErrorCode.ForbiddenRequest;
        var keys = new List<int>(_inventorySlots.Keys); keys.Sort();
        foreach (var candidate in keys)
        {
            if (!IsSlotAvailableFor(candidate, item)) continue;
            _inventorySlots[candidate] = item; item.SetParent(this); slot = candidate;
            OnChangeInventory();
            if (sendUpdate) SendUpdateInven();
            return MsgErrorCode.Success;
        }
        return MsgErrorCode.ForbiddenRequest;
    }

    /// <summary>Takes the item out of a slot (0 or less = the current slot).</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public ItemElement HandleExtractItem(int slot)
    {
        if (slot <= 0) slot = currentSlot;
        ItemElement item;
        if (!_inventorySlots.TryGetValue(slot, out item) || item == null) return null;
        RemoveInvenItem(slot, true, false);
        return item;
    }

    public void RemoveInvenItem(int slot, bool sendUpdate, bool destroy)
    {
        ItemElement item;
        if (!_inventorySlots.TryGetValue(slot, out item) || item == null) return;
        _inventorySlots[slot] = null;
        item.SetParent(null);
        if (destroy) item.ReserveDestroy = true;
        OnChangeInventory();
        if (sendUpdate) SendUpdateInven();
    }

    public void ClearAllInventory(bool sendUpdate)
    {
        foreach (var slot in new List<int>(_inventorySlots.Keys)) { var item = _inventorySlots[slot]; if (item != null) item.SetParent(null); _inventorySlots[slot] = null; }
        OnChangeInventory();
        if (sendUpdate) SendUpdateInven();
    }

    public MsgErrorCode ApplyChangeActiveInvenSlot(int slot, bool sendUpdate, int reason)
    {
        if (!_inventorySlots.ContainsKey(slot)) return MsgErrorCode.ForbiddenRequest;
        currentSlot = slot;
        if (sendUpdate) SendUpdateInven();
        return MsgErrorCode.Success;
    }

    /// <summary>Uses the held item's skill; a weapon spends one round of its amount.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public MsgErrorCode OnUseSkill(int skillMasterId)
    {
        ItemElement item;
        if (!_inventorySlots.TryGetValue(currentSlot, out item) || item == null) return MsgErrorCode.ForbiddenRequest;
        var weapon = item as EquipmentItemElement;
        if (weapon == null) return MsgErrorCode.ForbiddenRequest;
        if (weapon.RemainAmount <= 0) return MsgErrorCode.ForbiddenRequest;
        weapon.SetAmount(weapon.RemainAmount - 1);
        return MsgErrorCode.Success;
    }

    /// <summary>Moves one round from an ammunition stack into the held weapon.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public MsgErrorCode HandleReloadWeapon()
    {
        ItemElement held;
        var weapon = _inventorySlots.TryGetValue(currentSlot, out held) ? held as EquipmentItemElement : null;
        if (weapon == null) return MsgErrorCode.ForbiddenRequest;
        foreach (var slot in new List<int>(_inventorySlots.Keys))
        {
            var ammo = _inventorySlots[slot] as ConsumableItemElement;
            if (ammo == null || ammo.RemainCount <= 0) continue;
            ammo.DecreaseCount(1);
            if (ammo.RemainCount == 0) RemoveInvenItem(slot, false, true);
            weapon.SetAmount(weapon.RemainAmount + 1);
            SendUpdateInven();
            return MsgErrorCode.Success;
        }
        return MsgErrorCode.ForbiddenRequest;
    }

    /// <summary>Rebuilds the slots from a snapshot, each item copied through the room.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool CloneInven(Dictionary<int, ItemElement> items, bool dedicated, bool unlocked, int currentSlotIndex)
    {
        if (items == null || _self == null || _self.VRoom == null) return false;
        HasDedicatedSlots = dedicated; IsEquipSlotUnlocked = unlocked;
        int count = 4 + GetDedicatedSlotCount();
        foreach (var pair in items) if (pair.Key <= 0 || pair.Key > count) return false;
        foreach (var item in _inventorySlots.Values) if (item != null) item.SetParent(null);
        _inventorySlots.Clear();
        for (int slot = 1; slot <= count; slot++) _inventorySlots.Add(slot, null);
        foreach (var pair in items)
        {
            if (pair.Value == null) continue;
            var copy = _self.VRoom.CloneNewFakeItemElement(pair.Value);
            _inventorySlots[pair.Key] = copy;
            if (copy != null) copy.SetParent(this);
        }
        SlotCount = count;
        currentSlot = _inventorySlots.ContainsKey(currentSlotIndex) ? currentSlotIndex : 1;
        OnChangeInventory();
        return true;
    }

    public void TurnOffItemElement(ItemElement item) { if (item != null) item.TurnedOn = false; }
    public void OnTurnOffItem(ItemElement item) { SendUpdateInven(); }

    /// <summary>Carried weight changed: the owner's speeds are recomputed.</summary>
    public void OnChangeInventory()
    {
        if (_self != null && _self.StatControlUnit != null) _self.StatControlUnit.RecalculateStats();
    }

    private void SendUpdateInven() { UpdatesSent++; }
}
