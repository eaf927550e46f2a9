/*
 * Shows each living prop player's chosen prop model on their actor and hides that actor's own
 * renderers, for the Prop Hunt round reported by the state delegate. Update checks the round and
 * player list, keeps one Entry per prop player keyed by id, and sends a change request when the
 * local prop presses R. LateUpdate then places and scales each model and drives the camera helper
 * for the local prop. Each Entry remembers which renderers it forced off and their earlier state,
 * so clearing an entry, a scene change, a new round or an exception puts them back. Ended rounds
 * are remembered so a stale view of them does not restart the display.
 */
namespace MimesisPowerUps.Integration
{
    using System;
    using System.Collections.Generic;
    using System.Globalization;
    using Mimic.Actors;
    using MimesisPowerUps.UI;
    using ReluProtocol.Enum;
    using UnityEngine;

    public sealed class PropHuntClient : IDisposable
    {
        private sealed class Entry : IDisposable
        {
            /// <summary>
            /// Maps each renderer this entry forced off to the forceRenderingOff value it gets back
            /// on restore.
            /// </summary>
            internal readonly Dictionary<Renderer, bool> Hidden = new Dictionary<Renderer, bool>();
            internal SurvivalPlayerView Assignment;
            internal ulong SteamId;
            internal ProtoActor Actor;
            internal PropHuntVisual Visual;

            /// <summary>
            /// Assignment and SteamId survive this call, so the next Present can rebuild the model
            /// from them.
            /// </summary>
            internal void Restore()
            {
                // Iterates a copy because Restore(renderer) removes from Hidden.
                foreach (var renderer in new List<Renderer>(this.Hidden.Keys)) Restore(renderer);
                if (this.Visual != null) this.Visual.Dispose();
                this.Visual = null;
                this.Actor = null;
            }

            internal void Restore(Renderer renderer)
            {
                bool wasForcedOff;
                if (!this.Hidden.TryGetValue(renderer, out wasForcedOff)) return;
                // Writes the saved value back only while the renderer is still forced off; if
                // other code already turned it on, that is left alone.
                if (renderer != null && renderer.forceRenderingOff) renderer.forceRenderingOff = wasForcedOff;
                this.Hidden.Remove(renderer);
            }

            public void Dispose() { this.Restore(); }
        }

        private readonly Func<SurvivalView> read;
        private readonly Action requestChange;
        private readonly Action<string> log;
        /// <summary>
        /// Keyed by the player id string, one entry per living prop in the current round.
        /// </summary>
        private readonly Dictionary<string, Entry> entries = new Dictionary<string, Entry>(StringComparer.Ordinal);
        /// <summary>
        /// Round ids that finished or were replaced; a view naming one of them is treated as
        /// stopped.
        /// </summary>
        private readonly HashSet<string> retiredRounds = new HashSet<string>(StringComparer.Ordinal);
        private readonly PropHuntCamera camera = new PropHuntCamera();
        private GameMainBase scene;
        /// <summary>
        /// localPropId stays empty unless the local player is a prop; round is the id being
        /// displayed.
        /// </summary>
        private string localPropId = "", round = "";
        private bool disposed;
        /// <summary>
        /// nextRequest throttles change requests; nextFailureLog limits Report to one log line per
        /// 10 seconds.
        /// </summary>
        private float nextRequest, nextFailureLog;

        public PropHuntClient(Func<SurvivalView> readState, Action change, Action<string> writeLog)
        {
            this.read = readState;
            this.requestChange = change;
            this.log = writeLog;
        }

