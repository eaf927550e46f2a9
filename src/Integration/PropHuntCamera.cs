/*
 * Moves the main camera back from the local player's prop for each render and then puts it back.
 * The client calls Prepare every LateUpdate with the local actor and the prop's full size. Prepare
 * stores them and hooks, once, both the built-in pipeline callbacks and the scriptable pipeline
 * callbacks, so either rendering path reaches Begin and End. Begin picks a pivot above the actor
 * and a distance at which all eight corners of the prop box are in view, and sphere-casts so
 * neither point goes into walls. End and RestoreFrame undo that move only while the camera still
 * sits where Begin put it.
 */
namespace MimesisPowerUps.Integration
{
    using System;
    using Mimic.Actors;
    using UnityEngine;
    using UnityEngine.Rendering;

    /// <summary>
    /// Holds the render-event subscriptions it adds; Clear or Dispose removes them, and until then
    /// the static events keep this instance reachable.
    /// </summary>
    internal sealed class PropHuntCamera : IDisposable
    {
        private ProtoActor actor;
        private GameMainBase scene;
        private Camera output;
        /// <summary>
        /// The camera currently moved by Begin, or null; before and applied hold its original and
        /// framed positions so RestoreFrame can undo exactly that move.
        /// </summary>
        private Camera borrowed;
        private Vector3 size;
        private Vector3 before;
        private Vector3 applied;
        private bool subscribed, disposed;
        /// <summary>
        /// Counts unmatched Begin calls on the borrowed camera; the position is restored only when
        /// End brings it to zero.
        /// </summary>
        private int depth;

        internal bool Prepare(ProtoActor target, Vector3 dimensions)
        {
            // Any move left over from the previous frame is undone first, so a failed check below
            // never leaves the camera displaced.
            this.RestoreFrame();
            var camera = Camera.main;
            if (this.disposed || !Application.isFocused || !ValidActor(target)
                || !PropHuntVisualCatalog.ValidSize(dimensions) || camera == null
                || !camera.enabled || !camera.gameObject.activeInHierarchy || Hub.Main == null)
            {
                // Clear also unhooks the render callbacks, so no framing happens until a later
                // Prepare succeeds.
                this.Clear();
                return false;
            }

            this.actor = target;
            this.size = dimensions;
            this.scene = Hub.Main;
            this.output = camera;
            // The flag keeps the per-frame Prepare calls from adding the handlers more than once.
            if (!this.subscribed)
            {
                Camera.onPreCull += this.BeforeBuiltin;
                Camera.onPostRender += this.AfterBuiltin;
                RenderPipelineManager.beginCameraRendering += this.BeforeSrp;
                RenderPipelineManager.endCameraRendering += this.AfterSrp;
                this.subscribed = true;
            }
            return true;
        }

        private static bool ValidActor(ProtoActor value)
        {
            return value != null && !value.dead && value.ActorType == ReluProtocol.Enum.ActorType.Player && value.AmIAvatar();
        }

        /// <summary>
        /// Rechecked at every render because the camera, scene or actor can change between Prepare
        /// and the callback; the camera must still be the one Prepare saw and still be Camera.main.
        /// </summary>
        private bool CanRender(Camera value)
        {
            return !this.disposed && Application.isFocused && value != null && value == this.output && value == Camera.main
                && value.enabled && value.gameObject.activeInHierarchy && this.scene != null && this.scene == Hub.Main && ValidActor(this.actor);
        }

        private void BeforeBuiltin(Camera value)
        {
            // An exception inside a render callback tears the framing down instead of propagating
            // into rendering.
            try { this.Begin(value); }
            catch { this.ClearSafely(); }
        }

        private void AfterBuiltin(Camera value)
        {
            try { this.End(value); }
            catch { this.ClearSafely(); }
        }

        private void BeforeSrp(ScriptableRenderContext context, Camera value) { this.BeforeBuiltin(value); }

        private void AfterSrp(ScriptableRenderContext context, Camera value) { this.AfterBuiltin(value); }

        private void ClearSafely()
        {
            try { this.Clear(); }
            catch { }
        }

