/*
 * Copies the settings of a MasterAudio variation that is playing the guitar sound group on an
 * instrument. It then builds, and keeps updated, a separate looping AudioSource that plays another
 * clip with the same routing, volume and 3D behaviour. Capture must run while the guitar variation
 * is playing, and returns null when none qualifies or anything fails. CreateSource applies the
 * captured values to a new child object, and the caller then calls Update repeatedly to follow
 * group, bus and master volume, mute and pause state with a fade factor. CalculateVolume holds the
 * volume arithmetic as a pure function.
 */
using System;
using System.Linq.Expressions;
using DarkTonic.MasterAudio;
using HarmonyLib;
using MelonLoader;
using UnityEngine;
using UnityEngine.Audio;

namespace MimesisPowerUps.Integration
{
    /// <summary>
    /// Exact clone of Mimic's Guitar variation: same clip/group, Music bus, playback volume,
    /// random volume, effect bypasses, and 3D source parameters.
    /// </summary>
    internal sealed class GuitarAudioProfile
    {
        /// <summary>
        /// Capture compares this name ordinally, so it must match the group name exactly.
        /// </summary>
        internal const string GuitarSoundGroup = "Sound_Item_Miscellnary_Guitar_Playing";
        private MasterAudioGroup group;
        private AudioMixerGroup mixer;
        /// <summary>
        /// OriginalVolume times LastPercentageVolume, before the group, bus and master gains are
        /// applied.
        /// </summary>
        private float nominalVolume;
        private bool randomVolume;
        private bool randomVolumeIsAdditive;
        private float randomAmount;
        /// <summary>
        /// True when the source was muted while neither its group nor its bus was, so that mute is
        /// reapplied on every Update.
        /// </summary>
        private bool independentlyMuted;
        private bool bypassEffects;
        private bool bypassListenerEffects;
        private bool bypassReverbZones;
        private bool ignoreListenerPause;
        private bool ignoreListenerVolume;
        private bool spatialize;
        private bool spatializePostEffects;
        private int priority;
        private float pan;
        private float spatialBlend;
        private float minDistance;
        private float maxDistance;
        private float spread;
        private float reverbZoneMix;
        private AudioRolloffMode rolloff;
        private AudioVelocityUpdateMode velocityMode;
        private AnimationCurve distanceCurve;
        private AnimationCurve spatialCurve;
        private AnimationCurve spreadCurve;
        private AnimationCurve reverbCurve;
        /// <summary>
        /// The source this profile paused because its group or bus was paused. Only that source is
        /// resumed later, so a source paused by anyone else stays paused.
        /// </summary>
        private AudioSource pausedVoice;

