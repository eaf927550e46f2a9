/*
 * Gives each player in a survival round a loadout and keeps it in force through Harmony hooks on
 * the inventory controller. Prepare either clears a hunter's inventory and equips a new shotgun or
 * bat (plus a shell for the shotgun), or strips offensive items from anyone else. It also
 * registers the instance in a static map keyed by inventory controller. The static hooks look up
 * that map through Owner, which yields only instances that are still valid. They top up shells on
 * reload, restore shotgun durability on skill use, refuse offensive pickups, block extracting
 * leased items and remove leased items before a death drop. Update must be called repeatedly
 * during play to restock shells, and Retire unregisters the instance.
 */
namespace MimesisPowerUps.Integration;

using System;
using System.Collections.Generic;
using System.Threading;
using Bifrost.Cooked;
using Bifrost.ConstEnum;
using HarmonyLib;
using ReluProtocol.Enum;

internal sealed class SurvivalHunterEquipment
{
    internal const int ShotgunId = 1000;
    internal const int BatId = 1100;
    internal const int ShellId = 3000;
    /// <summary>
    /// Set to 1 by Install and compared and exchanged atomically, so concurrent calls apply the
    /// patches only once.
    /// </summary>
    private static int installed;
    private readonly VPlayer player;
    private readonly IVroom room;
    private readonly bool hunter;
    private readonly bool shotgun;
    private readonly Func<bool> valid;
    private readonly Func<bool> playing;
    /// <summary>
    /// Items this instance handed out, namely the weapon and supplied shells; the hooks make them
    /// non-extractable and remove them before a death drop.
    /// </summary>
    private readonly HashSet<ItemElement> leasedItems = [];
    /// <summary>
    /// Maps each inventory controller to its current loadout; every read and write happens under
    /// registryGate, and a later Prepare for the same inventory replaces the entry.
    /// </summary>
    private static readonly Dictionary<InventoryController, SurvivalHunterEquipment> owners = [];
    private static readonly object registryGate = new();
    private EquipmentItemElement weapon;
    private bool retired;
    /// <summary>
    /// True while this instance adds items itself, so BeforeAdd does not refuse them.
    /// </summary>
    private bool adding;

    internal bool Ready { get; private set; }

    internal static void Install(Harmony harmony)
    {
        if (Interlocked.CompareExchange(ref installed, 1, 0) != 0) return;
        try
        {
            harmony.Patch(AccessTools.Method(typeof(InventoryController), "HandleReloadWeapon"),
                new(typeof(SurvivalHunterEquipment), nameof(BeforeReload)), new(typeof(SurvivalHunterEquipment), nameof(AfterReload)));
            harmony.Patch(AccessTools.Method(typeof(InventoryController), "OnUseSkill"),
                new(typeof(SurvivalHunterEquipment), nameof(BeforeSkill)));
            harmony.Patch(AccessTools.Method(typeof(InventoryController), nameof(InventoryController.HandleAddItem)),
                prefix: new(typeof(SurvivalHunterEquipment), nameof(BeforeAdd)));
            harmony.Patch(AccessTools.Method(typeof(InventoryController), "HandleExtractItem"),
                prefix: new(typeof(SurvivalHunterEquipment), nameof(BeforeExtract)));
            harmony.Patch(AccessTools.Method(typeof(VCreature), "DropToFloorOnDeath"),
                prefix: new(typeof(SurvivalHunterEquipment), nameof(BeforeDeathDrop)));
        }
        catch
        {
            // Resetting the flag lets a later Install try again; patches applied before the
            // failing one stay in place.
            Interlocked.Exchange(ref installed, 0);
            throw;
        }
    }

    internal SurvivalHunterEquipment(VPlayer value, bool isHunter, bool isShotgun, Func<bool> isValid, Func<bool> isPlaying)
    {
        (player, room, hunter, shotgun, valid, playing) = (value, value.VRoom, isHunter, isShotgun, isValid, isPlaying);
    }