        public void Update(bool uiCaptures)
        {
            if (this.disposed) return;
            try
            {
                var view = this.read == null ? null : this.read();
                if (view == null || !view.PropHunt || view.Stage != SurvivalStage.Playing
                    || string.IsNullOrEmpty(view.RoundId) || view.RoundId.Length > 64 || Hub.Main == null)
                {
                    // Retires the round only when the view shows this same round as Finished;
                    // otherwise the display just stops and may resume.
                    this.Stop(view != null && view.RoundId == this.round && view.Stage == SurvivalStage.Finished);
                    return;
                }
                if (this.retiredRounds.Contains(view.RoundId))
                {
                    this.Stop(false);
                    return;
                }
                // A new round id retires the previous one and resets the request throttle.
                if (this.round != view.RoundId)
                {
                    this.Stop(true);
                    this.round = view.RoundId;
                    this.nextRequest = 0f;
                }
                // Actors belong to the scene, so a new scene drops every entry before they are
                // rebuilt.
                if (this.scene != Hub.Main)
                {
                    this.ClearEntries();
                    this.scene = Hub.Main;
                }

                var assignments = ValidAssignments(view);
                // One malformed player rejects the whole list, and nothing is shown rather than a
                // partial set.
                if (assignments == null)
                {
                    this.ClearEntries();
                    return;
                }
                this.localPropId = view.IsProp ? view.LocalPlayerId ?? "" : "";
                // Loops over a copy of the keys because entries are removed; props that died,
                // became hunters or left lose their models here.
                foreach (var id in new List<string>(this.entries.Keys))
                {
                    if (assignments.ContainsKey(id)) continue;
                    this.entries[id].Dispose();
                    this.entries.Remove(id);
                }
                foreach (var pair in assignments)
                {
                    Entry entry;
                    if (!this.entries.TryGetValue(pair.Key, out entry))
                    {
                        // Parse cannot fail here because ValidAssignments accepted only canonical
                        // non-zero decimal ids.
                        entry = new Entry { SteamId = ulong.Parse(pair.Key, CultureInfo.InvariantCulture) };
                        this.entries.Add(pair.Key, entry);
                    }
                    // A change of actor, prop item or size drops the old model so Present creates
                    // the matching one.
                    if (entry.Assignment != null && !SameModel(entry.Assignment, pair.Value)) entry.Restore();
                    entry.Assignment = pair.Value;
                }

                bool nativeModalOpen;
                NativeModalCursorLease.TryReadNativeModal(out nativeModalOpen);
                // A request needs no UI or native modal holding input, a focused window, a local
                // prop with zero cooldown, an elapsed throttle and a local assignment.
                if (!uiCaptures && !nativeModalOpen && Application.isFocused && view.IsProp
                    && view.ChangePropCooldownSeconds == 0 && Time.unscaledTime >= this.nextRequest
                    && assignments.TryGetValue(view.LocalPlayerId ?? "", out var local) && GameAdapter.UiKeyDown(KeyCode.R))
                {
                    var actor = Hub.Main.GetActorByActorID(local.NativeActorId);
                    // The local actor must carry the assignment's Steam id and be the local avatar
                    // before a request is sent.
                    if (ValidActor(actor, ulong.Parse(local.Id, CultureInfo.InvariantCulture)) && actor.AmIAvatar())
                    {
                        // At most one request every 0.25 seconds of unscaled time, even if the key
                        // reads as down on consecutive frames.
                        this.nextRequest = Time.unscaledTime + 0.25f;
                        if (this.requestChange != null) this.requestChange();
                    }
                }
            }
            catch (Exception error)
            {
                // Any failure clears every entry so no renderer stays hidden.
                this.ClearEntries();
                this.Report(error);
            }
        }

        public void LateUpdate()
        {
            // Update sets scene and Stop nulls it, so nothing is shown until Update has accepted a
            // playing round in the current scene.
            if (this.disposed || this.scene == null || this.scene != Hub.Main)
            {
                this.ClearEntries();
                return;
            }
            foreach (var entry in this.entries.Values)
            {
                // A failure on one entry restores only that entry; the others still render.
                try { this.Present(entry); }
                catch (Exception error) { entry.Restore(); this.Report(error); }
            }
            try
            {
                Entry localEntry;
                // Framing applies only to the local player's own entry, after Present has built
                // its model.
                if (!this.entries.TryGetValue(this.localPropId, out localEntry)
                    || localEntry.Actor == null || !localEntry.Actor.AmIAvatar() || localEntry.Visual == null)
                {
                    this.camera.Clear();
                    return;
                }

                var framed = this.camera.Prepare(localEntry.Actor, new Vector3(localEntry.Assignment.PropSizeX,
                    localEntry.Assignment.PropSizeY, localEntry.Assignment.PropSizeZ));
                // Overrides the hidden state Present gave the local avatar's model: it is shown
                // only when the camera was framed.
                foreach (var renderer in localEntry.Visual.Renderers)
                {
                    if (renderer != null) renderer.forceRenderingOff = !framed;
                }
            }
            catch (Exception error)
            {
                this.camera.Clear();
                this.Report(error);
            }
        }

