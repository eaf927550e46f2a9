/*
 * Lets the host, or a survival-mode owner, take over one spawned monster in the server-side
 * simulation and drive it from client input. Begin and BeginSurvival check the world and the
 * monster type, then set a pending view and call QueueWork. QueueWork posts one command at a time
 * to a native command executor; on the room's thread that command runs Create to spawn the
 * monster, then Pump on later passes to move it and fire skills from the latest SubmitInput data.
 * Static Harmony prefixes, installed by the first constructor, suppress the owned monster's native
 * AI, reject unclear movement and refuse to re-add removed actors. All instance state is guarded
 * by gate, and the generation and ticket counters make stale inputs and commands drop out.
 * StopLocked, Fail and RetireContext end control, and a monster that cannot be removed at once
 * waits in retired until a later room command removes it.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Text.RegularExpressions;
using System.Threading;
using Bifrost;
using Bifrost.Cooked;
using Bifrost.ConstEnum;
using HarmonyLib;
using ReluProtocol;
using ReluProtocol.Enum;
using ReluServerBase.Threading;
using UnityEngine;

namespace MimesisPowerUps.Integration
{
    public sealed class MonsterControlServer : IDisposable
    {
        /// <summary>
        /// Set to 1 by the first constructor that installs the patches, and reset to 0 if patching
        /// throws so a later instance can try again.
        /// </summary>
        static int hooksInstalled;
        /// <summary>
        /// Maps an owned monster to its controller so the static prefixes can reach that
        /// controller's gate and state; weak keys do not keep a removed actor alive.
        /// </summary>
        static readonly ConditionalWeakTable<VActor, MonsterControlServer> controllers =
            new ConditionalWeakTable<VActor, MonsterControlServer>();
        /// <summary>
        /// Any AI controller present here has its native Update skipped by BeforeAiUpdate.
        /// </summary>
        static readonly ConditionalWeakTable<AIController, MonsterControlServer> aiControllers =
            new ConditionalWeakTable<AIController, MonsterControlServer>();
        /// <summary>
        /// Actors marked by MarkOwnedRemoval. Entries are never removed explicitly and live only as
        /// long as the actor object.
        /// </summary>
        static readonly ConditionalWeakTable<VActor, object> removedActors = new ConditionalWeakTable<VActor, object>();
        /// <summary>
        /// AI controllers of marked actors; their Update is always skipped, whether or not
        /// aiControllers still lists them.
        /// </summary>
        static readonly ConditionalWeakTable<AIController, object> removedAi = new ConditionalWeakTable<AIController, object>();

        /// <summary>
        /// A monster left behind by RetireContext or Cleanup whose native removal must still run on
        /// its room's command executor. Each attempt increments Ticket, so an older cleanup command
        /// that runs late exits. Queued and QueuedAt let the same entry be re-posted once a pass
        /// has been outstanding for more than 3 seconds.
        /// </summary>
        sealed class RetiredSpawn
        {
            public VWorld World;
            public IVroom Room;
            public VMonster Monster;
            public MonsterControlInterest Interest;
            public MonsterBodyLease Body;
            public bool Queued;
            public long Ticket;
            public DateTime QueuedAt;
        }

        /// <summary>
        /// Harmony prefix on AIController.Update; returning false skips the original, so native AI
        /// runs only for controllers found in neither table.
        /// </summary>
        static bool BeforeAiUpdate(AIController __instance)
        {
            // Once an owned actor is being removed, never drive its controller
            // during that cleanup; an owned monster is driven only by input.
            object ignored;
            if (removedAi.TryGetValue(__instance, out ignored)) return false;
            MonsterControlServer owner;
            return !aiControllers.TryGetValue(__instance, out owner);
        }

        /// <summary>
        /// Prefix on IVroom.AddActor, where __0 is the actor argument. For a marked actor it
        /// disposes the actor, sets the result to false and skips the original, so the room reports
        /// the add as refused. An exception from Dispose is swallowed so the add is still refused.
        /// </summary>
        static bool BeforeOwnedActorAdd(VActor __0, ref bool __result)
        {
            object ignored;
            if (__0 == null || !removedActors.TryGetValue(__0, out ignored)) return true;
            // Repeated EndOfSession calls and server actor sync must not put a
            // destroyed client-only puppet back into the room.
            try { __0.Dispose(); }
            catch { }
            __result = false; return false;
        }

        /// <summary>
        /// Prefix on VActor.SetPosition. Monitor locks are reentrant, so a SetPosition call made
        /// while this thread already holds gate, for example from inside Pump, still gets in. A
        /// blocked move stops the monster and skips the native position change.
        /// </summary>
        static bool BeforeOwnedPosition(VActor __instance, PosWithRot __0)
        {
            MonsterControlServer owner;
            if (!controllers.TryGetValue(__instance, out owner)) return true;
            lock (owner.gate)
            {
                // The table entry can outlive the control session, because Cleanup sets monster to
                // null without removing the key, so the controller must still own this exact
                // actor.
                if (!ReferenceEquals(owner.monster, __instance)) return true;
                if (owner.view.Pending) return true;
                // While pending, the native simulation positions freely; once
                // controlled, only clear movement segments are accepted.
                if (!owner.view.Active || owner.stopRequested || __0 == null ||
                    !owner.ClearMovementSegment(__instance.PositionVector, __0.pos))
                {
                    owner.StopBlockedMovement();
                    return false;
                }
                return true;
            }
        }

        /// <summary>
        /// Prefix on the nested MovementController.PathMoveContext.OnSimulate. It reads private
        /// fields by name and checks every remaining leg from the current path index onward. Any
        /// unclear leg stops the monster and skips that simulation step.
        /// </summary>
        static bool BeforeOwnedPathSimulation(object __instance)
        {
            VActor actor = GameAdapter.Read(__instance, "m_Owner") as VActor;
            MonsterControlServer owner;
            if (actor == null || !controllers.TryGetValue(actor, out owner)) return true;
            lock (owner.gate)
            {
                if (owner.monster == null) return true;
                if (actor == null || !ReferenceEquals(owner.monster, actor)) return true;
                if (owner.view.Pending) return true;
                IList<Vector3> path = GameAdapter.Read(__instance, "m_PathList") as IList<Vector3>;
                // The index must arrive as a boxed int; any other value, including null, blocks
                // the step.
                object rawIndex = GameAdapter.Read(__instance, "m_CurrentPathIndex");
                if (!owner.view.Active || owner.stopRequested || path == null || !(rawIndex is int) ||
                    !owner.ClearMovementPath(actor.PositionVector, path, (int)rawIndex))
                {
                    owner.StopBlockedMovement();
                    return false;
                }
                return true;
            }
        }

        /// <summary>
        /// Guards every instance field. It is taken by public calls, by the command delegates on
        /// the room thread and by the static prefixes.
        /// </summary>
        readonly object gate = new object();
        readonly Harmony harmony;
        /// <summary>
        /// Used only to pick a random indoor spawn point, always while gate is held.
        /// </summary>
        readonly System.Random random = new System.Random();
        /// <summary>
        /// Master IDs of requested skills, resolved from the view's skill index in SubmitInput and
        /// capped at 8 entries; Pump dequeues at most one per pass.
        /// </summary>
        readonly Queue<int> requestedSkills = new Queue<int>();
        readonly List<RetiredSpawn> retired = new List<RetiredSpawn>();
        MonsterControlInterest interest;
        MonsterBodyLease bodyLease;
        VWorld controlledWorld;
        IVroom controlledRoom;
        VPlayer host;
        VMonster monster;
        /// <summary>
        /// The live state that commands write to. It is replaced wholesale on start, stop and
        /// cleanup, and Snapshot hands out copies of it.
        /// </summary>
        MonsterControlSnapshot view = new MonsterControlSnapshot();
        MonsterControlInput input = new MonsterControlInput();
        string saveKey = "";
        string hostId = "";
        /// <summary>
        /// Incremented by every start, stop, Fail and RetireContext. Inputs must carry the current
        /// value, and a queued command whose captured value differs does nothing.
        /// </summary>
        long generation;
        bool allowed;
        bool disposed;
        bool stopRequested;
        /// <summary>
        /// A 0/1 flag set with Interlocked, so at most one work command is in flight at a time.
        /// </summary>
        int queued;
        /// <summary>
        /// Incremented for each posted command and by RetireContext. ReleaseQueue clears queued
        /// only when its ticket matches, so a stale command's finally block cannot clear the flag
        /// belonging to a newer command.
        /// </summary>
        long queueTicket;
        DateTime startedAt;
        DateTime queuedAt;
        DateTime lastInputAt;
        /// <summary>
        /// Throttles Update to one QueueWork call per 100 ms unless a stop is pending.
        /// </summary>
        DateTime nextPump = DateTime.MinValue;
        /// <summary>
        /// A non-empty token is what marks survival mode; Cleanup resets it to empty.
        /// </summary>
        string survivalToken = "";
        bool moving;
        Func<VMonster> survivalSpawn;
        Func<bool> survivalCurrent;
        /// <summary>
        /// Written by SetSurvivalPlaying without taking gate, hence volatile.
        /// </summary>
        volatile bool survivalPlaying;
        bool IsSurvival { get { return !string.IsNullOrEmpty(survivalToken); } }
        /// <summary>
        /// In survival mode the caller-supplied delegate decides; otherwise the local player must
        /// still be the host whose ID was captured at start.
        /// </summary>
        bool OwnerCurrent()
        {
            return IsSurvival
                ? survivalCurrent != null && survivalCurrent()
                : GameAdapter.Instance != null && GameAdapter.Instance.LocalPlayerId == hostId;
        }

        /// <summary>
        /// Each instance keeps its own Harmony reference for the interest and body-lease helpers,
        /// but only the instance that wins the CompareExchange installs the four static prefixes.
        /// </summary>
        public MonsterControlServer(Harmony harmony)
        {
            if (harmony == null) throw new ArgumentNullException("harmony");
            this.harmony = harmony;
            if (Interlocked.CompareExchange(ref hooksInstalled, 1, 0) == 0)
            {
                try
                {
                    harmony.Patch(AccessTools.Method(typeof(AIController), "Update"),
                        new HarmonyMethod(typeof(MonsterControlServer).GetMethod("BeforeAiUpdate", BindingFlags.Static | BindingFlags.NonPublic)));
                    harmony.Patch(AccessTools.Method(typeof(IVroom), "AddActor"),
                        new HarmonyMethod(typeof(MonsterControlServer).GetMethod("BeforeOwnedActorAdd", BindingFlags.Static | BindingFlags.NonPublic)));
                    harmony.Patch(AccessTools.Method(typeof(VActor), "SetPosition"),
                        new HarmonyMethod(typeof(MonsterControlServer).GetMethod("BeforeOwnedPosition", BindingFlags.Static | BindingFlags.NonPublic)));
                    // Looked up by name with public and non-public binding flags because the type
                    // is nested inside MovementController.
                    Type pathMoveContext = typeof(MovementController).GetNestedType("PathMoveContext",
                        BindingFlags.Public | BindingFlags.NonPublic);
                    harmony.Patch(AccessTools.Method(pathMoveContext, "OnSimulate"),
                        new HarmonyMethod(typeof(MonsterControlServer).GetMethod("BeforeOwnedPathSimulation", BindingFlags.Static | BindingFlags.NonPublic)));
                }
                catch
                {
                    Interlocked.Exchange(ref hooksInstalled, 0);
                    throw;
                }
            }
        }

        /// <summary>
        /// Taking gate ensures the copy is never made while a command is rewriting the view.
        /// </summary>
        public MonsterControlSnapshot Snapshot
        {
            get
            {
                lock (gate)
                {
                    // Callers always receive a defensive copy.
                    return Copy(view);
                }
            }
        }

        /// <summary>
        /// Copies every field and rebuilds each skill entry, so the caller can change the copy or
        /// its skill list without touching the live view.
        /// </summary>
        static MonsterControlSnapshot Copy(MonsterControlSnapshot source)
        {
            var copy = new MonsterControlSnapshot
            {
                Survival = source.Survival,
                TestMode = source.TestMode,
                FirstPerson = source.FirstPerson, DarkVision = source.DarkVision,
                OwnerPlayerId = source.OwnerPlayerId, SurvivalToken = source.SurvivalToken,
                Active = source.Active, Pending = source.Pending, Generation = source.Generation,
                ActorObjectId = source.ActorObjectId, MonsterMasterId = source.MonsterMasterId,
                MonsterName = source.MonsterName, Status = source.Status,
                Health = source.Health, MaxHealth = source.MaxHealth,
                HasServerPosition = source.HasServerPosition, PositionX = source.PositionX,
                PositionY = source.PositionY, PositionZ = source.PositionZ,
                HiddenBodyActorId = source.HiddenBodyActorId
            };
            foreach (MonsterControlSkill skill in source.Skills)
                copy.Skills.Add(new MonsterControlSkill { MasterId = skill.MasterId, Name = skill.Name });
            return copy;
        }

        /// <summary>
        /// Returns an empty list when disposed, when not hosting or when the game data is missing.
        /// It lists only monsters with positive catalog XP and a non-blank PuppetName, and marks as
        /// controllable only those with at least one offensive skill.
        /// </summary>
        public List<MonsterTypeEntry> GetMonsterTypes()
        {
            List<MonsterTypeEntry> types = new List<MonsterTypeEntry>();
            GameAdapter adapter = GameAdapter.Instance;
            if (disposed || adapter == null || !adapter.IsHost) return types;
            ExcelDataManager excel = Data();
            if (excel == null || excel.MonsterInfoDict == null) return types;

            foreach (KeyValuePair<int, MonsterInfo> entry in excel.MonsterInfoDict)
            {
                MonsterInfo info = entry.Value;
                if (info == null || MimesisPowerUps.Core.EnemyCatalog.GetXp(entry.Key, info.Name) <= 0 || string.IsNullOrWhiteSpace(info.PuppetName)) continue;
                bool offensive = HasOffensiveSkill(info, excel);
                types.Add(new MonsterTypeEntry
                {
                    MasterId = entry.Key,
                    Name = MonsterName(info),
                    CanControl = offensive,
                    UnavailableReason = offensive ? "" : "Aucune attaque native pilotable."
                });
            }
            // Sorts by display name, ignoring case, then by MasterId, so equal names keep a stable
            // order: two entries named Otter with IDs 5 and 3 come out as 3, then 5.
            types.Sort(delegate(MonsterTypeEntry a, MonsterTypeEntry b)
            {
                int compare = StringComparer.CurrentCultureIgnoreCase.Compare(a.Name, b.Name);
                return compare != 0 ? compare : a.MasterId.CompareTo(b.MasterId);
            });
            return types;
        }

        /// <summary>
        /// On any refusal it only sets a status message and changes nothing else. On success it
        /// captures the world, save key and host ID, starts a new generation with a pending view
        /// and queues the first command; the monster itself is created later on the room thread.
        /// </summary>
        public void Begin(string expectedSaveKey, int masterId)
        {
            lock (gate)
            {
                if (disposed || !allowed || !ValidHostWorld(GameAdapter.Instance, NativeWorld(), expectedSaveKey))
                {
                    view.Status = "Contrôle réservé à l'hôte dans une expédition prête.";
                    return;
                }
                if (monster != null || view.Pending || view.Active)
                {
                    view.Status = "Quitte le monstre actuel avant d'en choisir un autre.";
                    return;
                }
                // A retired spawn that still holds a body lease means the previous player body has
                // not been restored yet.
                if (retired.Exists(delegate(RetiredSpawn spawn) { return spawn.Body != null; }))
                {
                    view.Status = "Le retour au joueur est encore en cours. Réessaie dans un instant.";
                    return;
                }
                // Caps the backlog of monsters still waiting for native removal at 8.
                if (retired.Count >= 8)
                {
                    view.Status = "Attends la fin du nettoyage des anciens monstres.";
                    return;
                }

                MonsterInfo info = Data() == null ? null : Data().GetMonsterInfo(masterId);
                if (info == null || MimesisPowerUps.Core.EnemyCatalog.GetXp(masterId, info.Name) <= 0 || string.IsNullOrWhiteSpace(info.PuppetName))
                {
                    view.Status = "Ce type de monstre n'est pas disponible.";
                    return;
                }
                if (!HasOffensiveSkill(info, Data()))
                {
                    view.Status = "Cette créature n'a aucune attaque native pilotable.";
                    return;
                }

                // Every later command checks the world against these captured values and gives up
                // if any of them no longer matches.
                controlledWorld = NativeWorld();
                saveKey = expectedSaveKey;
                hostId = GameAdapter.Instance.LocalPlayerId;
                generation++;
                stopRequested = false;
                requestedSkills.Clear();
                input = new MonsterControlInput();
                view = new MonsterControlSnapshot
                {
                    Pending = true, FirstPerson = false, Generation = generation,
                    MonsterMasterId = masterId, MonsterName = MonsterName(info),
                    Status = "Recherche d'un point intérieur pour le monstre…"
                };
                startedAt = DateTime.UtcNow;
                QueueWork();
            }
        }

        /// <summary>
        /// Unlike Begin, it returns without any status message when a precondition fails, requires
        /// the retired list to be empty, and demands catalog XP of at least 10. The owner ID comes
        /// from the caller, and the monster is produced by spawnOnRoomExecutor, which Create calls
        /// on the room's command thread.
        /// </summary>
        internal void BeginSurvival(string expectedSaveKey, string ownerId, int masterId, string token,
            Func<VMonster> spawnOnRoomExecutor, Func<bool> contextIsCurrent, bool testMode = false)
        {
            lock (gate)
            {
                if (disposed || !allowed || view.Active || view.Pending || monster != null || retired.Count != 0 ||
                    string.IsNullOrEmpty(ownerId) || string.IsNullOrEmpty(token) || spawnOnRoomExecutor == null ||
                    contextIsCurrent == null || !contextIsCurrent() || !ValidHostWorld(GameAdapter.Instance, NativeWorld(), expectedSaveKey)) return;
                MonsterInfo info = Data() == null ? null : Data().GetMonsterInfo(masterId);
                if (info == null || MimesisPowerUps.Core.EnemyCatalog.GetXp(masterId, info.Name) < 10 || !HasOffensiveSkill(info, Data())) return;
                survivalToken = token; survivalSpawn = spawnOnRoomExecutor; survivalCurrent = contextIsCurrent; survivalPlaying = false;
                controlledWorld = NativeWorld(); saveKey = expectedSaveKey; hostId = ownerId; generation++;
                stopRequested = false; requestedSkills.Clear(); input = new MonsterControlInput();
                view = new MonsterControlSnapshot { Pending = true, Generation = generation, MonsterMasterId = masterId, MonsterName = MonsterName(info), Survival = true, FirstPerson = true, DarkVision = true, OwnerPlayerId = ownerId, SurvivalToken = token, TestMode = testMode, Status = "Apparition du monstre dans le bâtiment…" };
                startedAt = DateTime.UtcNow; QueueWork();
            }
        }
        /// <summary>
        /// While this is false, Pump keeps the survival monster still and discards skill requests.
        /// </summary>
        internal void SetSurvivalPlaying(bool playing) { survivalPlaying = playing; }

        /// <summary>
        /// Input is dropped unless control is active, no stop is pending and its generation
        /// matches. A single non-finite field discards the whole input.
        /// </summary>
        public void SubmitInput(MonsterControlInput value)
        {
            if (value == null) return;
            lock (gate)
            {
                if (disposed || !view.Active || stopRequested || value.Generation != generation) return;
                // Exit is ignored in survival mode, so input alone cannot end a survival session.
                if (value.Exit) { if (!IsSurvival) StopLocked("Retour au joueur."); return; }
                if (!Finite(value.MoveX) || !Finite(value.MoveZ) || !Finite(value.Yaw) ||
                    !Finite(value.AimX) || !Finite(value.AimY) || !Finite(value.AimZ)) return;

                // Scales the move vector down to unit length only when it is longer than 1. For
                // example (3, 4) has length 5, giving factor 0.2 and (0.6, 0.8), while (0.3, 0.4)
                // is kept as is. The C# remainder keeps the sign, so Yaw 370 becomes 10 and -370
                // becomes -10.
                float length = (float)Math.Sqrt(value.MoveX * value.MoveX + value.MoveZ * value.MoveZ);
                if (length > 1f) length = 1f / length; else length = 1f;
                input = new MonsterControlInput
                {
                    Generation = value.Generation, MoveX = value.MoveX * length,
                    MoveZ = value.MoveZ * length, Yaw = value.Yaw % 360f,
                    Sprint = value.Sprint, AimX = value.AimX, AimY = value.AimY,
                    AimZ = value.AimZ
                };
                lastInputAt = DateTime.UtcNow;
                // Out-of-range indexes and requests beyond 8 queued skills are ignored without any
                // message.
                if (value.SkillIndex >= 0 && value.SkillIndex < view.Skills.Count && requestedSkills.Count < 8)
                    requestedSkills.Enqueue(view.Skills[value.SkillIndex].MasterId);
            }
        }

        /// <summary>
        /// Recomputes allowed, queues retired cleanup and stops an active or pending session when
        /// control is no longer permitted. It then retires the context on a stuck command or a
        /// changed world, and otherwise posts a work command at most every 100 ms.
        /// </summary>
        public void Update(bool mayControl)
        {
            lock (gate)
            {
                allowed = mayControl && !disposed;
                QueueRetiredCleanup();
                if (!allowed)
                {
                    if (view.Active || view.Pending) StopLocked("Contrôle arrêté : la partie ou la zone a changé.");
                }
                if (controlledWorld == null) return;
                // A command executor normally runs within one Unity frame. If
                // the native owner dies, the executor can disappear with it.
                // Retiring here makes the small per-room pending state reusable
                // in both single-player and host mode instead of wedging silently.
                if (queued != 0 && (DateTime.UtcNow - queuedAt).TotalSeconds > 3)
                {
                    view.Status = "Le serveur n'a pas répondu. Tu peux réessayer le contrôle.";
                    RetireContext();
                    return;
                }
                // Covers a stopped world, a different native world and a different save, all of
                // which invalidate the captured context.
                if (!controlledWorld.Running || !ReferenceEquals(NativeWorld(), controlledWorld) ||
                    GameAdapter.Instance == null || GameAdapter.Instance.SaveKey != saveKey)
                {
                    view.Status = "Contrôle arrêté : la partie a changé.";
                    RetireContext();
                    return;
                }
                // A pending stop bypasses the throttle so its cleanup command is posted promptly;
                // QueueWork still returns early if a command is already in flight.
                if (DateTime.UtcNow < nextPump && !stopRequested) return;
                nextPump = DateTime.UtcNow.AddMilliseconds(100);
                QueueWork();
            }
        }

        public void Stop() { lock (gate) StopLocked("Retour au joueur."); }

        /// <summary>
        /// Does nothing if a stop is already pending or there is nothing to stop. The interest and
        /// body lease are only suspended here; the queued command sees stopRequested and runs
        /// Cleanup(true) on the room thread, where native removal happens.
        /// </summary>
        void StopLocked(string message)
        {
            if (stopRequested || (controlledWorld == null && !view.Active && !view.Pending)) return;
            generation++;
            stopRequested = true;
            requestedSkills.Clear();
            input = new MonsterControlInput();
            if (interest != null) interest.Suspend();
            if (bodyLease != null) bodyLease.Suspend();
            view = new MonsterControlSnapshot { Generation = generation, Status = message };
            QueueWork();
        }

        /// <summary>
        /// Captures the world and generation so the command can detect that it has been superseded.
        /// Before a room is resolved it posts to the room manager's private _commandExecutor;
        /// afterwards it posts to the room's own executor. If the executor is missing, refuses the
        /// command or throws, the context is retired.
        /// </summary>
        void QueueWork()
        {
            VWorld world = controlledWorld;
            long operationGeneration = generation;
            if (world == null) return;
            if (Interlocked.CompareExchange(ref queued, 1, 0) != 0) return;
            long commandTicket = ++queueTicket;
            queuedAt = DateTime.UtcNow;
            try
            {
                CommandExecutor roomExecutor = controlledRoom == null
                    ? GameAdapter.Read(world.VRoomManager, "_commandExecutor") as CommandExecutor
                    : controlledRoom.GetCommandExecutor();
                if (roomExecutor == null || !roomExecutor.Invoke(new Command(delegate
                {
                    try
                    {
                        lock (gate)
                        {
                            // A different world means this command belongs to a finished session.
                            if (!ReferenceEquals(world, controlledWorld)) return;
                            // A cancelled or superseded generation must never take
                            // ownership of a newly-started native AI/reachability pass.
                            if (queueTicket != commandTicket) return;
                            // The stop and dispose paths end here, so Cleanup(true) removes the
                            // monster on the room's own thread.
                            if (stopRequested || disposed || !allowed) { Cleanup(true); return; }
                            if (operationGeneration != generation) return;
                            if (monster == null && view.Pending)
                            {
                                if (controlledRoom == null)
                                {
                                    // Survival mode does not require the owner to be the host.
                                    host = FindHost(world, hostId, !IsSurvival);
                                    controlledRoom = host == null ? null : host.VRoom;
                                    // The room must be a dungeon room that is playable, not ending
                                    // its session and managed by this world's room manager.
                                    if (!(controlledRoom is DungeonRoom) || controlledRoom.IsSessionEnding ||
                                        !controlledRoom.IsPlayable() || !ReferenceEquals(controlledRoom.RoomManager, world.VRoomManager))
                                    {
                                        Fail("Entre dans une zone d'expédition pour contrôler un monstre.");
                                        return;
                                    }
                                    // Creation and reachability need a second command on
                                    // the resolved native owner room's authoritative thread.
                                    ReleaseQueue(commandTicket);
                                    // The queue must be released before re-queuing, since
                                    // QueueWork returns early while queued is 1. The finally
                                    // block's ReleaseQueue then sees a newer ticket and leaves the
                                    // new command's flag alone.
                                    QueueWork(); return;
                                }
                                Create();
                            }
                            else Pump();
                        }
                    }
                    catch (Exception error)
                    {
                        lock (gate)
                        {
                            // An error from a superseded command is ignored so it cannot tear down
                            // a newer session.
                            if (!ReferenceEquals(world, controlledWorld) || queueTicket != commandTicket) return;
                            view.Status = "Contrôle impossible (" + error.GetType().Name + ").";
                            // Cleanup resets stopRequested at its end; setting it first keeps the
                            // position prefixes blocking while the cleanup runs.
                            stopRequested = true; Cleanup(true);
                        }
                    }
                    finally { ReleaseQueue(commandTicket); }
                })))
                {
                    // The executor refused the command, so nothing will ever release the flag
                    // except this path.
                    ReleaseQueue(commandTicket);
                    view.Status = "Le serveur n'accepte pas le contrôle pour le moment.";
                    RetireContext();
                }
            }
            catch
            {
                // Reading the executor or calling Invoke threw; the context is retired the same
                // way as a refusal.
                ReleaseQueue(commandTicket);
                view.Status = "Le serveur de la zone n'est pas disponible.";
                RetireContext();
            }
        }
        /// <summary>
        /// Taking gate keeps the ticket check and the flag reset atomic with respect to QueueWork.
        /// </summary>
        void ReleaseQueue(long ticket) { lock (gate) { if (queueTicket == ticket) Interlocked.Exchange(ref queued, 0); } }

        // Keep a retired monster's actor until the room's own command thread
        // can remove it.
        void RetireContext()
        {
            // Used when the session must end off the room thread. The monster is marked as removed
            // and moved, together with its suspended interest and lease, into retired so a later
            // room command can restore and remove them. Cleanup(false) then resets local state
            // without touching native objects. Bumping queueTicket and clearing queued make any
            // in-flight command fail its ticket check.
            if (interest != null) interest.Suspend();
            if (bodyLease != null) bodyLease.Suspend();
            if (monster != null && controlledWorld != null && controlledRoom != null && controlledWorld.Running)
            {
                MarkOwnedRemoval(monster);
                retired.Add(new RetiredSpawn
                {
                    World = controlledWorld, Room = controlledRoom, Monster = monster,
                    Interest = interest, Body = bodyLease
                });
                interest = null; bodyLease = null;
            }
            generation++;
            Cleanup(false);
            queueTicket++; Interlocked.Exchange(ref queued, 0);
            QueueRetiredCleanup();
        }

        /// <summary>
        /// Iterates over a copy because entries are removed during the loop. A world that has
        /// stopped is dropped at once without native changes. Otherwise one cleanup command is
        /// posted per entry, and an entry whose removal fails is marked not queued so the next
        /// Update posts it again.
        /// </summary>
        void QueueRetiredCleanup()
        {
            foreach (RetiredSpawn spawn in new List<RetiredSpawn>(retired))
            {
                if (!spawn.World.Running)
                {
                    if (spawn.Interest != null) spawn.Interest.Clear(false);
                    if (spawn.Body != null) spawn.Body.Abandon();
                    retired.Remove(spawn);
                    continue;
                }
                // A short overlapping pass is safe; only abandon a pass that the
                // executor never completed (for example during shutdown).
                if (spawn.Queued && (DateTime.UtcNow - spawn.QueuedAt).TotalSeconds <= 3) continue;
                spawn.Queued = true;
                spawn.QueuedAt = DateTime.UtcNow;
                long ticket = ++spawn.Ticket;
                try
                {
                    CommandExecutor executor = spawn.Room.GetCommandExecutor();
                    if (executor == null || !executor.Invoke(new Command(delegate
                    {
                        lock (gate)
                        {
                            // Skips the work if the entry was already handled or a newer attempt
                            // has been posted.
                            if (!retired.Contains(spawn) || spawn.Ticket != ticket) return;
                            try
                            {
                                if (spawn.Interest != null) spawn.Interest.Clear(spawn.World.Running);
                                if (spawn.Body != null)
                                {
                                    // The player body is restored only while the spawn's world is
                                    // still the current native world; otherwise the lease is
                                    // abandoned.
                                    if (ReferenceEquals(NativeWorld(), spawn.World)) spawn.Body.Restore();
                                    else spawn.Body.Abandon();
                                    spawn.Body = null;
                                }
                                if (TryRemoveOwned(spawn.Room, spawn.Monster)) retired.Remove(spawn);
                                else spawn.Queued = false;
                            }
                            catch { spawn.Queued = false; }
                        }
                    })))
                        spawn.Queued = false;
                }
                catch { spawn.Queued = false; }
            }
        }

        /// <summary>
        /// Runs on the room's command thread under gate and checks the world, owner, host and room
        /// again, since they may have changed since Begin. The view stays pending here; Pump
        /// activates control once the room actually lists the new actor.
        /// </summary>
        void Create()
        {
            if (!ValidHostWorld(GameAdapter.Instance, controlledWorld, saveKey) || !OwnerCurrent())
            { Fail("La partie a changé avant la création du monstre."); return; }
            // The host must still be in the controlled room, alive, not wasted, the host unless in
            // survival mode, and still carry the ID captured at start, formatted with the
            // invariant culture.
            if (host == null || !ReferenceEquals(host.VRoom, controlledRoom) || host.Wasted ||
                host.LifeCycle != VCreatureLifeCycle.Alive || (!IsSurvival && !host.IsHost) ||
                host.SteamID.ToString(CultureInfo.InvariantCulture) != hostId)
            { Fail("Le joueur hôte n'est plus disponible dans cette zone."); return; }
            if (!(controlledRoom is DungeonRoom) || controlledRoom.IsSessionEnding || !controlledRoom.IsPlayable() ||
                !ReferenceEquals(controlledRoom.RoomManager, controlledWorld.VRoomManager))
            { Fail("Entre dans une zone d'expédition pour contrôler un monstre."); return; }

            MonsterInfo info = Data().GetMonsterInfo(view.MonsterMasterId);
            if (info == null || !HasOffensiveSkill(info, Data()))
            { Fail("Ce monstre n'a pas de capacité offensive pilotable."); return; }
            // Stops the host player's own movement before control passes to the monster.
            host.MovementControlUnit.StopMove(true, false);
            PosWithRot spawn = null;
            // A survival monster comes from the caller's spawn delegate; any other monster is
            // created at a random native indoor monster spawn point.
            if (IsSurvival) monster = survivalSpawn == null ? null : survivalSpawn();
            else
            {
                spawn = PickIndoorPoint(controlledWorld, controlledRoom, info.MoveCollisionRadius);
                if (spawn == null)
                { Fail("Aucun point d'apparition intérieur valide dans cette zone."); return; }
                monster = controlledRoom.CreateMonster(view.MonsterMasterId, spawn, true, "", "", ReasonOfSpawn.StageSpawn);
            }
            if (monster == null)
            { Fail("Le jeu a refusé la création du monstre."); return; }

            // Registering here is what turns on the AI, position and path prefixes for this
            // monster.
            controllers.Add(monster, this);
            if (monster.AIControlUnit != null) aiControllers.Add(monster.AIControlUnit, this);
            // Survival monsters cannot deal harm.
            if (IsSurvival) monster.SetHarmBlocked(true);
            view.ActorObjectId = monster.ObjectID;
            // The lease's ActorObjectId is later reported to clients as HiddenBodyActorId.
            bodyLease = new MonsterBodyLease(harmony, host, IsSurvival);
            view.Status = "Le monstre apparaît…";
            monster.MovementControlUnit.StopMove(true, false);
            RefreshVitalState(); RefreshSkills();
        }

        /// <summary>
        /// Runs on every command after creation, after checking again that the world, owner, host,
        /// room and monster are all still valid. In each pass it reapplies the harm block, keeps
        /// the host still, refreshes vitals, interest and skills, and then applies movement and at
        /// most one queued skill.
        /// </summary>
        void Pump()
        {
            if (!ValidHostWorld(GameAdapter.Instance, controlledWorld, saveKey) || !OwnerCurrent() || host == null ||
                !ReferenceEquals(host.VRoom, controlledRoom) || host.Wasted ||
                host.LifeCycle != VCreatureLifeCycle.Alive || controlledRoom == null ||
                controlledRoom.IsSessionEnding || !controlledRoom.IsPlayable() ||
                !ReferenceEquals(controlledRoom.RoomManager, controlledWorld.VRoomManager) || monster == null)
            { Fail("Contrôle terminé : joueur ou zone indisponible."); return; }

            VActor resolved = controlledRoom.FindActorByObjectID(monster.ObjectID);
            // A Created lifecycle or an actor the room cannot resolve yet means the native spawn
            // has not finished; Pump waits up to 15 seconds from startedAt.
            if (view.Pending && (resolved == null || monster.LifeCycle == VCreatureLifeCycle.Created))
            {
                if ((DateTime.UtcNow - startedAt).TotalSeconds > 15)
                    Fail("Le monstre n'a pas terminé son apparition.");
                return; // Spawn timing is native; wait until the monster is in the room.
            }
            if (!ReferenceEquals(resolved, monster) || monster.LifeCycle != VCreatureLifeCycle.Alive)
            { Fail("Le monstre est mort ou a quitté la zone."); return; }
            // The first pass that sees the monster alive in the room switches the view from
            // pending to active and attaches the interest helper.
            if (view.Pending)
            {
                interest = new MonsterControlInterest(harmony);
                interest.Attach(host, monster, IsSurvival ? survivalCurrent : null);
                view.Pending = false; view.Active = true; lastInputAt = DateTime.UtcNow;
                view.HiddenBodyActorId = bodyLease == null ? 0 : bodyLease.ActorObjectId;
                view.Status = "Monstre contrôlé.";
                RefreshSkills();
                bool attack = false;
                foreach (MonsterControlSkill skill in view.Skills)
                    if (SkillPriority(Data().GetSkillInfo(skill.MasterId)) == 0) attack = true;
                // Still a valid test of movement and aiming, but never imply a
                // native ranged weapon the creature does not actually have.
                if (!attack) view.Status = "Monstre contrôlé. Cette créature n'a pas d'attaque offensive native.";
            }
            // Input 1 second old zeroes movement but keeps control. Input 3 seconds old ends
            // control outside survival mode, while survival mode allows up to 10 seconds.
            float staleSeconds = IsSurvival ? 10f : 2f;
            if ((DateTime.UtcNow - lastInputAt).TotalSeconds > staleSeconds)
            { Fail("Contrôle arrêté : commandes du monstre interrompues."); return; }

            // If input disconnects for a moment, come to rest but keep the monster.
            if ((DateTime.UtcNow - lastInputAt).TotalMilliseconds > 500)
            {
                // The stored input is changed in place; the next SubmitInput replaces it with
                // fresh values.
                input.MoveX = 0; input.MoveZ = 0; requestedSkills.Clear();
            }
            // The harm block is reapplied on every pass, not only at creation.
            if (IsSurvival) monster.SetHarmBlocked(true);
            host.MovementControlUnit.StopMove(true, false);
            RefreshVitalState();
            if (interest != null) interest.Update();
            RefreshSkills();
            // While survival play is paused, the monster is held still and queued skill requests
            // are dropped.
            if (IsSurvival && !survivalPlaying) { StopBlockedMovement(); requestedSkills.Clear(); return; }
            ApplyMovement();
            if (requestedSkills.Count > 0) UseSkill(requestedSkills.Dequeue());
        }

        /// <summary>
        /// Turns the monster to the input yaw on every pass, and stops it only once when the
        /// direction falls to zero. The goal is the straight-line end point from
        /// GetStraightLineEndPoint with 2f as its last argument, along a direction of at most unit
        /// length. A move starts only when both the straight segment and every leg of the found
        /// path are clear, using Run when sprinting and the monster has a positive move speed.
        /// </summary>
        void ApplyMovement()
        {
            if (monster.MovementControlUnit == null) return;
            monster.MovementControlUnit.TurnAngle(input.Yaw, 0f);
            Vector3 direction = new Vector3(input.MoveX, 0, input.MoveZ);
            if (direction.sqrMagnitude < .0001f)
            {
                if (moving) monster.MovementControlUnit.StopMove(true, false);
                moving = false;
                return;
            }
            Vector3 origin = monster.PositionVector;
            Vector3 endpoint = controlledWorld.GetStraightLineEndPoint(origin, direction, 2f);
            if (!Finite(endpoint) || !NavMeshConstants.IsValid(endpoint) || !controlledRoom.ValidPosition(endpoint))
            { monster.MovementControlUnit.StopMove(true, false); moving = false; return; }

            // While a skill forbids movement it returns without stopping, so the native skill
            // keeps control of the body.
            if (monster.SkillControlUnit != null && !monster.SkillControlUnit.IsMovementAllowedBySkill()) return;
            List<Vector3> path = new List<Vector3>();
            // Some NavMesh projections can return a valid-looking destination
            // yet no buildable route; simply leave the monster where it is.
            if (!ClearMovementSegment(origin, endpoint) ||
                !monster.MovementControlUnit.FindPath(endpoint, ref path) ||
                !ClearMovementPath(origin, path, 0))
            { StopBlockedMovement(); return; }
            // Sprint runs only when the monster has a move speed stat.
            ActorMoveType mode = input.Sprint && monster.StatControlUnit != null && monster.StatControlUnit.GetSpecificStatValue(StatType.MoveSpeed) > 0
                ? ActorMoveType.Run : ActorMoveType.Walk;
            PathMoveResult result = monster.MovementControlUnit.PathMoveStart(endpoint, mode, false, false);
            // The flag records whether a path move is running, so a zero input later triggers a
            // single StopMove.
            moving = result == PathMoveResult.Started || result == PathMoveResult.Moving;
        }

        /// <summary>
        /// True only when the world, room, monster and host are all still valid, both points are
        /// finite, the target is on the NavMesh and valid for the room, and no closed door lies
        /// between the two points. The position and path prefixes rely on the same test.
        /// </summary>
        bool ClearMovementSegment(Vector3 origin, Vector3 target)
        {
            return controlledWorld != null && controlledWorld.Running && controlledRoom != null && monster != null &&
                ReferenceEquals(monster.VRoom, controlledRoom) && Finite(origin) && Finite(target) &&
                monster.LifeCycle == VCreatureLifeCycle.Alive && host != null &&
                ReferenceEquals(host.VRoom, controlledRoom) && host.LifeCycle == VCreatureLifeCycle.Alive &&
                !host.Wasted && ValidHostWorld(GameAdapter.Instance, controlledWorld, saveKey) && NavMeshConstants.IsValid(target) &&
                controlledRoom.ValidPosition(target) &&
                !controlledWorld.IsHitBlockedByClosedDoor(origin, target);
        }

        /// <summary>
        /// Checks each consecutive leg starting from the given origin: for path [A, B, C] with
        /// index 1 it tests origin to B, then B to C. An index equal to the path's count checks
        /// nothing and returns true.
        /// </summary>
        bool ClearMovementPath(Vector3 origin, IList<Vector3> path, int index)
        {
            if (path == null || index < 0 || index > path.Count) return false;
            for (int i = index; i < path.Count; i++)
            {
                if (!ClearMovementSegment(origin, path[i])) return false;
                origin = path[i];
            }
            return true;
        }

        /// <summary>
        /// Swallows exceptions because it is also called from inside the Harmony prefixes.
        /// </summary>
        void StopBlockedMovement()
        {
            moving = false;
            try { if (monster != null && monster.MovementControlUnit != null) monster.MovementControlUnit.StopMove(true, false); }
            catch { }
        }

        /// <summary>
        /// Clamps the health values: a MaxHP of -5 becomes 0, and HP 120 with max 100 becomes 100.
        /// An invalid position leaves the previous coordinates in place with HasServerPosition set
        /// to false.
        /// </summary>
        void RefreshVitalState()
        {
            if (monster.StatControlUnit != null)
            {
                view.MaxHealth = Math.Max(0, monster.StatControlUnit.GetSpecificStatValue(StatType.MaxHP));
                view.Health = Math.Max(0, Math.Min(view.MaxHealth, monster.StatControlUnit.GetCurrentHP()));
            }
            Vector3 position = monster.PositionVector;
            view.HasServerPosition = Finite(position) && NavMeshConstants.IsValid(position);
            if (view.HasServerPosition)
            { view.PositionX = position.x; view.PositionY = position.y; view.PositionZ = position.z; }
        }

        /// <summary>
        /// Rebuilds the list from the monster's current slots, sorted by SkillPriority and then by
        /// ID. Each name is the last dot-separated part of the animation state, humanized, so
        /// Layer.HeavyAttack_01 becomes Heavy Attack 01. A blank name falls back to a numbered
        /// default based on the list's current length, and slots without skill info are neither
        /// listed nor counted.
        /// </summary>
        void RefreshSkills()
        {
            view.Skills.Clear();
            if (monster == null || monster.SkillControlUnit == null || Data() == null) return;
            List<int> slots = new List<int>(monster.SkillControlUnit.GetSkillSlots());
            slots.Sort(delegate(int a, int b)
            {
                int rank = SkillPriority(Data().GetSkillInfo(a)).CompareTo(SkillPriority(Data().GetSkillInfo(b)));
                return rank != 0 ? rank : a.CompareTo(b);
            });
            foreach (int id in slots)
            {
                SkillInfo info = Data().GetSkillInfo(id);
                if (info == null) continue;
                string anim = info.SkillAnimationState ?? "";
                int cut = anim.LastIndexOf('.');
                if (cut >= 0) anim = anim.Substring(cut + 1);
                anim = Humanize(anim);
                view.Skills.Add(new MonsterControlSkill
                {
                    MasterId = id,
                    Name = string.IsNullOrWhiteSpace(anim) ? "Attaque " + (view.Skills.Count + 1).ToString(CultureInfo.InvariantCulture) : anim
                });
            }
        }

        /// <summary>
        /// Returns 0 for offensive skills, 1 for reload rows, 2 for anything else and 4 for missing
        /// info. The text check is a plain substring test, so BombAttackEnd scores 2 because it
        /// contains End.
        /// </summary>
        static int SkillPriority(SkillInfo info)
        {
            if (info == null) return 4;
            string meaning = info.SkillAnimationState ?? "";
            // Native monster entries use these names for real actions: Attack,
            // Hang On, Grapple, and Bomb Attack. Keep reload/end rows available
            // but sort real damaging commands first.
            if ((meaning.IndexOf("Attack", StringComparison.OrdinalIgnoreCase) >= 0 ||
                 meaning.IndexOf("Grapple", StringComparison.OrdinalIgnoreCase) >= 0 ||
                 meaning.IndexOf("HangOn", StringComparison.OrdinalIgnoreCase) >= 0 ||
                 meaning.IndexOf("Bomb", StringComparison.OrdinalIgnoreCase) >= 0) &&
                meaning.IndexOf("Wait", StringComparison.OrdinalIgnoreCase) < 0 &&
                meaning.IndexOf("End", StringComparison.OrdinalIgnoreCase) < 0) return 0;
            return meaning.IndexOf("Reload", StringComparison.OrdinalIgnoreCase) >= 0 ? 1 : 2;
        }

        // A creature is controllable only if one of its skills is a real attack.
        static bool HasOffensiveSkill(CreatureAIInfo info, ExcelDataManager data)
        {
            // Checks the creature's data-table skill list rather than a spawned monster's slots,
            // so it can be used before any monster exists.
            if (info == null || data == null || info.SkillList == null) return false;
            foreach (int id in info.SkillList)
                if (SkillPriority(data.GetSkillInfo(id)) == 0) return true;
            return false;
        }

        /// <summary>
        /// The skill must be both shown in the view and held in the monster's current slots. Among
        /// the allowed players in range, it picks the one nearest the aim point and then sends the
        /// native AI skill request with that aim point.
        /// </summary>
        void UseSkill(int id)
        {
            int index = view.Skills.FindIndex(delegate(MonsterControlSkill skill) { return skill.MasterId == id; });
            if (index < 0 || monster.SkillControlUnit == null) return;
            // Skills can be resolved at queue time or injected later. Never send
            // a native skill request that this monster was not granted.
            if (!monster.SkillControlUnit.GetSkillSlots().Contains(id)) return;
            SkillInfo info = Data().GetSkillInfo(id);
            if (info == null) return;

            // Resolve a concrete enemy under the pointing direction/range.
            Vector3 origin = monster.PositionVector;
            Vector3 aimed = new Vector3(input.AimX, input.AimY, input.AimZ);
            Vector3 delta = aimed - origin;
            // Range is the larger of MaxRange and AllowRange, limited to 0 to 150. For example,
            // with origin (0, 0, 0), aim (0, 0, 40) and range 10, the aim point becomes (0, 0,
            // 10).
            float maxRange = Math.Max(0f, Math.Min(150f,
                Math.Max(info.MaxRange, info.AllowRange)));
            aimed = delta.sqrMagnitude > .001f
                ? origin + delta.normalized * Math.Min(maxRange, delta.magnitude)
                : origin;

            VPlayer target = null;
            float best = float.MaxValue;
            controlledRoom.IterateAllPlayer(delegate(VPlayer candidate)
            {
                // Excludes the host, leased bodies, players untargetable through passive control,
                // and wasted or dead players.
                if (candidate == null || ReferenceEquals(candidate, host) ||
                    MonsterBodyLease.IsLeased(candidate) || (candidate.UntargetReason & Mimic.Actors.UntargetReason.UTR_PASSIVE_CONTROL) != 0 || candidate.Wasted ||
                    candidate.LifeCycle != VCreatureLifeCycle.Alive) return;
                Vector3 spoke = candidate.PositionVector - origin;
                if (!monster.SkillControlUnit.CanUseSkillByRange(candidate, info.MinRange, info.MaxRange, info.AllowRange)) return;
                // Candidates must lie within about 78 degrees of the aim direction, since
                // acos(0.2) is about 78.5. When the aim point is at the origin the cone test is
                // skipped and any player in range qualifies.
                if (delta.sqrMagnitude > .001f && Vector3.Dot(spoke.normalized, delta.normalized) < .2f) return;
                // No teleporting/aiming through walls at a player around a corner.
                if (controlledWorld.IsHitBlockedByClosedDoor(origin, candidate.PositionVector) ||
                    controlledWorld.IsHitBlockedByNavWall(origin, candidate.PositionVector, .1f)) return;
                float aim = (candidate.PositionVector - aimed).sqrMagnitude;
                if (aim < best) { best = aim; target = candidate; }
            });

            // Targeted attacks are never cast server-side on empty air. AoE skills still
            // work because they do not require a locked target.
            if (info.TargetingType == SkillTargetingType.TargetingEnemy && target == null)
            { view.Status = "Vise un joueur vivant à portée de cette attaque."; return; }
            long generatedMasterID = 0L;
            bool ok = monster.SkillControlUnit.UseSkillReqByAI(target, new List<Vector3> { aimed }, id,
                ref generatedMasterID, SkillFlags.None, null, true);
            view.Status = ok
                ? "Capacité utilisée : " + view.Skills[index].Name + "."
                : "Capacité indisponible : portée, animation ou recharge native.";
        }

        /// <summary>
        /// Reads the room's private spawn dictionary and keeps only indoor native monster, boss or
        /// buff markers that are finite, valid for the room and safely inside the NavMesh with a
        /// radius of at least 0.1. It returns the Clone() of one point chosen at random, or null
        /// when there is none.
        /// </summary>
        PosWithRot PickIndoorPoint(VWorld world, IVroom room, float radius)
        {
            var dictionary = GameAdapter.Read(room, "_spawnedActorDatas") as IDictionary;
            var points = new List<PosWithRot>();
            if (dictionary != null) foreach (DictionaryEntry entry in dictionary)
            {
                var data = entry.Value as SpawnedActorData;
                if (data == null || !data.IsIndoor || data.Pos == null || !Finite(data.Pos.pos)) continue;
                // Only reuse native monster spawn points; player/object
                // points can be valid geometry yet a terrible first foot spot.
                if (data.MarkerType != MapMarkerType.Monster && data.MarkerType != MapMarkerType.MapBossMonster && data.MarkerType != MapMarkerType.BuffMonster) continue;
                if (room.ValidPosition(data.Pos.pos) &&
                    world.IsSafelyInsideNavMesh(data.Pos.pos, Math.Max(.1f, radius)))
                    points.Add(data.Pos);
            }
            return points.Count == 0 ? null : points[random.Next(points.Count)].Clone();
        }

        void Fail(string message)
        {
            // Called on the room thread, so Cleanup(true) can remove the monster at once. The
            // generation bump rejects any input still in flight, and Cleanup itself resets
            // stopRequested.
            view.Status = message; generation++; stopRequested = true; Cleanup(true);
        }

        void Cleanup(bool mutateNative = true)
        {
            // The status message survives the reset and stays visible to clients.
            string status = view.Status;
            if (interest != null)
            {
                // If clearing throws, the interest is at least suspended before it is dropped.
                try { interest.Clear(mutateNative); }
                catch { interest.Suspend(); }
                interest = null;
            }
            if (bodyLease != null)
            {
                if (mutateNative) bodyLease.Restore(); else bodyLease.Abandon();
                bodyLease = null;
            }
            if (monster != null)
            {
                // Mark before mutating natively. State transitions can emit
                // observable events synchronously; our own AddActor/AI gates
                // must not keep reattaching an actor that is intentionally gone.
                MarkOwnedRemoval(monster);
                // When the world has stopped, or native removal is not allowed, the monster is
                // only marked. A failed removal is kept in retired, without interest or lease, for
                // a later retry.
                if (mutateNative && controlledRoom != null && controlledWorld != null && controlledWorld.Running)
                    if (!TryRemoveOwned(controlledRoom, monster))
                        retired.Add(new RetiredSpawn { World = controlledWorld, Room = controlledRoom, Monster = monster });
            }
            // Once this runs the controller is idle, and Begin or BeginSurvival can start a new
            // session.
            monster = null; host = null; controlledRoom = null; controlledWorld = null; saveKey = ""; hostId = ""; moving = false;
            survivalToken = ""; survivalSpawn = null; survivalCurrent = null;
            requestedSkills.Clear(); input = new MonsterControlInput(); stopRequested = false;
            view = new MonsterControlSnapshot { Generation = generation, Status = status };
        }

        /// <summary>
        /// Reports success whenever the room no longer resolves this ID to this exact instance. An
        /// unknown ID or a different actor under the same ID is left untouched. RemoveActor(int) is
        /// looked up by reflection and its errors are swallowed, so the final lookup decides the
        /// result.
        /// </summary>
        static bool TryRemoveOwned(IVroom room, VMonster owned)
        {
            VActor resolved = room.FindActorByObjectID(owned.ObjectID);
            // The real monster is already gone. Never dispose a same-ID replacement.
            if (resolved == null) return true;
            if (!ReferenceEquals(resolved, owned)) return true;
            try { if (owned.MovementControlUnit != null) owned.MovementControlUnit.StopMove(true, false); }
            catch { }
            // Synchronous native removal. If it is not safely reachable, keep
            // client AI/spawn attempts suppressed rather than falling back to Unity.
            try
            {
                var remove = typeof(IVroom).GetMethod("RemoveActor", BindingFlags.Public | BindingFlags.Instance,
                    null, new Type[] { typeof(int) }, null);
                if (remove != null) remove.Invoke(room, new object[] { owned.ObjectID });
            }
            catch { }
            return !ReferenceEquals(room.FindActorByObjectID(owned.ObjectID), owned);
        }

        static void MarkOwnedRemoval(VMonster owned)
        {
            // GetValue adds an entry only if none exists, so marking the same monster twice does
            // no harm.
            removedActors.GetValue(owned, delegate { return new object(); });
            if (owned.AIControlUnit != null) removedAi.GetValue(owned.AIControlUnit, delegate { return new object(); });
        }

        /// <summary>
        /// Scans every room in the manager's private _vrooms for a live, non-wasted player whose ID
        /// string matches, and only a host when requireHost is set. It returns null if no player
        /// matches or if two different players do.
        /// </summary>
        internal static VPlayer FindHost(VWorld world, string id, bool requireHost)
        {
            VPlayer found = null; bool duplicate = false;
            var rooms = GameAdapter.Read(world.VRoomManager, "_vrooms") as IDictionary;
            if (rooms == null) return null;
            foreach (DictionaryEntry entry in rooms)
            {
                IVroom room = entry.Value as IVroom; if (room == null) continue;
                room.IterateAllPlayer(delegate(VPlayer player)
                {
                    if (player == null || (requireHost && !player.IsHost) ||
                        player.Wasted || player.LifeCycle != VCreatureLifeCycle.Alive ||
                        player.SteamID.ToString(CultureInfo.InvariantCulture) != id) return;
                    // Seeing the same player object again does not count as a duplicate.
                    if (found != null && !ReferenceEquals(found, player)) duplicate = true; else found = player;
                });
            }
            return duplicate ? null : found;
        }

        /// <summary>
        /// The adapter must be hosting, the world must be running and be the same object in both
        /// the hub's vworld field and the adapter's private world field, and the key must be
        /// non-empty and equal to the adapter's current save key.
        /// </summary>
        static bool ValidHostWorld(GameAdapter adapter, VWorld world, string key)
        {
            return adapter != null && adapter.IsHost && world != null && world.Running &&
                ReferenceEquals(NativeWorld(), world) && ReferenceEquals(GameAdapter.Read(adapter, "world"), world) &&
                !string.IsNullOrEmpty(key) && adapter.SaveKey == key;
        }

        static VWorld NativeWorld()
        {
            // Returns null when the hub is absent or its field does not hold a VWorld.
            return Hub.s == null ? null : GameAdapter.Read(Hub.s, "vworld") as VWorld;
        }

        static ExcelDataManager Data()
        {
            // Returns null when the hub, its data manager or the read fails.
            DataManager data = Hub.s == null ? null : GameAdapter.Read(Hub.s, "dataman") as DataManager;
            return data == null ? null : data.ExcelDataManager;
        }

        /// <summary>
        /// Rejects NaN, infinities and any magnitude of 10,000,000 or more: 9,999,999 passes and
        /// 10,000,000 fails.
        /// </summary>
        static bool Finite(float value) { return !float.IsNaN(value) && !float.IsInfinity(value) && Math.Abs(value) < 10000000; }
        static bool Finite(Vector3 value)
        {
            return Finite(value.x) && Finite(value.y) && Finite(value.z);
        }

        /// <summary>
        /// Splits lower-to-upper case boundaries and collapses underscores and whitespace into
        /// single spaces, so HangOn becomes Hang On and grab__ hold becomes grab hold; null becomes
        /// empty.
        /// </summary>
        static string Humanize(string name)
        {
            if (name == null) return "";
            name = Regex.Replace(name, "([a-z0-9])([A-Z])", "$1 $2");
            return Regex.Replace(name, "[_\\s]+", " ").Trim();
        }

        static string MonsterName(CreatureAIInfo info)
        {
            // Four fixed master IDs get hard-coded display names, and every other creature gets
            // its humanized data name; info must not be null.
            if (info.MasterID == 20000001) return "Mimesis";
            if (info.MasterID == 20000005) return "Mama Monkey";
            if (info.MasterID == 20000009) return "Heavy D";
            if (info.MasterID == 20000019) return "Janitor Otter";
            return Humanize(info.Name);
        }

        public void Dispose()
        {
            // Disposing a second time does nothing. Afterwards allowed stays false, because Update
            // computes it as mayControl and not disposed. StopLocked posts a last command that
            // sees disposed and runs Cleanup(true), and any retired monsters get their cleanup
            // posted.
            lock (gate)
            {
                if (disposed) return;
                disposed = true; allowed = false;
                StopLocked("Contrôle fermé.");
                QueueRetiredCleanup();
            }
        }
    }
}