        private void Begin(Camera value)
        {
            // Cameras other than the one from Prepare are ignored without touching the current
            // borrow.
            if (value != this.output) return;
            if (!this.CanRender(value)) { this.RestoreFrame(); return; }
            // A second Begin for the camera already moved only deepens the count, so the matching
            // End calls restore once.
            if (this.borrowed == value) { this.depth++; return; }
            this.RestoreFrame();
            try
            {
                var focus = this.actor.transform.position;
                var look = value.transform.rotation;
                if (!Finite(focus) || !Finite(look.eulerAngles)) return;

                var near = value.nearClipPlane;
                var radius = CastRadius(value.fieldOfView, value.aspect, near);
                // Example: fov 60, aspect 1.78 and near 0.3 give a cast radius near 0.49 (see
                // CastRadius), so the pivot rises at least 0.55 above the actor's origin.
                var minFocus = Mathf.Max(0.3f, radius + 0.06f);
                var safeFocus = focus + Vector3.up * minFocus;
                // The pivot is then pushed up toward half the prop height when that is higher,
                // with a sphere cast so a low ceiling stops it short.
                safeFocus = this.SafePosition(safeFocus,
                    focus + Vector3.up * Mathf.Max(minFocus, this.size.y * 0.5f), radius);

                // The pivot height passed is how far safeFocus actually ended above the actor, so
                // the box corners are measured from the point the camera orbits.
                var distance = FramingDistance(this.size, safeFocus.y - focus.y, this.actor.transform.eulerAngles.y,
                    look, value.fieldOfView, value.aspect, near);
                // look * Vector3.back points opposite the camera's facing, so the camera keeps its
                // rotation and only slides back along its own view axis.
                var desired = safeFocus + look * Vector3.back * distance;
                var clear = this.SafePosition(safeFocus, desired, radius);
                // A non-finite result leaves the camera where it is, with nothing borrowed.
                if (!Finite(clear)) return;

                this.before = value.transform.position;
                this.applied = clear;
                this.borrowed = value;
                this.depth = 1;
                value.transform.position = clear;
            }
            catch { this.RestoreFrame(); }
        }

        private void End(Camera value)
        {
            if (this.borrowed == null || value != this.borrowed) return;
            // End for the outermost Begin restores; extra End calls do nothing more once depth is
            // at or below zero.
            if (--this.depth <= 0) this.RestoreFrame();
        }

        private Vector3 SafePosition(Vector3 focus, Vector3 desired, float radius)
        {
            var delta = desired - focus;
            var distance = delta.magnitude;
            // A near-zero move returns focus without casting.
            if (!Finite(distance) || distance < 0.001f) return focus;
            var direction = delta / distance;
            foreach (var hit in Physics.SphereCastAll(focus, radius, direction, distance, WallMask(),
                QueryTriggerInteraction.Ignore))
            {
                // Hits on the actor's own colliders, and hits at or beyond the full length, do not
                // shorten the move.
                if (hit.collider == null || hit.collider.transform.IsChildOf(this.actor.transform)
                    || !Finite(hit.distance) || hit.distance < 0f || hit.distance >= delta.magnitude)
                {
                    continue;
                }

                // Stops 0.05 short of the nearest hit; a hit at 0.03 clamps to zero and returns
                // the focus itself.
                distance = Mathf.Min(distance, Mathf.Max(0f, hit.distance - 0.05f));
            }
            return focus + direction * distance;
        }

        private static int WallMask()
        {
            try
            {
                // Reads the game's wall mask by member name through GameAdapter; an exception or a
                // non-int value falls through to the default.
                var value = Hub.s == null ? null : GameAdapter.Read(Hub.s, "AllWallsLayerMask");
                if (value is int) return (int)value;
            }
            catch { }
            // Default: every layer except layer 2, Unity's built-in Ignore Raycast layer.
            return ~(1 << 2);
        }

