using System;
using System.Collections.Generic;
using System.Globalization;
using System.Threading;
using Dissonance;
using HarmonyLib;
using ReluVol;
using ReluVol.Actors;
using ReluVol.Buffs;
using ReluProtocol;
using ReluProtocol.Enum;
using Protocol.Converter;
using UnityEngine;

namespace MimesisPowerUps.Integration
{
    /// <summary>
    /// One lease per controlled-monster session. It tracks which actors around the monster were
    /// granted to the host's client, and by which actor object, so later updates can send only the
    /// differences.
    /// </summary>
    public sealed class MonsterControlInterest : IDisposable
    {
        private static int installed;
        /// <summary>
        /// Per-thread guard: if a forwarded send re-enters the SendInSight postfix on the same
        /// thread, that message is not forwarded again.
        /// </summary>
        [ThreadStatic] private static bool forwarding;
        private static readonly object registryGate = new object();
        private static readonly List<MonsterControlInterest> leases = new List<MonsterControlInterest>();
        /// <summary>
        /// Maps object id to the exact actor granted. A reused id held by a different actor object
        /// counts as a new grant.
        /// </summary>
        private readonly Dictionary<int, VActor> remote = new Dictionary<int, VActor>();
        private VPlayer host;
        private VMonster anchor;
        private IVroom room;
        private VWorld world;
        private bool active, attached;
        private string saveKey = "", hostId = "";
        private Func<bool> sessionIsCurrent;

        public MonsterControlInterest(Harmony harmony)
        {
            if (harmony == null) throw new ArgumentNullException("harmony");
            // The patches are installed once per process, however many leases are built. On
            // failure the flag resets so a later constructor can retry, and the exception still
            // propagates.
            if (Interlocked.CompareExchange(ref installed, 1, 0) == 0)
            {
                try
                {
                    harmony.Patch(AccessTools.Method(typeof(VActor), "SendInSight"), null,
                        new HarmonyMethod(typeof(MonsterControlInterest), "ForwardInSight"), null, null);
                    harmony.Patch(AccessTools.Method(typeof(VActor), "SightInSector"), null,
                        new HarmonyMethod(typeof(MonsterControlInterest), "SectorChanged"), null, null);
                    harmony.Patch(AccessTools.Method(typeof(VActor), "SightOutSector"), null,
                        new HarmonyMethod(typeof(MonsterControlInterest), "SectorChanged"), null, null);
                }
                catch
                {
                    Interlocked.Exchange(ref installed, 0);
                    throw;
                }
            }
        }

        public void Attach(VPlayer controller, VMonster controlled, Func<bool> currentSession = null)
        {
            lock (registryGate)
            {
                // A lease is one lifecycle. Rebinding reached it after Dispose's
                // final Update; that mutation would bypass Clear's compensating
                // SightOutSig, so make the invariant explicit and fail closed.
                if (attached) throw new InvalidOperationException(
                    "A camera interest lease is bound to one monster session.");
                if (controller == null || controlled == null || controller.VRoom == null ||
                    controller.VRoom != controlled.VRoom)
                    throw new ArgumentException("Camera interest requires actors in the same native room.");
                attached = true;
                host = controller;
                anchor = controlled;
                room = controller.VRoom;
                sessionIsCurrent = currentSession;
                world = NativeWorld();
                GameAdapter adapter = GameAdapter.Instance;
                // Captured here and compared in ContextValid, so a changed save key invalidates
                // the lease.
                saveKey = adapter == null ? "" : adapter.SaveKey;
                hostId = controller.SteamID.ToString(CultureInfo.InvariantCulture);
                // The initial room and host camera are compared against the
                // engine world as well. A terminating or quitting room must not
                // receive even one new interest packet; Dispose still sends the
                // compensating SightOutSig for sightings established earlier.
                if (!ContextValid(true))
                    throw new InvalidOperationException("The controller camera interest context is no longer valid.");
                // Any older controller lease is the same local controller gaining
                // a new monster (or a changed user callback). It may own the same
                // actor when a healthy non-survival monster is reused; never let it
                // survive and later remove the replacement's subscriptions.
                foreach (MonsterControlInterest old in new List<MonsterControlInterest>(leases))
                    if (old.host == controller || old.hostId == hostId) { old.active = false; leases.Remove(old); }
                active = true;
                leases.Add(this);
                UpdateLocked();
            }
        }
        public void Update()
        {
            // A lease removed by a newer Attach, Suspend or a failed check stays inert even if the
            // caller keeps updating it.
            lock (registryGate) if (active && leases.Contains(this)) UpdateLocked();
        }

