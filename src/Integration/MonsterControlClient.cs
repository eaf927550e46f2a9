/*
 * Runs a client-side session in which the local player steers a monster actor. Each frame it reads
 * a control snapshot through a supplied delegate and checks that the session is still allowed. It
 * then borrows the main camera, the audio listener, the cursor and renderer visibility, and sends
 * movement, look, aim and skill input back through another delegate. Update validates the
 * snapshot, drives input and borrows the camera the first time; LateUpdate re-checks and places
 * the camera after the frame's movement. Every borrowed setting is saved in fields when taken and
 * put back in EndLocal, which RequestEnd and Dispose also reach.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using Mimic.Actors;
using ReluProtocol.Enum;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.SceneManagement;
using UnityEngine.Rendering;
using UnityEngine.Rendering.Universal;
using Unity.Cinemachine;
using DarkTonic.MasterAudio;
using DunGen;

namespace MimesisPowerUps.Integration
{
    /// <summary>
    /// Holds at most one session at a time, and generation 0 means none is held. The
    /// stoppedGeneration and stoppedScope pair remembers the last session this client ended, so a
    /// snapshot that still reports it is ignored rather than restarted.
    /// </summary>
    internal sealed class MonsterControlClient : IDisposable
    {
        /// <summary>
        /// The instance whose camera is currently borrowed. It is set at the end of CreateCamera
        /// and cleared in EndLocal, so the static Try queries can find the live view without a
        /// reference.
        /// </summary>
        private static MonsterControlClient activeView;
        /// <summary>
        /// Raised once per session from PlaceCamera when the monster view first settles, and from
        /// EndLocal when the view is handed back in the same scene.
        /// </summary>
        internal static event Action<GameMainBase> AudioPerspectiveChanged;
        /// <summary>
        /// Started is raised when Update adopts a new actor. Ended is raised when that actor is
        /// replaced, and again in EndLocal.
        /// </summary>
        internal static event Action<ProtoActor> AudioControlStarted, AudioControlEnded;
        private readonly Func<MonsterControlSnapshot> readSnapshot;
        private readonly Action<MonsterControlInput> submit;
        private readonly Action stop;
        private readonly Action<bool> suppressAvatar;
        private readonly Action<string> log;
        /// <summary>
        /// Optional extra check for survival sessions; when it is null, SurvivalAuthorized rejects
        /// every survival snapshot.
        /// </summary>
        private readonly Func<MonsterControlSnapshot, bool> authorizeSurvival;
        private GameMainBase scene;
        private ProtoActor actor;
        private Camera source, camera;
        private AudioListener nativeListener;
        private Transform listenerParent;
        private Vector3 listenerLocalPosition;
        private Quaternion listenerLocalRotation;
        /// <summary>
        /// True only when AcquireNativeListener moved the listener under the camera, which tells
        /// EndLocal to restore its parent and local pose.
        /// </summary>
        private bool listenerReparented;
        private Behaviour cameraBrain;
        private bool brainEnabled;
        private Vector3 sourcePosition;
        private Quaternion sourceRotation;
        private float sourceNearClip;
        private Component nativeCuller;
        /// <summary>
        /// Culler field found by name, plus the value it held before; EndLocal writes the old value
        /// back only if the field still points at the camera.
        /// </summary>
        private FieldInfo cullerTargetField;
        private Transform previousCullerTarget;
        /// <summary>
        /// Last indoor or outdoor choice pushed to the scene, so the renderable switch runs only
        /// when the choice changes.
        /// </summary>
        private bool presentationApplied, presentationIndoor;
        private Volume darkVolume;
        private VolumeProfile darkProfile;
        private UniversalAdditionalCameraData cameraData;
        private bool previousPostProcessing;
        private LayerMask previousVolumeMask;
        /// <summary>
        /// True while cameraData's post-processing flag and volume mask may hold values set by
        /// UpdateDarkVision.
        /// </summary>
        private bool postProcessingLeased;
        private bool cursorOwned;
        private CursorLockMode cursorBefore;
        private bool cursorVisibleBefore;
        private bool avatarSuppressed;
        /// <summary>
        /// Each renderer hidden by this client, mapped to its forceRenderingOff value before
        /// hiding. Only the first value seen is kept, so hiding again every frame never overwrites
        /// the original.
        /// </summary>
        private readonly Dictionary<Renderer, bool> humanRenderers = new Dictionary<Renderer, bool>();
        private readonly Dictionary<Renderer, bool> monsterRenderers = new Dictionary<Renderer, bool>();
        private bool disposed;
        private bool blocked;
        private bool lastModUi;
        /// <summary>
        /// Token of the session being shown, or 0 when idle; every input sent carries it.
        /// </summary>
        private long generation;
        /// <summary>
        /// Starts at long.MinValue so that no snapshot matches before the first stop.
        /// </summary>
        private long stoppedGeneration = long.MinValue;
        private bool survivalControl, testControl, firstPerson, darkVision;
        private string scope = "";
        private string stoppedScope = "";
        /// <summary>
        /// Unscaled time at which the session was adopted; the 5-second timeouts for a missing
        /// actor or camera count from here.
        /// </summary>
        private float waitingSince;
        /// <summary>
        /// Pitch in degrees; 18 is the third-person start and first person starts at 0.
        /// </summary>
        private float yaw, pitch = 18f;
        private float followHeight = 1.2f;
        private float followDistance = 3f;
        private Vector3 focusOffset = new Vector3(0f, 1.35f, 0f);
        private Transform headAnchor;
        private float headLift;
        private float nextMeasure;
        /// <summary>
        /// inputArmed is false on the first input frame after a pause, so that frame's mouse delta
        /// and skill press are dropped.
        /// </summary>
        private bool positionReady, inputArmed;
        private bool hasServerPosition;
        private Vector3 serverPosition;
        private bool fallbackLogged;
        /// <summary>
        /// Multiplier on followDistance, kept between 0.35 and 2.5 by UpdateZoom.
        /// </summary>
        private float zoom = 1f;
        private bool ambientPerspectiveStarted;

        /// <summary>
        /// The snapshot, input, end and suppression delegates are required. The logger falls back
        /// to a no-op, and survival authorization may stay null.
        /// </summary>
        public MonsterControlClient(Func<MonsterControlSnapshot> snapshot, Action<MonsterControlInput> input,
            Action end, Action<bool> inputSuppression, Action<string> logger,
            Func<MonsterControlSnapshot, bool> survivalAuthorization = null)
        {
            // Throws with the given text passed as the parameter name.
            if (snapshot == null || input == null || end == null || inputSuppression == null)
                throw new ArgumentNullException("Monster control delegates");
            readSnapshot = snapshot; submit = input; stop = end;
            suppressAvatar = inputSuppression;
            log = logger ?? delegate { };
            authorizeSurvival = survivalAuthorization;
        }

        /// <summary>
        /// Called once per frame. uiCaptures is true when the mod's own UI holds input. The method
        /// either ends or ignores a stale session, waits through the pending state, or runs a full
        /// control frame ending in a submit.
        /// </summary>
        public void Update(bool uiCaptures)
        {
            if (disposed) return;
            MonsterControlSnapshot state;
            // If reading the snapshot throws, a known session is stopped through RequestEnd; with
            // nothing adopted, only local cleanup runs.
            try { state = readSnapshot(); }
            catch
            {
                if (generation != 0) RequestEnd(generation, uiCaptures || NativeMenuOpen(),
                    "État du monstre indisponible : retour au joueur.");
                else EndLocal(uiCaptures || NativeMenuOpen());
                return;
            }
            // No session is reported, so only local state is released; stop is not called because
            // the snapshot already shows nothing running.
            if (state == null || (!state.Active && !state.Pending))
            {
                EndLocal(uiCaptures || NativeMenuOpen()); lastModUi = uiCaptures; return;
            }
            string stateScope = ControlScope(state);
            // The snapshot still describes the session this client ended. For example, after a
            // stop of generation 7 in scope "admin", snapshots with 7 and "admin" keep being
            // ignored, while generation 8 starts fresh.
            if (state.Generation == stoppedGeneration && stateScope == stoppedScope)
            {
                EndLocal(uiCaptures || NativeMenuOpen()); lastModUi = uiCaptures; return;
            }
            // Returns true while an authorized survival session waits for mod UI rendering, and
            // the rest of the frame is skipped.
            if (WaitForSurvivalRender(state, uiCaptures)) return;
            // The monster is requested but not active yet, so no camera or input is taken. Only
            // the session identity is recorded, and F10 cancels for admin sessions or host test
            // mode.
            if (state.Pending && !state.Active)
            {
                bool modal = uiCaptures || NativeMenuOpen();
                GameAdapter cancelAdapter = GameAdapter.Instance;
                if (!CanControl(cancelAdapter, state))
                {
                    RequestEnd(state.Generation, modal,
                        "Apparition du monstre annulée pendant la transition.", stateScope);
                    return;
                }
                // Clears any earlier session's borrowed state but keeps the avatar suppressed
                // through the transition. Because EndLocal zeroes generation and scope, they are
                // set again right after.
                EndLocal(modal, true);
                generation = state.Generation;
                scope = stateScope;
                survivalControl = state.Survival;
                scene = Hub.Main;
                waitingSince = Time.unscaledTime;
                if (!state.Survival || (state.TestMode && cancelAdapter.IsHost))
                {
                    if (GameAdapter.UiKeyDown(KeyCode.F10))
                        RequestEnd(state.Generation, modal, "Apparition du monstre annulée.", null);
                }
                lastModUi = uiCaptures;
                return;
            }
            try
            {
                GameAdapter adapter = GameAdapter.Instance;
                GameMainBase current = Hub.Main;
                if (!CanControl(adapter, state) || current == null)
                {
                    RequestEnd(state.Generation, uiCaptures || NativeMenuOpen(),
                        "Contrôle du monstre terminé pendant la transition.", stateScope);
                    return;
                }
                // A different generation or scope while active replaces the old session. The old
                // session's borrowed state is released, and the scene and timer are recaptured.
                if (generation != state.Generation || scope != stateScope)
                {
                    EndLocal(uiCaptures || NativeMenuOpen()); generation = state.Generation;
                    scope = stateScope; scene = current; waitingSince = Time.unscaledTime;
                }
                // Runs every frame, so a snapshot that switches first person or dark vision takes
                // effect mid-session.
                ConfigureView(state);
                // scene was captured at adoption; a different Hub.Main means the zone changed
                // under the session.
                if (scene != current)
                {
                    RequestEnd(state.Generation, uiCaptures || NativeMenuOpen(), "La zone a changé : retour au joueur.");
                    return;
                }
                ProtoActor host = current.GetMyAvatar();
                if (host == null || host.dead)
                {
                    RequestEnd(state.Generation, uiCaptures || NativeMenuOpen(), "Le joueur n'est plus disponible : contrôle terminé.");
                    return;
                }
                // Repeated every frame, so renderers spawned later on the host are hidden too;
                // their original states are still recorded only once.
                SetSuppression(true);
                HideHumanVisuals(host);
                bool modalOpen = NativeMenuOpen();
                // Blocked when any UI or native menu is open or the window lacks focus. The cursor
                // is freed now, and neutral input is sent once the camera exists.
                blocked = uiCaptures || modalOpen || !Application.isFocused;
                if (blocked) YieldCursor();
                // F10 hands back control only for admin sessions or host test survival; other
                // survival sessions cannot end themselves here.
                if ((!survivalControl || testControl) && GameAdapter.UiKeyDown(KeyCode.F10))
                {
                    RequestEnd(state.Generation, blocked, "Retour au joueur."); return;
                }
                ProtoActor candidate = current.GetActorByActorID(state.ActorObjectId);
                // The monster has not reached this client yet, so neutral input keeps the session
                // alive for up to 5 seconds from waitingSince.
                if (candidate == null)
                {
                    inputArmed = false;
                    SendNeutral(state.Generation);
                    if (Time.unscaledTime - waitingSince > 5.0f)
                        RequestEnd(state.Generation, blocked,
                            "Le monstre n'a pas été reçu par le client : retour au joueur.");
                    lastModUi = uiCaptures; return;
                }
                // A MonsterMasterId of 0 or below skips the master-id comparison.
                if (candidate.dead || candidate.ActorType != ActorType.EnemyMonster ||
                    (state.MonsterMasterId > 0 && candidate.monsterMasterID != state.MonsterMasterId))
                {
                    RequestEnd(state.Generation, blocked, "Le monstre n'est plus disponible : retour au joueur."); return;
                }
                // The server position is kept only when flagged and all three coordinates are
                // finite; ViewPosition uses it as a fallback.
                hasServerPosition = state.HasServerPosition && Finite(state.PositionX) &&
                    Finite(state.PositionY) && Finite(state.PositionZ);
                if (hasServerPosition)
                    serverPosition = new Vector3(state.PositionX, state.PositionY, state.PositionZ);
                // Switching actors restores the previous monster's hidden renderers and moves
                // audio ownership. It also starts yaw from the new actor's facing, forces a fresh
                // camera placement and re-measures the body.
                if (actor != candidate)
                {
                    RestoreMonsterVisuals(); if (actor != null) AudioControlEnded?.Invoke(actor);
                    actor = candidate; AudioControlStarted?.Invoke(candidate); yaw = candidate.transform.eulerAngles.y;
                    pitch = firstPerson ? 0f : 18f; positionReady = false; MeasureActor(candidate);
                }
                if (firstPerson) HideMonsterVisuals();
                // CreateCamera borrows Camera.main; without one, neutral input is sent and the
                // same 5-second timeout applies.
                if (camera == null && !CreateCamera())
                {
                    SendNeutral(state.Generation);
                    if (Time.unscaledTime - waitingSince > 5.0f)
                        RequestEnd(state.Generation, blocked, "Caméra indisponible : retour au joueur.");
                    lastModUi = uiCaptures; return;
                }
                // Runs before the blocked check, so the dark-vision effect follows the snapshot
                // even while a menu is open.
                UpdateDarkVision();
                if (blocked) { inputArmed = false; SendNeutral(state.Generation); lastModUi = uiCaptures; return; }
                AcquireCursor();
                float horizontal, vertical, lookX, lookY; int skill;
                ReadInput(state.Skills == null ? 0 : state.Skills.Count, out horizontal, out vertical, out lookX, out lookY, out skill);
                // On the first armed frame, look and skill are dropped, which discards mouse
                // motion built up while the cursor was free and any click that closed a menu.
                if (!inputArmed) { skill = -1; lookX = 0f; lookY = 0f; }
                inputArmed = true;
                // Each look unit turns 0.12 degrees, and input is clamped to ±400, so a frame
                // turns at most 48 degrees. For example, lookX 100 adds 12 degrees to yaw, wrapped
                // into 0–360. Positive lookY lowers pitch, which is held between -25 and 65.
                yaw = Mathf.Repeat(yaw + Mathf.Clamp(lookX, -400f, 400f) * 0.12f, 360f);
                pitch = Mathf.Clamp(pitch - Mathf.Clamp(lookY, -400f, 400f) * 0.12f, -25f, 65f);
                if (!firstPerson) UpdateZoom();
                // Only before the first placement; after that, LateUpdate places the camera each
                // frame.
                if (!positionReady) PlaceCamera();
                camera.transform.rotation = Quaternion.Euler(pitch, yaw, 0f);
                // Movement is turned into the camera's yaw. With yaw 90, W alone gives (1,0,0).
                // Diagonals such as W+D have length √2 and are normalized to 1.
                Vector3 move = Quaternion.Euler(0f, yaw, 0f) * new Vector3(horizontal, 0f, vertical);
                if (move.sqrMagnitude > 1f) move.Normalize();
                Vector3 aim = AimPosition();
                // The generation travels with every input so the receiver can match it to the
                // session.
                submit(new MonsterControlInput
                {
                    Generation = state.Generation,
                    MoveX = move.x, MoveZ = move.z, Yaw = yaw,
                    AimX = aim.x, AimY = aim.y, AimZ = aim.z,
                    SkillIndex = skill,
                    Sprint = SprintPressed()
                });
                lastModUi = uiCaptures;
            }
            catch (Exception exception) { RequestEnd(state.Generation, uiCaptures || NativeMenuOpen(), "Contrôle local interrompu (" + exception.GetType().Name + ")."); }
        }

        /// <summary>
        /// Acts only once a camera and actor are held. It re-reads the snapshot because state can
        /// change after Update, and uses lastModUi as the modal flag because no UI flag is passed
        /// here.
        /// </summary>
        public void LateUpdate()
        {
            if (disposed || camera == null || actor == null) return;
            try
            {
                GameAdapter adapter = GameAdapter.Instance;
                MonsterControlSnapshot state = readSnapshot();
                if (state == null || (!state.Active && !state.Pending))
                { EndLocal(lastModUi || NativeMenuOpen()); return; }
                if (WaitForSurvivalRender(state, lastModUi)) return;
                // Any mismatch with what Update adopted, or a dead actor, ends the session under
                // the held generation.
                if (!CanControl(adapter, state) || state.Generation != generation || ControlScope(state) != scope || Hub.Main != scene || actor.dead)
                {
                    RequestEnd(generation, lastModUi || NativeMenuOpen(), "Contrôle du monstre terminé."); return;
                }
                // Placed here, after the frame's movement, so the camera follows where the actor
                // ended up.
                PlaceCamera();
                ProtoActor host = scene.GetMyAvatar();
                if (host != null) HideHumanVisuals(host);
                if (firstPerson) HideMonsterVisuals();
                // The cursor is locked again only when nothing is blocking and the window has
                // focus.
                if (!blocked && !lastModUi && !NativeMenuOpen() && Application.isFocused) AcquireCursor();
            }
            catch (Exception exception)
            { RequestEnd(generation, lastModUi || NativeMenuOpen(), "Caméra du monstre interrompue (" + exception.GetType().Name + ").", null); }
        }

        /// <summary>
        /// Re-measures the actor at most every 0.2 seconds. The focus is the view position plus a
        /// head offset. In third person, the camera orbits back by followDistance × zoom, is pulled
        /// in front of walls and is smoothed toward that target.
        /// </summary>
        private void PlaceCamera()
        {
            if (Time.unscaledTime >= nextMeasure) { MeasureActor(actor); nextMeasure = Time.unscaledTime + 0.2f; }
            Vector3 localFocus = focusOffset;
            if (headAnchor != null)
            {
                // Read from the live head transform on each call, so the focus follows animation
                // between measurements.
                Vector3 measured = headAnchor.position - actor.transform.position + Vector3.up * headLift;
                if (Finite(measured.x) && Finite(measured.y) && Finite(measured.z)) localFocus = measured;
            }
            Vector3 focus = ViewPosition() + localFocus;
            Quaternion rotation = Quaternion.Euler(pitch, yaw, 0f);
            Vector3 cameraTarget = firstPerson
                ? focus
                : SafeCameraPosition(focus, focus + rotation * Vector3.back * followDistance * zoom);
            // Smoothing factor 1 − e^(−18·dt): at dt = 1/60 the camera closes about 26% of the
            // gap, and with dt clamped at 0.2 about 97%. The first placement jumps straight to the
            // target.
            Vector3 position = !positionReady ? cameraTarget : Vector3.Lerp(
                camera.transform.position, cameraTarget,
                1.0f - Mathf.Exp(-18.0f * Mathf.Clamp(Time.unscaledDeltaTime, 0f, 0.2f)));
            // The smoothed point is checked against walls again, since blending between two clear
            // positions can still pass through geometry.
            camera.transform.position = firstPerson ? focus : SafeCameraPosition(focus, position);
            camera.transform.rotation = rotation;
            positionReady = true;
            RefreshScenePresentation();
            Vector3 audioPosition;
            // Audio is told once per session, and only after TryGetAudioPosition passes its full
            // validation with no menu open and audio not paused.
            if (!ambientPerspectiveStarted && !blocked && !lastModUi && !NativeMenuOpen() &&
                !AudioListener.pause && TryGetAudioPosition(out audioPosition))
            {
                ambientPerspectiveStarted = true;
                ReleaseSafely(delegate { NotifyAudioPerspectiveChanged(scene); });
            }
        }

        /// <summary>
        /// Copies the event to a local before the null check and the call.
        /// </summary>
        private static void NotifyAudioPerspectiveChanged(GameMainBase target)
        {
            Action<GameMainBase> changed = AudioPerspectiveChanged;
            if (changed != null) changed(target);
        }

        /// <summary>
        /// Both kinds of session need an adapter that can render mod UI. Admin sessions also need
        /// the host, and survival sessions need SurvivalAuthorized.
        /// </summary>
        private bool CanControl(GameAdapter adapter, MonsterControlSnapshot state)
        {
            if (adapter == null || !adapter.CanRenderModUi || state == null || (!state.Active && !state.Pending)) return false;
            if (!state.Survival) return adapter.IsHost;
            return SurvivalAuthorized(adapter, state);
        }

        /// <summary>
        /// Passes only with a non-blank token of at most 64 characters and an owner equal to the
        /// local player id. The callback must also exist and return true; any exception counts as a
        /// refusal.
        /// </summary>
        private bool SurvivalAuthorized(GameAdapter adapter, MonsterControlSnapshot state)
        {
            if (adapter == null || state == null || !state.Survival) return false;
            try
            {
                return !string.IsNullOrWhiteSpace(state.SurvivalToken) && state.SurvivalToken.Length <= 64 &&
                    !string.IsNullOrWhiteSpace(state.OwnerPlayerId) &&
                    state.OwnerPlayerId == adapter.LocalPlayerId &&
                    authorizeSurvival != null && authorizeSurvival(state);
            }
            catch { return false; }
        }

        /// <summary>
        /// Acts only when the adapter exists, cannot render mod UI and the survival session is
        /// authorized. It then releases the view but keeps suppression, sends neutral input if the
        /// session is active, and returns true. If sending fails, the session is ended.
        /// </summary>
        private bool WaitForSurvivalRender(MonsterControlSnapshot state, bool modal)
        {
            GameAdapter adapter = GameAdapter.Instance;
            if (adapter == null || adapter.CanRenderModUi || !SurvivalAuthorized(adapter, state)) return false;
            if (state.TestMode && adapter.IsHost && GameAdapter.UiKeyDown(KeyCode.F10))
            { RequestEnd(state.Generation, modal || NativeMenuOpen(), "Retour au train.", ControlScope(state)); return true; }
            EndLocal(modal || NativeMenuOpen(), true); lastModUi = modal;
            try { if (state.Active) SendNeutral(state.Generation); }
            catch { RequestEnd(state.Generation, true, "Commandes du monstre indisponibles.", ControlScope(state)); }
            return true;
        }

        /// <summary>
        /// Survival scopes include the token and owner, so a change in either counts as a new
        /// session even when the generation is the same.
        /// </summary>
        private static string ControlScope(MonsterControlSnapshot state)
        {
            if (!state.Survival) return "admin";
            return "survival:" + state.SurvivalToken + ":" + state.OwnerPlayerId;
        }

        /// <summary>
        /// The survival and test flags are refreshed every call. When the view mode changes, pitch
        /// is reset, the near clip is adjusted, placement restarts, and leaving first person shows
        /// the monster again.
        /// </summary>
        private void ConfigureView(MonsterControlSnapshot state)
        {
            survivalControl = state.Survival;
            testControl = state.Survival && state.TestMode && GameAdapter.Instance != null && GameAdapter.Instance.IsHost;
            bool first = state.FirstPerson;
            darkVision = state.Survival && state.DarkVision;
            if (firstPerson == first) return;
            firstPerson = first;
            positionReady = false;
            pitch = firstPerson ? 0f : 18f;
            // In first person the near clip is at most 0.08; a source value of 0.3 becomes 0.08,
            // while 0.05 stays 0.05.
            if (camera != null) camera.nearClipPlane = firstPerson ? Mathf.Min(sourceNearClip, 0.08f) : sourceNearClip;
            if (!firstPerson) RestoreMonsterVisuals();
        }

        /// <summary>
        /// Adds one global volume under the camera that lowers post-exposure by 1.5. It is built
        /// once and torn down as soon as the snapshot turns dark vision off.
        /// </summary>
        private void UpdateDarkVision()
        {
            if (!darkVision) { ReleaseDarkVision(); return; }
            if (darkVolume != null) return;
            cameraData = camera.GetComponent<UniversalAdditionalCameraData>();
            if (cameraData == null) throw new InvalidOperationException("Le rendu natif de la caméra n'est pas disponible.");
            previousPostProcessing = cameraData.renderPostProcessing;
            previousVolumeMask = cameraData.volumeLayerMask;
            postProcessingLeased = true;
            // A volume affects the camera only if its layer is in the camera's volume mask, so the
            // lowest set bit is used; mask 0b1100 gives layer 2. An empty mask is set to 1 and
            // layer 0 is used.
            int mask = previousVolumeMask.value;
            int layer = 0;
            if (mask != 0)
            {
                while (layer < 31 && (mask & (1 << layer)) == 0) layer++;
            }
            else cameraData.volumeLayerMask = 1;
            cameraData.renderPostProcessing = true;
            var volume = new GameObject("MimesisPowerUps.MonsterDarkVision");
            volume.layer = layer;
            volume.transform.SetParent(camera.transform, false);
            darkVolume = volume.AddComponent<Volume>();
            // Priority 10000 and full weight let this profile override other scene volumes.
            darkVolume.isGlobal = true; darkVolume.priority = 10000.0f; darkVolume.weight = 1.0f;
            darkProfile = ScriptableObject.CreateInstance<VolumeProfile>();
            ColorAdjustments adjustments = darkProfile.Add<ColorAdjustments>(true);
            adjustments.postExposure.Override(-1.5f);
            darkVolume.sharedProfile = darkProfile;
        }

        /// <summary>
        /// Each step is guarded separately so one failure does not skip the rest. Post-processing
        /// is reset only if still on, and the mask is reset only when it was empty and still holds
        /// the value 1 set here, which keeps changes made by others.
        /// </summary>
        private void ReleaseDarkVision()
        {
            if (darkVolume != null)
            {
                // Weight and enabled are cleared first because Object.Destroy takes effect only at
                // the end of the frame.
                ReleaseSafely(delegate { darkVolume.weight = 0f; darkVolume.enabled = false; });
                ReleaseSafely(delegate { UnityEngine.Object.Destroy(darkVolume.gameObject); });
            }
            if (darkProfile != null) ReleaseSafely(delegate { UnityEngine.Object.Destroy(darkProfile); });
            if (postProcessingLeased && cameraData != null)
            {
                ReleaseSafely(delegate { if (cameraData.renderPostProcessing) cameraData.renderPostProcessing = previousPostProcessing; });
                ReleaseSafely(delegate { if (previousVolumeMask.value == 0 && cameraData.volumeLayerMask.value == 1) cameraData.volumeLayerMask = previousVolumeMask; });
            }
            darkVolume = null; darkProfile = null; cameraData = null; postProcessingLeased = false;
        }

        /// <summary>
        /// Hides every renderer under the monster in first person, recording each original value
        /// the first time it is seen.
        /// </summary>
        private void HideMonsterVisuals()
        {
            Renderer[] renderers = actor.GetComponentsInChildren<Renderer>(true);
            for (int i = 0; i < renderers.Length; i++)
            {
                var mesh = renderers[i];
                if (mesh == null) continue;
                if (!monsterRenderers.ContainsKey(mesh)) monsterRenderers.Add(mesh, mesh.forceRenderingOff);
                mesh.forceRenderingOff = true;
            }
        }

        /// <summary>
        /// The original value is written back only while the renderer still exists and is still
        /// forced off, and the map is emptied afterwards.
        /// </summary>
        private void RestoreMonsterVisuals()
        {
            foreach (var saved in monsterRenderers)
            {
                var mesh = saved.Key; bool previous = saved.Value;
                // Copying into locals gives each delegate its own renderer and value.
                ReleaseSafely(delegate { if (mesh != null && mesh.forceRenderingOff) mesh.forceRenderingOff = previous; });
            }
            monsterRenderers.Clear();
        }

        /// <summary>
        /// Borrows Camera.main, so source and camera are the same object. It saves the camera's
        /// pose and near clip, disables the Cinemachine brain, points the room culler at the camera
        /// and takes over the audio listener. An exception here reaches Update's catch, and because
        /// source is already set, EndLocal undoes the partial changes.
        /// </summary>
        private bool CreateCamera()
        {
            Camera main = Camera.main;
            if (main == null) return false;
            try
            {
                source = camera = main;
                sourcePosition = main.transform.position; sourceRotation = main.transform.rotation; sourceNearClip = main.nearClipPlane;
                if (firstPerson) main.nearClipPlane = Mathf.Min(sourceNearClip, 0.08f);
                cameraBrain = main.GetComponent(typeof(CinemachineBrain)) as Behaviour;
                if (cameraBrain != null) { brainEnabled = cameraBrain.enabled; cameraBrain.enabled = false; }
                nativeCuller = main.GetComponent(typeof(AdjacentRoomCulling));
                if (nativeCuller != null)
                {
                    // If the culler has no field with this name, its target is left alone.
                    cullerTargetField = nativeCuller.GetType().GetField("TargetOverride", GameAdapter.All);
                    if (cullerTargetField != null)
                    {
                        previousCullerTarget = cullerTargetField.GetValue(nativeCuller) as Transform;
                        cullerTargetField.SetValue(nativeCuller, main.transform);
                    }
                }
                AcquireNativeListener();
                // Set only after the listener is taken, so the static queries never see a view
                // whose audio setup failed.
                activeView = this;
                try { log("Caméra monstre : caméra native conservée ; suivi " + actor.ActorID +
                    ", position " + actor.transform.position + "."); } catch { }
                return true;
            }
            catch { throw; }
        }

        /// <summary>
        /// Picks the listener in this order: the one MasterAudio tracks, the camera's own, then the
        /// first enabled and active one found, and throws if none is left. A listener away from the
        /// camera is moved under it with zero local pose, unless the host, the monster or the
        /// camera hangs below it.
        /// </summary>
        private void AcquireNativeListener()
        {
            Transform trackedListener = MasterAudio.ListenerTrans;
            AudioListener candidate = trackedListener == null ? null : trackedListener.GetComponent<AudioListener>();
            if (candidate == null || !candidate.enabled || !candidate.gameObject.activeInHierarchy)
                candidate = source.GetComponent<AudioListener>();
            if (candidate == null || !candidate.enabled || !candidate.gameObject.activeInHierarchy)
            {
                foreach (var listenerObject in UnityEngine.Object.FindObjectsOfType<AudioListener>())
                {
                    if (listenerObject != null && listenerObject.enabled && listenerObject.gameObject.activeInHierarchy)
                    { candidate = listenerObject; break; }
                }
            }
            if (candidate == null || !candidate.enabled)
                throw new InvalidOperationException("Aucun écouteur audio natif actif.");
            nativeListener = candidate;
            var listenerTransform = candidate.transform;
            if (listenerTransform != camera.transform && !listenerTransform.IsChildOf(camera.transform))
            {
                var host = scene.GetMyAvatar();
                if ((host != null && host.transform.IsChildOf(listenerTransform)) ||
                    actor.transform.IsChildOf(listenerTransform) || camera.transform.IsChildOf(listenerTransform))
                    throw new InvalidOperationException("L'écouteur audio natif ne peut pas être déplacé sans déplacer un acteur.");
                listenerParent = listenerTransform.parent;
                listenerLocalPosition = listenerTransform.localPosition;
                listenerLocalRotation = listenerTransform.localRotation;
                listenerTransform.SetParent(camera.transform, false);
                listenerTransform.localPosition = Vector3.zero;
                listenerTransform.localRotation = Quaternion.identity;
                listenerReparented = true;
            }
            // MasterAudio is told about the listener that is now in use.
            MasterAudio.AudioListenerChanged(candidate);
        }

        /// <summary>
        /// Sweeps a sphere from the focus toward the desired point and stops before the nearest hit
        /// that is not part of the monster. For example, with desired distance 3, a hit at 2 and
        /// near clip 0.1, the clearance is 0.18 and the result is 1.82 from the focus, never less
        /// than 0.05.
        /// </summary>
        private Vector3 SafeCameraPosition(Vector3 focus, Vector3 desired)
        {
            Vector3 direction = desired - focus;
            float distance = direction.magnitude;
            if (distance < 0.001f) return focus;
            const float clearance = 0.18f;
            var hits = Physics.SphereCastAll(focus,
                Mathf.Max(0.12f, camera.nearClipPlane * 0.5f), direction.normalized, distance, WallMask(),
                QueryTriggerInteraction.Ignore);
            for (int i = 0; i < hits.Length; i++)
                if (hits[i].collider != null && !hits[i].collider.transform.IsChildOf(actor.transform) &&
                    hits[i].distance < direction.magnitude)
                    distance = Mathf.Min(distance, Mathf.Max(0.05f, hits[i].distance -
                        Mathf.Max(clearance, camera.nearClipPlane + 0.05f)));
            return focus + direction.normalized * distance;
        }

        /// <summary>
        /// The Input System scroll value is used directly, while the legacy axis is scaled by 120.
        /// One notch of 120 multiplies zoom by e^(−0.18) ≈ 0.84, which moves in. The per-frame
        /// wheel value is clamped to ±1200, and zoom stays within 0.35–2.5.
        /// </summary>
        private void UpdateZoom()
        {
            float wheel = 0f;
            try
            {
                var mouse = Mouse.current;
                wheel = mouse == null ? Input.GetAxisRaw("Mouse ScrollWheel") * 120f :
                    mouse.scroll.ReadValue().y;
            }
            catch { }
            if (!Finite(wheel) || wheel == 0f) return;
            float direction = Mathf.Clamp(wheel, -1200f, 1200f);
            zoom = Mathf.Clamp(zoom * Mathf.Exp(-direction * 0.0015f), 0.35f, 2.5f);
        }

        /// <summary>
        /// Answers only for the active view in the given scene; returning false leaves the caller
        /// to use its own outdoor check.
        /// </summary>
        internal static bool TryGetCameraOutdoor(GamePlayScene target, out bool outdoor)
        {
            outdoor = false;
            var view = activeView;
            if (view == null || view.disposed || view.scene != target || view.camera == null || view.actor == null) return false;
            try { outdoor = !view.ViewIsIndoor(target); return true; } catch { return false; }
        }

        /// <summary>
        /// Gives the monster's view position, not the camera's, so sound is heard from the
        /// monster's spot.
        /// </summary>
        internal static bool TryGetAudioPosition(out Vector3 position)
        {
            position = Vector3.zero;
            MonsterControlClient view;
            if (!TryGetAudioView(out view)) return false;
            try { position = view.ViewPosition(); return true; }
            catch { return false; }
        }

        internal static bool TryGetAudioIndoor(out bool indoor)
        {
            indoor = false;
            MonsterControlClient view;
            if (!TryGetAudioView(out view)) return false;
            var gameplay = view.scene as GamePlayScene;
            if (gameplay == null) return false;
            try { indoor = view.ViewIsIndoor(gameplay); return true; }
            catch { return false; }
        }

        /// <summary>
        /// The strictest check here. The camera must still be Camera.main and the snapshot must be
        /// active rather than pending. Generation, scope and authorization must match, the scene
        /// lookup must return this exact actor as an enemy monster, and the host avatar must be
        /// alive.
        /// </summary>
        private static bool TryGetAudioView(out MonsterControlClient view)
        {
            view = activeView;
            if (view == null || view.disposed || view.camera == null || view.camera != Camera.main ||
                view.actor == null || view.actor.dead || view.scene == null || view.scene != Hub.Main)
                return false;
            try
            {
                MonsterControlSnapshot state = view.readSnapshot();
                if (state == null || !state.Active || state.Generation != view.generation ||
                    ControlScope(state) != view.scope || !view.CanControl(GameAdapter.Instance, state) ||
                    state.ActorObjectId != view.actor.ActorID ||
                    view.scene.GetActorByActorID(state.ActorObjectId) != view.actor ||
                    view.actor.ActorType != ActorType.EnemyMonster ||
                    (state.MonsterMasterId > 0 && view.actor.monsterMasterID != state.MonsterMasterId))
                    return false;
                ProtoActor host = view.scene.GetMyAvatar();
                return host != null && !host.dead;
            }
            catch { return false; }
        }

        /// <summary>
        /// Switches indoor and outdoor renderables only when the view changes sides, then
        /// re-measures the actor. On every call, the culler's LateUpdate and the scene's
        /// vertical-zone culling run by reflection against the new camera position.
        /// </summary>
        private void RefreshScenePresentation()
        {
            var gameplay = scene as GamePlayScene;
            if (gameplay == null) return;
            bool indoor = ViewIsIndoor(gameplay);
            if (!presentationApplied || indoor != presentationIndoor)
            {
                gameplay.SwitchToIndoorOrOutdoorRenderables(indoor);
                presentationApplied = true; presentationIndoor = indoor;
                MeasureActor(actor);
            }
            InvokeNoArgs(nativeCuller, "LateUpdate");
            InvokeNoArgs(gameplay, "UpdateVerticalZoneCulling");
        }

        /// <summary>
        /// Walks up the type hierarchy and calls the first parameterless method with this name that
        /// a type declares itself. It does nothing when none is found, and exceptions from the
        /// invoked method propagate to the caller.
        /// </summary>
        private static void InvokeNoArgs(object target, string name)
        {
            if (target == null) return;
            Type type = target.GetType();
            while (type != null)
            {
                MethodInfo method = type.GetMethod(name,
                    GameAdapter.All | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                if (method != null) { method.Invoke(target, null); return; }
                type = type.BaseType;
            }
        }

        /// <summary>
        /// Hides the host avatar's renderers and those of its held item; the item's Transform is
        /// fetched through GameAdapter.Read by member name.
        /// </summary>
        private void HideHumanVisuals(ProtoActor body)
        {
            HideRendererTree(body.gameObject);
            Transform handheld = GameAdapter.Read(GameAdapter.Read(body, "handheldItem"), "Transform") as Transform;
            if (handheld != null) HideRendererTree(handheld.gameObject);
        }

        private void HideRendererTree(GameObject root)
        {
            if (root == null) return;
            Renderer[] renderers = root.GetComponentsInChildren<Renderer>(true);
            for (int i = 0; i < renderers.Length; i++)
            {
                Renderer mesh = renderers[i];
                if (mesh == null) continue;
                if (!humanRenderers.ContainsKey(mesh)) humanRenderers.Add(mesh, mesh.forceRenderingOff);
                mesh.forceRenderingOff = true;
            }
        }

        /// <summary>
        /// Uses the actor's transform unless a server position exists and the transform is
        /// non-finite or more than 10 m away from it (squared distance over 100). In that case the
        /// server position is returned and the fallback is logged once per session. It throws when
        /// there is no server position and the transform is non-finite.
        /// </summary>
        private Vector3 ViewPosition()
        {
            Vector3 transformPosition = actor.transform.position;
            if (hasServerPosition)
            {
                if (!Finite(transformPosition.x) || !Finite(transformPosition.y) ||
                    !Finite(transformPosition.z) || (transformPosition - serverPosition).sqrMagnitude > 100.0f)
                {
                    if (!fallbackLogged)
                    {
                        fallbackLogged = true;
                        try { log("Caméra monstre : position répliquée en retard ; position serveur utilisée (" + serverPosition + ")."); } catch { }
                    }
                    return serverPosition;
                }
            }
            if (!Finite(transformPosition.x) || !Finite(transformPosition.y) ||
                !Finite(transformPosition.z)) throw new InvalidOperationException("Monster position unavailable");
            return transformPosition;
        }

        /// <summary>
        /// Looks for a TryCheckPosIsIndoor method with two by-reference parameters and uses its
        /// bool output only when the call returns true. Otherwise it falls back to the scene's
        /// actor-based check.
        /// </summary>
        private bool ViewIsIndoor(GamePlayScene gameplay)
        {
            MethodInfo lookup = typeof(GamePlayScene).GetMethod("TryCheckPosIsIndoor", GameAdapter.All, null,
                new Type[] { typeof(Vector3).MakeByRefType(), typeof(bool).MakeByRefType() }, null);
            if (lookup != null)
            {
                object[] arguments = new object[] { ViewPosition(), false };
                var resultObject = lookup.Invoke(gameplay, arguments);
                if (resultObject is bool && (bool)resultObject) return (bool)arguments[1];
            }
            return gameplay.CheckActorIsIndoor(actor);
        }

        /// <summary>
        /// Starts from a 0.8 × 1.5 × 0.8 box above the root and replaces it with the union of mesh
        /// renderer bounds. Particle, trail and line renderers are skipped, as are heights outside
        /// 0.05–100 or non-finite ones. Skin bones are gathered for the head search, and render
        /// errors leave the default box in place.
        /// </summary>
        private void MeasureActor(ProtoActor target)
        {
            Vector3 root = target.transform.position;
            Bounds bounds = new Bounds(root + Vector3.up * 0.75f, new Vector3(0.8f, 1.5f, 0.8f));
            bool initialized = false;
            var skeletonBones = new List<Transform>();
            try
            {
                Renderer[] renderers = target.GetComponentsInChildren<Renderer>(true);
                for (int i = 0; i < renderers.Length; i++)
                {
                    var renderer = renderers[i];
                    if (renderer == null || renderer is ParticleSystemRenderer || renderer is TrailRenderer || renderer is LineRenderer) continue;
                    Bounds rendererBounds = renderer.bounds;
                    if (!Finite(rendererBounds.size.y) || !Finite(rendererBounds.center.y) ||
                        rendererBounds.size.y < 0.05f || rendererBounds.size.y > 100.0f) continue;
                    if (!initialized) { bounds = rendererBounds; initialized = true; }
                    else bounds.Encapsulate(rendererBounds);
                    SkinnedMeshRenderer skinned = renderer as SkinnedMeshRenderer;
                    if (skinned != null && skinned.bones != null)
                        foreach (Transform bone in skinned.bones)
                            if (bone != null) skeletonBones.Add(bone);
                }
            }
            catch { }
            // The focus sits 88% of the way up the body and is centred horizontally; a body 2 m
            // tall standing on its root gives a height of 1.76.
            float height = Mathf.Max(0.15f, bounds.size.y);
            focusOffset = new Vector3(bounds.center.x - root.x,
                (bounds.min.y - root.y) + height * 0.88f, bounds.center.z - root.z);
            headAnchor = null; headLift = 0f;
            // Bones named with "eye" rank 3, and those with "head" or "skull" rank 2. Only a
            // strictly higher rank replaces the current pick, so the first plausible bone of the
            // best rank wins. Head bones get a lift of 10% of the height, for example 0.2 on a 2 m
            // body.
            int bestPriority = 0;
            foreach (Transform candidate in skeletonBones)
            {
                string name = candidate.name ?? "";
                int priority = name.IndexOf("eye", StringComparison.OrdinalIgnoreCase) >= 0 ? 3 :
                    name.IndexOf("head", StringComparison.OrdinalIgnoreCase) >= 0 ||
                    name.IndexOf("skull", StringComparison.OrdinalIgnoreCase) >= 0 ? 2 : 0;
                if (priority <= bestPriority || !PlausibleAnchor(candidate, target, bounds)) continue;
                headAnchor = candidate; headLift = priority == 3 ? 0f : height * 0.10f; bestPriority = priority;
            }
            // The first-person root is used only when no bone matched and it sits at least 55% up
            // the body.
            Transform fpvAnchor = target.FpvCameraRoot;
            if (bestPriority == 0 && PlausibleAnchor(fpvAnchor, target, bounds) &&
                fpvAnchor.position.y >= bounds.min.y + height * 0.55f)
            { headAnchor = fpvAnchor; headLift = 0f; }
            if (headAnchor != null) focusOffset = headAnchor.position - root + Vector3.up * headLift;
            followHeight = focusOffset.y;
            // The distance is the larger of 1.3 × height and 1.25 × the widest side, clamped to
            // 0.9–18. A body 2 m tall and 1 m wide gives 2.6.
            followDistance = Mathf.Clamp(Mathf.Max(height * 1.3f, Mathf.Max(bounds.size.x, bounds.size.z) * 1.25f), 0.9f, 18f);
        }

        /// <summary>
        /// Accepts a transform under the actor with finite coordinates that lies vertically from
        /// 0.1 below the bounds to 25% of the height above them. Horizontally, it must be within
        /// 1.5 half-extents, or 0.5 m if larger, of the centre.
        /// </summary>
        private static bool PlausibleAnchor(Transform point, ProtoActor target, Bounds body)
        {
            if (point == null || !point.IsChildOf(target.transform)) return false;
            Vector3 value = point.position;
            return Finite(value.x) && Finite(value.y) && Finite(value.z) &&
                value.y >= body.min.y - 0.1f && value.y <= body.max.y + body.size.y * 0.25f &&
                Math.Abs(value.x - body.center.x) <= Math.Max(0.5f, body.extents.x * 1.5f) &&
                Math.Abs(value.z - body.center.z) <= Math.Max(0.5f, body.extents.z * 1.5f);
        }

        /// <summary>
        /// Casts a ray through the screen centre up to 80 m and aims at the nearest hit that is not
        /// part of the monster, or at the 80 m point if nothing is hit. Mask -5 has every bit set
        /// except bit 2.
        /// </summary>
        private Vector3 AimPosition()
        {
            var ray = camera.ViewportPointToRay(new Vector3(0.5f, 0.5f, 0f));
            const float range = 80.0f;
            float distance = range;
            var hits = Physics.RaycastAll(ray, range, -5, QueryTriggerInteraction.Ignore);
            for (int i = 0; i < hits.Length; i++)
                if (hits[i].collider != null && !hits[i].collider.transform.IsChildOf(actor.transform) && hits[i].distance < distance)
                    distance = hits[i].distance;
            return ray.GetPoint(distance);
        }

        /// <summary>
        /// Uses the integer AllWallsLayerMask read from Hub.s, or -5 when it is missing or not an
        /// int.
        /// </summary>
        private static int WallMask()
        {
            try { object value = Hub.s == null ? null : GameAdapter.Read(Hub.s, "AllWallsLayerMask"); if (value is int) return (int)value; }
            catch { }
            return -5;
        }

        /// <summary>
        /// True only when the native modal state can be read and reports open.
        /// </summary>
        private static bool NativeMenuOpen()
        {
            bool modalOpen;
            return NativeModalCursorLease.TryReadNativeModal(out modalOpen) && modalOpen;
        }

        /// <summary>
        /// Uses the Input System when a keyboard or mouse is present, otherwise legacy input.
        /// Opposite keys cancel to 0, and digit keys 1–9 pick skills 0–8 up to skillCount, lowest
        /// first. A left or right click then overrides with skill 0 or 1 when that many skills
        /// exist, and non-finite look values become 0.
        /// </summary>
        private static void ReadInput(int skillCount, out float horizontal, out float vertical, out float lookX, out float lookY, out int skill)
        {
            horizontal = vertical = lookX = lookY = 0f; skill = -1;
            try
            {
                var keyboard = Keyboard.current;
                if (keyboard != null)
                {
                    horizontal = ((keyboard[Key.D].isPressed ? 1f : 0f) - (keyboard[Key.A].isPressed ? 1f : 0f));
                    vertical = ((keyboard[Key.W].isPressed ? 1f : 0f) - (keyboard[Key.S].isPressed ? 1f : 0f));
                    // Relies on Digit1 through Digit9 being consecutive values of the Key enum.
                    for (int i = 0; i < Math.Min(9, skillCount); i++) if (keyboard[Key.Digit1 + i].wasPressedThisFrame) { skill = i; break; }
                }
                else
                {
                    horizontal = (Input.GetKey(KeyCode.D) ? 1f : 0f) - (Input.GetKey(KeyCode.A) ? 1f : 0f);
                    vertical = (Input.GetKey(KeyCode.W) ? 1f : 0f) - (Input.GetKey(KeyCode.S) ? 1f : 0f);
                    for (int i = 0; i < Math.Min(9, skillCount); i++) if (Input.GetKeyDown(KeyCode.Alpha1 + i)) { skill = i; break; }
                }
            }
            catch { horizontal = vertical = 0f; }
            try
            {
                var mouse = Mouse.current;
                if (mouse != null)
                {
                    Vector2 delta = mouse.delta.ReadValue(); lookX = delta.x; lookY = delta.y;
                    if (mouse.leftButton.wasPressedThisFrame && skillCount > 0) skill = 0;
                    else if (mouse.rightButton.wasPressedThisFrame && skillCount > 1) skill = 1;
                }
                else
                {
                    // Legacy mouse axes are multiplied by 8 before entering the same look scaling
                    // as Input System deltas.
                    lookX = Input.GetAxisRaw("Mouse X") * 8f; lookY = Input.GetAxisRaw("Mouse Y") * 8f;
                    if (Input.GetMouseButtonDown(0) && skillCount > 0) skill = 0;
                    else if (Input.GetMouseButtonDown(1) && skillCount > 1) skill = 1;
                }
            }
            catch { lookX = lookY = 0f; }
            if (!Finite(lookX)) lookX = 0f;
            if (!Finite(lookY)) lookY = 0f;
        }

        /// <summary>
        /// Zero movement, no skill and the current yaw under the given generation.
        /// </summary>
        private void SendNeutral(long token)
        { submit(new MonsterControlInput { Generation = token, Yaw = yaw, SkillIndex = -1 }); }

        private static bool SprintPressed()
        {
            try
            {
                var keyboard = Keyboard.current;
                return keyboard != null ? keyboard[Key.LeftShift].isPressed || keyboard[Key.RightShift].isPressed :
                    Input.GetKey(KeyCode.LeftShift) || Input.GetKey(KeyCode.RightShift);
            }
            catch { return false; }
        }

        /// <summary>
        /// The pre-lock cursor state is saved only on the first lock of a session, so locking again
        /// after YieldCursor keeps the original values.
        /// </summary>
        private void AcquireCursor()
        {
            if (!cursorOwned)
            {
                cursorOwned = true; cursorBefore = Cursor.lockState; cursorVisibleBefore = Cursor.visible;
            }
            Cursor.lockState = CursorLockMode.Locked; Cursor.visible = false;
        }

        /// <summary>
        /// Leaves cursorOwned set, so EndLocal can still restore the state saved before the
        /// session.
        /// </summary>
        private void YieldCursor()
        { Cursor.lockState = CursorLockMode.None; Cursor.visible = true; }

        /// <summary>
        /// Calls the delegate only when the value actually changes.
        /// </summary>
        private void SetSuppression(bool value)
        {
            if (avatarSuppressed == value) return;
            suppressAvatar(value); avatarSuppressed = value;
        }

        /// <summary>
        /// Records the stopped generation and scope before anything else, so later snapshots still
        /// showing them are ignored. A null failedScope means the current scope. Failures from stop
        /// are logged, and local cleanup always follows.
        /// </summary>
        private void RequestEnd(long token, bool modalOpen, string reason, string failedScope = null)
        {
            stoppedGeneration = token;
            stoppedScope = failedScope ?? scope;
            try { stop(); } catch (Exception exception) { try { log("Arrêt du monstre : " + exception.GetType().Name + "."); } catch { } }
            EndLocal(modalOpen); try { log(reason); } catch { }
        }

        /// <summary>
        /// Can run repeatedly; with nothing held, it mostly resets fields. The session and audio
        /// flags are read before scene and generation are cleared. Restoration runs in this order:
        /// dark vision, monster renderers, camera pose, culler, brain and scene presentation,
        /// listener, human renderers, audio events, fields, cursor, then suppression.
        /// </summary>
        private void EndLocal(bool modalOpen, bool keepSuppression = false)
        {
            bool hadOwnedSession = generation != 0 || cursorOwned || avatarSuppressed ||
                source != null || actor != null;
            bool restoreAmbientAudio = ambientPerspectiveStarted && !modalOpen && !NativeMenuOpen() &&
                !AudioListener.pause && scene != null && scene == Hub.Main;
            if (activeView == this) activeView = null;
            ReleaseDarkVision();
            RestoreMonsterVisuals();
            if (source != null)
            {
                ReleaseSafely(delegate { source.transform.position = sourcePosition; source.transform.rotation = sourceRotation; source.nearClipPlane = sourceNearClip; });
                // The culler target is put back only while it still points at the borrowed camera.
                ReleaseSafely(delegate { if (nativeCuller != null && cullerTargetField != null && cullerTargetField.GetValue(nativeCuller) as Transform == source.transform) cullerTargetField.SetValue(nativeCuller, previousCullerTarget); });
                if (cameraBrain != null)
                {
                    ReleaseSafely(delegate { cameraBrain.enabled = brainEnabled; });
                    // The brain is enabled again, then its ManualUpdate is invoked once if it was
                    // on before.
                    if (brainEnabled) ReleaseSafely(delegate { InvokeNoArgs(cameraBrain, "ManualUpdate"); });
                }
                GamePlayScene gameplay = scene as GamePlayScene;
                if (presentationApplied && gameplay != null && Hub.Main == scene)
                {
                    // Renderables are reset from the scene's own camera-target check, but only if
                    // this session switched them and the scene is still current.
                    ReleaseSafely(delegate { gameplay.SwitchToIndoorOrOutdoorRenderables(!gameplay.IsCameraTargetOutdoor()); });
                    ReleaseSafely(delegate { InvokeNoArgs(nativeCuller, "LateUpdate"); });
                    ReleaseSafely(delegate { InvokeNoArgs(gameplay, "UpdateVerticalZoneCulling"); });
                }
            }
            if (nativeListener != null)
            {
                if (listenerReparented)
                    ReleaseSafely(delegate
                    {
                        nativeListener.transform.SetParent(listenerParent, false);
                        nativeListener.transform.localPosition = listenerLocalPosition;
                        nativeListener.transform.localRotation = listenerLocalRotation;
                    });
                // MasterAudio is notified again only while it still tracks this listener's
                // transform.
                ReleaseSafely(delegate { if (MasterAudio.ListenerTrans == nativeListener.transform) MasterAudio.AudioListenerChanged(nativeListener); });
            }
            foreach (var saved in humanRenderers)
            {
                var mesh = saved.Key; bool previous = saved.Value;
                ReleaseSafely(delegate { if (mesh != null && mesh.forceRenderingOff) mesh.forceRenderingOff = previous; });
            }
            humanRenderers.Clear();
            if (restoreAmbientAudio)
                ReleaseSafely(delegate { NotifyAudioPerspectiveChanged(scene); });
            if (actor != null) ReleaseSafely(delegate { AudioControlEnded?.Invoke(actor); });
            camera = null; nativeListener = null; listenerParent = null; listenerReparented = false;
            source = null; actor = null; scene = null; cameraBrain = null; nativeCuller = null;
            cullerTargetField = null; previousCullerTarget = null; presentationApplied = false;
            generation = 0; positionReady = false; inputArmed = false; hasServerPosition = false; fallbackLogged = false;
            scope = "";
            survivalControl = false; testControl = false; firstPerson = false; darkVision = false; nextMeasure = 0f;
            headAnchor = null; zoom = 1f; ambientPerspectiveStarted = false;
            // With a modal open, the cursor is left free for the menu, and the saved cursor state
            // is restored only when no modal is open.
            if (hadOwnedSession && modalOpen) { Cursor.lockState = CursorLockMode.None; Cursor.visible = true; }
            if (cursorOwned)
            {
                cursorOwned = false;
                if (!modalOpen) { Cursor.lockState = cursorBefore; Cursor.visible = cursorVisibleBefore; }
            }
            // Clears suppression unless the caller passed keepSuppression, as the pending and
            // survival-wait paths do.
            SetSuppression(keepSuppression);
        }

        /// <summary>
        /// Runs one restore step and swallows its exception after logging the type, even if logging
        /// fails, so a teardown always reaches its later steps.
        /// </summary>
        private void ReleaseSafely(Action release)
        {
            try { release(); }
            catch (Exception exception)
            { try { log("Restauration du contrôle : " + exception.GetType().Name + "."); } catch { } }
        }

        /// <summary>
        /// disposed is set in finally, so Update and LateUpdate stop working even when cleanup
        /// throws.
        /// </summary>
        public void Dispose()
        { if (disposed) return; try { EndLocal(lastModUi || NativeMenuOpen()); } finally { disposed = true; } }
        /// <summary>
        /// Rejects NaN and both infinities.
        /// </summary>
        private static bool Finite(float value) { return !float.IsNaN(value) && !float.IsInfinity(value); }
    }
}