        /// <summary>
        /// Returns how far behind the pivot the camera must sit so every corner of the prop box
        /// lies inside a narrowed view and beyond the near plane.
        /// </summary>
        internal static float FramingDistance(Vector3 dimensions, float pivotHeight, float propYaw, Quaternion look,
            float fov, float aspect, float near)
        {
            // An invalid size or any non-finite input yields a fixed 2.
            if (!PropHuntVisualCatalog.ValidSize(dimensions) || !Finite(pivotHeight) || !Finite(propYaw)
                || !Finite(fov) || !Finite(aspect) || !Finite(near) || !Finite(look.eulerAngles)) return 2f;
            // The 0.82 factor narrows the usable field so corners keep a margin from the screen
            // edges.
            var vertical = Mathf.Tan(Mathf.Clamp(fov, 15f, 140f) * Mathf.Deg2Rad * 0.5f) * 0.82f;
            var horizontal = vertical * Mathf.Clamp(aspect, 0.4f, 4f);
            var inverseLook = Quaternion.Inverse(look);
            var objectRotation = Quaternion.Euler(0f, propYaw, 0f);
            var required = 1.15f;
            for (var i = 0; i < 8; i++)
            {
                // Bits 0, 1 and 2 of i pick each corner; the box bottom lies pivotHeight below the
                // pivot and its top dimensions.y - pivotHeight above.
                var corner = new Vector3((i & 1) == 0 ? -dimensions.x * 0.5f : dimensions.x * 0.5f,
                    (i & 2) == 0 ? -pivotHeight : dimensions.y - pivotHeight,
                    (i & 4) == 0 ? -dimensions.z * 0.5f : dimensions.z * 0.5f);
                // Rotating by the prop's yaw and then by the inverse view rotation puts the corner
                // in camera space, with z along the view.
                corner = inverseLook * (objectRotation * corner);
                // A corner at offset x and depth z fits when abs(x) <= horizontal * (d + z), so d
                // >= abs(x) / horizontal - z. Example: a unit cube, pivot 0.5, straight view, fov
                // 60 and aspect 1 give vertical 0.473; corner (0.5, 0.5, -0.5) needs 1.556,
                // returned as 1.706.
                required = Mathf.Max(required, Mathf.Max(Mathf.Abs(corner.x) / horizontal - corner.z,
                    Mathf.Abs(corner.y) / vertical - corner.z));
                // Also keeps each corner at least the near clip distance in front of the camera.
                required = Mathf.Max(required, Mathf.Max(0.01f, near) - corner.z);
            }
            return Mathf.Clamp(required + 0.15f, 1.3f, 20f);
        }

        /// <summary>
        /// Radius of a sphere around the eye that contains the near-plane rectangle, plus 0.03, so
        /// the sphere casts keep the near plane out of walls.
        /// </summary>
        internal static float CastRadius(float fov, float aspect, float near)
        {
            if (!Finite(fov) || !Finite(aspect) || !Finite(near)) return 0.15f;
            var vertical = Mathf.Tan(Mathf.Clamp(fov, 15f, 140f) * Mathf.Deg2Rad * 0.5f);
            var horizontal = vertical * Mathf.Clamp(aspect, 0.4f, 4f);
            // Distance from the eye to a near-plane corner per unit of near distance. Example: fov
            // 60 and aspect 1.78 give sqrt(1 + 0.333 + 1.053) = 1.545; with near 0.3 the radius is
            // 0.49.
            var diagonal = Mathf.Sqrt(1f + vertical * vertical + horizontal * horizontal);
            return Mathf.Clamp(Mathf.Max(0.01f, near) * diagonal + 0.03f, 0.12f, 1.5f);
        }

        private void RestoreFrame()
        {
            // Clearing borrowed and depth first makes a repeated call do nothing.
            var camera = this.borrowed;
            this.borrowed = null;
            this.depth = 0;
            // The position is put back only if the camera is still within 0.001 of where Begin
            // placed it, so a move made by other code in between is kept.
            if (camera != null && Finite(this.before) && (camera.transform.position - this.applied).sqrMagnitude < 0.000001f)
            {
                camera.transform.position = this.before;
            }
        }

        internal void Clear()
        {
            // The finally block unhooks and drops the targets even if restoring throws.
            try { this.RestoreFrame(); }
            finally
            {
                if (this.subscribed)
                {
                    Camera.onPreCull -= this.BeforeBuiltin;
                    Camera.onPostRender -= this.AfterBuiltin;
                    RenderPipelineManager.beginCameraRendering -= this.BeforeSrp;
                    RenderPipelineManager.endCameraRendering -= this.AfterSrp;
                    this.subscribed = false;
                }
                this.actor = null;
                this.scene = null;
                this.output = null;
            }
        }

        private static bool Finite(float value) { return !float.IsNaN(value) && !float.IsInfinity(value); }

        private static bool Finite(Vector3 value) { return Finite(value.x) && Finite(value.y) && Finite(value.z); }

        public void Dispose()
        {
            if (this.disposed) return;
            this.Clear();
            this.disposed = true;
        }
    }
}
