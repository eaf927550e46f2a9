// Stand-in for the game's client side (Mimic, Mimic.Actors, Mimic.InputSystem, Mimic.Audio): the client actor
// ProtoActor and its parts, held items, the input manager and the spatial audio components.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using ReluProtocol.Enum;
using UnityEngine;

namespace Mimic
{
    /// <summary>An item object held or carried by a client actor.</summary>
    public class InventoryItem
    {
        public int ItemMasterID;
        public long ItemID;
        public Transform Transform { get; set; }
        public InventoryItem(int masterId, long itemId, Transform transform) { ItemMasterID = masterId; ItemID = itemId; Transform = transform; }
    }
}

namespace Mimic.Actors
{
    /// <summary>Why an actor may not be targeted (flags).</summary>
    [Flags]
    public enum UntargetReason
    {
        UTR_NONE = 0,
        UTR_INVALID = 1,
        UTR_PASSIVE_CONTROL = 8,
    }

    /// <summary>The actor values the server last synced to this client.</summary>
    public class NetSyncActorData
    {
        public long stamina, maxStamina;
    }

    /// <summary>The client-side actor (player, monster...) shown in the scene.</summary>
    public class ProtoActor : MonoBehaviour
    {
        public int ActorID;
        public int monsterMasterID;
        public ulong steamID;
        public string nickName = "";
        public NetSyncActorData netSyncActorData;
        public bool dead;
        public bool IsHost;
        public ActorType ActorType;
        public bool IsAvatar;
        public Transform FpvCameraRoot;
        public bool MoveInputBlocked, JumpInputBlocked;
        private Inventory inventory;
        private EffectPlayer effectPlayer;
        private FakeJumper fakeJumper;
        private Mimic.InventoryItem handheldItem;
        public readonly List<string> AnimEventSounds = new List<string>();
        public readonly List<string> PacketSounds = new List<string>();
        public readonly List<string> EmoteEventSounds = new List<string>();
        public bool HummingSoundPlaying;
        public bool Destroyed;

        public ProtoActor()
        {
            inventory = new Inventory(this, 5);
            effectPlayer = new EffectPlayer(this);
            fakeJumper = new FakeJumper(this);
        }

        public bool AmIAvatar() { return IsAvatar; }
        public void SetHandheldItem(Mimic.InventoryItem item) { handheldItem = item; }
        public void ResizeInventory(int slotSize) { inventory = new Inventory(this, slotSize); }
        // The game's own callers of the private parts: the HUD, the jump input and the sound effects.
        public List<int> GetVisibleSlots() { return inventory.GetVisibleSlotIndices(); }
        public bool JumpByInput() { return fakeJumper.TryStartJumpByInput(); }
        public void PlayLoopingSound(long soundId, int channel) { effectPlayer.PlaySoundLooping(soundId, channel); }
        public int LoopingSoundCount { get { return effectPlayer.Count; } }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public bool IsMoveInputBlocked() { return MoveInputBlocked; }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public bool IsJumpInputBlocked() { return JumpInputBlocked; }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void DestroyActor() { Destroyed = true; if (gameObject != null) UnityEngine.Object.Destroy(gameObject); }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void ForceDestroyForResync() { DestroyActor(); }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private void OnDestroy() { Destroyed = true; }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void RegisterAnimEventSfx(string sfx) { AnimEventSounds.Add(sfx); }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void RegisterAnimEventSound(string sound) { AnimEventSounds.Add(sound); }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void RegisterPacketSound(string sound) { PacketSounds.Add(sound); }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void RegisterEmoteEventSfx(string sfx) { EmoteEventSounds.Add(sfx); }

        public void ClearAnimEventSounds() { AnimEventSounds.Clear(); }
        public void ClearPacketSounds() { PacketSounds.Clear(); }
        public void ClearEmoteEventSounds() { EmoteEventSounds.Clear(); }
        public void StopHummingSound() { HummingSoundPlaying = false; }

        /// <summary>The actor's inventory as its client shows it.</summary>
        private class Inventory
        {
            private readonly ProtoActor owner;
            private int slotSize;
            private List<Mimic.InventoryItem> slotItems = new List<Mimic.InventoryItem>();

            public Inventory(ProtoActor owner, int slotSize)
            {
                this.owner = owner; this.slotSize = slotSize;
                for (int i = 0; i < slotSize; i++) slotItems.Add(null);
            }

