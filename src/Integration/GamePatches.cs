/*
 * Installs Harmony hooks into the game's world, save, stat, damage, room, train, inventory and
 * input code, and forwards what they see to the GameAdapter singleton. Install takes one Harmony
 * instance and resolves each target by reflection. A missing type or method is logged and skipped,
 * and a failed patch is logged without stopping the others. A count of successful patches is
 * logged at the end. Prefixes and postfixes read or replace native arguments and results, and
 * prefixes that return false veto the native call. Transpilers rewrite the IL of stat, radiation
 * and inventory methods so constants and calls pass through static helpers here, which ask the
 * adapter.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using System.Reflection.Emit;
using HarmonyLib;
using MelonLoader;
using Mimic.Actors;
using UnityEngine;
using Bifrost.ConstEnum;
using ReluProtocol.Enum;
using UnityEngine.InputSystem;
namespace MimesisPowerUps.Integration
{
    /// <summary>
    /// Harmony finds each hook body by the string passed to Patch or Hook, so a method here must
    /// keep exactly the name used in those strings.
    /// </summary>
    internal static class GamePatches
    {
        /// <summary>
        /// Counts only harmony.Patch calls that returned without throwing. CalcImmutableStats is
        /// patched by two separate calls, so it counts twice.
        /// </summary>
        private static int installed;
        /// <summary>
        /// Read on every access rather than cached. Hooks installed before the adapter exists see
        /// null, and most of them then leave native behavior as it is.
        /// </summary>
        private static GameAdapter Adapter { get { return GameAdapter.Instance; } }
        internal static void Install(HarmonyLib.Harmony harmony)
        {
            Patch(harmony, typeof(VWorld), "Initialize", null, "WorldInitialized");
            InstallSaveCreationHooks(harmony);
            // Both audio installs are wrapped so that an exception from either is logged and the
            // remaining hooks are still installed.
            try { MonsterAudioPerspective.Install(harmony); }
            catch (Exception error) { MelonLogger.Error("Power-Ups : perspective audio du monstre indisponible : " + error.Message); }
            try { MonsterSoundCleanup.Install(harmony, message => MelonLogger.Warning(message)); }
            catch (Exception error) { MelonLogger.Error("Power-Ups : nettoyage audio du monstre indisponible : " + error.Message); }
            Patch(harmony, typeof(StatManager), "LoadAllStat", "StatsLoading", "StatsLoaded");
            Patch(harmony, typeof(CommonStats), "GetStatValue", null, "ReadStat");
            // Together with the loop below, CalcImmutableStats gets two transpilers through
            // separate Patch calls, and Harmony applies both to the same method.
            Patch(harmony, typeof(StatManager), "CalcImmutableStats", null, null, "WeightSpeedTranspiler");
            // Each listed method must contain exactly one load of C_MaxContaValue. Otherwise its
            // transpiler throws, and only that method's patch is dropped and logged.
            foreach (var method in new[] { "IsContaExceeded", "ValidateAndClampMutableStat", "SyncMutableStats", "CalcImmutableStats", "InitMutableStats" })
                Patch(harmony, typeof(StatManager), method, null, null, "RadiationMaximumTranspiler");
            Patch(harmony, typeof(StatController), "AdjustConta", null, null, "RadiationMaximumTranspiler");
            Patch(harmony, typeof(IVroom), "RecoverAllMemberConta", null, null, "RadiationRecoveryTranspiler");
            Patch(harmony, typeof(GrowthController), "GetDamageMultiplier", null, "DamageMultiplier");
            Patch(harmony, typeof(GrowthController), "GetWeightSpeedReliefThreshold", null, "WeightThreshold");
            Patch(harmony, typeof(StatManager), "OnDamaged", "Damaging", null);
            Patch(harmony, typeof(VMonster), "OnDying", "MonsterDying", null);
            Patch(harmony, typeof(VPlayer), "OnDying", "PlayerDying", null);
            // The prefix and postfix share the chosen item element through Harmony's __state.
            Patch(harmony, typeof(VCreature), "HandleReleaseItem", "ItemReturnStarting", "ItemReturnFinished");
            Patch(harmony, typeof(DungeonRoom), "Initialize", null, "DungeonInitialized");
            Patch(harmony, typeof(DungeonRoom), "SetDungeonState", "DungeonEnding", null);
            Patch(harmony, typeof(VRoomManager), "TerminateSession", "RunTerminated", null);
            Patch(harmony, typeof(VWaitingRoom), "OnAllMemberEntered", null, "TrainMembersEntered");
            // Both the start request and the end-session request go through the same departure
            // veto.
            Patch(harmony, typeof(VWaitingRoom), "OnRequestStartGame", "TrainDeparture", null);
            Patch(harmony, typeof(VWaitingRoom), "OnRequestEndSession", "TrainDeparture", null);
            Patch(harmony, typeof(NewTramLeverLevelObject), "TryInteract", "LocalTrainLever", null);
            Patch(harmony, typeof(IVroom), "LevelObjectEventInternal", "ChangingTrainLever", null);
            Patch(harmony, typeof(GameMainBase), "StartSceneLoading", "SceneLoading", null);
            Patch(harmony, typeof(GameMainBase), "EndSceneLoading", null, "SceneLoadingEnded");
            Patch(harmony, typeof(GamePlayScene), "IsCameraTargetOutdoor", null, "MonsterCameraOutdoor");
            Patch(harmony, typeof(InventoryController), "RecalculateSlotCount", null, "InventoryRecalculated", "InventoryLayoutTranspiler");
            Patch(harmony, typeof(InventoryController), "GetSlotKind", null, null, "SlotKindTranspiler");
            Patch(harmony, typeof(InventoryController), "IsSlotAvailableFor", null, "InventorySlotAvailable");
            // The nested type is looked up by name. If it is absent the result is null, and Patch
            // logs a missing type instead of throwing.
            var inventory = typeof(ProtoActor).GetNestedType("Inventory", BindingFlags.Public | BindingFlags.NonPublic);
            Patch(harmony, inventory, "GetVisibleSlotIndices", null, "VisibleInventorySlots");
            var fakeJumper = typeof(ProtoActor).GetNestedType("FakeJumper", BindingFlags.Public | BindingFlags.NonPublic);
            Patch(harmony, fakeJumper, "TryStartJumpByInput", "JumpInput", null);
            Patch(harmony, typeof(ProtoActor), "IsMoveInputBlocked", null, "MoveInputBlocked");
            Patch(harmony, typeof(ProtoActor), "IsJumpInputBlocked", null, "MoveInputBlocked");
            // Resolved from a full type name string, with the same null handling as the nested
            // types above.
            var inputManager = AccessTools.TypeByName("Mimic.InputSystem.InputManager");
            // SetCapturing gets a prefix that can rewrite its argument. Its postfix is shared with
            // menu opening and closing so the cursor state is reconciled after each.
            Patch(harmony, inputManager, "SetCapturing", "NativeCursorCapture", "NativeCursorUpdated");
            Patch(harmony, typeof(UIManager), "OpenInGameMenu", null, "NativeCursorUpdated");
            Patch(harmony, typeof(UIManager), "CloseInGameMenu", null, "NativeCursorUpdated");
            Patch(harmony, inputManager, "IsCapturing", "NativeInputIsCapturing", null);
            Patch(harmony, inputManager, "isPressed", "InputButton", null);
            Patch(harmony, inputManager, "wasPressedThisFrame", "InputButton", null);
            Patch(harmony, inputManager, "wasRelesedThisFrame", "InputButton", null);
            Patch(harmony, inputManager, "get_mouseMovement", null, "InputVector");
            Patch(harmony, inputManager, "get_gamepadLeftStick", null, "InputVector");
            Patch(harmony, inputManager, "get_gamepadRightStick", null, "InputVector");
            MelonLogger.Msg("Power-Ups : " + installed + " points d'intégration du jeu chargés.");
        }

        private static void InstallSaveCreationHooks(HarmonyLib.Harmony harmony)
        {
            Patch(harmony, typeof(MainMenu), "CreateRoom", "MenuRoomCreating", null);
            Patch(harmony, typeof(VRoomManager), "InitMaintenenceRoom", "MaintenanceStarting", null);
            Patch(harmony, typeof(MaintenanceRoom), "SaveGameData", null, "MaintenanceSaved");
            Patch(harmony, typeof(GameSessionInfo), "ApplyLoadedGameData", null, "NativeSaveLoaded");
            // Enumerates the methods with GameAdapter.All instead of looking one up by name, so
            // every method named CreateNewGameInSlot, overloads included, gets the hooks.
            foreach (var method in typeof(MainMenu).GetMethods(GameAdapter.All))
            {
                if (method.Name != "CreateNewGameInSlot") continue;
                try
                {
                    // NewGameRequestEnded goes in Harmony's finalizer slot, the fifth argument, so
                    // it runs even when the native method throws.
                    harmony.Patch(method, Hook("NewGameRequested"), null, null, Hook("NewGameRequestEnded"));
                    installed++;
                }
                catch (Exception error) { MelonLogger.Warning("Power-Ups : détection nouvelle partie : " + error.Message); }
            }
        }

        /// <summary>
        /// A null prefix, postfix or transpiler name becomes a null HarmonyMethod through Hook, and
        /// Harmony skips that slot.
        /// </summary>
        private static void Patch(HarmonyLib.Harmony harmony, Type type, string method, string prefix, string postfix, string transpiler = null)
        {
            if (type == null)
            {
                MelonLogger.Warning("Power-Ups : type manquant pour " + method);
                return;
            }
            // DeclaredMethod finds only members declared on the type itself. The Method fallback
            // also searches base types.
            var target = AccessTools.DeclaredMethod(type, method);
            if (target == null) target = AccessTools.Method(type, method);
            if (target == null)
            {
                MelonLogger.Warning("Power-Ups : méthode manquante " + type.FullName + "." + method);
                return;
            }
            try
            {
                // A transpiler that throws makes this call fail, so the prefix and postfix passed
                // with it are not applied either. The error is logged and installed stays
                // unchanged.
                harmony.Patch(target, Hook(prefix), Hook(postfix), Hook(transpiler));
                installed++;
            }
            catch (Exception error) { MelonLogger.Error("Power-Ups : intégration impossible pour " + type.FullName + "." + method + " : " + error.Message); }
        }

        private static HarmonyMethod Hook(string name)
        {
            // Resolves the static method of that name on GamePatches.
            return name == null ? null : new HarmonyMethod(typeof(GamePatches), name);
        }

        private static void WorldInitialized(VWorld __instance)
        {
            if (Adapter != null) Adapter.RegisterWorld(__instance);
        }

        /// <summary>
        /// __1 is the native method's second argument, bound by position.
        /// </summary>
        private static void NewGameRequested(int __1)
        {
            if (Adapter != null) Adapter.NewGameRequested(__1);
        }

        /// <summary>
        /// Returning __exception unchanged keeps the native outcome: a thrown exception is
        /// rethrown, and null means none. The adapter is told the request ended in both cases.
        /// </summary>
        private static Exception NewGameRequestEnded(Exception __exception)
        {
            if (Adapter != null) Adapter.NewGameRequestEnded();
            return __exception;
        }

        private static void MenuRoomCreating()
        {
            if (Adapter != null) Adapter.MenuRoomCreating();
        }

        /// <summary>
        /// __1 and __2 are the native method's second and third arguments.
        /// </summary>
        private static void MaintenanceStarting(VRoomManager __instance, int __1, bool __2)
        {
            if (Adapter != null) Adapter.MaintenanceStarting(__instance, __1, __2);
        }

        /// <summary>
        /// The first and third arguments are passed along with the native method's returned error
        /// code. The second argument is not used.
        /// </summary>
        private static void MaintenanceSaved(MaintenanceRoom __instance, int __0, bool __2, MsgErrorCode __result)
        {
            if (Adapter != null) Adapter.MaintenanceSaved(__instance, __0, __2, __result);
        }

        private static void NativeSaveLoaded(GameSessionInfo __instance)
        {
            if (Adapter != null) Adapter.NativeSaveLoaded(__instance);
        }

        /// <summary>
        /// Registers the manager before LoadAllStat runs. StatsLoaded registers it again after it
        /// returns.
        /// </summary>
        private static void StatsLoading(StatManager __instance)
        {
            if (Adapter != null) Adapter.RegisterStatManager(__instance);
        }

        private static void StatsLoaded(StatManager __instance)
        {
            if (Adapter != null) Adapter.RegisterStatManager(__instance);
        }

        /// <summary>
        /// __0 is the requested stat type. The postfix replaces the returned value with the
        /// adapter-scaled one.
        /// </summary>
        private static void ReadStat(CommonStats __instance, StatType __0, ref long __result)
        {
            if (Adapter != null) __result = Adapter.ScaleStat(__instance, __0, __result);
        }

        /// <summary>
        /// Redirects every call to GetSpecificStatValue inside CalcImmutableStats to
        /// ReadSpeedBeforeWeight. The instance call already leaves the StatManager and the StatType
        /// on the stack, and these match the static helper's two parameters, so only the opcode and
        /// operand change.
        /// </summary>
        private static IEnumerable<CodeInstruction> WeightSpeedTranspiler(IEnumerable<CodeInstruction> instructions)
        {
            var read = AccessTools.Method(typeof(StatManager), "GetSpecificStatValue");
            var raw = AccessTools.Method(typeof(GamePatches), "ReadSpeedBeforeWeight");
            int replaced = 0;
            foreach (var instruction in instructions)
            {
                if ((instruction.opcode == OpCodes.Call || instruction.opcode == OpCodes.Callvirt)
                    && Equals(instruction.operand, read))
                {
                    // Forced to Call because a static method cannot be the target of callvirt.
                    instruction.opcode = OpCodes.Call;
                    instruction.operand = raw;
                    replaced++;
                }
                yield return instruction;
            }
            // Checked after every instruction has been yielded, and exactly two calls are
            // expected. Any other count throws, so that Patch call fails and is logged instead of
            // rewriting a method of a different shape.
            if (replaced != 2) throw new InvalidOperationException("Unexpected native weight speed calculation path.");
        }

        /// <summary>
        /// For Speed and SpeedMax with an adapter present, returns the element value held in the
        /// private _totalStats field, which is read reflectively. Any other stat type, or a missing
        /// field or element, falls back to the native getter.
        /// </summary>
        private static long ReadSpeedBeforeWeight(StatManager manager, StatType type)
        {
            if (Adapter != null && (type == StatType.Speed || type == StatType.SpeedMax))
            {
                var stats = GameAdapter.Read(manager, "_totalStats") as CommonStats;
                StatsElement element;
                if (stats != null && stats.elements.TryGetValue(type, out element) && element != null) return element.Value;
            }
            return manager.GetSpecificStatValue(type);
        }

        private static void DamageMultiplier(GrowthController __instance, ref float __result)
        {
            if (Adapter != null) __result = Adapter.ScaleStrength(__instance, __result);
        }

        private static void WeightThreshold(GrowthController __instance, ref long __result)
        {
            if (Adapter != null) __result = Adapter.ScaleWeight(__instance, __result);
        }

        /// <summary>
        /// Runs before OnDamaged with its first argument, the damage arguments.
        /// </summary>
        private static void Damaging(ApplyDamageArgs __0)
        {
            if (Adapter != null) Adapter.Hit(__0);
        }

        private static void MonsterDying(VMonster __instance, ActorDyingSig __0)
        {
            if (Adapter != null) Adapter.MonsterDeath(__instance, __0);
        }

        private static void PlayerDying(VPlayer __instance)
        {
            if (Adapter != null) Adapter.PlayerDeath(__instance);
        }

        /// <summary>
        /// Remembers the element in slot __1, the second argument, but only for a VPlayer's real
        /// item whose NeedCheckReleaseOnStartingVolume flag is set. In every other case __state
        /// stays null.
        /// </summary>
        private static void ItemReturnStarting(VCreature __instance, int __1, out ItemElement __state)
        {
            __state = null;
            var player = __instance as VPlayer;
            if (Adapter == null || player == null || player.InventoryControlUnit == null) return;
            ItemElement element;
            if (player.InventoryControlUnit.GetAllItemElements().TryGetValue(__1, out element) && element != null
                && !element.IsFake && element.NeedCheckReleaseOnStartingVolume) __state = element;
        }

        /// <summary>
        /// Reports the return only when the native call returned NoneError and cleared the flag on
        /// that same element object. For example, a flag still true after the call means nothing is
        /// reported.
        /// </summary>
        private static void ItemReturnFinished(VCreature __instance, ItemElement __state, MsgErrorCode __result)
        {
            if (__result == MsgErrorCode.NoneError && __state != null && !__state.NeedCheckReleaseOnStartingVolume && Adapter != null)
                Adapter.ItemReturned(__instance, __state);
        }

        private static void DungeonInitialized(DungeonRoom __instance, bool __result)
        {
            if (Adapter != null) Adapter.RoomInitialized(__instance, __result);
        }

        private static void DungeonEnding(DungeonRoom __instance, DungeonState __0)
        {
            if (Adapter != null) Adapter.RoomEnding(__instance, __0);
        }

        private static void RunTerminated(VRoomManager __instance, RoomDrainInfo __1)
        {
            if (Adapter != null) Adapter.RunTerminated(__instance, __1);
        }

        private static void TrainMembersEntered(VWaitingRoom __instance)
        {
            if (Adapter != null) Adapter.TrainMembersEntered(__instance);
        }

        private static void SceneLoading(GameMainBase __instance)
        {
            if (Adapter != null) Adapter.SceneLoading(__instance);
        }

        private static void SceneLoadingEnded(GameMainBase __instance)
        {
            if (Adapter != null) Adapter.SceneLoadingEnded(__instance);
        }

        /// <summary>
        /// Returning false skips the native method, and the caller receives the fixed error code
        /// assigned to __result. Returning true lets the method run.
        /// </summary>
        private static bool TrainDeparture(VWaitingRoom __instance, ref MsgErrorCode __result)
        {
            if (Adapter == null || Adapter.CanDepartTrain(__instance)) return true;
            __result = (MsgErrorCode)20000024;
            return false;
        }

        /// <summary>
        /// __0 is the interacting actor, the first argument. A blocked lever skips TryInteract and
        /// reports false.
        /// </summary>
        private static bool LocalTrainLever(ProtoActor __0, ref bool __result)
        {
            if (Adapter == null || Adapter.CanUseDepartureLever(__0)) return true;
            __result = false;
            return false;
        }

        /// <summary>
        /// The first and fourth native arguments are passed to the adapter. A veto returns the same
        /// fixed error code as TrainDeparture.
        /// </summary>
        private static bool ChangingTrainLever(IVroom __instance, ILevelObjectInfo __0, int __3, ref MsgErrorCode __result)
        {
            if (Adapter == null || Adapter.CanChangeDepartureLever(__instance, __0, __3)) return true;
            __result = (MsgErrorCode)20000024;
            return false;
        }

        private static void InventoryRecalculated(InventoryController __instance)
        {
            if (Adapter != null) Adapter.InventoryChanged(__instance);
        }

        private static void InventorySlotAvailable(InventoryController __instance, int __0, ref bool __result)
        {
            // Only narrows the result. A slot the native code considers available may become
            // blocked, but an unavailable slot is never made available.
            if (__result && Adapter != null && Adapter.IsInventorySlotBlocked(__instance, __0)) __result = false;
        }

        /// <summary>
        /// Before every ret in GetSlotKind, pushes this and the second argument (the slot) and
        /// calls AdjustSlotKind. The value already on the stack becomes the helper's first
        /// parameter, and its return replaces that value on each return path.
        /// </summary>
        private static IEnumerable<CodeInstruction> SlotKindTranspiler(IEnumerable<CodeInstruction> instructions)
        {
            var adjust = AccessTools.Method(typeof(GamePatches), "AdjustSlotKind");
            foreach (var instruction in instructions)
            {
                if (instruction.opcode == OpCodes.Ret)
                {
                    var adjusted = new CodeInstruction(OpCodes.Ldarg_0);
                    // Branches to the ret carry its labels. Moving them to the inserted first
                    // instruction makes those branches run the adjustment instead of jumping past
                    // it to the bare ret.
                    MoveLabels(instruction, adjusted);
                    yield return adjusted;
                    yield return new CodeInstruction(OpCodes.Ldarg_1);
                    yield return new CodeInstruction(OpCodes.Call, adjust);
                }
                yield return instruction;
            }
        }

        private static int AdjustSlotKind(int kind, InventoryController inventory, int slot)
        {
            return Adapter == null ? kind : Adapter.AdjustSlotKind(kind, inventory, slot);
        }

        /// <summary>
        /// Reads CodeInstruction's public labels field reflectively as an IList, appends each label
        /// to the target and clears the source so a label never sits on two instructions. If either
        /// value is not an IList, nothing moves.
        /// </summary>
        private static void MoveLabels(CodeInstruction from, CodeInstruction to)
        {
            var field = typeof(CodeInstruction).GetField("labels");
            var source = field.GetValue(from) as System.Collections.IList;
            var target = field.GetValue(to) as System.Collections.IList;
            if (source == null || target == null) return;
            foreach (var label in source) target.Add(label);
            source.Clear();
        }

        /// <summary>
        /// Finds the first ldc.i4.4 followed directly by ldarg.0 and a call named
        /// GetDedicatedSlotCount. Only the constant is replaced, with ldarg.0 plus a call to
        /// NativeGenericSlotCount, and the following ldarg.0 and call are kept.
        /// </summary>
        private static IEnumerable<CodeInstruction> InventoryLayoutTranspiler(IEnumerable<CodeInstruction> instructions)
        {
            var codes = new List<CodeInstruction>(instructions);
            var helper = AccessTools.Method(typeof(GamePatches), "NativeGenericSlotCount");
            bool replaced = false;
            for (int i = 0; i < codes.Count; i++)
            {
                // For example, the native code pushes 4 and then the GetDedicatedSlotCount result.
                // After the rewrite, the count returned by the adapter takes the place of 4.
                if (!replaced && codes[i].opcode == OpCodes.Ldc_I4_4 && i + 2 < codes.Count
                    && codes[i + 1].opcode == OpCodes.Ldarg_0 && codes[i + 2].operand is MethodInfo
                    && ((MethodInfo)codes[i + 2].operand).Name == "GetDedicatedSlotCount")
                {
                    var access = new CodeInstruction(OpCodes.Ldarg_0);
                    MoveLabels(codes[i], access);
                    yield return access;
                    yield return new CodeInstruction(OpCodes.Call, helper);
                    replaced = true;
                    continue;
                }
                yield return codes[i];
            }
            // Unlike the other transpilers this one only warns, so RecalculateSlotCount keeps its
            // postfix even when the pattern is absent.
            if (!replaced) MelonLogger.Warning("Power-Ups : disposition native de l'inventaire non reconnue; cinquième emplacement à vérifier.");
        }

        private static int NativeGenericSlotCount(InventoryController inventory)
        {
            // Without an adapter this returns the same 4 that the replaced constant pushed.
            return Adapter == null ? 4 : Adapter.NativeGenericSlotCount(inventory);
        }

        /// <summary>
        /// Postfix on the nested Inventory type, reading its owner and slotSize fields
        /// reflectively. The result is left alone when the owner is missing or its steamID is 0.
        /// </summary>
        private static void VisibleInventorySlots(object __instance, ref List<int> __result)
        {
            if (Adapter == null || __result == null) return;
            var owner = GameAdapter.Read(__instance, "owner") as ProtoActor;
            if (owner == null || owner.steamID == 0) return;
            var visible = new List<int>();
            foreach (var slot in __result) if (!Adapter.IsSlotHidden(owner, slot)) visible.Add(slot);
            var sizeValue = GameAdapter.Read(__instance, "slotSize");
            // Trace: the result is {0,1,2,3}, slotSize is 7 and the adapter hides only slot 2.
            // Filtering gives {0,1,3}, and 6 is then appended at the end, giving {0,1,3,6}.
            if (sizeValue != null && Convert.ToInt32(sizeValue) >= 7 && !Adapter.IsSlotHidden(owner, 6) && !visible.Contains(6)) visible.Add(6);
            // A new list is assigned. The native list is only read here.
            __result = visible;
        }

        /// <summary>
        /// While the adapter's input is captured, skips the native jump attempt and reports false.
        /// </summary>
        private static bool JumpInput(ref bool __result)
        {
            if (Adapter != null && Adapter.InputCaptured) { __result = false; return false; }
            return true;
        }

        /// <summary>
        /// After each ldfld of the long field DataConsts.C_MaxContaValue, the loaded value stays on
        /// the stack. ldarg.0 then pushes the patched method's first argument, the instance for an
        /// instance method, and RadiationMaximum returns the value used in place of the field.
        /// </summary>
        private static IEnumerable<CodeInstruction> RadiationMaximumTranspiler(IEnumerable<CodeInstruction> instructions)
        {
            var scale = AccessTools.Method(typeof(GamePatches), "RadiationMaximum");
            int replaced = 0;
            foreach (var instruction in instructions)
            {
                yield return instruction;
                var field = instruction.operand as FieldInfo;
                if (instruction.opcode == OpCodes.Ldfld && field != null && field.Name == "C_MaxContaValue"
                    && field.DeclaringType == typeof(DataConsts) && field.FieldType == typeof(long))
                {
                    yield return new CodeInstruction(OpCodes.Ldarg_0);
                    yield return new CodeInstruction(OpCodes.Call, scale);
                    replaced++;
                }
            }
            if (replaced != 1) throw new InvalidOperationException("Unexpected native radiation maximum path.");
        }

        /// <summary>
        /// context is the patched method's first argument, passed as object because both
        /// StatManager and StatController methods call this helper.
        /// </summary>
        private static long RadiationMaximum(long original, object context)
        {
            return Adapter == null ? original : Adapter.ScaleRadiationMaximum(context, original);
        }

        /// <summary>
        /// Replaces the single call to StatController.RecoverConta in RecoverAllMemberConta with a
        /// static helper that takes the same receiver and long argument. Any count other than one
        /// throws.
        /// </summary>
        private static IEnumerable<CodeInstruction> RadiationRecoveryTranspiler(IEnumerable<CodeInstruction> instructions)
        {
            var recover = AccessTools.Method(typeof(GamePatches), "RecoverAllRadiation");
            int replaced = 0;
            foreach (var instruction in instructions)
            {
                var method = instruction.operand as MethodInfo;
                if ((instruction.opcode == OpCodes.Call || instruction.opcode == OpCodes.Callvirt)
                    && method != null && method.DeclaringType == typeof(StatController) && method.Name == "RecoverConta")
                {
                    instruction.opcode = OpCodes.Call;
                    instruction.operand = recover;
                    replaced++;
                }
                yield return instruction;
            }
            if (replaced != 1) throw new InvalidOperationException("Unexpected native full radiation recovery path.");
        }

        /// <summary>
        /// Trace: original is 100, scaled is 150 and current is 120, so RecoverConta gets 150. If
        /// scaled were 80, it would get 120. Without an adapter the max with the current value
        /// still applies.
        /// </summary>
        private static void RecoverAllRadiation(StatController controller, long original)
        {
            long maximum = Adapter == null ? original : Adapter.ScaleRadiationMaximum(controller, original);
            controller.RecoverConta(Math.Max(maximum, controller.GetCurrentConta()));
        }

        private static void MoveInputBlocked(ProtoActor __instance, ref bool __result)
        {
            // Shared postfix for the move and jump block checks. It forces true only for an actor
            // whose AmIAvatar returns true, and it never clears a native block.
            if (Adapter != null && Adapter.InputCaptured && __instance.AmIAvatar()) __result = true;
        }

        /// <summary>
        /// Prefix shared by the three button queries. While input is captured, it skips the native
        /// query and reports the button as not pressed.
        /// </summary>
        private static bool InputButton(ref bool __result)
        {
            if (Adapter == null || !Adapter.InputCaptured) return true;
            __result = false;
            return false;
        }

        private static bool NativeInputIsCapturing(ref bool __result)
        {
            // Keyed on UiInputCaptured rather than InputCaptured. When that is set, the native
            // IsCapturing is skipped and reports false.
            if (Adapter == null || !Adapter.UiInputCaptured) return true;
            __result = false;
            return false;
        }

        /// <summary>
        /// __0 is passed by ref so it can rewrite SetCapturing's argument. The adapter is notified
        /// with the requested value before it may be forced to false, so it sees the native request
        /// and not the override.
        /// </summary>
        private static void NativeCursorCapture(ref bool __0)
        {
            if (Adapter == null) return;
            Adapter.NativeModalCaptureRequested(__0);
            Adapter.NativeInputCaptureRequested(__0);
            if (Adapter.UiInputCaptured) __0 = false;
        }

        /// <summary>
        /// Postfix run after SetCapturing and after the in-game menu opens or closes.
        /// </summary>
        private static void NativeCursorUpdated()
        {
            if (Adapter != null) Adapter.ReconcileNativeModalCursor();
        }

        private static void MonsterCameraOutdoor(GamePlayScene __instance, ref bool __result)
        {
            bool value;
            // Does not consult the adapter. The native result is replaced only when
            // MonsterControlClient reports a value.
            if (MonsterControlClient.TryGetCameraOutdoor(__instance, out value)) __result = value;
        }

        private static void InputVector(ref Vector2 __result)
        {
            // Zeroes the mouse and both stick vectors while the adapter's input is captured.
            if (Adapter != null && Adapter.InputCaptured) __result = Vector2.zero;
        }
    }
}
