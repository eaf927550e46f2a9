/*
 * Hooks the game's own methods with Harmony so that the GameAdapter singleton sees world, save,
 * stat, damage, death, room, train, scene, inventory and input events and can change their
 * results. Install runs with a Harmony instance and registers prefixes, postfixes, finalizers and
 * IL transpilers through Patch. Patch logs and skips any target it cannot find or patch, and
 * counts the ones that succeed. Each hook reads the adapter afresh and does nothing while it is
 * null, or lets the original run unchanged. Prefixes that return false skip the original and
 * supply their own result. Transpilers rewrite IL so that values pass through static helpers here
 * before the game uses them.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using System.Reflection.Emit;
using Bifrost.ConstEnum;
using HarmonyLib;
using Mimic.Actors;
using Mimic.InputSystem;
using Newtonsoft.Json.Linq;
using MelonLoader;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.InputSystem.UI;

namespace MimesisPowerUps.Integration
{
    internal static class GamePatches
    {
        /// <summary>
        /// Counts targets patched successfully, for the summary message logged at the end of
        /// Install.
        /// </summary>
        private static int installed;
        /// <summary>
        /// Read on every access rather than cached, so each hook follows whatever
        /// GameAdapter.Instance holds at call time, including null.
        /// </summary>
        private static GameAdapter Adapter { get { return GameAdapter.Instance; } }

        /// <summary>
        /// The perspective audio and shop discount installers each sit in their own try block, so a
        /// failure there is logged and the remaining patches still install. Patch handles its own
        /// failures by logging them.
        /// </summary>
        internal static void Install(HarmonyLib.Harmony harmony)
        {
            Patch(harmony, typeof(VWorld), "Initialize", null, nameof(WorldInitialized));
            InstallSaveCreationHooks(harmony);
            try { MonsterAudioPerspective.Install(harmony); }
            catch (Exception exception) { MelonLogger.Error("Power-Ups : perspective audio du monstre indisponible : " + exception.Message); }
            try { ShopDiscount.Install(harmony); }
            catch (Exception exception) { MelonLogger.Error("Power-Ups : réduction de la boutique indisponible : " + exception.Message); }

            Patch(harmony, typeof(StatManager), "LoadAllStat", nameof(StatsLoading), nameof(StatsLoaded));
            Patch(harmony, typeof(CommonStats), "GetStatValue", null, nameof(ReadStat));
            // The same transpiler is applied to each of these StatManager methods and to
            // AdjustConta. Each method must contain exactly one read of the radiation maximum
            // constant, or the transpiler throws and Patch logs the failure for that method.
            foreach (var method in new[] { "IsContaExceeded", "ValidateAndClampMutableStat", "SyncMutableStats", "CalcImmutableStats", "InitMutableStats" })
                Patch(harmony, typeof(StatManager), method, null, null, nameof(RadiationMaximumTranspiler));
            Patch(harmony, typeof(StatController), "AdjustConta", null, null, nameof(RadiationMaximumTranspiler));
            // Redirects the single full-recovery call inside RecoverAllMemberConta to
            // RecoverAllRadiation.
            Patch(harmony, typeof(IVroom), "RecoverAllMemberConta", null, null, nameof(RadiationRecoveryTranspiler));
            Patch(harmony, typeof(GrowthController), "GetDamageMultiplier", null, nameof(DamageMultiplier));
            Patch(harmony, typeof(GrowthController), "GetWeightSpeedReliefThreshold", null, nameof(WeightThreshold));
            Patch(harmony, typeof(StatManager), "OnDamaged", nameof(Damaging));
            Patch(harmony, typeof(VMonster), "OnDying", nameof(MonsterDying));
            Patch(harmony, typeof(VPlayer), "OnDying", nameof(PlayerDying));
            Patch(harmony, typeof(DungeonRoom), "Initialize", null, nameof(DungeonInitialized));
            Patch(harmony, typeof(DungeonRoom), "SetDungeonState", nameof(DungeonEnding));
            Patch(harmony, typeof(VRoomManager), "TerminateSession", nameof(RunTerminated));
            Patch(harmony, typeof(VWaitingRoom), "OnAllMemberEntered", null, nameof(TrainMembersEntered));
            Patch(harmony, typeof(VWaitingRoom), "OnRequestStartGame", nameof(TrainDeparture));
            Patch(harmony, typeof(VWaitingRoom), "OnRequestEndSession", nameof(TrainDeparture));
            Patch(harmony, typeof(NewTramLeverLevelObject), "TryInteract", nameof(LocalTrainLever));
            Patch(harmony, typeof(IVroom), "LevelObjectEventInternal", nameof(ChangingTrainLever));
            Patch(harmony, typeof(GameMainBase), "StartSceneLoading", nameof(SceneLoading));
            Patch(harmony, typeof(GameMainBase), "EndSceneLoading", null, nameof(SceneLoadingEnded));
            Patch(harmony, typeof(GamePlayScene), "IsCameraTargetOutdoor", null, nameof(MonsterCameraOutdoor));
            // RecalculateSlotCount gets a postfix that notifies the adapter and also a transpiler
            // that lets the adapter set the native generic slot count.
            Patch(harmony, typeof(InventoryController), "RecalculateSlotCount", null, nameof(InventoryRecalculated), nameof(InventoryLayoutTranspiler));
            Patch(harmony, typeof(InventoryController), "GetSlotKind", null, null, nameof(SlotKindTranspiler));
            // Inventory and FakeJumper are nested types looked up by name. If either is absent,
            // Patch receives null and logs a missing type instead of throwing.
            var inventoryType = typeof(ProtoActor).GetNestedType("Inventory", BindingFlags.NonPublic | BindingFlags.Public);
            Patch(harmony, inventoryType, "GetVisibleSlotIndices", null, nameof(VisibleInventorySlots));
            var fakeJumperType = typeof(ProtoActor).GetNestedType("FakeJumper", BindingFlags.NonPublic | BindingFlags.Public);
            Patch(harmony, fakeJumperType, "TryStartJumpByInput", nameof(JumpInput));
            // Move blocking and jump blocking share one postfix, which forces true for the local
            // avatar while input is captured.
            Patch(harmony, typeof(ProtoActor), "IsMoveInputBlocked", null, nameof(MoveInputBlocked));
            Patch(harmony, typeof(ProtoActor), "IsJumpInputBlocked", null, nameof(MoveInputBlocked));
            // InputManager is resolved by name at runtime. If it is not found, each of its patches
            // below logs a warning and is skipped.
            var inputManagerType = AccessTools.TypeByName("Mimic.InputSystem.InputManager");
            // SetCapturing gets a prefix that may rewrite its argument and a postfix that
            // reconciles the cursor afterwards. The in-game menu open and close postfixes do the
            // same reconciliation.
            Patch(harmony, inputManagerType, "SetCapturing", nameof(NativeCursorCapture), nameof(NativeCursorUpdated));
            Patch(harmony, typeof(UIManager), "OpenInGameMenu", null, nameof(NativeCursorUpdated));
            Patch(harmony, typeof(UIManager), "CloseInGameMenu", null, nameof(NativeCursorUpdated));
            Patch(harmony, inputManagerType, "IsCapturing", nameof(NativeInputIsCapturing));
            // All three button queries share one prefix, which answers false while input is
            // captured.
            Patch(harmony, inputManagerType, "isPressed", nameof(InputButton));
            Patch(harmony, inputManagerType, "wasPressedThisFrame", nameof(InputButton));
            Patch(harmony, inputManagerType, "wasRelesedThisFrame", nameof(InputButton));
            // Properties are patched through their get_ accessor method names.
            Patch(harmony, inputManagerType, "get_mouseMovement", null, nameof(InputVector));
            Patch(harmony, inputManagerType, "get_gamepadLeftStick", null, nameof(InputVector));
            Patch(harmony, inputManagerType, "get_gamepadRightStick", null, nameof(InputVector));
            MelonLogger.Msg("Power-Ups : " + installed + " points d'intégration du jeu chargés.");
        }

        /// <summary>
        /// Hooks the points where a session is created from the menu, saved in the maintenance room
        /// and loaded from saved data. CreateNewGameInSlot is matched by name across every overload
        /// returned with GameAdapter.All. Each match gets its own prefix and finalizer, so the
        /// adapter sees both the request and its end even when the original throws.
        /// </summary>
        private static void InstallSaveCreationHooks(HarmonyLib.Harmony harmony)
        {
            Patch(harmony, typeof(MainMenu), "CreateRoom", nameof(MenuRoomCreating));
            Patch(harmony, typeof(VRoomManager), "InitMaintenenceRoom", nameof(MaintenanceStarting));
            Patch(harmony, typeof(MaintenanceRoom), "SaveGameData", null, nameof(MaintenanceSaved));
            Patch(harmony, typeof(GameSessionInfo), "ApplyLoadedGameData", null, nameof(NativeSaveLoaded));
            foreach (var method in typeof(MainMenu).GetMethods(GameAdapter.All))
            {
                if (method.Name != "CreateNewGameInSlot") continue;
                try
                {
                    harmony.Patch(method, prefix: Hook(nameof(NewGameRequested)), finalizer: Hook(nameof(NewGameRequestEnded)));
                    installed++;
                }
                catch (Exception exception) { MelonLogger.Warning("Power-Ups : détection nouvelle partie : " + exception.Message); }
            }
        }

        /// <summary>
        /// Tries DeclaredMethod first, so a method declared on the type itself wins, then falls
        /// back to Method, which also searches base types. A null type, a missing method or a
        /// Harmony exception is logged and skipped, so one absent game method does not stop the
        /// rest of Install, and installed grows only on success. Null hook names become null
        /// HarmonyMethods, meaning no patch of that kind.
        /// </summary>
        private static void Patch(HarmonyLib.Harmony harmony, Type type, string method, string prefix, string postfix, string transpiler = null)
        {
            if (type == null) { MelonLogger.Warning("Power-Ups : type manquant pour " + method); return; }
            var target = AccessTools.DeclaredMethod(type, method) ?? AccessTools.Method(type, method);
            if (target == null) { MelonLogger.Warning("Power-Ups : méthode manquante " + type.FullName + "." + method); return; }
            try
            {
                harmony.Patch(target, prefix: Hook(prefix), postfix: Hook(postfix), transpiler: Hook(transpiler));
                installed++;
            }
            catch (Exception exception) { MelonLogger.Error("Power-Ups : intégration impossible pour " + type.FullName + "." + method + " : " + exception.Message); }
        }
        /// <summary>
        /// Points at a private static hook in this class by name. It is evaluated inside the
        /// callers' try blocks, so a failure to build it is logged there.
        /// </summary>
        private static HarmonyMethod Hook(string name) { return name == null ? null : new HarmonyMethod(typeof(GamePatches), name); }

        private static void WorldInitialized(VWorld __instance) { if (Adapter != null) Adapter.RegisterWorld(__instance); }
        /// <summary>
        /// __1 is Harmony's positional injection of the original's second argument, an int, which
        /// is passed on to the adapter.
        /// </summary>
        private static void NewGameRequested(int __1) { if (Adapter != null) Adapter.NewGameRequested(__1); }
        /// <summary>
        /// Runs whether or not the original threw. Returning __exception unchanged rethrows any
        /// original exception after the adapter has been notified, and returns null when there was
        /// none.
        /// </summary>
        private static Exception NewGameRequestEnded(Exception __exception)
        {
            if (Adapter != null) Adapter.NewGameRequestEnded();
            return __exception;
        }
        private static void MenuRoomCreating() { if (Adapter != null) Adapter.MenuRoomCreating(); }
        private static void MaintenanceStarting(VRoomManager __instance, int __1, bool __2)
        {
            if (Adapter != null) Adapter.MaintenanceStarting(__instance, __1, __2);
        }
        /// <summary>
        /// __0 and __2 are the first and third arguments of SaveGameData. __result carries its
        /// returned error code, so the adapter sees the outcome.
        /// </summary>
        private static void MaintenanceSaved(MaintenanceRoom __instance, int __0, bool __2, ReluProtocol.Enum.MsgErrorCode __result)
        {
            if (Adapter != null) Adapter.MaintenanceSaved(__instance, __0, __2, __result);
        }
        private static void NativeSaveLoaded(GameSessionInfo __instance)
        {
            if (Adapter != null) Adapter.NativeSaveLoaded(__instance);
        }
        /// <summary>
        /// Registered both before and after LoadAllStat, so the adapter holds the manager while
        /// stats load and again once they are loaded.
        /// </summary>
        private static void StatsLoading(StatManager __instance) { if (Adapter != null) Adapter.RegisterStatManager(__instance); }
        private static void StatsLoaded(StatManager __instance) { if (Adapter != null) Adapter.RegisterStatManager(__instance); }
        /// <summary>
        /// Runs on each stat read, so the adapter's scaling applies to the returned value while the
        /// stored stat is left as it is.
        /// </summary>
        private static void ReadStat(CommonStats __instance, StatType __0, ref long __result)
        {
            if (Adapter != null) __result = Adapter.ScaleStat(__instance, __0, __result);
        }
        private static void DamageMultiplier(GrowthController __instance, ref float __result) { if (Adapter != null) __result = Adapter.ScaleStrength(__instance, __result); }
        private static void WeightThreshold(GrowthController __instance, ref long __result) { if (Adapter != null) __result = Adapter.ScaleWeight(__instance, __result); }
        private static void Damaging(ApplyDamageArgs __0) { if (Adapter != null) Adapter.Hit(__0); }
        private static void MonsterDying(VMonster __instance, ActorDyingSig __0) { if (Adapter != null) Adapter.MonsterDeath(__instance, __0); }
        private static void PlayerDying(VPlayer __instance) { if (Adapter != null) Adapter.PlayerDeath(__instance); }
        private static void DungeonInitialized(DungeonRoom __instance, bool __result) { if (Adapter != null) Adapter.RoomInitialized(__instance, __result); }
        private static void DungeonEnding(DungeonRoom __instance, DungeonState __0) { if (Adapter != null) Adapter.RoomEnding(__instance, __0); }
        private static void RunTerminated(VRoomManager __instance, RoomDrainInfo __1) { if (Adapter != null) Adapter.RunTerminated(__instance, __1); }
        private static void TrainMembersEntered(VWaitingRoom __instance) { if (Adapter != null) Adapter.TrainMembersEntered(__instance); }
        private static void SceneLoading(GameMainBase __instance) { if (Adapter != null) Adapter.SceneLoading(__instance); }
        private static void SceneLoadingEnded(GameMainBase __instance) { if (Adapter != null) Adapter.SceneLoadingEnded(__instance); }
        /// <summary>
        /// Shared by the start-game and end-session requests. When the adapter refuses departure,
        /// the original is skipped and the request returns ShortageOfEssentialItem as its error
        /// code.
        /// </summary>
        private static bool TrainDeparture(VWaitingRoom __instance, ref ReluProtocol.Enum.MsgErrorCode __result)
        {
            if (Adapter == null || Adapter.CanDepartTrain(__instance)) return true;
            __result = ReluProtocol.Enum.MsgErrorCode.ShortageOfEssentialItem;
            return false;
        }
        /// <summary>
        /// Skips TryInteract and reports no interaction when the adapter refuses the given actor
        /// use of the departure lever.
        /// </summary>
        private static bool LocalTrainLever(ProtoActor __0, ref bool __result)
        {
            if (Adapter == null || Adapter.CanUseDepartureLever(__0)) return true;
            __result = false;
            return false;
        }
        /// <summary>
        /// __3 is the fourth argument of LevelObjectEventInternal and is passed on for the
        /// adapter's decision. A refusal uses the same error code as train departure.
        /// </summary>
        private static bool ChangingTrainLever(IVroom __instance, ILevelObjectInfo __0, int __3, ref ReluProtocol.Enum.MsgErrorCode __result)
        {
            if (Adapter == null || Adapter.CanChangeDepartureLever(__instance, __0, __3)) return true;
            __result = ReluProtocol.Enum.MsgErrorCode.ShortageOfEssentialItem;
            return false;
        }
        private static void InventoryRecalculated(InventoryController __instance) { if (Adapter != null) Adapter.InventoryChanged(__instance); }
        /// <summary>
        /// Inserts a call to AdjustSlotKind before every ret. The value about to be returned stays
        /// on the stack as the first argument, then ldarg_0 and ldarg_1 push the instance and the
        /// first parameter, and the adjusted kind is what ret returns. Labels on the ret move to
        /// the inserted ldarg_0, so branches that jumped to the return still pass through the
        /// adjustment.
        /// </summary>
        private static IEnumerable<CodeInstruction> SlotKindTranspiler(IEnumerable<CodeInstruction> instructions)
        {
            var adjust = AccessTools.Method(typeof(GamePatches), "AdjustSlotKind");
            foreach (var instruction in instructions)
            {
                if (instruction.opcode == OpCodes.Ret)
                {
                    var label = new CodeInstruction(OpCodes.Ldarg_0);
                    MoveLabels(instruction, label);
                    yield return label;
                    yield return new CodeInstruction(OpCodes.Ldarg_1);
                    yield return new CodeInstruction(OpCodes.Call, adjust);
                }
                yield return instruction;
            }
        }
        /// <summary>
        /// Parameter order matches the stack built by SlotKindTranspiler: the returned kind, then
        /// the controller, then the slot index.
        /// </summary>
        private static int AdjustSlotKind(int kind, InventoryController inventory, int slot)
        {
            return Adapter == null ? kind : Adapter.AdjustSlotKind(kind, inventory, slot);
        }
        /// <summary>
        /// Moves branch targets through reflection on CodeInstruction's labels field. The source
        /// list is cleared afterwards, so a label is not attached to two instructions.
        /// </summary>
        private static void MoveLabels(CodeInstruction from, CodeInstruction to)
        {
            var field = typeof(CodeInstruction).GetField("labels");
            var source = field.GetValue(from) as IList;
            var target = field.GetValue(to) as IList;
            if (source == null || target == null) return;
            foreach (var label in source) target.Add(label);
            source.Clear();
        }
        /// <summary>
        /// Finds the first ldc.i4.4 followed directly by ldarg.0 and a call to
        /// GetDedicatedSlotCount. It replaces only the constant 4 with ldarg.0 plus a call to
        /// NativeGenericSlotCount, leaving the following instructions in place. If the pattern is
        /// not found, the method is emitted unchanged and a warning is logged instead of failing
        /// the patch.
        /// </summary>
        private static IEnumerable<CodeInstruction> InventoryLayoutTranspiler(IEnumerable<CodeInstruction> instructions)
        {
            var codes = new List<CodeInstruction>(instructions);
            var helper = AccessTools.Method(typeof(GamePatches), "NativeGenericSlotCount");
            var replaced = false;
            for (var i = 0; i < codes.Count; i++)
            {
                if (!replaced && codes[i].opcode == OpCodes.Ldc_I4_4 && i + 2 < codes.Count &&
                    codes[i + 1].opcode == OpCodes.Ldarg_0 && codes[i + 2].operand is MethodInfo dedicated &&
                    dedicated.Name == "GetDedicatedSlotCount")
                {
                    var target = new CodeInstruction(OpCodes.Ldarg_0);
                    MoveLabels(codes[i], target);
                    yield return target;
                    yield return new CodeInstruction(OpCodes.Call, helper);
                    replaced = true;
                    continue;
                }
                yield return codes[i];
            }
            if (!replaced) MelonLogger.Warning("Power-Ups : disposition native de l'inventaire non reconnue; cinquième emplacement à vérifier.");
        }
        /// <summary>
        /// Without an adapter this returns the same 4 that the native code loaded.
        /// </summary>
        private static int NativeGenericSlotCount(InventoryController inventory) { return Adapter == null ? 4 : Adapter.NativeGenericSlotCount(inventory); }
        /// <summary>
        /// Filters the native visible slot indices through the adapter's hidden-slot rule for the
        /// owning actor, and leaves the result untouched for owners with a zero steamID. Slot 6 is
        /// then appended when slotSize is at least 7, the slot is not hidden and it is not already
        /// listed. For example, native [0,1,2,3] with slotSize 7 and nothing hidden becomes
        /// [0,1,2,3,6].
        /// </summary>
        private static void VisibleInventorySlots(object __instance, ref List<int> __result)
        {
            if (Adapter == null || __result == null) return;
            var owner = GameAdapter.Read(__instance, "owner") as ProtoActor;
            if (owner == null || owner.steamID == 0UL) return;
            var visible = new List<int>();
            foreach (var slot in __result)
            {
                if (!Adapter.IsSlotHidden(owner, slot)) visible.Add(slot);
            }
            var size = GameAdapter.Read(__instance, "slotSize");
            if (size != null && Convert.ToInt32(size) >= 7 && !Adapter.IsSlotHidden(owner, 6) && !visible.Contains(6)) visible.Add(6);
            __result = visible;
        }
        /// <summary>
        /// Prefix on FakeJumper's jump start: while input is captured, the jump is refused and the
        /// original is skipped.
        /// </summary>
        private static bool JumpInput(ref bool __result) { if (Adapter != null && Adapter.InputCaptured) { __result = false; return false; } return true; }
        /// <summary>
        /// Emits the original instructions unchanged. Right after the single ldfld of the long
        /// DataConsts.C_MaxContaValue, it pushes argument 0 and calls RadiationMaximum, which
        /// consumes both and leaves the scaled maximum where the constant was. Any count other than
        /// one throws once enumeration ends, so Harmony's patch call fails and Patch logs it.
        /// </summary>
        private static IEnumerable<CodeInstruction> RadiationMaximumTranspiler(IEnumerable<CodeInstruction> instructions)
        {
            var scale = AccessTools.Method(typeof(GamePatches), "RadiationMaximum");
            var replaced = 0;
            foreach (var instruction in instructions)
            {
                yield return instruction;
                var field = instruction.operand as FieldInfo;
                if (instruction.opcode == OpCodes.Ldfld && field != null && field.Name == "C_MaxContaValue" &&
                    field.DeclaringType == typeof(DataConsts) && field.FieldType == typeof(long))
                {
                    yield return new CodeInstruction(OpCodes.Ldarg_0);
                    yield return new CodeInstruction(OpCodes.Call, scale);
                    replaced++;
                }
            }
            if (replaced != 1) throw new InvalidOperationException("Unexpected native radiation maximum path.");
        }
        private static long RadiationMaximum(long original, object context)
        {
            return Adapter == null ? original : Adapter.ScaleRadiationMaximum(context, original);
        }
        /// <summary>
        /// Replaces the one call to StatController.RecoverConta with a call to the static
        /// RecoverAllRadiation. The stack already holds the controller and the amount, which become
        /// its two parameters. The opcode is forced to call because the replacement is static. Any
        /// count other than one throws.
        /// </summary>
        private static IEnumerable<CodeInstruction> RadiationRecoveryTranspiler(IEnumerable<CodeInstruction> instructions)
        {
            var recover = AccessTools.Method(typeof(GamePatches), "RecoverAllRadiation");
            var replaced = 0;
            foreach (var instruction in instructions)
            {
                var method = instruction.operand as MethodInfo;
                if ((instruction.opcode == OpCodes.Call || instruction.opcode == OpCodes.Callvirt) && method != null &&
                    method.DeclaringType == typeof(StatController) && method.Name == "RecoverConta")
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
        /// Recovers to the scaled maximum, but not below the current value. For example, with
        /// original 100, a scaled maximum of 150 and current 120, RecoverConta receives 150; with a
        /// scaled maximum of 80 it receives 120.
        /// </summary>
        private static void RecoverAllRadiation(StatController controller, long original)
        {
            var maximum = Adapter == null ? original : Adapter.ScaleRadiationMaximum(controller, original);
            controller.RecoverConta(Math.Max(maximum, controller.GetCurrentConta()));
        }
        /// <summary>
        /// Only the local avatar, per AmIAvatar, is blocked, so other actors keep the native
        /// result.
        /// </summary>
        private static void MoveInputBlocked(ProtoActor __instance, ref bool __result) { if (Adapter != null && Adapter.InputCaptured && __instance.AmIAvatar()) __result = true; }
        private static bool InputButton(ref bool __result) { if (Adapter == null || !Adapter.InputCaptured) return true; __result = false; return false; }
        /// <summary>
        /// Reports that the game is not capturing while the adapter's UI holds input, and skips the
        /// original.
        /// </summary>
        private static bool NativeInputIsCapturing(ref bool __result) { if (Adapter == null || !Adapter.UiInputCaptured) return true; __result = false; return false; }
        /// <summary>
        /// The adapter is told about the requested state first. The argument is then forced to
        /// false while the adapter's UI holds input, so the game does not capture over it.
        /// </summary>
        private static void NativeCursorCapture(ref bool __0)
        {
            if (Adapter == null) return;
            Adapter.NativeModalCaptureRequested(__0);
            Adapter.NativeInputCaptureRequested(__0);
            if (Adapter.UiInputCaptured) __0 = false;
        }
        private static void NativeCursorUpdated() { if (Adapter != null) Adapter.ReconcileNativeModalCursor(); }
        /// <summary>
        /// Overrides the outdoor-camera answer only when MonsterControlClient supplies one;
        /// otherwise the native result stands.
        /// </summary>
        private static void MonsterCameraOutdoor(GamePlayScene __instance, ref bool __result)
        {
            bool outdoor;
            if (MonsterControlClient.TryGetCameraOutdoor(__instance, out outdoor)) __result = outdoor;
        }
        /// <summary>
        /// Postfix, so the original still runs; mouse and stick vectors are replaced with zero
        /// while input is captured.
        /// </summary>
        private static void InputVector(ref Vector2 __result) { if (Adapter != null && Adapter.InputCaptured) __result = Vector2.zero; }
    }
}
