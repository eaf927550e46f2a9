/*
 * Locks looting in survival rooms. On the server, prefixes on three VPlayer handlers that take two
 * ints make them return FailedSend without running. On the client, a prefix on
 * LootingLevelObject.CanGrap returns false while CustomModeHazards.ClientActive is set. Install is
 * idempotent under a lock and unpatches whatever it added if any step fails.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using ReluProtocol.Enum;

namespace MimesisPowerUps.Integration
{
    internal static class CustomModeLootLocks
    {
        private static readonly object installGate = new object();
        private static bool installed;

        internal static void Install(Harmony harmony)
        {
            if (harmony == null) throw new ArgumentNullException("harmony");
            lock (installGate)
            {
                if (installed) return;
                var hooks = new List<KeyValuePair<MethodInfo, MethodInfo>>();
                try
                {
                    // Each name must resolve to an instance method taking (int, int) and returning
                    // MsgErrorCode, or the whole install throws. All three names share the
                    // BeforePickup prefix.
                    string[] names = { "HandleGrapLootingObject", "HandleUnhangItem", "HandleHangItem" };
                    foreach (string name in names)
                    {
                        var target = AccessTools.DeclaredMethod(typeof(VPlayer), name,
                            new Type[] { typeof(int), typeof(int) }, null);
                        var prefix = AccessTools.DeclaredMethod(typeof(CustomModeLootLocks), "BeforePickup");
                        if (target == null || target.IsStatic || target.ReturnType != typeof(MsgErrorCode))
                            throw new MissingMethodException("Native custom-room pickup entry changed: " + name);
                        hooks.Add(new KeyValuePair<MethodInfo, MethodInfo>(target, prefix));
                        harmony.Patch(target, prefix: new HarmonyMethod(prefix));
                    }
                    // Only the CanGrap overload that takes a ProtoActor and returns bool is
                    // hooked.
                    var promptTarget = AccessTools.DeclaredMethod(typeof(LootingLevelObject), "CanGrap",
                        new Type[] { typeof(Mimic.Actors.ProtoActor) });
                    var promptPrefix = AccessTools.DeclaredMethod(typeof(CustomModeLootLocks), "BeforeClientPickup");
                    if (promptTarget == null || promptTarget.IsStatic || promptTarget.ReturnType != typeof(bool))
                        throw new MissingMethodException("Native loot interaction feedback changed.");
                    hooks.Add(new KeyValuePair<MethodInfo, MethodInfo>(promptTarget, promptPrefix));
                    harmony.Patch(promptTarget, prefix: new HarmonyMethod(promptPrefix));
                    installed = true;
                }
                catch
                {
                    foreach (var hook in hooks)
                        try { harmony.Unpatch(hook.Key, hook.Value); } catch { }
                    throw;
                }
            }
        }

        private static bool BeforePickup(VPlayer __instance, ref MsgErrorCode __result)
        {
            // In custom rooms, server-side grab and hang requests are declined.
            if (__instance == null || !SurvivalNativeWorld.IsSurvivalRoom(__instance.VRoom)) return true;
            // FailedSend is handed back to the caller in place of running the native handler.
            __result = MsgErrorCode.FailedSend;
            return false;
        }

        private static bool BeforeClientPickup(ref bool __result)
        {
            // The client mirrors the server lock so pickup prompts stay inactive.
            if (!CustomModeHazards.ClientActive) return true;
            // This depends only on the global client flag, not on any room, since the client has
            // no room argument here.
            __result = false;
            return false;
        }
    }
}
