// Stand-in for the libraries the game ships: MasterAudio (DarkTonic.MasterAudio), DunGen's room culling, Dissonance
// voice chat, the A* pathfinding navmesh (Pathfinding) and the server's space/sight layer (ReluVol).
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;
using UnityEngine.Audio;

namespace DarkTonic.MasterAudio
{
    /// <summary>A mixing bus several sound groups play through.</summary>
    public class GroupBus
    {
        public string busName = "";
        public float volume = 1f;
        public bool isMuted;
        public bool IsPaused;
        public AudioMixerGroup mixerChannel;
    }

    /// <summary>A named sound group; its variations are its children.</summary>
    public class MasterAudioGroup : MonoBehaviour
    {
        public float groupMasterVolume = 1f;
        public bool isMuted;
        public bool IsPaused;
        public GroupBus BusForGroup;
        public readonly List<SoundGroupVariation> Variations = new List<SoundGroupVariation>();
    }

    /// <summary>One playable clip of a group, with its own AudioSource.</summary>
    public class SoundGroupVariation : MonoBehaviour
    {
        public enum RandomVolumeMode { AddToClipVolume, IgnoreClipVolume }

        public bool useRandomVolume;
        public RandomVolumeMode randomVolumeMode;
        public float randomVolumeMin, randomVolumeMax;
        public AudioSource VarAudio;
        public MasterAudioGroup ParentGroup;
        public Transform FollowedTransform;
        public bool IsPlaying { get; internal set; }
        public string SoundGroupName { get { return ParentGroup == null ? "" : ParentGroup.name; } }
    }

    /// <summary>The audio manager: groups by name, buses, the listener and what is playing.</summary>
    public class MasterAudio : MonoBehaviour
    {
        public class AudioInfo
        {
            public SoundGroupVariation Variation;
            public AudioSource Source;
            public float OriginalVolume = 1f;
            public float LastPercentageVolume = 1f;
            public float LastRandomVolume;
        }

        public class AudioGroupInfo
        {
            public MasterAudioGroup Group;
            public List<AudioInfo> Sources = new List<AudioInfo>();
        }

        private static readonly Dictionary<string, AudioGroupInfo> groups = new Dictionary<string, AudioGroupInfo>();
        public static float MasterVolumeLevel = 1f;
        public static Transform ListenerTrans { get; private set; }

        /// <summary>Creates a group with one variation per volume given (a game object each, under the group's).</summary>
        public static MasterAudioGroup CreateGroup(string name, GroupBus bus, params float[] variationVolumes)
        {
            var group = new GameObject(name).AddComponent<MasterAudioGroup>();
            group.BusForGroup = bus;
            var info = new AudioGroupInfo { Group = group };
            for (int i = 0; i < variationVolumes.Length; i++)
            {
                var holder = new GameObject(name + "_" + (i + 1));
                holder.transform.SetParent(group.transform, false);
                var variation = holder.AddComponent<SoundGroupVariation>();
                variation.ParentGroup = group;
                variation.VarAudio = holder.AddComponent<AudioSource>();
                variation.VarAudio.volume = variationVolumes[i];
                group.Variations.Add(variation);
                info.Sources.Add(new AudioInfo { Variation = variation, Source = variation.VarAudio, OriginalVolume = variationVolumes[i] });
            }
            groups[name] = info;
            return group;
        }

        public static AudioGroupInfo GetGroupInfo(string soundGroupName)
        {
            AudioGroupInfo info;
            return soundGroupName != null && groups.TryGetValue(soundGroupName, out info) ? info : null;
        }