        /// <summary>
        /// Walks the variations playing on the instrument's transform. It uses the first one that
        /// is playing the guitar group and has a matching AudioInfo, found by reference among the
        /// group's sources. Candidates with missing parts, or with a non-finite or negative nominal
        /// volume, are skipped. Any exception is swallowed and null returned, so callers must treat
        /// null as no profile.
        /// </summary>
        public static GuitarAudioProfile Capture(ScrapMotionScrap instrument)
        {
            if (instrument == null) return null;
            try
            {
                foreach (SoundGroupVariation variation in MasterAudio.GetAllPlayingVariationsOfTransform(instrument.transform))
                {
                    if (variation == null || !variation.IsPlaying ||
                        !string.Equals(variation.SoundGroupName, GuitarSoundGroup, StringComparison.Ordinal)) continue;
                    AudioSource source = variation.VarAudio;
                    MasterAudioGroup group = variation.ParentGroup;
                    if (source == null || group == null) continue;
                    var groupInfo = MasterAudio.GetGroupInfo(GuitarSoundGroup);
                    if (groupInfo == null || groupInfo.Sources == null) continue;
                    MasterAudio.AudioInfo info = null;
                    foreach (var candidate in groupInfo.Sources)
                    {
                        if (candidate != null && candidate.Variation == variation) { info = candidate; break; }
                    }
                    if (info == null) continue;
                    var bus = group.BusForGroup;
                    var profile = new GuitarAudioProfile();
                    profile.group = group;
                    profile.mixer = source.outputAudioMixerGroup;
                    profile.nominalVolume = info.OriginalVolume * info.LastPercentageVolume;
                    if (!Finite(profile.nominalVolume) || profile.nominalVolume < 0f) continue;
                    profile.randomVolume = variation.useRandomVolume;
                    profile.randomVolumeIsAdditive = variation.randomVolumeMode == SoundGroupVariation.RandomVolumeMode.AddToClipVolume;
                    // A non-finite last random value is stored as 0.
                    profile.randomAmount = Finite(info.LastRandomVolume) ? info.LastRandomVolume : 0f;
                    profile.independentlyMuted = source.mute && !group.isMuted && (bus == null || !bus.isMuted);
                    profile.bypassEffects = source.bypassEffects;
                    profile.bypassListenerEffects = source.bypassListenerEffects;
                    profile.bypassReverbZones = source.bypassReverbZones;
                    profile.ignoreListenerPause = source.ignoreListenerPause;
                    profile.ignoreListenerVolume = source.ignoreListenerVolume;
                    profile.spatialize = source.spatialize;
                    profile.spatializePostEffects = source.spatializePostEffects;
                    profile.priority = source.priority;
                    profile.pan = source.panStereo;
                    profile.spatialBlend = source.spatialBlend;
                    profile.minDistance = source.minDistance;
                    profile.maxDistance = source.maxDistance;
                    profile.spread = source.spread;
                    profile.reverbZoneMix = source.reverbZoneMix;
                    profile.rolloff = source.rolloffMode;
                    profile.velocityMode = source.velocityUpdateMode;
                    // Each curve is rebuilt from its keys and wrap modes, so the profile holds its
                    // own curve objects.
                    profile.distanceCurve = CopyCurve(source, AudioSourceCurveType.CustomRolloff);
                    profile.spatialCurve = CopyCurve(source, AudioSourceCurveType.SpatialBlend);
                    profile.spreadCurve = CopyCurve(source, AudioSourceCurveType.Spread);
                    profile.reverbCurve = CopyCurve(source, AudioSourceCurveType.ReverbZoneMix);
                    return profile;
                }
            }
            catch { }
            return null;
        }

        /// <summary>
        /// Returns null without creating anything when parent, clip or the captured group is
        /// missing. Otherwise it adds a child object that keeps local placement and a looping
        /// AudioSource that does not play on awake, then copies the captured settings onto it, with
        /// pitch 1 and Doppler off. The source is not started here. The first Update uses fade 0,
        /// so the source begins at volume 0 until a later Update raises the fade. If setup throws,
        /// the holder is destroyed and the exception rethrown.
        /// </summary>
        public AudioSource CreateSource(Transform parent, AudioClip clip, float volumeMultiplier)
        {
            if (parent == null || clip == null || group == null) return null;
            var holder = new GameObject("MimesisPowerUps_GuitarMusic");
            try
            {
                holder.transform.SetParent(parent, false);
                var source = holder.AddComponent<AudioSource>();
                source.playOnAwake = false;
                source.clip = clip;
                source.loop = true;
                source.outputAudioMixerGroup = mixer;
                source.bypassEffects = bypassEffects;
                source.bypassListenerEffects = bypassListenerEffects;
                source.bypassReverbZones = bypassReverbZones;
                source.ignoreListenerPause = ignoreListenerPause;
                source.ignoreListenerVolume = ignoreListenerVolume;
                source.spatialize = spatialize;
                source.spatializePostEffects = spatializePostEffects;
                source.priority = priority;
                source.panStereo = pan;
                source.spatialBlend = spatialBlend;
                source.minDistance = minDistance;
                source.maxDistance = maxDistance;
                source.spread = spread;
                source.reverbZoneMix = reverbZoneMix;
                source.velocityUpdateMode = velocityMode;
                ApplyCurve(source, AudioSourceCurveType.SpatialBlend, spatialCurve);
                ApplyCurve(source, AudioSourceCurveType.Spread, spreadCurve);
                ApplyCurve(source, AudioSourceCurveType.ReverbZoneMix, reverbCurve);
                ApplyCurve(source, AudioSourceCurveType.CustomRolloff, distanceCurve);
                source.rolloffMode = rolloff;
                source.pitch = 1f;
                source.dopplerLevel = 0f;
                Update(source, volumeMultiplier, 0f);
                return source;
            }
            catch { UnityEngine.Object.Destroy(holder); throw; }
        }