        /// <summary>
        /// Returns null when the list is missing, has more than 18 players or holds any malformed
        /// entry; otherwise copies of the needed fields for living non-hunters, keyed by id.
        /// </summary>
        private static Dictionary<string, SurvivalPlayerView> ValidAssignments(SurvivalView view)
        {
            if (view.Players == null || view.Players.Count > 18) return null;
            var result = new Dictionary<string, SurvivalPlayerView>(StringComparer.Ordinal);
            var seen = new HashSet<string>(StringComparer.Ordinal);
            var actors = new HashSet<int>();
            foreach (var player in view.Players)
            {
                ulong steam;
                // NumberStyles.None rejects signs and spaces, and the round-trip check rejects
                // leading zeros, so "0042" fails while "42" passes; a repeated id also fails.
                if (player == null || !ulong.TryParse(player.Id, NumberStyles.None, CultureInfo.InvariantCulture, out steam)
                    || steam == 0 || player.Id != steam.ToString(CultureInfo.InvariantCulture) || !seen.Add(player.Id)) return null;
                if (player.IsHunter || !player.Alive) continue;
                // Each prop needs a positive native actor id not used by another prop, a positive
                // item id and a size the catalog accepts.
                if (player.NativeActorId <= 0 || !actors.Add(player.NativeActorId) || player.PropItemId <= 0
                    || !PropHuntVisualCatalog.ValidSize(new Vector3(player.PropSizeX, player.PropSizeY, player.PropSizeZ))) return null;
                result.Add(player.Id, new SurvivalPlayerView {
                    Id = player.Id, NativeActorId = player.NativeActorId, PropItemId = player.PropItemId,
                    PropSizeX = player.PropSizeX, PropSizeY = player.PropSizeY, PropSizeZ = player.PropSizeZ });
            }
            return result;
        }

        private static bool SameModel(SurvivalPlayerView a, SurvivalPlayerView b)
        {
            return a.NativeActorId == b.NativeActorId && a.PropItemId == b.PropItemId && a.PropSizeX == b.PropSizeX
                && a.PropSizeY == b.PropSizeY && a.PropSizeZ == b.PropSizeZ;
        }

        private static bool ValidActor(ProtoActor actor, ulong steam)
        {
            return actor != null && !actor.dead && actor.ActorType == ActorType.Player && actor.steamID == steam;
        }

