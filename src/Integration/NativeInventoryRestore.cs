/*
 * Restores a saved inventory snapshot through the game's own CloneInven, giving each restored item
 * a fresh ID from the player's room and widening the base slot count to fit the snapshot. Restore
 * validates the snapshot, stores a thread-static scope with the inventory, room, source items and
 * slot count, and then calls CloneInven, whose IL CloneTranspiler has rewritten. The rewritten
 * method calls ScopedGenericCount instead of a constant 4 and CloneItem instead of the room's
 * fake-item factory. Both reproduce the native behaviour unless the scope matches the inventory
 * and room, and Restore refuses to run until Install has succeeded.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using System.Runtime.CompilerServices;
using HarmonyLib;

namespace MimesisPowerUps.Integration
{
    /// <summary>Room-local new IDs for restored native inventory sources.</summary>
    internal static class NativeInventoryRestore
    {
        private static readonly object installGate = new object();
        private static volatile bool installed;
        /// <summary>
        /// ThreadStatic keeps a restore on one thread from affecting CloneInven calls on another.
        /// Restore saves and puts back the previous value, so nested restores unwind correctly.
        /// </summary>
        [ThreadStatic] private static RestoreScope current;

        /// <summary>Distinct identities, never Unity object equality/null-coalescing.</summary>
        private sealed class ItemIdentity : IEqualityComparer<ItemElement>
        {
            internal static readonly ItemIdentity Instance = new ItemIdentity();
            public bool Equals(ItemElement a, ItemElement b) { return ReferenceEquals(a, b); }
            public int GetHashCode(ItemElement item) { return RuntimeHelpers.GetHashCode(item); }
        }

        private sealed class RestoreScope
        {
            internal InventoryController Inventory;
            internal IVroom Room;
            internal HashSet<ItemElement> Sources;
            internal int GenericCount;
        }

        internal static void Install(Harmony harmony)
        {
            if (harmony == null) throw new ArgumentNullException("harmony");
            lock (installGate)
            {
                if (installed) return;
                var original = AccessTools.DeclaredMethod(typeof(InventoryController), "CloneInven",
                    new[] { typeof(Dictionary<int, ItemElement>), typeof(bool), typeof(bool), typeof(int) });
                var transpiler = AccessTools.DeclaredMethod(typeof(NativeInventoryRestore), "CloneTranspiler");
                if (original == null || original.IsStatic || original.ReturnType != typeof(bool) || transpiler == null)
                    throw new MissingMethodException("Native inventory restoration target changed.");
                // If patching throws, including when the transpiler rejects the IL shape, the
                // transpiler is removed and installed stays false before the exception is
                // rethrown.
                try { harmony.Patch(original, transpiler: new HarmonyMethod(transpiler)); installed = true; }
                catch { try { harmony.Unpatch(original, transpiler); } catch {} installed = false; throw; }
            }
        }

        internal static bool Restore(InventoryController inventory, Dictionary<int, ItemElement> items,
            bool dedicated, bool unlocked, int currentSlot)
        {
            if (!installed) throw new InvalidOperationException("Native inventory restoration hook is not installed.");
            if (inventory == null) throw new ArgumentNullException("inventory");
            if (items == null) throw new ArgumentNullException("items");
            var player = GameAdapter.Read(inventory, "_self") as VPlayer;
            if (player == null || player.VRoom == null) throw new InvalidOperationException(
                "Native inventory restoration requires its current player room.");
            // Sources are compared by reference, so CloneItem gives new IDs only to the exact
            // objects in this snapshot.
            var sources = new HashSet<ItemElement>(ItemIdentity.Instance);
            var highest = 0;
            foreach (var entry in items)
            {
                // Slots must be positive, and the highest one sizes the generic area. Null values
                // are not sources but are still passed to CloneInven.
                if (entry.Key <= 0) throw new InvalidOperationException("Invalid native inventory snapshot slot.");
                highest = Math.Max(highest, entry.Key);
                if (entry.Value != null) sources.Add(entry.Value);
            }
            var previous = current;
            current = new RestoreScope { Inventory = inventory, Room = player.VRoom, Sources = sources,
                GenericCount = Math.Max(4, highest - (dedicated ? 2 : 0)) };
            // The finally puts back the previous scope even if CloneInven throws, so later native
            // calls never see a stale scope.
            try { return inventory.CloneInven(items, dedicated, unlocked, currentSlot); }
            finally { current = previous; }
        }

        private static IEnumerable<CodeInstruction> CloneTranspiler(IEnumerable<CodeInstruction> instructions)
        {
            var fake = AccessTools.DeclaredMethod(typeof(IVroom), "CloneNewFakeItemElement",
                new[] { typeof(ItemElement) });
            var clone = AccessTools.DeclaredMethod(typeof(NativeInventoryRestore), "CloneItem");
            var dedicatedSlots = AccessTools.DeclaredMethod(typeof(InventoryController), "GetDedicatedSlotCount");
            var genericCount = AccessTools.DeclaredMethod(typeof(NativeInventoryRestore), "ScopedGenericCount");
            if (fake == null || fake.ReturnType != typeof(ItemElement) || fake.IsStatic || clone == null ||
                dedicatedSlots == null || dedicatedSlots.ReturnType != typeof(int) || genericCount == null)
                throw new MissingMethodException("Native inventory item copier changed.");
            var code = new List<CodeInstruction>();
            var source = new List<CodeInstruction>(instructions);
            var replaced = 0;
            var counts = 0;
            for (var i = 0; i < source.Count; i++)
            {
                var instruction = source[i];
                // Matches the constant 4 just before this.GetDedicatedSlotCount(). Only the
                // constant is replaced, by this plus ScopedGenericCount; the next two instructions
                // are copied unchanged on later iterations.
                if (instruction.opcode == OpCodes.Ldc_I4_4 && i + 2 < source.Count &&
                    source[i + 1].opcode == OpCodes.Ldarg_0 &&
                    (source[i + 2].opcode == OpCodes.Call || source[i + 2].opcode == OpCodes.Callvirt) &&
                    object.Equals(source[i + 2].operand, dedicatedSlots))
                {
                    var load = new CodeInstruction(OpCodes.Ldarg_0);
                    // Labels and exception blocks move to the first new instruction, so branches
                    // and try regions that targeted the replaced one still start there.
                    MoveMetadata(instruction, load, "labels"); MoveMetadata(instruction, load, "blocks");
                    code.Add(load);
                    code.Add(new CodeInstruction(OpCodes.Call, genericCount));
                    counts++; continue;
                }
                // The room and the source item are already on the stack for the factory call, so
                // pushing this turns it into CloneItem(room, source, inventory).
                if ((instruction.opcode == OpCodes.Callvirt || instruction.opcode == OpCodes.Call) &&
                    object.Equals(instruction.operand, fake))
                {
                    var load = new CodeInstruction(OpCodes.Ldarg_0);
                    MoveMetadata(instruction, load, "labels"); MoveMetadata(instruction, load, "blocks");
                    code.Add(load);
                    code.Add(new CodeInstruction(OpCodes.Call, clone));
                    replaced++; continue;
                }
                code.Add(instruction);
            }
            // Each pattern must match exactly once. This throw makes the patch fail rather than
            // leave a partly rewritten copier.
            if (replaced != 1 || counts != 1) throw new InvalidOperationException(
                "Native inventory copier must contain exactly one factory call and one base slot count.");
            return code;
        }

        private static int ScopedGenericCount(InventoryController inventory)
        {
            var scope = current;
            // Calls outside a matching scope get the native 4, and so does a player whose current
            // room no longer matches the scope.
            if (scope == null || !ReferenceEquals(scope.Inventory, inventory)) return 4;
            var player = GameAdapter.Read(inventory, "_self") as VPlayer;
            return player != null && ReferenceEquals(player.VRoom, scope.Room) ? scope.GenericCount : 4;
        }

        private static void MoveMetadata(CodeInstruction from, CodeInstruction to, string name)
        {
            var field = typeof(CodeInstruction).GetField(name);
            if (field == null) throw new MissingFieldException(typeof(CodeInstruction).FullName, name);
            var source = field.GetValue(from) as IList;
            var destination = field.GetValue(to) as IList;
            if (source == null || destination == null) throw new InvalidOperationException(
                "Native instruction metadata changed.");
            foreach (var value in source) destination.Add(value);
            // Clearing the source list leaves labels and blocks on one instruction only.
            source.Clear();
        }

        private static ItemElement CloneItem(IVroom room, ItemElement source, InventoryController inventory)
        {
            var scope = current;
            // Items that are not from the snapshot, and calls outside the matching scope, go to
            // the room's native fake-item factory unchanged.
            if (scope == null || !ReferenceEquals(scope.Inventory, inventory) || !ReferenceEquals(scope.Room, room) ||
                source == null || !scope.Sources.Contains(source)) return room.CloneNewFakeItemElement(source);
            var equipment = source as EquipmentItemElement;
            if (equipment != null)
            {
                // Copies the master ID, fake flag, price and type-specific state under a new
                // room-issued ID, then sets durability and amount again through their setters.
                var copy = new EquipmentItemElement(source.ItemMasterID, room.GetNewItemID(), source.IsFake,
                    equipment.RemainDurability, equipment.RemainAmount, source.Price, equipment.CustomIntValue, null);
                copy.SetDurability(equipment.RemainDurability);
                copy.SetAmount(equipment.RemainAmount);
                return copy;
            }
            var consumable = source as ConsumableItemElement;
            if (consumable != null)
            {
                var copy = new ConsumableItemElement(source.ItemMasterID, room.GetNewItemID(), source.IsFake,
                    consumable.RemainCount, source.Price, null);
                // Lowers the copy's count to the source's: if the copy starts at 5 and the source
                // has 3, it decreases by 2, and equal counts decrease by 0.
                copy.DecreaseCount(copy.RemainCount - consumable.RemainCount);
                return copy;
            }
            if (source is MiscellanyItemElement)
                return new MiscellanyItemElement(source.ItemMasterID, room.GetNewItemID(), source.IsFake, source.Price, null);
            // Any item type other than equipment, consumable or miscellany aborts the whole
            // restore.
            throw new InvalidOperationException("Unsupported native item type in inventory snapshot.");
        }
    }
}
