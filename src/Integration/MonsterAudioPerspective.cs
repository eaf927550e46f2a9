/*
 * Installs Harmony prefixes on the listener-position methods of two rolloff filters and on the
 * ambient player's reference-position and indoor queries. Each prefix asks MonsterControlClient
 * for an override. When one is available, the prefix writes it into the result and returns false
 * to skip the original method; otherwise it returns true. If any lookup or patch fails, Install
 * unpatches what it had already applied, clears its flag and rethrows, so a later call can try
 * again. A successful install also subscribes RestartLocalAmbient to perspective changes.
 */
using System;
using System.Reflection;
using System.Threading;
using HarmonyLib;
using Mimic.Audio;
using UnityEngine;

namespace MimesisPowerUps.Integration
{
    // Redirects the local listener and ambient reference position to the
    // position supplied by the monster control client while it provides one.
    // Otherwise the original listener math runs unchanged.
    internal static class MonsterAudioPerspective
    {
        /// <summary>
        /// 0 or 1, switched with Interlocked so concurrent calls install only once.
        /// </summary>
        private static int installed;

        internal static void Install(Harmony harmony)
        {
            if (harmony == null) throw new ArgumentNullException("harmony");
            if (Interlocked.CompareExchange(ref installed, 1, 0) != 0) return;

            // Parallel arrays: targets[i] is patched with replacements[i]. patched counts the
            // successful patches so the rollback undoes only those.
            MethodInfo[] targets = new MethodInfo[4];
            MethodInfo[] replacements = new MethodInfo[4];
            int patched = 0;
            try
            {
                // Require checks the return type and that the method is an instance method, so a
                // changed game signature fails before anything is patched.
                targets[0] = Require(typeof(SpatialAudioYAxisRolloffFilter),
                    "TryGetListenerPosition", typeof(bool), typeof(Vector3).MakeByRefType());
                targets[1] = Require(typeof(VoiceSpatialAudioYAxisRolloffFilter),
                    "TryGetListenerPosition", typeof(bool), typeof(Vector3).MakeByRefType());
                // The ambient player's reference position and indoor state
                // follow the same override.
                targets[2] = Require(typeof(Ambient3DSoundPlayer), "GetReferencePosition",
                    typeof(Vector3));
                targets[3] = Require(typeof(Ambient3DSoundPlayer), "IsCurrentlyIndoor",
                    typeof(bool));

                // Both filters share one prefix because their signatures match.
                replacements[0] = replacements[1] = AccessTools.Method(
                    typeof(MonsterAudioPerspective), "ListenerPosition");
                replacements[2] = AccessTools.Method(
                    typeof(MonsterAudioPerspective), "AmbientPosition");
                replacements[3] = AccessTools.Method(
                    typeof(MonsterAudioPerspective), "AmbientIndoor");

                // patched advances only after a Patch call returns.
                for (; patched < targets.Length; patched++)
                {
                    harmony.Patch(targets[patched],
                        prefix: new HarmonyMethod(replacements[patched]));
                }
                // When the audio perspective changes, running local ambiences
                // are refreshed and restarted.
                MonsterControlClient.AudioPerspectiveChanged += RestartLocalAmbient;
            }
            catch
            {
                for (int i = 0; i < patched; i++)
                {
                    // Unpatch errors are ignored so the original exception is the one rethrown.
                    try { harmony.Unpatch(targets[i], replacements[i]); } catch {}
                }
                Interlocked.Exchange(ref installed, 0);
                throw;
            }
        }

        /// <summary>
        /// DeclaredMethod looks only at methods declared on the type itself. A missing method, a
        /// wrong return type or a static method all throw MissingMethodException.
        /// </summary>
        private static MethodInfo Require(Type type, string name, Type result,
            params Type[] parameters)
        {
            MethodInfo method = AccessTools.DeclaredMethod(type, name, parameters);
            if (method == null || method.ReturnType != result || method.IsStatic)
            {
                throw new MissingMethodException(type.FullName, name);
            }
            return method;
        }

        /// <summary>
        /// __0 is Harmony's name for the first parameter, the by-ref listener position. Setting
        /// __result to true reports that a position is available.
        /// </summary>
        private static bool ListenerPosition(ref Vector3 __0, ref bool __result)
        {
            Vector3 position;
            if (!MonsterControlClient.TryGetAudioPosition(out position)) return true;
            __0 = position;
            __result = true;
            return false;
        }

        private static bool AmbientPosition(ref Vector3 __result)
        {
            Vector3 position;
            if (!MonsterControlClient.TryGetAudioPosition(out position)) return true;
            __result = position;
            return false;
        }

        /// <summary>
        /// Uses its own indoor override, independent of the position override.
        /// </summary>
        private static bool AmbientIndoor(ref bool __result)
        {
            bool indoor;
            if (!MonsterControlClient.TryGetAudioIndoor(out indoor)) return true;
            __result = indoor;
            return false;
        }

        /// <summary>
        /// Runs only for the current main scene, while mod UI can render, audio is not paused and
        /// the local avatar is alive. For each active ambient player whose _isRunning field is
        /// true, it calls RefreshPreset and then StartAmbientSounds. If either method is missing,
        /// it throws to the code that raised the event.
        /// </summary>
        private static void RestartLocalAmbient(GameMainBase scene)
        {
            GameAdapter adapter = GameAdapter.Instance;
            if (scene == null || scene != Hub.Main || adapter == null ||
                !adapter.CanRenderModUi || AudioListener.pause)
            {
                return;
            }
            Mimic.Actors.ProtoActor avatar = scene.GetMyAvatar();
            if (avatar == null || avatar.dead) return;
            Ambient3DSoundPlayer[] ambiences = avatar.GetComponentsInChildren<Ambient3DSoundPlayer>(true);
            for (int i = 0; i < ambiences.Length; i++)
            {
                Ambient3DSoundPlayer player = ambiences[i];
                if (player == null || !player.gameObject.activeInHierarchy) continue;
                object running = GameAdapter.Read(player, "_isRunning");
                if (!(running is bool) || !(bool)running) continue;
                MethodInfo refresh = AccessTools.DeclaredMethod(
                    typeof(Ambient3DSoundPlayer), "RefreshPreset");
                MethodInfo start = AccessTools.DeclaredMethod(
                    typeof(Ambient3DSoundPlayer), "StartAmbientSounds");
                if (refresh == null || start == null)
                {
                    throw new MissingMethodException(typeof(Ambient3DSoundPlayer).FullName,
                        "RefreshPreset/StartAmbientSounds");
                }
                refresh.Invoke(player, null);
                start.Invoke(player, null);
            }
        }
    }
}