        /// <summary>
        /// Mute combines the variation's own mute with group and bus mute, and a paused group or
        /// bus also mutes. Output goes to the bus mixer channel when the group has a bus, otherwise
        /// to the captured mixer group. A pause pauses a playing source and remembers it, and
        /// unpausing resumes only that remembered source. A profile with no group keeps the source
        /// muted.
        /// </summary>
        public void Update(AudioSource source, float volumeMultiplier, float fade)
        {
            if (source == null) return;
            if (group == null) { source.mute = true; return; }
            GroupBus bus = group.BusForGroup;
            bool busPaused = group.IsPaused || (bus != null && bus.IsPaused);
            source.mute = independentlyMuted || group.isMuted || (bus != null && bus.isMuted) || busPaused;
            source.outputAudioMixerGroup = bus == null ? mixer : bus.mixerChannel;
            source.volume = CalculateVolume(nominalVolume, group.groupMasterVolume,
                MasterAudio.GetBusVolume(group), MasterAudio.MasterVolumeLevel, randomVolume,
                randomVolumeIsAdditive, randomAmount, volumeMultiplier, fade);
            if (busPaused)
            {
                if (source.isPlaying) { source.Pause(); pausedVoice = source; }
            }
            else if (pausedVoice == source)
            {
                source.UnPause();
                pausedVoice = null;
            }
        }

        /// <summary>
        /// Multiplies the nominal, group, bus and master gains, applies the random value by adding
        /// or multiplying, then applies the multiplier and the fade capped at 1, and clamps the
        /// result to 0..1. A non-finite input, a negative nominal, or a gain, multiplier or fade at
        /// or below 0 returns 0, while a non-finite random is simply ignored. Example: nominal 0.8
        /// with gains 1, 0.5 and 1 gives 0.4; adding a random of 0.1 gives 0.5; multiplier 2 and
        /// fade 0.5 then give 0.5.
        /// </summary>
        internal static float CalculateVolume(
            float nominal, float groupGain, float busGain, float masterGain, bool useRandom,
            bool additiveRandom, float random, float multiplier, float fade)
        {
            if (!Finite(nominal) || !Finite(groupGain) || !Finite(busGain) || !Finite(masterGain) ||
                !Finite(multiplier) || !Finite(fade) || nominal < 0f || groupGain <= 0f ||
                busGain <= 0f || masterGain <= 0f || multiplier <= 0f || fade <= 0f) return 0f;
            float volume = nominal * groupGain * busGain * masterGain;
            if (useRandom && Finite(random)) volume = additiveRandom ? volume + random : volume * random;
            volume *= multiplier * Math.Min(1f, fade);
            if (!Finite(volume)) return 0f;
            return Math.Max(0f, Math.Min(1f, volume));
        }

        private static bool Finite(float value) { return !float.IsNaN(value) && !float.IsInfinity(value); }
        /// <summary>
        /// Returns null when the source has no curve of that type. ApplyCurve skips null or empty
        /// curves, so the new source keeps its defaults for those.
        /// </summary>
        private static AnimationCurve CopyCurve(AudioSource source, AudioSourceCurveType type)
        {
            var curve = source.GetCustomCurve(type);
            if (curve == null) return null;
            return new AnimationCurve(curve.keys) { preWrapMode = curve.preWrapMode, postWrapMode = curve.postWrapMode };
        }
        private static void ApplyCurve(AudioSource source, AudioSourceCurveType type, AnimationCurve curve)
        {
            if (curve != null && curve.length > 0) source.SetCustomCurve(type, curve);
        }
    }

    [Serializable]
    public sealed class GuitarMusicSettings
    {
        public bool Enabled = true;

        /// <summary>
        /// As CalculateVolume's multiplier, 1 leaves the volume unchanged and any value at or below
        /// 0 gives silence.
        /// </summary>
        public float VolumeMultiplier = 1f;
    }
}