    internal void Prepare()
    {
        if (!Valid()) throw new InvalidOperationException("Le joueur a quitté la préparation des équipements.");
        var inventory = player.InventoryControlUnit;
        // Registered before any item is added, so the hooks already resolve this instance during
        // preparation.
        lock (registryGate) owners[inventory] = this;
        adding = true;
        try
        {
            if (hunter)
            {
                inventory.ClearAllInventory(true);
                int masterId = shotgun ? ShotgunId : BatId;
                var master = Data().GetItemInfo(masterId) as ItemEquipmentInfo;
                if (master == null) throw new InvalidOperationException("Arme native indisponible.");
                // Passes the master's max durability and, for the shotgun only, its max gauge; the
                // bat gets a gauge of 0.
                weapon = room.GetNewItemElement(masterId, false, 1, master.MaxDurability, shotgun ? master.MaxGauge : 0, 0)
                    as EquipmentItemElement;
                if (weapon == null)
                    throw new InvalidOperationException("Création de l'arme native refusée.");
                // Leased before it is added, so the weapon is protected as soon as it lands in a
                // slot.
                leasedItems.Add(weapon);
                if (inventory.HandleAddItem(weapon, out int destination, true)
                    != MsgErrorCode.NONE)
                    throw new InvalidOperationException("Impossible d'équiper l'arme native.");
                // The slot returned by HandleAddItem is made the active slot through reflection,
                // and the boxed result is read as an error code.
                if ((MsgErrorCode)AccessTools.Method(typeof(InventoryController), "ApplyChangeActiveInvenSlot")
                    .Invoke(inventory, [destination, true, 0])
                    != MsgErrorCode.NONE)
                    throw new InvalidOperationException("Impossible de prendre l'arme en main.");
                // preparing=true skips the playing check and makes a failed shell supply throw
                // instead of waiting for a retry; for the bat this returns at once.
                EnsureShell(true);
            }
            else
            {
                var prohibited = new List<int>();
                foreach (var item in inventory.GetAllItemElements())
                    if (IsOffensive(item.Value)) prohibited.Add(item.Key);
                // Slots are gathered first and removed only after the enumeration has finished.
                foreach (int slot in prohibited) inventory.RemoveInvenItem(slot, true, true);
            }
            // Ready stays false if any step threw, so Update does nothing after a failed
            // preparation.
            Ready = true;
        }
        finally { adding = false; }
    }

    internal void Update()
    {
        if (!Ready || !Valid() || player.LifeCycle != VCreatureLifeCycle.Alive || player.Wasted) return;
        if (shotgun) EnsureShell();
    }

    internal void Retire()
    {
        // Setting retired makes Valid false at once, so Owner stops returning this instance even
        // before the registry entry is removed.
        retired = true;
        Ready = false;
        // Removes the entry only if it still points here, so retiring an older instance does not
        // unregister a newer one prepared for the same inventory.
        lock (registryGate)
            if (owners.TryGetValue(player.InventoryControlUnit, out var owner) && owner == this)
                owners.Remove(player.InventoryControlUnit);
    }

    /// <summary>
    /// Also false once the player is in a different room from the one captured at construction.
    /// </summary>
    private bool Valid() => !retired && player != null && player.VRoom == room && valid != null && valid();

    private void EnsureShell(bool preparing = false)
    {
        if (!shotgun || !Valid() || !preparing && (playing == null || !playing()) || player.LifeCycle != VCreatureLifeCycle.Alive || player.Wasted) return;
        var held = new HashSet<ItemElement>(player.InventoryControlUnit.GetAllItemElements().Values);
        // Drops shells that are no longer held, for example ones fired or removed, while the
        // weapon stays leased even if it is absent.
        leasedItems.RemoveWhere(item => item != weapon && !held.Contains(item));
        // A held shell stack with a positive count means no top-up; an empty stack, or no stack at
        // all, leads to exactly one new shell.
        foreach (var item in player.InventoryControlUnit.GetAllItemElements())
            if (item.Value is ConsumableItemElement { RemainCount: > 0 } && item.Value.ItemMasterID == ShellId)
                return;
        // The previous flag is restored because Prepare already has adding set when it calls here.
        bool wasAdding = adding;
        adding = true;
        try
        {
            // Only preparation fails here; during play and from the reload hooks the next call
            // tries again.
            if (room.GetNewItemElement(ShellId, false, 1) is not ItemElement ammunition ||
                player.InventoryControlUnit.HandleAddItem(ammunition, out _, true) != MsgErrorCode.NONE)
            {
                if (preparing) throw new InvalidOperationException("Impossible de fournir la réserve de cartouches.");
                return;
            }
            leasedItems.Add(ammunition);
        }
        finally { adding = wasAdding; }
    }