            /// <summary>The slots shown on the HUD: every slot index below slotSize, except 6.</summary>
            [MethodImpl(MethodImplOptions.NoInlining)]
            public List<int> GetVisibleSlotIndices()
            {
                var result = new List<int>();
                for (int i = 0; i < slotSize; i++) if (i != 6) result.Add(i);
                return result;
            }
        }

        /// <summary>The local jump that is predicted before the server confirms it.</summary>
        private class FakeJumper
        {
            private readonly ProtoActor owner;
            public FakeJumper(ProtoActor owner) { this.owner = owner; }

            /// <summary>Starts a jump unless the actor is dead or its jump input is blocked.</summary>
            [MethodImpl(MethodImplOptions.NoInlining)]
            public bool TryStartJumpByInput() { return !owner.dead && !owner.IsJumpInputBlocked(); }
        }

        /// <summary>Plays the actor's sound effects; loops are kept by id until cleared.</summary>
        private class EffectPlayer
        {
            private readonly ProtoActor owner;
            private readonly Dictionary<long, int> loopingSounds = new Dictionary<long, int>();
            public EffectPlayer(ProtoActor owner) { this.owner = owner; }

            [MethodImpl(MethodImplOptions.NoInlining)]
            public void PlaySoundLooping(long soundId, int channel) { loopingSounds[soundId] = channel; }

            public void ClearLoopingSoundEffect() { loopingSounds.Clear(); }
            public int Count { get { return loopingSounds.Count; } }
        }
    }
}

namespace Mimic.InputSystem
{
    /// <summary>The game's input front: whether it captures the cursor, buttons by name and the analog values.</summary>
    public class InputManager
    {
        private bool capturing;
        private readonly HashSet<string> held = new HashSet<string>(), pressed = new HashSet<string>(), released = new HashSet<string>();
        private Vector2 mouse, leftStick, rightStick;

        public Vector2 mouseMovement { [MethodImpl(MethodImplOptions.NoInlining)] get { return mouse; } }
        public Vector2 gamepadLeftStick { [MethodImpl(MethodImplOptions.NoInlining)] get { return leftStick; } }
        public Vector2 gamepadRightStick { [MethodImpl(MethodImplOptions.NoInlining)] get { return rightStick; } }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void SetCapturing(bool capture)
        {
            capturing = capture;
            Cursor.lockState = capture ? CursorLockMode.Locked : CursorLockMode.None;
            Cursor.visible = !capture;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public bool IsCapturing() { return capturing; }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public bool isPressed(string action) { return held.Contains(action); }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public bool wasPressedThisFrame(string action) { return pressed.Contains(action); }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public bool wasRelesedThisFrame(string action) { return released.Contains(action); }

        /// <summary>Sets a button's state for the coming frame (held, went down, went up).</summary>
        public void SetButton(string action, bool down)
        {
            if (down) { if (held.Add(action)) pressed.Add(action); }
            else if (held.Remove(action)) released.Add(action);
        }

        public void SetAnalog(Vector2 mouseDelta, Vector2 left, Vector2 right) { mouse = mouseDelta; leftStick = left; rightStick = right; }

        /// <summary>Ends a frame: the went-down/went-up edges and the mouse delta are cleared.</summary>
        public void EndFrame() { pressed.Clear(); released.Clear(); mouse = Vector2.zero; }
    }
}

namespace Mimic.Audio
{
    /// <summary>Fades a sound with the height difference to the listener.</summary>
    public class SpatialAudioYAxisRolloffFilter : MonoBehaviour
    {
        public Transform Listener;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public bool TryGetListenerPosition(out Vector3 position)
        {
            position = Listener != null ? Listener.position : Vector3.zero;
            return Listener != null;
        }
    }

    /// <summary>The same filter for voice chat.</summary>
    public class VoiceSpatialAudioYAxisRolloffFilter : MonoBehaviour
    {
        public Transform Listener;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public bool TryGetListenerPosition(out Vector3 position)
        {
            position = Listener != null ? Listener.position : Vector3.zero;
            return Listener != null;
        }
    }

    /// <summary>Ambient sounds around the local player, indoor or outdoor preset.</summary>
    public class Ambient3DSoundPlayer : MonoBehaviour
    {
        public bool Indoor;
        public string Preset = "";
        public int Starts;
        private bool _isRunning;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public Vector3 GetReferencePosition() { return transform.position; }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public bool IsCurrentlyIndoor() { return Indoor; }

        public void RefreshPreset() { Preset = IsCurrentlyIndoor() ? "Indoor" : "Outdoor"; }

        public void StartAmbientSounds() { _isRunning = true; Starts++; }

        public void StopAmbientSounds() { _isRunning = false; }
    }
}
