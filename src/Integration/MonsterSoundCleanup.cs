/*
 * Stops a monster's own sounds when its audio control ends or the actor is destroyed, and keeps
 * them stopped afterwards. Install patches three destroy methods with a prefix that ends the
 * lease. It patches four sound-registration methods with a postfix that clears sounds registered
 * for a retired actor, and the effect player's looping method with a prefix that skips the call
 * for a retired owner. MonsterControlClient's audio events drive Begin and End, which share the
 * weak per-actor lease table with every hook, so only actors that went through Begin are ever
 * cleaned up.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Runtime.CompilerServices;
using HarmonyLib;
using Mimic.Actors;
using UnityEngine;

namespace MimesisPowerUps.Integration
{
    /// <summary>Purges one monster's sound queues at its removal + hum/loop release.</summary>
    internal static class MonsterSoundCleanup
    {
        private static readonly object gate = new object();
        /// <summary>
        /// Weak keys let a lease disappear with its actor, so the table never keeps a destroyed
        /// actor alive.
        /// </summary>
        private static readonly ConditionalWeakTable<ProtoActor, Lease> actors = new ConditionalWeakTable<ProtoActor, Lease>();
        private sealed class Lease { internal bool Retired; }
        private static bool installed;
        private static Action<string> log;
        private static MethodInfo clearLoop;

        internal static void Install(Harmony harmony, Action<string> logger = null)
        {
            if (harmony == null) throw new ArgumentNullException("harmony");
            lock (gate)
            {
                if (installed) return;
                var patched = new List<MethodBase>();
                var hooks = new List<MethodInfo>();
                // Index of the last patch attempted, including one that threw, so the rollback
                // unpatches everything that may have been applied.
                var lastAttempted = -1;
                try
                {
                    var effectPlayerType = typeof(ProtoActor).GetNestedType("EffectPlayer", BindingFlags.Public | BindingFlags.NonPublic);
                    // Resolved once for StopOwnedSounds; it must take no parameters and return
                    // void, otherwise installation fails before anything is patched.
                    clearLoop = effectPlayerType == null ? null : AccessTools.DeclaredMethod(effectPlayerType, "ClearLoopingSoundEffect", Type.EmptyTypes);
                    if (clearLoop == null || clearLoop.ReturnType != typeof(void))
                        throw new MissingMethodException("EffectPlayer.ClearLoopingSoundEffect");
                    foreach (var name in new[] { "DestroyActor", "ForceDestroyForResync", "OnDestroy" })
                    {
                        patched.Add(Require(typeof(ProtoActor), name));
                        hooks.Add(AccessTools.Method(typeof(MonsterSoundCleanup), "BeforeDestroy"));
                    }
                    foreach (var name in new[] { "RegisterAnimEventSfx", "RegisterAnimEventSound",
                        "RegisterPacketSound", "RegisterEmoteEventSfx" })
                    {
                        var method = AccessTools.DeclaredMethod(typeof(ProtoActor), name);
                        if (method == null || method.IsStatic || method.ReturnType != typeof(void)) throw new MissingMethodException(name);
                        patched.Add(method);
                        hooks.Add(AccessTools.Method(typeof(MonsterSoundCleanup), "AfterSoundRegistered"));
                    }
                    var loopingMethod = AccessTools.DeclaredMethod(effectPlayerType, "PlaySoundLooping", new[] { typeof(long), typeof(int) });
                    if (loopingMethod == null || loopingMethod.IsStatic || loopingMethod.ReturnType != typeof(void))
                        throw new MissingMethodException("EffectPlayer.PlaySoundLooping");
                    patched.Add(loopingMethod);
                    hooks.Add(AccessTools.Method(typeof(MonsterSoundCleanup), "BeforeLoop"));
                    for (var i = 0; i < patched.Count; i++)
                    {
                        lastAttempted = i;
                        // The two lists are parallel: indices 0 to 2 are the destroy methods and
                        // index 7 is the looping method, all prefixes. Indices 3 to 6 are
                        // postfixes, so the sounds those methods register already exist when they
                        // are cleared.
                        if (i >= 3 && i < 7) harmony.Patch(patched[i], postfix: new HarmonyMethod(hooks[i]));
                        else harmony.Patch(patched[i], prefix: new HarmonyMethod(hooks[i]));
                    }

                    log = logger;
                    MonsterControlClient.AudioControlStarted += Begin;
                    MonsterControlClient.AudioControlEnded += End;
                    installed = true;
                }
                catch
                {
                    // Each unpatch is isolated so one failure does not stop the rest. The
                    // exception is rethrown with installed still false, so Install can be retried.
                    for (var i = 0; i <= lastAttempted; i++) { try { harmony.Unpatch(patched[i], hooks[i]); } catch {} }
                    clearLoop = null;
                    throw;
                }
            }
        }

        private static MethodInfo Require(Type type, string name)
        {
            var method = AccessTools.DeclaredMethod(type, name, Type.EmptyTypes);
            if (method == null || method.IsStatic || method.ReturnType != typeof(void)) throw new MissingMethodException(type.FullName, name);
            return method;
        }

        private static void Begin(ProtoActor actor)
        {
            // GetOrCreateValue creates the lease on the first start and also revives a retired
            // one, so a restarted actor's sounds play again.
            if (actor != null) actors.GetOrCreateValue(actor).Retired = false;
        }

        private static void End(ProtoActor actor)
        {
            // A missing lease means audio control never started. An already retired lease makes a
            // later End, such as from a destroy hook, do nothing, so cleanup runs once.
            Lease lease; if (actor == null || !actors.TryGetValue(actor, out lease) || lease.Retired) return;
            lease.Retired = true; StopOwnedSounds(actor);
        }
        private static bool Retired(ProtoActor actor) { Lease lease; return actor != null && actors.TryGetValue(actor, out lease) && lease.Retired; }

        private static void BeforeDestroy(ProtoActor __instance) { End(__instance); }
        private static void AfterSoundRegistered(ProtoActor __instance) { if (Retired(__instance)) StopOwnedSounds(__instance); }
        /// <summary>
        /// Returning false makes Harmony skip PlaySoundLooping for a retired owner; a null or
        /// non-actor owner does not count as retired, so the loop plays.
        /// </summary>
        private static bool BeforeLoop(object __instance) { return !Retired(GameAdapter.Read(__instance, "owner") as ProtoActor); }

        private static void StopOwnedSounds(ProtoActor actor)
        {
            // Each step is wrapped separately so a throwing step does not prevent the later ones,
            // including the reflected looping clear.
            Release(delegate { actor.ClearAnimEventSounds(); });
            Release(delegate { actor.ClearPacketSounds(); });
            Release(delegate { actor.ClearEmoteEventSounds(); });
            Release(delegate { actor.StopHummingSound(); });
            Release(delegate
            {
                var effectPlayer = GameAdapter.Read(actor, "effectPlayer");
                if (effectPlayer != null) clearLoop.Invoke(effectPlayer, null);
            });
        }

        private static void Release(Action release)
        {
            // A failure is only logged, by exception type name, when a logger was given; an
            // exception from the logger is swallowed too.
            try { release(); }
            catch (Exception exception) { try { if (log != null) log("Son du monstre : nettoyage partiel (" + exception.GetType().Name + ")."); } catch {} }
        }
    }
}