        private void Present(Entry entry)
        {
            // The actor is looked up again every frame by native id and must still carry the
            // assigned Steam id.
            var actor = this.scene.GetActorByActorID(entry.Assignment.NativeActorId);
            if (!ValidActor(actor, entry.SteamId)) { entry.Restore(); return; }
            // A different actor object for the same id discards the old model, which was parented
            // to the previous actor.
            if (entry.Actor != actor) entry.Restore();
            entry.Actor = actor;
            if (entry.Visual == null)
            {
                entry.Visual = PropHuntVisualCatalog.Create(entry.Assignment.PropItemId);
                if (entry.Visual == null || entry.Visual.Root == null) { entry.Restore(); return; }
                // Parented with worldPositionStays false so the model moves with the actor; its
                // pose is still rewritten below every frame.
                entry.Visual.Root.transform.SetParent(actor.transform, false);
                entry.Visual.Root.SetActive(true);
            }
            var transform = entry.Visual.Root.transform;
            transform.position = actor.transform.position;
            // Only the actor's yaw is copied, keeping the model upright.
            transform.rotation = Quaternion.Euler(0f, actor.transform.eulerAngles.y, 0f);
            var scale = actor.transform.lossyScale;
            if (!ValidScale(scale)) { entry.Restore(); return; }
            // Divides by the model's own size and the actor's world scale so the model ends at the
            // assigned size. Example: size 1, model size 0.5 and actor scale 2 give local scale 1,
            // world scale 2 and width 0.5 × 2 = 1.
            transform.localScale = new Vector3(entry.Assignment.PropSizeX / entry.Visual.Size.x / scale.x,
                entry.Assignment.PropSizeY / entry.Visual.Size.y / scale.y, entry.Assignment.PropSizeZ / entry.Visual.Size.z / scale.z);

            // The local avatar's own model starts hidden here; LateUpdate then sets it from the
            // camera result.
            var asLocalAvatar = actor.AmIAvatar();
            foreach (var renderer in entry.Visual.Renderers)
            {
                if (renderer != null && renderer.forceRenderingOff != asLocalAvatar) renderer.forceRenderingOff = asLocalAvatar;
            }
            var desired = new HashSet<Renderer>();
            HideTree(actor.gameObject, entry, desired);
            // Whatever the actor holds is looked up by member names and hidden along with the
            // body.
            var handItem = GameAdapter.Read(GameAdapter.Read(actor, "handheldItem"), "Transform") as Transform;
            if (handItem != null) HideTree(handItem.gameObject, entry, desired);

            // Renderers hidden earlier but no longer found in either tree, or destroyed, get their
            // saved state back.
            foreach (var renderer in new List<Renderer>(entry.Hidden.Keys))
            {
                if (renderer == null || !desired.Contains(renderer)) entry.Restore(renderer);
            }
        }

        private static void HideTree(GameObject target, Entry entry, HashSet<Renderer> desired)
        {
            foreach (var renderer in target.GetComponentsInChildren<Renderer>(true))
            {
                // The model's own renderers are skipped, and desired drops a renderer found in
                // both trees.
                if (renderer == null || renderer.transform.IsChildOf(entry.Visual.Root.transform) || !desired.Add(renderer)) continue;
                // The first sighting records the renderer's earlier state; if other code later
                // switched it back on, the saved state becomes false so restore leaves it visible.
                if (!entry.Hidden.ContainsKey(renderer)) entry.Hidden.Add(renderer, renderer.forceRenderingOff);
                else if (!renderer.forceRenderingOff) entry.Hidden[renderer] = false;
                if (!renderer.forceRenderingOff) renderer.forceRenderingOff = true;
            }
        }

        private static bool ValidScale(Vector3 value)
        {
            return Finite(value.x) && Finite(value.y) && Finite(value.z) && value.x > 0.001f && value.y > 0.001f && value.z > 0.001f;
        }

        private static bool Finite(float value) { return !float.IsNaN(value) && !float.IsInfinity(value); }

        private void ClearEntries()
        {
            try { this.camera.Clear(); }
            finally
            {
                // Entries are disposed even if clearing the camera throws.
                this.localPropId = "";
                foreach (var entry in this.entries.Values) entry.Dispose();
                this.entries.Clear();
            }
        }

        private void Stop(bool retire)
        {
            this.ClearEntries();
            // An empty round id is never added.
            if (retire && this.round.Length != 0) this.retiredRounds.Add(this.round);
            this.round = "";
            this.scene = null;
        }

        private void Report(Exception error)
        {
            if (Time.unscaledTime < this.nextFailureLog) return;
            this.nextFailureLog = Time.unscaledTime + 10f;
            // Only the exception's type name is logged.
            if (this.log != null) this.log("Prop Hunt : modèle temporairement indisponible (" + error.GetType().Name + ").");
        }

        public void Dispose()
        {
            if (this.disposed) return;
            this.Stop(false);
            this.camera.Dispose();
            this.retiredRounds.Clear();
            this.disposed = true;
        }
    }
}
