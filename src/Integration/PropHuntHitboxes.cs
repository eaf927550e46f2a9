/*
 * Replaces a player's hit check and hit collision radius with a box of a given prop size, and puts
 * the original values back on Dispose. The constructor captures the player, its room and both
 * original values, builds the box and applies it. Resize and Refresh apply it again only while the
 * player is live, in its original room, in the Normal life cycle and not wasted. Liveness is read
 * through reflection on private _disposed flags of the actor and the room.
 */
namespace MimesisPowerUps.Integration
{
    using System;
    using System.Globalization;
    using System.Reflection;
    using System.Threading;
    using UnityEngine;

    // La forme d'objet remplace les deux vérifications natives : HitCheck et HitCollisionRadius.
    internal sealed class PropHuntHitboxes : IDisposable
    {
        internal const float MinimumSize = 0.06f;
        internal const float MaximumSize = 4f;
        /// <summary>
        /// Null if the field cannot be found; Disposed then treats every player as disposed.
        /// </summary>
        private static readonly FieldInfo actorDisposed = typeof(VActor).GetField("_disposed", BindingFlags.Instance | BindingFlags.NonPublic);
        private static readonly FieldInfo roomDisposed = typeof(IVroom).GetField("_disposed", BindingFlags.Instance | BindingFlags.NonPublic);
        /// <summary>
        /// Shared counter, incremented atomically, giving every instance a distinct key.
        /// </summary>
        private static long nextKey;
        private readonly VPlayer player;
        /// <summary>
        /// Captured at construction; the player counts as owned only while it stays in this room.
        /// </summary>
        private readonly IVroom room;
        private readonly IHitCheck original;
        private readonly float originalRadius;
        private readonly string key;
        private CubeHitCheck shape;
        private float radius;
        private bool retired;

        internal Vector3 Size { get; private set; }

        internal PropHuntHitboxes(VPlayer value, Vector3 fullSize)
        {
            if (value == null) throw new ArgumentNullException("value");
            if (!ValidSize(fullSize)) throw new ArgumentOutOfRangeException("fullSize");
            this.player = value;
            this.room = value.VRoom;
            // The player must be live, in the Normal life cycle, not wasted and already have a hit
            // check, or construction throws.
            if (!OwnsLiveObject() || value.LifeCycle != VCreatureLifeCycle.Normal || value.Wasted || value.HitCheck == null)
            {
                throw new InvalidOperationException("Le joueur ne peut plus prendre la forme d'un objet.");
            }
            this.original = value.HitCheck;
            this.originalRadius = value.HitCollisionRadius;
            if (!Finite(this.originalRadius) || this.originalRadius < 0f) throw new InvalidOperationException("Invalid native hit radius.");
            // Example: the third instance created gets a key ending in ".3".
            this.key = "MimesisPowerUps.PropHunt." + Interlocked.Increment(ref nextKey).ToString(CultureInfo.InvariantCulture);
            this.SetShape(fullSize);
            // If applying fails, Dispose restores the original values before the exception is
            // rethrown.
            try { this.Apply(); } catch { this.Dispose(); throw; }
        }

        internal bool Resize(Vector3 fullSize)
        {
            if (!ValidSize(fullSize)) throw new ArgumentOutOfRangeException("fullSize");
            if (!this.CanApply()) return false;
            // The shape is rebuilt only when a component differs; the same size reapplies the
            // existing box.
            if (this.Size.x != fullSize.x || this.Size.y != fullSize.y || this.Size.z != fullSize.z) this.SetShape(fullSize);
            this.Apply();
            return true;
        }

        internal bool Refresh()
        {
            if (!this.CanApply()) return false;
            this.Apply();
            return true;
        }

        private void SetShape(Vector3 fullSize)
        {
            this.Size = fullSize;
            var half = new Vector3(fullSize.x * 0.5f, fullSize.y * 0.5f, fullSize.z * 0.5f);
            // The offset (0, half.y, 0) raises the box by half its height, which matches the
            // radius below measured to a top corner.
            this.shape = new CubeHitCheck(new Vector3(0f, half.y, 0f), half, new Rotator(0f, 0f, 0f), this.key);
            // Distance from the origin to a top corner, the farthest point of the box. Example:
            // size (1, 2, 1) gives sqrt(0.25 + 4 + 0.25) ≈ 2.12.
            this.radius = (float)Math.Sqrt((double)half.x * half.x + (double)fullSize.y * fullSize.y + (double)half.z * half.z);
        }

        private bool CanApply()
        {
            return !this.retired && this.OwnsLiveObject() && this.player.LifeCycle == VCreatureLifeCycle.Normal && !this.player.Wasted;
        }

        private bool OwnsLiveObject()
        {
            return IsLivePlayer(this.player) && object.ReferenceEquals(this.player.VRoom, this.room);
        }

        internal static bool IsLivePlayer(VPlayer value)
        {
            return value != null && value.VRoom != null && !Disposed(actorDisposed, value) && !Disposed(roomDisposed, value.VRoom);
        }

        private static bool Disposed(FieldInfo field, object value)
        {
            // A missing field or a value that is not an AtomicFlag counts as disposed.
            if (field == null) return true;
            var flag = field.GetValue(value) as AtomicFlag;
            return flag == null || flag.IsOn;
        }

        private void Apply()
        {
            // Each setter is called only when the current value differs from the box's.
            if (!ReferenceEquals(this.player.HitCheck, this.shape)) this.player.SetCurrentHitCheck(this.shape);
            if (this.player.HitCollisionRadius != this.radius) this.player.SetCurrentHitCollisionRadius(this.radius);
        }

        public void Dispose()
        {
            // Setting retired first makes Dispose run once and makes later Resize and Refresh
            // return false.
            if (this.retired) return;
            this.retired = true;
            // If the player was disposed or changed room, nothing is written back.
            if (!this.OwnsLiveObject()) return;
            // The radius is restored even if restoring the hit check throws.
            try { this.player.SetCurrentHitCheck(this.original); }
            finally { this.player.SetCurrentHitCollisionRadius(this.originalRadius); }
        }

        /// <summary>
        /// Each component must be finite and lie within [0.06, 4].
        /// </summary>
        internal static bool ValidSize(Vector3 size)
        {
            return Finite(size.x) && Finite(size.y) && Finite(size.z)
                && size.x >= MinimumSize && size.y >= MinimumSize && size.z >= MinimumSize
                && size.x <= MaximumSize && size.y <= MaximumSize && size.z <= MaximumSize;
        }

        private static bool Finite(float value) { return !float.IsNaN(value) && !float.IsInfinity(value); }
    }
}