        /// <summary>Plays the group's first free variation following the transform; null when the group is unknown or busy.</summary>
        public static SoundGroupVariation PlaySound3DFollowTransform(string soundGroupName, Transform sourceTrans, float volumePercentage = 1f)
        {
            var info = GetGroupInfo(soundGroupName);
            if (info == null || sourceTrans == null) return null;
            foreach (var audio in info.Sources)
            {
                var variation = audio.Variation;
                if (variation == null || variation.IsPlaying) continue;
                audio.LastPercentageVolume = volumePercentage;
                variation.FollowedTransform = sourceTrans;
                variation.IsPlaying = true;
                if (variation.VarAudio != null) variation.VarAudio.Play();
                return variation;
            }
            return null;
        }

        /// <summary>Stops the group's variations that follow the transform.</summary>
        public static void StopSoundGroupOfTransform(Transform sourceTrans, string soundGroupName)
        {
            var info = GetGroupInfo(soundGroupName);
            if (info == null) return;
            foreach (var audio in info.Sources)
            {
                var variation = audio.Variation;
                if (variation == null || !variation.IsPlaying || variation.FollowedTransform != sourceTrans) continue;
                variation.IsPlaying = false;
                variation.FollowedTransform = null;
                if (variation.VarAudio != null) variation.VarAudio.Stop();
            }
        }

        public static List<SoundGroupVariation> GetAllPlayingVariationsOfTransform(Transform sourceTrans)
        {
            var result = new List<SoundGroupVariation>();
            foreach (var info in groups.Values)
                foreach (var audio in info.Sources)
                    if (audio.Variation != null && audio.Variation.IsPlaying && audio.Variation.FollowedTransform == sourceTrans) result.Add(audio.Variation);
            return result;
        }

        public static float GetBusVolume(MasterAudioGroup group)
        {
            return group == null || group.BusForGroup == null ? 1f : group.BusForGroup.volume;
        }

        public static void AudioListenerChanged(AudioListener listener)
        {
            ListenerTrans = listener == null ? null : listener.transform;
        }
    }
}

namespace DunGen
{
    /// <summary>Shows only the rooms next to the target's room.</summary>
    public class AdjacentRoomCulling : MonoBehaviour
    {
        public Transform TargetOverride;
        public Transform LastTarget;
        public int Refreshes;

        private void LateUpdate()
        {
            LastTarget = TargetOverride != null ? TargetOverride : transform;
            Refreshes++;
        }
    }
}

namespace Dissonance
{
    // The mod imports this namespace but calls nothing in it; this keeps the namespace present.
    internal static class NamespaceMarker { }
}

namespace Pathfinding
{
    public class GraphNode
    {
        public bool Walkable = true;
    }

    /// <summary>A triangle of a navmesh.</summary>
    public class TriangleMeshNode : GraphNode
    {
        private readonly Vector3[] vertices;
        public TriangleMeshNode(Vector3 a, Vector3 b, Vector3 c) { vertices = new[] { a, b, c }; }
        public Vector3 GetVertex(int index) { return vertices[index]; }
    }

    /// <summary>A navmesh graph: a list of triangle nodes.</summary>
    public abstract class NavmeshBase
    {
        private readonly List<TriangleMeshNode> nodes = new List<TriangleMeshNode>();

        public TriangleMeshNode AddTriangle(Vector3 a, Vector3 b, Vector3 c, bool walkable = true)
        {
            var node = new TriangleMeshNode(a, b, c) { Walkable = walkable };
            nodes.Add(node);
            return node;
        }

        /// <summary>Calls action for each node until it answers false.</summary>
        public void GetNodes(Func<GraphNode, bool> action)
        {
            foreach (var node in nodes.ToArray()) if (!action(node)) return;
        }
    }

    public class RecastGraph : NavmeshBase { }
}

namespace ReluVol
{
    /// <summary>Anything placed in a room's space (for sight queries).</summary>
    public interface ISpaceActor { }
}

namespace ReluVol.Actors
{
    // The mod imports this namespace but calls nothing in it; this keeps the namespace present.
    internal static class NamespaceMarker { }
}

namespace ReluVol.Buffs
{
    // The mod imports this namespace but calls nothing in it; this keeps the namespace present.
    internal static class NamespaceMarker { }
}
