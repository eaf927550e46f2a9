/*
 * Takes temporary control of a live player body and hides bodies' renderers locally.
 * MonsterBodyLease snapshots a body's visibility, harm blocking, collision radii and untarget
 * flags, then neutralises them and freezes its StatManager through Harmony prefixes until Restore
 * writes the snapshot back. A static lock-guarded registry links each body and stat manager to at
 * most one active lease. MonsterBodyVisibility checks host-sent assignment lists, which are scoped
 * by host id and session token and ordered by revision, and drives one BodyRenderLease per
 * assigned player plus one host-only administrative lease. BodyRenderLease records the target in
 * SetHidden and applies it in repeated Update calls, forcing renderers off and later restoring
 * each one's prior state.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using Mimic.Actors;
using UnityEngine;

namespace MimesisPowerUps.Integration
{
    internal sealed class MonsterBodyLease
    {
        /// <summary>
        /// Guards both registries and each lease's active flag, because the Harmony prefix reads
        /// them from inside StatManager calls.
        /// </summary>
        private static readonly object gate = new object();
        /// <summary>
        /// Active leases keyed by body and by that body's stat manager object; the second map lets
        /// the prefix find a lease from the patched instance alone.
        /// </summary>
        private static readonly Dictionary<VPlayer, MonsterBodyLease> leases = new Dictionary<VPlayer, MonsterBodyLease>();
        private static readonly Dictionary<object, MonsterBodyLease> statLeases = new Dictionary<object, MonsterBodyLease>();
        /// <summary>
        /// 0 until patching succeeds, 1 afterwards; Interlocked swaps make only one caller patch.
        /// </summary>
        private static int installed;
        private readonly VPlayer player;
        /// <summary>
        /// Snapshot of the body's pre-lease state, written back by Restore.
        /// </summary>
        private readonly bool visible;
        private readonly bool harmBlocked;
        private readonly float moveRadius;
        private readonly float hitRadius;
        private readonly UntargetReason untarget;
        private readonly object statManager;
        private bool active;

        /// <summary>
        /// Fails before changing anything if the body is dead or wasted, its stat manager can't be
        /// read, or it already has a lease. The snapshot is taken before registration, and
        /// registration happens before the body is altered, so Restore can always undo a partly
        /// applied change.
        /// </summary>
        public MonsterBodyLease(Harmony harmony, VPlayer body, bool keepNativeVisible = false)
        {
            if (body == null || body.LifeCycle != VCreatureLifeCycle.ALIVE || body.Wasted)
                throw new InvalidOperationException("Le joueur doit rester vivant.");
            Install(harmony);
            player = body;
            visible = body.Visible;
            harmBlocked = body.HarmBlocked;
            moveRadius = body.MoveCollisionRadius;
            hitRadius = body.HitCollisionRadius;
            untarget = body.UntargetReason;
            statManager = GameAdapter.Read(body.StatControlUnit, "StatManager");
            if (statManager == null)
                throw new InvalidOperationException("Statistiques du joueur indisponibles.");
            // The duplicate check and both insertions share one lock, so two leases can't claim
            // the same body at once.
            lock (gate)
            {
                if (leases.ContainsKey(body))
                    throw new InvalidOperationException("Le corps est déjà réservé.");
                active = true;
                leases.Add(body, this);
                statLeases.Add(statManager, this);
            }
            // If any step throws, Restore undoes the steps already taken and unregisters the
            // lease, then the exception continues to the caller.
            try
            {
                body.SetHarmBlocked(true);
                // Zero radii stop the body from colliding or taking hits while it is held.
                SetMoveRadius(body, 0f);
                body.SetCurrentHitCollisionRadius(0f);
                body.AddUntargetReason(UntargetReason.UTR_PASSIVE_CONTROL);
                // With keepNativeVisible the body stays shown locally; every other change still
                // applies.
                if (!keepNativeVisible)
                    body.SetVisible(false, true);
                body.MovementControlUnit.StopMove(true, false);
            }
            catch
            {
                Restore();
                throw;
            }
        }

        private static void Install(Harmony harmony)
        {
            // Returns at once for every call after the first successful one.
            if (System.Threading.Interlocked.CompareExchange(ref installed, 1, 0) != 0)
                return;
            try
            {
                // Each named StatManager method gets the same prefix, so per-frame updates and
                // both mutation paths are blocked alike.
                string[] names = new string[] { "OnUpdate", "SetMutableStat", "AddMutableStat" };
                for (int i = 0; i < names.Length; i++)
                    harmony.Patch(AccessTools.Method(typeof(StatManager), names[i]),
                        prefix: new HarmonyMethod(typeof(MonsterBodyLease).GetMethod("BeforeBodyStatMutation", BindingFlags.Static | BindingFlags.NonPublic)));
            }
            catch
            {
                // Reset so a later lease tries the patch again after a failure.
                System.Threading.Interlocked.Exchange(ref installed, 0);
                throw;
            }
        }

        /// <summary>
        /// Harmony prefix: returning false skips the original StatManager method, so stats stay
        /// frozen while the instance belongs to an active lease; any other instance runs normally.
        /// </summary>
        private static bool BeforeBodyStatMutation(object __instance)
        {
            lock (gate)
            {
                MonsterBodyLease lease;
                return !statLeases.TryGetValue(__instance, out lease) || !lease.active;
            }
        }

        /// <summary>
        /// Only the first call after activation unregisters and writes the snapshot back; later
        /// calls return at once. Each step has its own catch so one failing call doesn't stop the
        /// rest.
        /// </summary>
        public void Restore()
        {
            lock (gate)
            {
                if (!active)
                    return;
                active = false;
                leases.Remove(player);
                statLeases.Remove(statManager);
            }
            try { SetMoveRadius(player, moveRadius); } catch { }
            try { player.SetCurrentHitCollisionRadius(hitRadius); } catch { }
            try { player.SetHarmBlocked(harmBlocked); } catch { }
            try
            {
                // The passive-control reason is removed only when the body lacked it before the
                // lease, so a reason that was already present survives.
                if ((untarget & UntargetReason.UTR_PASSIVE_CONTROL) == 0)
                    player.RemoveUntargetReason(UntargetReason.UTR_PASSIVE_CONTROL);
                player.SetVisible(visible, true);
                // UTR_INVALID is added again after the visibility call whenever the snapshot had
                // it.
                if ((untarget & UntargetReason.UTR_INVALID) != 0)
                    player.AddUntargetReason(UntargetReason.UTR_INVALID);
            }
            catch { }
        }

        public int ActorObjectId { get { return player.ObjectID; } }

        /// <summary>
        /// Null-safe; true only while a lease is registered and still active.
        /// </summary>
        internal static bool IsLeased(VPlayer body)
        {
            lock (gate)
            {
                MonsterBodyLease lease;
                return body != null && leases.TryGetValue(body, out lease) && lease.active;
            }
        }

        public void Suspend()
        {
        }

        /// <summary>
        /// Unregisters the lease and lets stats run again, but writes no snapshot back, so the body
        /// keeps its leased radii, flags and visibility.
        /// </summary>
        public void Abandon()
        {
            lock (gate)
            {
                if (!active)
                    return;
                active = false;
                leases.Remove(player);
                statLeases.Remove(statManager);
            }
        }

        /// <summary>
        /// Calls the MoveCollisionRadius setter found by reflection, non-public included; throws if
        /// there is none, which inside the constructor triggers the rollback.
        /// </summary>
        private static void SetMoveRadius(VPlayer body, float radius)
        {
            PropertyInfo property = typeof(VActor).GetProperty("MoveCollisionRadius", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
            MethodInfo setter = property == null ? null : property.GetSetMethod(true);
            if (setter == null)
                throw new MissingMethodException("VActor.MoveCollisionRadius setter");
            setter.Invoke(body, new object[] { radius });
        }
    }

    /// <summary>
    /// Keeps one administrative lease that hides the host body, plus one lease per player id taken
    /// from host assignment lists.
    /// </summary>
    internal sealed class MonsterBodyVisibility : IDisposable
    {
        private readonly BodyRenderLease administrative = new BodyRenderLease(true);
        private readonly Dictionary<ulong, BodyRenderLease> assignments = new Dictionary<ulong, BodyRenderLease>();
        /// <summary>
        /// Highest generation seen per player, used to stop a player's lease at that generation
        /// once the player leaves the list.
        /// </summary>
        private readonly Dictionary<ulong, long> generations = new Dictionary<ulong, long>();
        /// <summary>
        /// Scopes already left behind; they are never accepted again until Clear.
        /// </summary>
        private readonly HashSet<string> retiredScopes = new HashSet<string>(StringComparer.Ordinal);
        private bool disposed;
        private string assignmentScope = "";
        private long assignmentRevision = -1;
        private string assignmentFingerprint = "";
        public void SetHidden(ulong authenticatedHostSteamId, int bodyActorId, long bodyGeneration, string sessionToken)
        {
            if (disposed) return;
            administrative.SetHidden(authenticatedHostSteamId, bodyActorId, bodyGeneration, sessionToken);
        }

        /// <summary>
        /// Any invalid entry rejects the whole list, so a partial list is never applied.
        /// </summary>
        public void ApplyAssignments(ulong authenticatedHostSteamId, string sessionToken, long revision, IEnumerable<MonsterBodyAssignment> values)
        {
            if (disposed || authenticatedHostSteamId == 0 || revision < 0 || values == null ||
                string.IsNullOrWhiteSpace(sessionToken) || sessionToken.Length > 64) return;
            Dictionary<ulong, MonsterBodyAssignment> next = new Dictionary<ulong, MonsterBodyAssignment>();
            HashSet<int> actorIds = new HashSet<int>();
            List<string> canonical = new List<string>();
            try
            {
                foreach (MonsterBodyAssignment value in values)
                {
                    ulong playerId;
                    // NumberStyles.None rejects signs and spaces, and the round-trip compare
                    // rejects leading zeros: "007" parses to 7, but "7" differs from "007", so the
                    // list is dropped.
                    if (value == null || !ulong.TryParse(value.PlayerId, System.Globalization.NumberStyles.None,
                            System.Globalization.CultureInfo.InvariantCulture, out playerId) ||
                        playerId == 0 || value.PlayerId != playerId.ToString(System.Globalization.CultureInfo.InvariantCulture) ||
                        value.BodyActorId <= 0 || value.Generation <= 0 || next.ContainsKey(playerId) || !actorIds.Add(value.BodyActorId))
                        return;
                    next.Add(playerId, value);
                    // Canonical entry "player:actor:generation", for example "7:5:2".
                    canonical.Add(value.PlayerId + ":" + value.BodyActorId.ToString(System.Globalization.CultureInfo.InvariantCulture) +
                        ":" + value.Generation.ToString(System.Globalization.CultureInfo.InvariantCulture));
                }
            }
            catch { return; }
            // Sorting makes the fingerprint independent of list order.
            canonical.Sort(StringComparer.Ordinal);
            string fingerprint = String.Join(";", canonical.ToArray());
            string scope = authenticatedHostSteamId.ToString(System.Globalization.CultureInfo.InvariantCulture) + ":" + sessionToken;
            // A new host or token starts fresh: old leases are disposed and the previous scope is
            // retired.
            if (scope != assignmentScope)
            {
                if (retiredScopes.Contains(scope)) return;
                ClearAssignments();
                if (assignmentScope.Length != 0) retiredScopes.Add(assignmentScope);
                assignmentScope = scope;
                assignmentRevision = -1;
                assignmentFingerprint = "";
            }
            // With revision 3 stored, revision 2 is ignored, revision 3 with a different
            // fingerprint is ignored, revision 3 with the same fingerprint is applied again, and
            // revision 4 is accepted.
            if (revision < assignmentRevision ||
                (revision == assignmentRevision && fingerprint != assignmentFingerprint)) return;
            assignmentRevision = revision;
            assignmentFingerprint = fingerprint;
            // A non-empty list takes over from the administrative hide; an empty list leaves it
            // untouched.
            if (next.Count != 0) administrative.Clear();
            foreach (KeyValuePair<ulong, BodyRenderLease> pair in assignments)
                if (!next.ContainsKey(pair.Key))
                    pair.Value.SetHidden(pair.Key, 0, generations[pair.Key], sessionToken);
            foreach (KeyValuePair<ulong, MonsterBodyAssignment> pair in next)
            {
                BodyRenderLease lease;
                if (!assignments.TryGetValue(pair.Key, out lease))
                {
                    // Assignment leases don't require the actor to be the host.
                    lease = new BodyRenderLease(false);
                    assignments.Add(pair.Key, lease);
                    generations.Add(pair.Key, 0);
                }
                lease.SetHidden(pair.Key, pair.Value.BodyActorId, pair.Value.Generation, sessionToken);
                // Max keeps the highest generation even when the lease ignored a lower one.
                generations[pair.Key] = Math.Max(generations[pair.Key], pair.Value.Generation);
            }
        }

        /// <summary>
        /// Applies recorded targets; passing false restores every renderer these leases hid.
        /// </summary>
        public void Update(bool allowed)
        {
            if (disposed) return;
            administrative.Update(allowed);
            foreach (BodyRenderLease lease in assignments.Values) lease.Update(allowed);
        }

        /// <summary>
        /// Disposing each lease restores its renderers before the maps are emptied.
        /// </summary>
        private void ClearAssignments()
        {
            foreach (BodyRenderLease lease in assignments.Values) lease.Dispose();
            assignments.Clear();
            generations.Clear();
        }

        /// <summary>
        /// Also forgets retired scopes, so a session refused before can be accepted again.
        /// </summary>
        public void Clear()
        {
            administrative.Clear();
            ClearAssignments();
            retiredScopes.Clear();
            assignmentScope = "";
            assignmentRevision = -1;
            assignmentFingerprint = "";
        }

        public void Dispose()
        {
            if (disposed) return;
            Clear();
            administrative.Dispose();
            disposed = true;
        }
    }

    /// <summary>
    /// Hides one actor's renderers, chosen by actor id, steam ID, generation and session scope, and
    /// can restore each renderer's earlier forceRenderingOff value.
    /// </summary>
    internal sealed class BodyRenderLease : IDisposable
    {
        private readonly bool requireHost;
        /// <summary>
        /// Each hidden renderer mapped to the forceRenderingOff value it had before this lease took
        /// it.
        /// </summary>
        private readonly Dictionary<Renderer, bool> renderers = new Dictionary<Renderer, bool>();
        private readonly HashSet<string> retiredScopes = new HashSet<string>(StringComparer.Ordinal);
        private ulong hostSteamId;
        private int actorId;
        private long generation = -1;
        private string scope = "";
        private bool stopped;
        private bool disposed;
        /// <summary>
        /// snapshotSequence rises with each accepted SetHidden; boundSequence is its value when
        /// Update last bound to a scene.
        /// </summary>
        private long snapshotSequence;
        private long boundSequence;
        private GameMainBase boundScene;
        private ProtoActor hiddenActor;

        public BodyRenderLease(bool hostOnly)
        {
            requireHost = hostOnly;
        }

        /// <summary>
        /// Actor 0 means stop hiding; a positive actor needs a generation of at least 1.
        /// </summary>
        public void SetHidden(ulong authenticatedHostSteamId, int bodyActorId, long bodyGeneration, string sessionToken)
        {
            if (disposed || authenticatedHostSteamId == 0 || bodyActorId < 0 || bodyGeneration < 0 ||
                bodyActorId > 0 && bodyGeneration == 0 || string.IsNullOrWhiteSpace(sessionToken) || sessionToken.Length > 64) return;
            string nextScope = authenticatedHostSteamId.ToString(System.Globalization.CultureInfo.InvariantCulture) + ":" + sessionToken;
            // A new scope restores rendering and resets all target state; the old scope is
            // retired.
            if (nextScope != scope)
            {
                if (retiredScopes.Contains(nextScope)) return;
                RestoreRendering();
                if (scope.Length != 0) retiredScopes.Add(scope);
                scope = nextScope;
                hostSteamId = authenticatedHostSteamId;
                generation = -1;
                actorId = 0;
                stopped = false;
                boundScene = null;
                boundSequence = 0;
            }
            // With generation 3 and actor 5 held, generation 2 is ignored, and 3 with actor 6 is
            // ignored. 3 with actor 5 is accepted unless stopped, 3 with actor 0 stops, and 4 with
            // actor 6 restores the old renderers and takes over.
            if (bodyGeneration < generation ||
                (bodyGeneration == generation && bodyActorId > 0 && (stopped || actorId != bodyActorId))) return;
            if (bodyGeneration != generation || actorId != bodyActorId) RestoreRendering();
            generation = bodyGeneration;
            actorId = bodyActorId;
            stopped = bodyActorId == 0;
            // A new snapshot lets Update bind to a changed scene instead of treating the target as
            // stale.
            snapshotSequence++;
            if (actorId == 0) { RestoreRendering(); boundScene = null; boundSequence = 0; }
        }

        public void Update(bool allowed)
        {
            // Not allowed, disposed or no target: everything hidden is shown again.
            if (disposed || !allowed || actorId == 0) { RestoreRendering(); return; }
            try
            {
                GameMainBase scene = Hub.Main;
                // After a scene change, the target counts as stale until SetHidden runs again, so
                // nothing stays hidden across a reload.
                if (scene == null || boundScene != null && scene != boundScene && snapshotSequence <= boundSequence)
                { RestoreRendering(); return; }
                ProtoActor body = scene.GetActorByActorID(actorId);
                // Only a live player actor with the recorded steam ID, the host when required, and
                // not the local avatar, is hidden.
                if (body == null || body.dead || body.ActorType != ReluProtocol.Enum.ActorType.PLAYER ||
                    body.steamID != hostSteamId || (requireHost && !body.IsHost) || body.AmIAvatar())
                { RestoreRendering(); return; }
                // Switching to a different actor object shows the old one's renderers first.
                if (hiddenActor != body) RestoreRendering();
                hiddenActor = body;
                boundScene = scene;
                boundSequence = snapshotSequence;
                HashSet<Renderer> desired = new HashSet<Renderer>();
                HideTree(body.gameObject, desired);
                // The held item's transform is read by reflection; a null anywhere in the chain
                // skips it.
                Transform hand = GameAdapter.Read(GameAdapter.Read(body, "handheldItem"), "Transform") as Transform;
                if (hand != null) HideTree(hand.gameObject, desired);
                // Renderers hidden before but no longer under the body or item, such as a dropped
                // item's, are restored.
                List<Renderer> owned = new List<Renderer>(renderers.Keys);
                for (int i = 0; i < owned.Count; i++)
                {
                    Renderer mesh = owned[i];
                    if (mesh == null || !desired.Contains(mesh)) RestoreRenderer(mesh);
                }
            }
            catch { RestoreRendering(); }
        }

        private void HideTree(GameObject root, HashSet<Renderer> desired)
        {
            if (root == null) return;
            Renderer[] values = root.GetComponentsInChildren<Renderer>(true);
            for (int i = 0; i < values.Length; i++)
            {
                Renderer mesh = values[i];
                // A renderer reached through both trees is processed once.
                if (mesh == null || !desired.Add(mesh)) continue;
                if (!renderers.ContainsKey(mesh)) renderers.Add(mesh, mesh.forceRenderingOff);
                else if (!mesh.forceRenderingOff) renderers[mesh] = false;
                if (!mesh.forceRenderingOff) mesh.forceRenderingOff = true;
            }
        }

        private void RestoreRenderer(Renderer mesh)
        {
            bool old;
            if (!renderers.TryGetValue(mesh, out old)) return;
            // The renderer is only reset if it is still forced off; a destroyed renderer compares
            // equal to null and is just dropped.
            if (mesh != null && mesh.forceRenderingOff) mesh.forceRenderingOff = old;
            renderers.Remove(mesh);
        }

        private void RestoreRendering()
        {
            List<Renderer> owned = new List<Renderer>(renderers.Keys);
            for (int i = 0; i < owned.Count; i++) RestoreRenderer(owned[i]);
            hiddenActor = null;
        }

        /// <summary>
        /// Restores rendering and resets every field, retired scopes included, to the fresh state.
        /// </summary>
        public void Clear()
        {
            RestoreRendering();
            hostSteamId = 0;
            actorId = 0;
            generation = -1;
            scope = "";
            stopped = false;
            boundScene = null;
            snapshotSequence = 0;
            boundSequence = 0;
            retiredScopes.Clear();
        }
        public void Dispose()
        {
            if (disposed) return;
            Clear();
            disposed = true;
        }
    }
}
