/*
 * Installs Harmony hooks that strip hazards from rooms that SurvivalNativeWorld reports as
 * survival rooms. In those rooms it unregisters traps after level init and refuses trap events. It
 * also skips map field-skill spawns, non-player field skill objects, item hazards triggered by
 * looting objects and hostile map actions. AllowDamage is a separate check that lets player
 * victims be hurt only by live players in the same room or by their field skills. On the client,
 * UpdateClient and the trap Awake hook deactivate trap objects while the mode is on and restore
 * them when it ends. Install also installs CustomModeLootLocks and rolls back its own hooks on any
 * failure.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using Bifrost.Cooked;
using HarmonyLib;
using ReluProtocol.Enum;
using UnityEngine;

namespace MimesisPowerUps.Integration
{
    // Suppresses traps, map field hazards and harmful map actions in custom survival rooms.
    internal static class CustomModeHazards
    {
        /// <summary>
        /// installGate serializes Install, and installed is set only after every hook succeeds, so
        /// a failed install can be retried.
        /// </summary>
        private static readonly object installGate = new object();
        private static bool installed;
        /// <summary>
        /// This is resolved by reflection, so it is null if the field is absent; Install rejects
        /// that before patching anything.
        /// </summary>
        private static readonly FieldInfo levelObjects = AccessTools.Field(typeof(IVroom), "_levelObjects");
        /// <summary>
        /// clientActive is written only by UpdateClient and read by AfterTrapAwake and the client
        /// loot-lock prefix.
        /// </summary>
        private static bool clientActive;
        /// <summary>
        /// This is the unscaled time before which an active UpdateClient skips its rescan.
        /// </summary>
        private static float nextClientScan;
        // Traps are hidden by deactivating their objects; the original active state
        // is restored when the mode ends.
        private static readonly Dictionary<TrapLevelObject, bool> hiddenTraps = new Dictionary<TrapLevelObject, bool>();

        internal static bool ClientActive { get { return clientActive; } }

        internal static void Install(Harmony harmony)
        {
            if (harmony == null) throw new ArgumentNullException("harmony");
            lock (installGate)
            {
                if (installed) return;
                // The field type is checked up front so the cast in AfterInitLevel matches the
                // dictionary it edits.
                if (levelObjects == null || levelObjects.FieldType != typeof(Dictionary<int, ILevelObjectInfo>))
                    throw new MissingFieldException("Native level-object registration changed.");
                // Each pair is recorded before its Harmony.Patch call, so the catch block can also
                // try to undo a patch that threw halfway.
                var hooks = new List<KeyValuePair<MethodInfo, MethodInfo>>();
                try
                {
                    Patch(harmony, hooks, typeof(IVroom), "InitLevel", "AfterInitLevel", true);
                    Patch(harmony, hooks, typeof(IVroom), "LevelObjectEventInternal", "BeforeTrapEvent", false);
                    Patch(harmony, hooks, typeof(IVroom), "ExecuteFieldSkillSpawn", "BeforeMapFieldSpawn", false);
                    Patch(harmony, hooks, typeof(IVroom), "CreateFieldSkillObject", "BeforeFieldFactory", false);
                    Patch(harmony, hooks, typeof(IVroom), "RunEventActionInternal", "BeforeMapAction", false);
                    // Both item checks share one prefix, which reads only their first two
                    // arguments.
                    Patch(harmony, hooks, typeof(ItemElement), "CheckSpawnFieldSkill", "BeforeItemHazard", false);
                    Patch(harmony, hooks, typeof(ItemElement), "CheckSpawnFieldSkillWaitPeriod", "BeforeItemHazard", false);
                    Patch(harmony, hooks, typeof(TrapLevelObject), "OnAwake", "AfterTrapAwake", true);
                    // Loot locks install inside the same try, so their failure also rolls back the
                    // hazard hooks above.
                    CustomModeLootLocks.Install(harmony);
                    installed = true;
                }
                catch
                {
                    // Unpatch errors are swallowed so the exception that stopped the install is
                    // the one rethrown.
                    foreach (var hook in hooks)
                        try { harmony.Unpatch(hook.Key, hook.Value); } catch { }
                    throw;
                }
            }
        }

        /// <summary>
        /// Only methods declared on the given type are matched, not inherited ones, and static
        /// targets are refused because every hook expects __instance.
        /// </summary>
        private static void Patch(Harmony harmony, List<KeyValuePair<MethodInfo, MethodInfo>> hooks,
            Type type, string name, string patchName, bool postfix)
        {
            var original = AccessTools.DeclaredMethod(type, name, null, null);
            var patch = AccessTools.DeclaredMethod(typeof(CustomModeHazards), patchName);
            if (original == null || original.IsStatic || patch == null)
                throw new MissingMethodException("Native custom-room hazard entry changed: " + type.Name + "." + name);
            hooks.Add(new KeyValuePair<MethodInfo, MethodInfo>(original, patch));
            if (postfix) harmony.Patch(original, postfix: new HarmonyMethod(patch));
            else harmony.Patch(original, prefix: new HarmonyMethod(patch));
        }

        /// <summary>
        /// Trap ids are collected first and removed afterwards, because removing from a Dictionary
        /// while enumerating it throws.
        /// </summary>
        private static void AfterInitLevel(IVroom __instance)
        {
            if (!SurvivalNativeWorld.IsSurvivalRoom(__instance)) return;
            var objects = levelObjects.GetValue(__instance) as Dictionary<int, ILevelObjectInfo>;
            if (objects == null) return;
            var removed = new List<int>();
            foreach (var pair in objects)
                if (IsTrap(pair.Value)) removed.Add(pair.Key);
            foreach (var id in removed) objects.Remove(id); // Unregistering also stops remote event routing.
        }

        private static bool IsTrap(ILevelObjectInfo value)
        {
            return value != null && value.DataOrigin is TrapLevelObject;
        }

        /// <summary>
        /// Returning false skips the native event handler, and the caller sees
        /// EventNoMatchingFilter; non-trap objects and other rooms run natively.
        /// </summary>
        private static bool BeforeTrapEvent(
            IVroom __instance, ILevelObjectInfo __0, ref MsgErrorCode __result)
        {
            if (!SurvivalNativeWorld.IsSurvivalRoom(__instance) || !IsTrap(__0)) return true;
            __result = MsgErrorCode.EventNoMatchingFilter;
            return false;
        }

        /// <summary>
        /// The spawn is skipped in survival rooms and runs unchanged everywhere else.
        /// </summary>
        private static bool BeforeMapFieldSpawn(IVroom __instance)
        {
            return !SurvivalNativeWorld.IsSurvivalRoom(__instance);
        }

        /// <summary>
        /// A source counts only if it is a VPlayer in the same room that is still alive, so dead
        /// players and players from other rooms do not qualify.
        /// </summary>
        private static bool IsPlayerSource(IVroom room, VActor actor)
        {
            var player = actor as VPlayer;
            return player != null && player.VRoom == room && player.IsAliveStatus();
        }

        /// <summary>
        /// __4 is the fifth argument, the skill context; when it is missing or has no player
        /// creature, an empty list replaces the native result.
        /// </summary>
        private static bool BeforeFieldFactory(
            IVroom __instance, Bifrost.Cooked.ISkillContext __4,
            ref List<FieldSkillObject> __result)
        {
            if (!SurvivalNativeWorld.IsSurvivalRoom(__instance)) return true;
            // Player-cast field skills keep their native behaviour.
            if (__4 != null && __4.ContextInfo != null && IsPlayerSource(__instance, __4.ContextInfo.Creature)) return true;
            __result = new List<FieldSkillObject>(); // Stop ordinary map spawn before creating a mine.
            return false;
        }

        /// <summary>
        /// For example, a VLootingObject in a survival room gets false and the check is skipped;
        /// any other actor, or any other room, runs natively.
        /// </summary>
        private static bool BeforeItemHazard(IVroom __0, VActor __1)
        {
            return !SurvivalNativeWorld.IsSurvivalRoom(__0) || !(__1 is VLootingObject);
        }

        private static bool BeforeMapAction(IVroom __instance, IGameAction __0, ref bool __result)
        {
            if (!SurvivalNativeWorld.IsSurvivalRoom(__instance)) return true;
            // Instant kills and added abnormal states count as hostile whatever their parameters.
            bool harmful = __0 is GameActionInstantKill || __0 is GameActionAddAbnormal;
            var statChange = __0 as GameActionChangeMutableStat;
            // A fixed change passes its single Value as the lower bound.
            if (statChange != null) harmful = harmful || IsHarmfulStat(statChange.StatType, statChange.Value);
            var randomStatChange = __0 as GameActionChangeMutableStatRandom;
            // For Hp and MaxHp, any range that can go negative counts as hostile. For example,
            // -3..5 is blocked but 0..5 is allowed.
            if (randomStatChange != null) harmful = harmful || IsHarmfulStat(randomStatChange.StatType, randomStatChange.MinValue);
            // Stat changes to anything other than Hp or MaxHp, and non-negative Hp changes, run
            // natively.
            if (!harmful) return true;
            // Report the action as handled while skipping just this hostile effect.
            __result = true;
            return false;
        }
        private static bool IsHarmfulStat(MutableStatType type, long min)
        {
            // The test is strictly below zero, so a minimum of exactly 0 is allowed.
            return (type == MutableStatType.Hp || type == MutableStatType.MaxHp) && min < 0;
        }

        /// <summary>
        /// This returns true outside survival rooms, for null args and for non-player victims. For
        /// example, a monster hitting a player in a survival room returns false, while a player's
        /// own field skill hitting a player returns true.
        /// </summary>
        internal static bool AllowDamage(IVroom room, ApplyDamageArgs args)
        {
            if (!SurvivalNativeWorld.IsSurvivalRoom(room) || args == null) return true;
            var victim = args.Victim as VPlayer;
            if (victim == null || victim.VRoom != room) return true; // Ignore a no-op/stale hit packet.
            if (IsPlayerSource(room, args.Attacker)) return true;
            var skill = args.Attacker as FieldSkillObject;
            if (skill != null && skill.VRoom == room && IsPlayerSource(room, skill.CasterActor)) return true;
            return false;
        }

        /// <summary>
        /// Deactivation restores each recorded trap to the activeSelf it had when first hidden.
        /// Activation scans immediately and then at most once per second.
        /// </summary>
        internal static void UpdateClient(bool active)
        {
            if (!active)
            {
                clientActive = false;
                // Destroyed Unity objects compare equal to null, so traps unloaded in the meantime
                // are skipped.
                foreach (var pair in hiddenTraps)
                    if (pair.Key != null && pair.Key.gameObject != null) pair.Key.gameObject.SetActive(pair.Value);
                hiddenTraps.Clear();
                nextClientScan = 0f;
                return;
            }
            bool activated = !clientActive;
            clientActive = true;
            // For example, activating at t=10 scans and sets the next scan to 11, a call at 10.5
            // returns early, and a call at 11.2 scans again.
            if (!activated && Time.unscaledTime < nextClientScan) return;
            nextClientScan = Time.unscaledTime + 1f;
            foreach (var trap in UnityEngine.Object.FindObjectsOfType<TrapLevelObject>())
                HideTrap(trap);
        }

        /// <summary>
        /// This postfix hides traps that wake between periodic scans.
        /// </summary>
        private static void AfterTrapAwake(TrapLevelObject __instance)
        {
            if (clientActive) HideTrap(__instance);
        }

        private static void HideTrap(TrapLevelObject trap)
        {
            // Objects without a valid scene are left alone.
            if (trap == null || trap.gameObject == null || !trap.gameObject.scene.IsValid()) return;
            // Only the first-seen state is recorded, so hiding an already hidden trap does not
            // overwrite its true state with false.
            if (!hiddenTraps.ContainsKey(trap)) hiddenTraps.Add(trap, trap.gameObject.activeSelf);
            trap.gameObject.SetActive(false);
        }
    }
}