        // Quiescent suspension is used while a server-approved relation is repairing
        // both physical pawns. Do not send out/in packets for the pair: the controller
        // continues to see the unchanged shared monster identity while the repair
        // perturbs room membership, which avoids spurious client destroy/reload events.
        public void Suspend()
        {
            lock (registryGate) { active = false; leases.Remove(this); }
        }

        public void Clear(bool sendPackets)
        {
            lock (registryGate)
            {
                active = false;
                leases.Remove(this);
                // A multi-monster survival controller can hand the same host
                // from one shared actor to another in the same room/session.
                // Their interest sets may overlap during that transition;
                // a released lease must not erase a monster that another
                // verified lease still owns. The order of the two survival
                // monsters can reverse, so this must not simply skip the
                // first released lease.
                bool shared = false;
                if (sendPackets && ContextValid(false) && anchor != null)
                {
                    // If the anchor's id now resolves to a different actor, the despawn is skipped
                    // so the newer actor is not removed from the client.
                    VActor current = room.FindActorByObjectID(anchor.ObjectID);
                    bool currentAnchor = current == null || current == anchor;
                    foreach (MonsterControlInterest other in leases)
                        if (other != this && other.active && other.hostId == hostId && other.room == room &&
                            other.world == world && other.anchor != null && other.anchor.ObjectID == anchor.ObjectID)
                        { shared = true; break; }
                    if (currentAnchor && !shared)
                    {
                        SightOutSig msg = new SightOutSig { sightReason = SightReason.Despawn };
                        msg.actorIDs.Add(anchor.ObjectID);
                        host.SendToMe(msg);
                    }
                    // The other actors this lease granted go out as well, unless the host sees them
                    // physically or another lease of this host still grants them.
                    HashSet<int> kept = PhysicalInterest();
                    foreach (MonsterControlInterest other in leases)
                        if (other != this && other.active && other.hostId == hostId && other.room == room) kept.UnionWith(other.remote.Keys);
                    SightOutSig outSig = new SightOutSig { sightReason = SightReason.ModDebug };
                    foreach (int id in remote.Keys)
                        if (id != anchor.ObjectID && !kept.Contains(id)) outSig.actorIDs.Add(id);
                    if (outSig.actorIDs.Count != 0) host.SendToMe(outSig);
                }
                remote.Clear();
                // attached stays true, so a cleared lease can never be attached again.
                host = null; anchor = null; room = null; world = null;
                saveKey = ""; hostId = ""; sessionIsCurrent = null;
            }
        }
        public void Dispose() { Clear(true); }