    internal static bool IsOffensive(ItemElement item)
    {
        if (item == null) return false;
        // An unknown master id matches neither pattern and counts as not offensive.
        var master = Data().GetItemInfo(item.ItemMasterID);
        if (master is ItemEquipmentInfo equipment && equipment.WeaponType != WeaponType.NONE) return true;
        return master is ItemConsumableInfo consumable && consumable.BulletType != BulletType.NONE;
    }

    private static ExcelDataManager Data()
        => GameAdapter.Read(Hub.s, "dataman") is DataManager data && data != null ? data.ExcelDataManager : null;

    private static SurvivalHunterEquipment Owner(InventoryController inventory)
    {
        SurvivalHunterEquipment owner;
        // Only the lookup is locked; Valid, which calls the valid delegate, runs after the lock is
        // released.
        lock (registryGate) if (!owners.TryGetValue(inventory, out owner)) return null;
        return owner.Valid() ? owner : null;
    }

    private static void BeforeReload(InventoryController __instance)
    { var owner = Owner(__instance); owner?.EnsureShell(); }

    private static void AfterReload(InventoryController __instance)
    { var owner = Owner(__instance); owner?.EnsureShell(); }

    private static void BeforeSkill(InventoryController __instance)
    {
        var owner = Owner(__instance);
        if (owner == null || !owner.shotgun || owner.weapon == null || owner.playing == null || !owner.playing()) return;
        // During play, each skill use first resets the shotgun to full durability, so it does not
        // stay worn.
        if (Data().GetItemInfo(ShotgunId) is ItemEquipmentInfo master) owner.weapon.SetDurability(master.MaxDurability);
    }
    private static bool BeforeAdd(InventoryController __instance, ItemElement __0, ref int __1, ref MsgErrorCode __result)
    {
        var owner = Owner(__instance);
        // An item passes through when there is no owner, when the instance is adding items itself
        // or when the item is not offensive; a bat is also allowed for any owner without the
        // shotgun.
        if (owner == null || owner.adding || __0 == null || !IsOffensive(__0) || __0.ItemMasterID == BatId && !owner.shotgun)
            return true;
        // Returning false skips the original, which then reports no space with destination -1.
        __1 = -1;
        __result = MsgErrorCode.ITEM_NO_SPACE;
        return false;
    }

    private static bool BeforeExtract(InventoryController __instance, int __0, ref ItemElement __result)
    {
        var owner = Owner(__instance);
        if (owner == null || !owner.hunter) return true;
        // A non-positive slot argument means the current slot; for example, 0 checks the item in
        // hand.
        int slot = __0 > 0 ? __0 : __instance.GetCurrentInvenSlotIndex();
        if (!__instance.GetAllItemElements().TryGetValue(slot, out var item) || !owner.leasedItems.Contains(item)) return true;
        // A leased item yields null, and the original extraction is skipped.
        __result = null;
        return false;
    }

    private static void BeforeDeathDrop(VCreature __instance)
    {
        if (__instance is not VPlayer player) return;
        var owner = Owner(player.InventoryControlUnit);
        if (owner == null || !owner.hunter) return;
        var temporary = new List<int>();
        foreach (var item in player.InventoryControlUnit.GetAllItemElements())
            if (owner.leasedItems.Contains(item.Value)) temporary.Add(item.Key);
        // Removing leased items before the original runs means the death drop no longer finds them
        // in the inventory.
        foreach (int slot in temporary) player.InventoryControlUnit.RemoveInvenItem(slot, true, true);
    }
}
