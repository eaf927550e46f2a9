/*
 * Filters spawn eligibility only while DungeonRoom.ManageSpawnData runs for a survival room. A
 * prefix stores that room in a thread-static field, and the candidate checks consult it. Inside
 * that scope, SpawnedActorData.CanSpawn succeeds natively only for RandomItemBox markers, and
 * GroupSpawnData.CanGroupSpawn always returns false. A finalizer restores the previous scope even
 * when ManageSpawnData throws. Outside the scope, both checks run natively.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using Bifrost.Cooked;
using HarmonyLib;

namespace MimesisPowerUps.Integration
{
    // Custom rooms keep native spawn management but narrow which candidates may spawn.
    internal static class CustomModeLootSpawning
    {
        private static readonly object installGate = new object();
        private static bool installed;

        /// <summary>
        /// ThreadStatic keeps a spawn pass on one thread from filtering checks on another; each
        /// thread starts with null.
        /// </summary>
        [ThreadStatic]
        private static IVroom currentRoom;

        internal static void Install(Harmony harmony)
        {
            if (harmony == null) throw new ArgumentNullException("harmony");
            lock (installGate)
            {
                if (installed) return;
                // Type.EmptyTypes selects only the parameterless overloads.
                var manage = AccessTools.DeclaredMethod(typeof(DungeonRoom), "ManageSpawnData", Type.EmptyTypes);
                var candidate = AccessTools.DeclaredMethod(typeof(SpawnedActorData), "CanSpawn", Type.EmptyTypes);
                var group = AccessTools.DeclaredMethod(typeof(GroupSpawnData), "CanGroupSpawn", Type.EmptyTypes);
                if (manage == null || manage.IsStatic || manage.ReturnType != typeof(void)
                    || candidate == null || candidate.IsStatic || candidate.ReturnType != typeof(bool)
                    || group == null || group.IsStatic || group.ReturnType != typeof(bool))
                    throw new MissingMethodException("Native loot and spawn eligibility contract changed.");
                var before = AccessTools.DeclaredMethod(typeof(CustomModeLootSpawning), "BeforeManage");
                var after = AccessTools.DeclaredMethod(typeof(CustomModeLootSpawning), "AfterManage");
                var spawnBefore = AccessTools.DeclaredMethod(typeof(CustomModeLootSpawning), "BeforeCandidate");
                var groupBefore = AccessTools.DeclaredMethod(typeof(CustomModeLootSpawning), "BeforeGroup");
                var done = new List<KeyValuePair<MethodInfo, MethodInfo>>();
                try
                {
                    // Both pairs on ManageSpawnData are recorded before patching, so rollback
                    // removes both the prefix and the finalizer.
                    done.Add(new KeyValuePair<MethodInfo, MethodInfo>(manage, before));
                    done.Add(new KeyValuePair<MethodInfo, MethodInfo>(manage, after));
                    // The arguments are prefix, no postfix, no transpiler, then finalizer, so
                    // AfterManage runs whether or not ManageSpawnData throws.
                    harmony.Patch(manage, new HarmonyMethod(before), null, null, new HarmonyMethod(after));
                    done.Add(new KeyValuePair<MethodInfo, MethodInfo>(candidate, spawnBefore));
                    harmony.Patch(candidate, new HarmonyMethod(spawnBefore));
                    done.Add(new KeyValuePair<MethodInfo, MethodInfo>(group, groupBefore));
                    harmony.Patch(group, new HarmonyMethod(groupBefore));
                    installed = true;
                }
                catch
                {
                    foreach (var hook in done)
                        try { harmony.Unpatch(hook.Key, hook.Value); } catch { }
                    throw;
                }
            }
        }

        /// <summary>
        /// __state keeps the outer value so nested calls unwind correctly. A non-survival room sets
        /// null, so a nested non-survival pass is not filtered.
        /// </summary>
        private static void BeforeManage(DungeonRoom __instance, out IVroom __state)
        {
            __state = currentRoom;
            currentRoom = SurvivalNativeWorld.IsSurvivalRoom(__instance) ? __instance : null;
        }

        /// <summary>
        /// Returning __exception rethrows it unchanged, or returns null when the method completed.
        /// </summary>
        private static Exception AfterManage(Exception __exception, IVroom __state)
        {
            currentRoom = __state;
            return __exception;
        }

        /// <summary>
        /// The room's survival status is rechecked on each call.
        /// </summary>
        private static bool Scoped() { return currentRoom != null && SurvivalNativeWorld.IsSurvivalRoom(currentRoom); }

        private static bool BeforeCandidate(SpawnedActorData __instance, ref bool __result)
        {
            // For example, a RandomItemBox marker falls through to native CanSpawn, while any
            // other marker gets false; a null instance is also left to native code.
            if (!Scoped() || __instance == null || __instance.MarkerType == MapMarkerType.RandomItemBox) return true;
            __result = false;
            return false;
        }

        /// <summary>
        /// Every group spawn inside the scope is refused.
        /// </summary>
        private static bool BeforeGroup(ref bool __result)
        {
            if (!Scoped()) return true;
            __result = false;
            return false;
        }
    }
}