        private void UpdateLocked()
        {
            // An invalid context drops the lease without sending any SightOutSig.
            if (!ContextValid(true)) { active = false; leases.Remove(this); return; }
            // The controlled monster belongs to this player's independent client.
            // Send remote-sector identity for arbitrary remote VActors, but never
            // create or destroy either physical local pawn's interest through this
            // path; that would perturb the controller's own actor-list lifecycle.
            HashSet<int> physical = PhysicalInterest();
            Dictionary<int, VActor> desired = new Dictionary<int, VActor>();
            if (anchor.VSpace != null) anchor.VSpace.IterateAroundObject(delegate(ISpaceActor value)
            {
                VActor actor = value as VActor;
                if (actor != null && actor.Visible && actor.VRoom == room && !physical.Contains(actor.ObjectID))
                    desired[actor.ObjectID] = actor;
            });
            // The anchor is added explicitly so it is granted even when the iteration does not
            // return it.
            if (anchor.Visible && !physical.Contains(anchor.ObjectID)) desired[anchor.ObjectID] = anchor;
            SightInSig inSig = new SightInSig { sightReason = SightReason.ModDebug };
            List<int> grants = new List<int>();
            foreach (KeyValuePair<int, VActor> kv in desired)
            {
                VActor old;
                // Example: with remote {5,7} and desired {7,9}, only 9 is granted, 5 is sent out,
                // and remote becomes {7,9}.
                if (!remote.TryGetValue(kv.Key, out old) || !ReferenceEquals(old, kv.Value))
                { kv.Value.FillSightInSig(ref inSig); grants.Add(kv.Key); }
            }
            if (grants.Count != 0) host.SendToMe(inSig);
            SightOutSig outSig = new SightOutSig { sightReason = SightReason.ModDebug };
            foreach (int id in remote.Keys)
                if (!desired.ContainsKey(id) && !physical.Contains(id)) outSig.actorIDs.Add(id);
            if (outSig.actorIDs.Count != 0) host.SendToMe(outSig);
            // Ids that became physical drop out of remote here without an out packet.
            remote.Clear();
            foreach (KeyValuePair<int, VActor> kv in desired) remote.Add(kv.Key, kv.Value);
        }
        private HashSet<int> PhysicalInterest()
        {
            HashSet<int> result = new HashSet<int>();
            if (host == null) return result;
            // The host is always physical, even when its space is null.
            result.Add(host.ObjectID);
            if (host.VSpace != null) host.VSpace.IterateAroundObject(delegate(ISpaceActor value)
            {
                VActor actor = value as VActor;
                if (actor != null && actor.VRoom == room) result.Add(actor.ObjectID);
            });
            return result;
        }
        // Re-read the cached room, its native owner, transitions, and controller
        // identity every time VActor reports sight. A stale room must not be able
        // to send interest packets merely because these mod-local fields are non-null.
        private bool ContextValid(bool requireAnchor)
        {
            try
            {
                GameAdapter adapter = GameAdapter.Instance;
                // Any exception during these reads counts as an invalid context.
                if (host == null || room == null || world == null || !world.Running || NativeWorld() != world ||
                    adapter == null || !adapter.IsHost || GameAdapter.Read(adapter, "world") != world || adapter.SaveKey != saveKey ||
                    host.Wasted || host.SteamID.ToString(CultureInfo.InvariantCulture) != hostId ||
                    host.VRoom != room || room.RoomManager != world.VRoomManager ||
                    (sessionIsCurrent != null
                        ? (requireAnchor && !sessionIsCurrent())
                        : (!host.IsHost || adapter.LocalPlayerId != hostId)) ||
                    room.FindActorByObjectID(host.ObjectID) != host)
                    return false;
                // Clear passes false, so the compensating despawn can still go out after the
                // anchor has died or left the room.
                return !requireAnchor || (anchor != null && anchor.VRoom == room &&
                    anchor.LifeCycle == VCreatureLifeCycle.Alive && host.LifeCycle == VCreatureLifeCycle.Alive &&
                    !room.IsSessionEnding);
            }
            catch { return false; }
        }
        private static VWorld NativeWorld()
        { return Hub.s == null ? null : GameAdapter.Read(Hub.s, "vworld") as VWorld; }

        /// <summary>
        /// This postfix forwards a sight message only for actors this lease granted and the host
        /// does not see physically, so the client gets no duplicates.
        /// </summary>
        private static void ForwardInSight(VActor __instance, IMsg __0)
        {
            if (forwarding || __instance == null || __0 == null) return;
            // It iterates a copy because invalid leases are removed inside the loop.
            lock (registryGate) foreach (MonsterControlInterest lease in new List<MonsterControlInterest>(leases))
            {
                if (!lease.active) continue;
                if (!lease.ContextValid(true)) { lease.active = false; leases.Remove(lease); continue; }
                VActor known;
                if (__instance.VRoom != lease.room || !lease.remote.TryGetValue(__instance.ObjectID, out known) ||
                    !ReferenceEquals(known, __instance) || lease.PhysicalInterest().Contains(__instance.ObjectID))
                    continue;
                // If the send fails, only that lease is dropped; the other leases still receive
                // the message.
                try { forwarding = true; lease.host.SendToMe(__0); }
                catch { lease.active = false; leases.Remove(lease); }
                finally { forwarding = false; }
            }
        }
        /// <summary>
        /// Shared postfix for sector entry and exit. Any actor changing sectors in a lease's room
        /// triggers a full recompute of that lease.
        /// </summary>
        private static void SectorChanged(VActor __instance)
        {
            lock (registryGate) foreach (MonsterControlInterest lease in new List<MonsterControlInterest>(leases))
                if (lease.active && __instance != null && __instance.VRoom == lease.room)
                {
                    try { lease.UpdateLocked(); } catch { lease.active = false; leases.Remove(lease); }
                }
        }
    }
}
