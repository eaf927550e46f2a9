/*
 * Connects the game's runtime to the mod core behind an IGameSink. It reads scene, world, room,
 * player and inventory state by reflection and passes gameplay events to the sink: hits, monster
 * and player deaths, expedition begin and end, item returns and train readiness. In the other
 * direction it asks the sink for per-player stat blocks and uses them to scale health, stamina,
 * speed, strength, weight, radiation capacity and inventory slots. Update runs the frame loop: it
 * follows the current server world, reconciles the cursor and snapshots the host roster through
 * VRoomManager.Invoke. A world change or a terminated run resets the per-run keys, and a per-slot
 * GUID saved to disk tells runs on one save slot apart.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using HarmonyLib;
using MelonLoader;
using MelonLoader.Utils;
using Mimic.Actors;
using MimesisPowerUps.Core;
using ReluProtocol;
using ReluProtocol.Enum;
using Steamworks;
using UnityEngine;

namespace MimesisPowerUps.Integration
{
    /// <summary>
    /// Each construction publishes itself through the static Instance, so the most recently built
    /// adapter is the one the rest of the code reaches.
    /// </summary>
    public sealed class GameAdapter
    {
        public static GameAdapter Instance { get; private set; }
        public GameAdapter(IGameSink target) { sink = target; Instance = this; }
        /// <summary>
        /// True only while a world has been registered through RegisterWorld and reports Running.
        /// With no world found this is false, and every host-only path below is skipped.
        /// </summary>
        public bool IsHost { get { return world != null && world.Running; } }
        public string LocalPlayerId
        {
            // Any failure reading the Steam ID gives an empty string. RotateGeneration treats an
            // empty string as "cannot rotate", and SaveKey would embed it as is.
            get { try { return SteamUser.GetSteamID().m_SteamID.ToString(CultureInfo.InvariantCulture); } catch { return ""; } }
        }
        public bool IsInShop
        {
            // The current scene counts as the shop when its runtime type name contains either
            // spelling, compared in lower case. A missing scene or any exception counts as not in
            // the shop.
            get { try { var main = Hub.Main; if (main == null) return false; var name = main.GetType().Name.ToLowerInvariant(); return name.Contains("maintenance") || name.Contains("maintenence"); } catch { return false; } }
        }
        public long Money { get { try { return Hub.Main == null ? 0 : Hub.Main.CurrentCurrency; } catch { return 0; } } }
        public bool CanRenderModUi
        {
            get
            {
                try
                {
                    var main = Hub.Main;
                    // Mod UI may only draw in these four scene types. Any other scene, or no scene
                    // at all, hides it.
                    if (main == null || !(main is InTramWaitingScene || main is GamePlayScene || main is MaintenanceScene || main is DeathMatchScene)) return false;
                    // SceneLoading sets loadingUiMain and SceneLoadingEnded clears it, so a scene
                    // that is still loading is rejected here even once it is Hub.Main.
                    if (main == loadingUiMain || !main.IsGameLogicStarted || main.IsCrashlandingLoading) return false;
                    // These unboxing casts need the reflected flags to exist. If one is missing,
                    // Read returns null, the cast throws, and the catch turns that into false.
                    if ((bool)Read(main, "EnterExitingProcess") || (bool)Read(main, "goBackToMainMenuFlag")
                        || (bool)Read(main, "_returningToMainMenu")) return false;
                    // Reads the backing field of an auto-property by its compiler name, because
                    // the UI manager is reached by reflection rather than through an accessor.
                    var ui = Hub.s == null ? null : Read(Hub.s, "<uiman>k__BackingField") as UIManager;
                    if (ui == null) return false;
                    var loading = ui.ui_sceneloading;
                    if (loading != null && loading.gameObject.activeInHierarchy) return false;
                    var fade = Read(ui, "fadeInImage") as UnityEngine.UI.Image;
                    // The UI is allowed when there is no fade image or the fade image is not
                    // active and enabled, so overlays never draw during a screen fade.
                    return fade == null || !fade.isActiveAndEnabled;
                }
                catch { return false; }
            }
        }
        public bool CanPresentRewards
        {
            get
            {
                try
                {
                    var train = Hub.Main as InTramWaitingScene;
                    // Rewards only show in the waiting scene that SceneLoadingEnded recorded as
                    // fully loaded. A reloading scene is dropped from loadedTrainMain by
                    // SceneLoading.
                    if (train == null || train != loadedTrainMain || !train.IsGameLogicStarted) return false;
                    // EnteringCompleteAll must exist and be true. A missing field blocks rewards,
                    // while the two flags below only block when they exist and are set.
                    if (!(Read(train, "EnteringCompleteAll") is bool) || !(bool)Read(train, "EnteringCompleteAll")) return false;
                    if ((Read(train, "EnterExitingProcess") is bool) && (bool)Read(train, "EnterExitingProcess")) return false;
                    if ((Read(train, "goBackToMainMenuFlag") is bool) && (bool)Read(train, "goBackToMainMenuFlag")) return false;
                    // Clients stop checking here. The host also waits until TrainMembersEntered
                    // has judged every expected member ready.
                    if (!IsHost) return true;
                    lock (trainGate) return trainMembersLoaded;
                }
                catch { return false; }
            }
        }
        public string SaveKey
        {
            // Builds a key of the form "<steamId>-slot-<slot>-run-<generation>", for example
            // "123-slot-2-run-legacy". It is empty when there is no world or when reading it
            // fails.
            get { try { if (world == null) return ""; var slot = LocalPlayerId + "-slot-" + world.SaveSlotID.ToString(CultureInfo.InvariantCulture); return slot + "-run-" + GetGeneration(slot); } catch { return ""; } }
        }
        public void Initialize(Harmony harmony)
        {
            // The patches are installed before the first world lookup, so hooks can fire as soon
            // as a world is registered.
            GamePatches.Install(harmony); TryFindWorld();
        }
        private void TryFindWorld()
        {
            // Any change of world reference, including to null, goes through RegisterWorld so that
            // per-run state is reset before the new world is used.
            try { var current = Hub.s == null ? null : Read(Hub.s, "vworld") as VWorld; if (current != world) RegisterWorld(current); }
            catch (Exception error) { WarnOnce("world", "Monde serveur indisponible : " + error.Message); }
        }
        public void Update()
        {
            TryFindWorld(); ReconcileNativeModalCursor();
            // Time.unscaledTime keeps the 0.35 s roster cadence running even when the game's time
            // scale is zero.
            if (Time.unscaledTime >= nextRoster)
            {
                nextRoster = Time.unscaledTime + 0.35f;
                if (IsHost)
                {
                    // The world is captured when the work is scheduled, so the queued callback can
                    // detect a world swap and drop a stale snapshot.
                    var captured = world;
                    try { captured.VRoomManager.Invoke(() => SnapshotServerRoster(captured)); } catch (Exception error) { WarnOnce("roster", "Lecture des joueurs indisponible : " + error.Message); }
                }
            }
            // Runs every frame, separately from the throttled snapshot. It only fires once
            // TrainMembersEntered has set the readiness flags.
            NotifyTrainReturnIfReady();
        }
        /// <summary>
        /// Prefers the players the client scene knows about and falls back to the host's server
        /// snapshot only when the scene yields none. Players with a zero Steam ID are skipped.
        /// </summary>
        public List<GamePlayerInfo> GetRoster()
        {
            var result = new List<GamePlayerInfo>();
            try
            {
                var main = Hub.Main;
                if (main != null) foreach (var p in main.GetAllPlayers())
                        if (p != null && p.steamID != 0)
                            result.Add(new GamePlayerInfo { Id = p.steamID.ToString(CultureInfo.InvariantCulture), Name = p.nickName, Alive = !p.dead, IsHost = p.IsHost });
            }
            catch (Exception error) { WarnOnce("client-roster", "Liste des joueurs : " + error.Message); }
            // Copies under the lock, so the caller never shares the list that SnapshotServerRoster
            // replaces.
            if (result.Count == 0 && IsHost) lock (rosterGate) result = new List<GamePlayerInfo>(serverRoster);
            // Duplicate IDs collapse to their first entry, the same rule SnapshotServerRoster
            // applies.
            return result.GroupBy(p => p.Id).Select(g => g.First()).ToList();
        }
        /// <summary>
        /// Lazily enumerates the IVroom values of the room manager's private _vrooms dictionary. It
        /// yields nothing when the world is null or the field is not a dictionary, and the field is
        /// read on first iteration.
        /// </summary>
        private static IEnumerable<IVroom> Rooms(VWorld current)
        {
            var rooms = current == null ? null : Read(current.VRoomManager, "_vrooms") as System.Collections.IDictionary;
            if (rooms == null) yield break;
            foreach (System.Collections.DictionaryEntry entry in rooms) { var room = entry.Value as IVroom; if (room != null) yield return room; }
        }
        private void SnapshotServerRoster(VWorld captured)
        {
            // Drops callbacks queued for a world that has since been replaced.
            if (captured == null || captured != world) return;
            var players = new List<GamePlayerInfo>();
            foreach (var room in Rooms(captured)) room.IterateAllPlayer(p =>
                {
                    if (p.SteamID == 0) return;
                    players.Add(new GamePlayerInfo { Id = Id(p), Name = p.ActorName, Alive = p.LifeCycle == VCreatureLifeCycle.Alive && !p.Wasted, IsHost = p.IsHost });
                    // A player joins initializedPlayers only after RefreshPlayer succeeds, so a
                    // player whose inventory is not ready yet is retried on the next snapshot,
                    // about 0.35 s later.
                    bool needsRefresh; lock (rosterGate) needsRefresh = !initializedPlayers.Contains(p);
                    if (needsRefresh && RefreshPlayer(p)) lock (rosterGate) initializedPlayers.Add(p);
                });
            lock (rosterGate) serverRoster = players.GroupBy(p => p.Id).Select(g => g.First()).ToList();
            bool trainSeen = false;
            // Every waiting room re-evaluates train readiness. With no waiting room present,
            // readiness is cleared, so CanPresentRewards stays false for the host.
            foreach (var room in Rooms(captured)) { var waiting = room as VWaitingRoom; if (waiting != null) { trainSeen = true; TrainMembersEntered(waiting); } }
            if (!trainSeen) lock (trainGate) trainMembersLoaded = false;
        }
        public void ApplyAllStats()
        {
            // Host only: without a running world there are no server-side players to update.
            var captured = world; if (captured == null || !captured.Running) return;
            // The world is checked again inside the queued callback, because it may have changed
            // between scheduling and execution.
            try { captured.VRoomManager.Invoke(() => { if (captured != world) return; foreach (var current in Rooms(captured)) current.IterateAllPlayer(player => RefreshPlayer(player)); }); }
            catch (Exception error) { WarnOnce("apply-stats", "Application des statistiques : " + error.Message); }
        }
        /// <summary>
        /// Pushes the sink's scaled stats into one server player. It returns false, so the caller
        /// retries, when the stat unit, inventory unit or inventory slots are not initialized yet.
        /// </summary>
        private bool RefreshPlayer(VPlayer player)
        {
            try
            {
                var stats = player.StatControlUnit;
                if (stats == null || player.InventoryControlUnit == null || Read(player.InventoryControlUnit, "_inventorySlots") == null) return false;
                var manager = Read(stats, "StatManager");
                // Registering the stat manager lets ScaleStat map this manager's totals object
                // back to the player's ID.
                RegisterStatManager(manager);
                var totals = Read(manager, "_totalStats") as CommonStats;
                if (totals != null)
                {
                    // Flags the four scaled stat types, and RadiationMax below, in
                    // AlteredStatTypes before SyncChangedImmutableStats runs further down.
                    totals.AlteredStatTypes.Add(StatType.Health);
                    totals.AlteredStatTypes.Add(StatType.MaxStamina);
                    totals.AlteredStatTypes.Add(StatType.MoveSpeed);
                    totals.AlteredStatTypes.Add(StatType.RunSpeed);
                    RefreshRadiationMaximum(manager, totals);
                }
                if (player.LifeCycle == VCreatureLifeCycle.Alive)
                {
                    long oldHp = stats.GetCurrentHP(), oldStamina = stats.GetCurrentStamina();
                    // Current values are clamped to the new maxima, never raised. For example, HP
                    // 100 with max now 80 becomes 80, and HP 60 with max now 120 stays 60.
                    long newHp = Math.Min(oldHp, stats.GetSpecificStatValue(StatType.Health)), newStamina = Math.Min(oldStamina, stats.GetSpecificStatValue(StatType.MaxStamina));
                    Call(manager, "SetMutableStat", MutableStatType.Health, newHp, null, null);
                    Call(manager, "SetMutableStat", MutableStatType.Stamina, newStamina, null, null);
                }
                // Syncs only after the mutable values are clamped, so the synced maxima and
                // current values agree.
                stats.SyncChangedImmutableStats();
                RefreshRadiationCurrent(manager, player);
                // InventoryChanged reapplies the slot capacity, which may drop overflow items,
                // before the game's own inventory change handling runs.
                InventoryChanged(player.InventoryControlUnit);
                player.InventoryControlUnit.OnChangeInventory();
                return true;
            }
            catch (Exception error) { WarnOnce("refresh-player", "Mise à jour d'un joueur : " + error.Message); return false; }
        }
        /// <summary>
        /// Reports through completed: false at once when the amount is not positive or there is no
        /// running world, and otherwise later from the queued callback. A failure to queue also
        /// reports false.
        /// </summary>
        public void TrySpend(string playerId, int amount, Action<bool> completed)
        {
            var captured = world;
            if (amount <= 0 || captured == null || !captured.Running) { completed(false); return; }
            try
            {
                captured.VRoomManager.Invoke(() =>
                {
                    if (captured != world || !captured.Running) { completed(false); return; }
                    var result = false;
                    try
                    {
                        foreach (var current in Rooms(captured))
                        {
                            var room = current as MaintenanceRoom;
                            // Only maintenance rooms that are not ending can take payment.
                            if (room == null || room.IsSessionEnding) continue;
                            // The player is matched by Steam ID string. If several match, the last
                            // one iterated is used.
                            VPlayer buyer = null; room.IterateAllPlayer(p => { if (Id(p) == playerId) buyer = p; });
                            // Money comes from the room's shared currency, and only the first
                            // qualifying room pays. For example, with 120 available and 50 asked
                            // the room keeps 70; with 150 asked the purchase is refused.
                            if (buyer != null && buyer.LifeCycle == VCreatureLifeCycle.Alive && !buyer.Wasted && room.Currency >= amount)
                            { room.AddCurrency(-amount); result = true; break; }
                        }
                    }
                    catch (Exception error) { WarnOnce("spend", "Achat refusé : " + error.Message); }
                    completed(result);
                });
            }
            catch { completed(false); }
        }
        /// <summary>
        /// On capture, saves the cursor lock state and visibility and takes the lease, then forces
        /// a free, visible cursor. On release, restores the saved state only if the lease is held.
        /// Repeated capture calls only re-enforce the cursor.
        /// </summary>
        public void SetInputCaptured(bool captured)
        {
            if (captured == inputCaptured) { if (captured) EnforceInputCapture(); return; }
            if (captured)
            {
                cursorBeforeOverlay = Cursor.lockState; cursorVisibleBeforeOverlay = Cursor.visible;
                cursorLease = true; inputCaptured = true;
                EnforceInputCapture();
            }
            else
            {
                inputCaptured = false;
                if (!cursorLease) return;
                cursorLease = false;
                Cursor.lockState = cursorBeforeOverlay; Cursor.visible = cursorVisibleBeforeOverlay;
            }
        }
        public void EnforceInputCapture()
        {
            if (!inputCaptured) return;
            if (Cursor.lockState != CursorLockMode.None) Cursor.lockState = CursorLockMode.None;
            if (!Cursor.visible) Cursor.visible = true;
        }
        /// <summary>
        /// Gameplay input counts as captured during monster suppression as well, while
        /// UiInputCaptured reflects only the overlay.
        /// </summary>
        internal bool InputCaptured { get { return inputCaptured || monsterInputSuppressed; } }
        internal bool UiInputCaptured { get { return inputCaptured; } }
        internal void SetMonsterInputSuppressed(bool suppressed)
        { monsterInputSuppressed = suppressed; }
        /// <summary>
        /// While the overlay holds the lease, the game's capture requests update the state to
        /// restore later instead of moving the cursor now. Capture means Locked and hidden; release
        /// means None with the current visibility.
        /// </summary>
        internal void NativeInputCaptureRequested(bool captured)
        {
            if (!inputCaptured || !cursorLease) return;
            cursorBeforeOverlay = captured ? CursorLockMode.Locked : CursorLockMode.None;
            cursorVisibleBeforeOverlay = !captured && Cursor.visible;
        }
        internal void NativeModalCaptureRequested(bool captured)
        {
            if (nativeModalCursor == null) nativeModalCursor = new NativeModalCursorLease();
            // Passes on the state the game would have without the overlay: the saved state while
            // leased, otherwise the live cursor.
            nativeModalCursor.ObserveNativeCapture(captured, Hub.Main,
                inputCaptured && cursorLease ? cursorBeforeOverlay : Cursor.lockState,
                inputCaptured && cursorLease ? cursorVisibleBeforeOverlay : Cursor.visible);
        }
        internal void ReconcileNativeModalCursor()
        {
            if (nativeModalCursor == null) nativeModalCursor = new NativeModalCursorLease();
            bool modal;
            var modalRead = NativeModalCursorLease.TryReadNativeModal(out modal);
            // A modal reading only counts when the read succeeded and mod UI could render at all.
            if (nativeModalCursor.Reconcile(Hub.Main, modalRead && CanRenderModUi, Application.isFocused,
                    modal, out var lockState, out var visible))
            {
                // When the lease helper wants a change, it is stored as the restore state while
                // the overlay owns the cursor, and applied directly otherwise.
                if (inputCaptured && cursorLease)
                { cursorBeforeOverlay = lockState; cursorVisibleBeforeOverlay = visible; }
                else NativeModalCursorLease.Apply(lockState, visible);
            }
            // Reasserts the overlay's free cursor after any change above.
            if (inputCaptured) EnforceInputCapture();
        }
        /// <summary>
        /// Maps legacy KeyCode names to Input System key names before reading the keyboard. For
        /// example, Alpha1 becomes Digit1, Keypad5 becomes Numpad5 and Return becomes Enter. It
        /// falls back to Input.GetKeyDown when there is no keyboard, the name does not parse, the
        /// result is None, or anything throws.
        /// </summary>
        public static bool UiKeyDown(KeyCode key)
        {
            try
            {
                var keyboard = UnityEngine.InputSystem.Keyboard.current;
                if (keyboard != null)
                {
                    var name = key.ToString();
                    if (name == "Return") name = "Enter";
                    else if (name == "KeypadEnter") name = "NumpadEnter";
                    else if (name.StartsWith("Alpha", StringComparison.Ordinal)) name = "Digit" + name.Substring(5);
                    else if (name.StartsWith("Keypad", StringComparison.Ordinal)) name = "Numpad" + name.Substring(6);
                    else if (name == "LeftControl") name = "LeftCtrl";
                    else if (name == "RightControl") name = "RightCtrl";
                    UnityEngine.InputSystem.Key mapped;
                    // The parse ignores case. A name that maps to Key.None is treated as unmapped.
                    if (Enum.TryParse(name, true, out mapped) && mapped != UnityEngine.InputSystem.Key.None)
                        return keyboard[mapped].wasPressedThisFrame;
                }
            }
            catch { }
            // The legacy input call can throw when that backend is unavailable, and that case
            // counts as not pressed.
            try { return Input.GetKeyDown(key); } catch { return false; }
        }

        /// <summary>
        /// Guards serverRoster and initializedPlayers, which the frame loop and queued callbacks
        /// both use.
        /// </summary>
        private readonly object rosterGate = new object();
        /// <summary>
        /// Keyed weakly by a stat manager's totals object, so entries go away with the game's
        /// objects. StatOwner holds the player ID that ScaleStat looks up.
        /// </summary>
        private readonly ConditionalWeakTable<object, StatOwner> statOwners = new ConditionalWeakTable<object, StatOwner>();
        /// <summary>
        /// Warning keys already logged, so WarnOnce prints each key once for the adapter's
        /// lifetime.
        /// </summary>
        private readonly HashSet<string> diagnostics = new HashSet<string>();
        private readonly IGameSink sink;
        /// <summary>
        /// A brand-new save found by MaintenanceStarting that waits for its first successful manual
        /// save in MaintenanceSaved.
        /// </summary>
        private SaveCreation pendingSaveCreation;
        /// <summary>
        /// The last world probed, so each world is checked for a new save only once.
        /// </summary>
        private VWorld creationInspectedWorld;
        /// <summary>
        /// The world that was current when menu room creation began. MaintenanceStarting uses it to
        /// tell a freshly created world from the previous one.
        /// </summary>
        private VWorld explicitCreationPreviousWorld;
        private GameMainBase loadedTrainMain;
        private GameMainBase loadingUiMain;
        private bool trainMembersLoaded;
        private VWorld world;
        private bool inputCaptured;
        private bool monsterInputSuppressed;
        private CursorLockMode cursorBeforeOverlay;
        private bool cursorVisibleBeforeOverlay;
        /// <summary>
        /// True while the overlay has saved the cursor state and still owes its restore.
        /// </summary>
        private bool cursorLease;
        private NativeModalCursorLease nativeModalCursor;
        private float nextRoster;
        /// <summary>
        /// When the reference changes, all per-run tracking is cleared and worldScope is renewed,
        /// so room keys from the new world never equal old ones. Generations and any pending save
        /// creation are kept. The assignment itself always happens.
        /// </summary>
        internal void RegisterWorld(VWorld value)
        {
            lock (runGate)
            {
                if (world != value)
                {
                    retiredRunRooms.Clear();
                    terminatedRoomKeys.Clear();
                    lock (begunRooms) { begunRooms.Clear(); endedRooms.Clear(); }
                    lock (rosterGate) { serverRoster.Clear(); initializedPlayers.Clear(); }
                    worldScope = Guid.NewGuid().ToString("N");
                    lock (trainGate)
                    {
                        trainMembersLoaded = false;
                        trainTransition = "";
                        notifiedTrainTransition = "";
                    }
                }
                world = value;
            }
        }
        private static string GenerationPath(string slot)
        {
            // Each slot key has its own .run file under the MelonLoader user data directory.
            return Path.Combine(MelonEnvironment.UserDataDirectory, "MimesisPowerUps", "Runs", slot + ".run");
        }
        /// <summary>
        /// Cached per slot after the first lookup. The first lookup reads the .run file and falls
        /// back to "legacy" when the file is missing or does not hold a 32-hex GUID. Later changes
        /// only come through RotateGeneration.
        /// </summary>
        private string GetGeneration(string slot)
        {
            lock (generationGate)
            {
                string value;
                if (generations.TryGetValue(slot, out value)) return value;
                value = "legacy";
                var path = GenerationPath(slot);
                if (File.Exists(path))
                {
                    Guid parsed;
                    var stored = File.ReadAllText(path).Trim();
                    if (Guid.TryParseExact(stored, "N", out parsed)) value = stored;
                }
                generations[slot] = value;
                return value;
            }
        }

        internal void NewGameCreated(int slotID)
        {
            RotateGeneration(slotID);
        }
        internal void NewGameRequested(int slotID)
        {
            // A depth counter, so nested new-game requests stay open until the last one ends. The
            // slot of the latest request is remembered.
            lock (runGate) { newGameRequestDepth++; newGameRequestSlot = slotID; }
        }
        internal void NewGameRequestEnded()
        {
            lock (runGate)
            {
                // The depth never drops below zero, and the slot resets to -1 once no request is
                // open.
                if (newGameRequestDepth > 0) newGameRequestDepth--;
                if (newGameRequestDepth == 0) newGameRequestSlot = -1;
            }
        }
        private static VWorld CurrentNativeWorld()
        {
            return Hub.s == null ? null : Read(Hub.s, "vworld") as VWorld;
        }
        /// <summary>
        /// Remembers the requested slot only while a new-game request is open, together with the
        /// world current at that moment, for MaintenanceStarting to compare against.
        /// </summary>
        internal void MenuRoomCreating()
        {
            lock (runGate)
            {
                explicitCreationSlot = newGameRequestDepth > 0 ? newGameRequestSlot : -1;
                explicitCreationPreviousWorld = CurrentNativeWorld();
            }
        }
        /// <summary>
        /// Decides, at most once per world, whether this maintenance start belongs to a brand-new
        /// save. If it does, records a pending SaveCreation, so the generation rotates only when
        /// that save is first written.
        /// </summary>
        internal void MaintenanceStarting(VRoomManager manager, int slotID, bool loadFromAutoSave)
        {
            try
            {
                lock (runGate)
                {
                    var captured = CurrentNativeWorld();
                    // The manager and slot must match the live world, and a world already
                    // inspected is ignored.
                    if (captured == null || manager != captured.VRoomManager || slotID != captured.SaveSlotID
                        || captured == creationInspectedWorld) return;
                    creationInspectedWorld = captured; pendingSaveCreation = null;
                    var info = Read(manager, "_gameSessionInfo") as GameSessionInfo;
                    // Requires a New session that is not an autosave load and a slot that
                    // CheckSaveSlotID accepts.
                    if (info == null || info.GameSessionState != VGameSessionState.New || loadFromAutoSave
                        || !MMSaveGameData.CheckSaveSlotID(slotID, false)) return;
                    var platform = PlatformMgr.Instance;
                    if (platform == null) return;
                    // An explicit request for this slot in a new world counts as new even if a
                    // save file exists. Otherwise an existing file means an old save is
                    // continuing.
                    if (explicitCreationSlot == slotID && !ReferenceEquals(explicitCreationPreviousWorld, captured)) { }
                    else if (platform.IsSaveFileExist(MMSaveGameData.GetSaveFileName(slotID, false))) return;
                    pendingSaveCreation = new SaveCreation { World = captured, Manager = manager, Slot = slotID };
                    // The explicit request is used up once it has produced a pending creation.
                    explicitCreationSlot = -1;
                }
            }
            catch (Exception error) { WarnOnce("new-save-probe", "Détection de la nouvelle sauvegarde : " + error.Message); }
        }
        internal void MaintenanceSaved(MaintenanceRoom room, int slotID, bool autoSave, MsgErrorCode result)
        {
            // Only manual saves that succeeded can commit a new save.
            if (room == null || autoSave || result != MsgErrorCode.Success) return;
            try
            {
                lock (runGate)
                {
                    var pending = pendingSaveCreation; var current = CurrentNativeWorld();
                    // The save must come from the same world, slot and manager that
                    // MaintenanceStarting recorded, and the world must still be running.
                    if (pending == null || current != pending.World || !current.Running || slotID != pending.Slot
                        || slotID != current.SaveSlotID || ((IVroom)room).RoomManager != pending.Manager
                        || current.VRoomManager != pending.Manager) return;
                    var platform = PlatformMgr.Instance;
                    if (platform == null || !platform.IsSaveFileExist(MMSaveGameData.GetSaveFileName(slotID, false))) return;
                    // The pending creation is cleared only when rotation succeeds. Without a Steam
                    // ID it stays pending, so a later save retries.
                    if (RotateGeneration(slotID)) pendingSaveCreation = null;
                }
            }
            catch (Exception error) { WarnOnce("new-save-commit", "Identification de la nouvelle sauvegarde : " + error.Message); }
        }
        internal void NativeSaveLoaded(GameSessionInfo info)
        {
            lock (runGate)
            {
                // If the loaded session info is the same object the pending manager holds, a load
                // happened rather than a new game, so the pending creation is cancelled.
                if (pendingSaveCreation != null && info != null
                    && Read(pendingSaveCreation.Manager, "_gameSessionInfo") == info)
                    pendingSaveCreation = null;
            }
        }
        /// <summary>
        /// Creates a new GUID generation for the slot. The cache is updated before the write, so
        /// SaveKey changes even if the disk write fails and is only logged. It returns false only
        /// when there is no Steam ID.
        /// </summary>
        private bool RotateGeneration(int slotID)
        {
            var playerID = LocalPlayerId;
            if (string.IsNullOrEmpty(playerID)) return false;
            var key = playerID + "-slot-" + slotID.ToString(CultureInfo.InvariantCulture);
            var generation = Guid.NewGuid().ToString("N");
            lock (generationGate)
            {
                generations[key] = generation;
                try
                {
                    var path = GenerationPath(key);
                    Directory.CreateDirectory(Path.GetDirectoryName(path));
                    // Writes to a .tmp file and then replaces or moves it, so the .run file is
                    // never left half-written.
                    var temporary = path + ".tmp";
                    File.WriteAllText(temporary, generation);
                    if (File.Exists(path)) File.Replace(temporary, path, null); else File.Move(temporary, path);
                }
                catch (Exception error) { WarnOnce("new-save-generation", "Identification de la nouvelle partie : " + error.Message); }
            }
            return true;
        }
        /// <summary>
        /// When a death-match room drains in a terminated session, starts a new generation and
        /// resets run tracking. Each "&lt;sessionId&gt;:&lt;roomId&gt;" pair is handled once, and
        /// nothing happens while the survival world suppresses normal results.
        /// </summary>
        internal void RunTerminated(VRoomManager manager, RoomDrainInfo drain)
        {
            if (SurvivalNativeWorld.SuppressNormalRunResults) return;
            lock (runGate)
            {
                var captured = world;
                if (captured == null || !captured.Running || manager != captured.VRoomManager || drain == null || drain.RoomID <= 0) return;
                var session = Read(manager, "_gameSessionInfo") as GameSessionInfo;
                if (session == null || session.GameSessionState != VGameSessionState.Terminated) return;
                var room = Rooms(captured).FirstOrDefault(r => r.RoomID == drain.RoomID);
                // The drained room must be a death-match room of this world that is not already
                // retired.
                if (!(room is DeathMatchRoom) || retiredRunRooms.Contains(room)) return;
                var key = session.CurrentSessionID.ToString(CultureInfo.InvariantCulture) + ":" + drain.RoomID.ToString(CultureInfo.InvariantCulture);
                // The key is recorded only after rotation succeeds, so a missing Steam ID lets a
                // later call retry.
                if (terminatedRoomKeys.Contains(key) || !RotateGeneration(captured.SaveSlotID)) return;
                pendingSaveCreation = null;
                terminatedRoomKeys.Add(key);
                // Every dungeon and death-match room of this world is retired, so OwnsRoom ignores
                // any later events from them.
                foreach (var current in Rooms(captured)) { if (current is DungeonRoom || current is DeathMatchRoom) retiredRunRooms.Add(current); }
                lock (begunRooms) { begunRooms.Clear(); endedRooms.Clear(); }
                worldScope = Guid.NewGuid().ToString("N");
                lock (rosterGate) initializedPlayers.Clear();
                lock (trainGate)
                {
                    trainMembersLoaded = false;
                    trainTransition = "";
                    notifiedTrainTransition = "";
                }
            }
        }
        /// <summary>
        /// Links the manager's totals object to its player's ID. Players with a zero Steam ID, or
        /// any failure reading one, are skipped, and a repeat call overwrites the ID.
        /// </summary>
        internal void RegisterStatManager(object manager)
        {
            if (manager == null) return;
            var self = Read(manager, "_self") as VPlayer;
            var totals = Read(manager, "_totalStats");
            if (self == null || totals == null) return;
            string owner;
            try { if (self.SteamID == 0) return; owner = Id(self); } catch { return; }
            statOwners.GetValue(totals, _ => new StatOwner()).Id = owner;
        }
        /// <summary>
        /// Totals with no registered owner, and stat types other than these four, keep their
        /// original value. Move and run speed both follow the Speed percentage.
        /// </summary>
        internal long ScaleStat(object totals, StatType type, long original)
        {
            StatOwner owner; if (!statOwners.TryGetValue(totals, out owner)) return original;
            Core.Stat stat;
            if (type == StatType.Health) stat = Core.Stat.Health;
            else if (type == StatType.MaxStamina) stat = Core.Stat.Stamina;
            else if (type == StatType.MoveSpeed || type == StatType.RunSpeed) stat = Core.Stat.Speed;
            else return original;
            // The stat block holds percentages. For example, base health 100 at 125 becomes 125.
            return Scale(original, Stats(owner.Id).Get(stat));
        }
        internal float ScaleStrength(object growth, float original)
        {
            var player = Read(growth, "_self") as VPlayer;
            // Strength is a percentage multiplier, so 150 gives ×1.5. Unlike Scale, it has no
            // floor or cap.
            return player == null ? original : original * (float)(Stats(Id(player)).Strength / 100.0);
        }
        internal long ScaleWeight(object growth, long original)
        {
            var player = Read(growth, "_self") as VPlayer;
            return player == null ? original : Scale(original, Stats(Id(player)).Strength);
        }
        /// <summary>
        /// Values of zero or less pass through unchanged. Positive results round half away from
        /// zero, never drop below 1 and are capped at long.MaxValue. For example, 3 at 50% is 1.5,
        /// which rounds to 2, and 1 at 10% gives 0, which is raised to 1.
        /// </summary>
        private static long Scale(long original, double percent)
        {
            if (original <= 0) return original;
            var value = original * percent / 100.0;
            return Math.Max(1, value >= long.MaxValue ? long.MaxValue : (long)Math.Round(value, MidpointRounding.AwayFromZero));
        }
        /// <summary>
        /// A player without a block gets a default StatBlock.
        /// </summary>
        private Core.StatBlock Stats(string id) { return sink.GetStats(id) ?? new Core.StatBlock(); }
        internal long ScaleRadiationMaximum(object context, long original)
        {
            try
            {
                // Accepts either a StatController, through its StatManager, or the manager itself.
                var owner = context is StatController ? Read(context, "StatManager") : context;
                var player = Read(owner, "_self") as VPlayer;
                if (player == null || player.SteamID == 0) return original;
                var value = Stats(Id(player)).RadiationCapacity;
                if (double.IsNaN(value) || double.IsInfinity(value)) return original;
                // The capacity percentage is clamped to 50–150 before scaling. For example, 200
                // acts as 150, turning 1000 into 1500.
                return Scale(original, Math.Max(50, Math.Min(150, value)));
            }
            catch { return original; }
        }

        /// <summary>
        /// Scales from the game's constant maximum rather than the element's current value, so
        /// repeated refreshes never compound the scaling.
        /// </summary>
        private void RefreshRadiationMaximum(object manager, CommonStats totals)
        {
            var data = Hub.s == null ? null : Read(Hub.s, "dataman") as DataManager;
            if (totals == null || data == null || data.ExcelDataManager == null) return;
            StatsElement element;
            if (!totals.elements.TryGetValue(StatType.RadiationMax, out element) || element == null) return;
            var reference = data.ExcelDataManager.Consts.C_MaxContaValue;
            element.Set(ScaleRadiationMaximum(manager, reference));
            totals.AlteredStatTypes.Add(StatType.RadiationMax);
        }
        /// <summary>
        /// Re-syncs the radiation value. It raises a change event with equal old and new values for
        /// living players only, then syncs all mutable stats.
        /// </summary>
        private void RefreshRadiationCurrent(object manager, VPlayer player)
        {
            var mutable = Read(manager, "_mutableStats") as System.Collections.IDictionary;
            var element = mutable == null ? null : mutable[MutableStatType.Radiation] as StatsElement;
            if (element == null) return;
            element.Sync(true);
            if (player.LifeCycle == VCreatureLifeCycle.Alive)
                Call(manager, "OnChangeMutableStatValue", MutableStatType.Radiation, element.Value, element.Value, null, null);
            Call(manager, "SyncMutableStats");
        }
        internal static string Id(VPlayer player) { return player.SteamID.ToString(CultureInfo.InvariantCulture); }
        /// <summary>
        /// Owned rooms belong to the current running world's manager, are not survival rooms and
        /// have not been retired by RunTerminated.
        /// </summary>
        private bool OwnsRoom(IVroom room)
        {
            var captured = world;
            lock (runGate) return room != null && !SurvivalNativeWorld.IsSurvivalRoom(room) && captured != null && captured.Running
                && room.RoomManager == captured.VRoomManager && !retiredRunRooms.Contains(room);
        }
        internal void Hit(ApplyDamageArgs args)
        {
            lock (runGate)
            {
                // Only positive damage from a player with a Steam ID counts, and only against a
                // living, unblocked monster in an owned dungeon room.
                if (args == null || args.Damage <= 0) return;
                var monster = args.Victim as VMonster; var attacker = args.Attacker as VPlayer;
                if (monster == null || attacker == null || attacker.SteamID == 0 || monster.HarmBlocked
                    || monster.LifeCycle != VCreatureLifeCycle.Alive || !(monster.VRoom is DungeonRoom) || !OwnsRoom(monster.VRoom)) return;
                sink.OnHit(MonsterKey(monster), monster.MasterID, Id(attacker));
            }
        }
        internal void MonsterDeath(VMonster monster, ActorDyingSig sig)
        {
            lock (runGate)
            {
                if (!(monster.VRoom is DungeonRoom) || !OwnsRoom(monster.VRoom)) return;
                // The killer is looked up by the attacker's object ID and is passed as null when
                // there is no signal or no matching player.
                var killer = sig == null ? null : monster.VRoom.FindPlayerByObjectID(sig.attackerActorID);
                sink.OnMonsterDeath(MonsterKey(monster), monster.MasterID, killer == null ? null : Id(killer));
            }
        }
        internal void PlayerDeath(VPlayer player)
        {
            lock (runGate)
            {
                if (player.SteamID != 0 && player.VRoom is DungeonRoom && OwnsRoom(player.VRoom)) sink.OnPlayerDeath(Id(player));
            }
        }
        /// <summary>
        /// Keys look like "&lt;worldScope&gt;:&lt;roomId&gt;", and monster keys add
        /// ":&lt;objectId&gt;". The scope keeps reused room IDs from colliding across worlds and
        /// runs.
        /// </summary>
        private string RoomKey(IVroom room) { return worldScope + ":" + room.RoomID.ToString(CultureInfo.InvariantCulture); }
        private string MonsterKey(VMonster monster) { return RoomKey(monster.VRoom) + ":" + monster.ObjectID.ToString(CultureInfo.InvariantCulture); }
        /// <summary>
        /// Starts an expedition once per room key, resets train readiness and opens a fresh
        /// item-return ledger. Missing level fields convert to 0. The room counts as a jackpot only
        /// when both levels are 0 and the map name contains JACKPOT in any case.
        /// </summary>
        internal void RoomInitialized(DungeonRoom room, bool success)
        {
            lock (runGate)
            {
                if (!success || !OwnsRoom(room)) return;
                lock (trainGate) trainMembersLoaded = false;
                var key = RoomKey(room);
                lock (begunRooms) if (!begunRooms.Add(key)) return;
                returnedItems = new ItemReturnLedger();
                var info = Read(room, "_dungeonMasterInfo");
                int hazardLevel = Convert.ToInt32(Read(info, "HazardLevel"), CultureInfo.InvariantCulture);
                int rewardLevel = Convert.ToInt32(Read(info, "RewardLevel"), CultureInfo.InvariantCulture);
                string map = Convert.ToString(Read(info, "mapName"), CultureInfo.InvariantCulture) ?? "";
                var jackpot = hazardLevel == 0 && rewardLevel == 0 && map.IndexOf("JACKPOT", StringComparison.OrdinalIgnoreCase) >= 0;
                sink.OnExpeditionBegin(key, hazardLevel, rewardLevel, jackpot);
            }
        }
        internal void RoomEnding(DungeonRoom room, DungeonState next)
        {
            lock (runGate)
            {
                // Because && binds tighter than ||, this returns for any state other than clear or
                // fail, and also for rooms that are not owned.
                if (next != DungeonState.CompleteClear && next != DungeonState.CompleteFail || !OwnsRoom(room)) return;
                var key = RoomKey(room);
                // endedRooms shares begunRooms' lock, and each room key ends only once.
                lock (begunRooms) { if (!endedRooms.Add(key)) return; }
                // Survivors are living, not wasted, Steam-identified players, listed without
                // duplicate IDs.
                var survivors = room.GetAlivePlayers().Where(p => !p.Wasted && p.SteamID != 0).Select(Id).Distinct().ToArray();
                sink.OnExpeditionEnd(key, survivors, next == DungeonState.CompleteClear);
            }
        }
        /// <summary>
        /// A player's item released on the train's starting volume counts once per
        /// expedition toward the player's item-return XP.
        /// </summary>
        internal void ItemReturned(VCreature creature, ItemElement item)
        {
            lock (runGate)
            {
                var player = creature as VPlayer;
                // returnedItems, replaced at each expedition start, decides by item ID whether
                // this return earns a reward.
                if (player == null || player.SteamID == 0 || !(player.VRoom is DungeonRoom) || !OwnsRoom(player.VRoom)
                    || !returnedItems.TryReward(item.ItemID)) return;
                sink.OnItemReturned(RoomKey(player.VRoom), Id(player));
            }
        }
        private ItemReturnLedger returnedItems = new ItemReturnLedger();
        /// <summary>
        /// Guards run tracking, generations of pending saves and event forwarding. The begun and
        /// ended sets are locked on begunRooms instead.
        /// </summary>
        private readonly object runGate = new object();
        private readonly HashSet<IVroom> retiredRunRooms = new HashSet<IVroom>();
        private readonly HashSet<string> begunRooms = new HashSet<string>();
        private readonly HashSet<string> endedRooms = new HashSet<string>();
        private readonly HashSet<string> terminatedRoomKeys = new HashSet<string>(StringComparer.Ordinal);
        private int explicitCreationSlot = -1;
        private int newGameRequestDepth, newGameRequestSlot = -1;
        private readonly object generationGate = new object();
        private readonly Dictionary<string, string> generations = new Dictionary<string, string>();
        private readonly object trainGate = new object();
        /// <summary>
        /// The latest readiness transition. NotifyTrainReturnIfReady sends each distinct value once
        /// and records it in notifiedTrainTransition.
        /// </summary>
        private string trainTransition = "";
        private string notifiedTrainTransition = "";
        /// <summary>
        /// Renewed on every world change and run termination, so RoomKey values from different runs
        /// never match.
        /// </summary>
        private string worldScope = Guid.NewGuid().ToString("N");
        private List<GamePlayerInfo> serverRoster = new List<GamePlayerInfo>();
        private readonly HashSet<VPlayer> initializedPlayers = new HashSet<VPlayer>();
        /// <summary>
        /// A scene that starts loading again loses its loaded-train status.
        /// </summary>
        internal void SceneLoading(GameMainBase main) { loadingUiMain = main; if (main == loadedTrainMain) loadedTrainMain = null; }
        internal void SceneLoadingEnded(GameMainBase main) { if (main == loadingUiMain) loadingUiMain = null; if (main is InTramWaitingScene) loadedTrainMain = main; }
        /// <summary>
        /// Judges train readiness under runGate. If the reads fail, ready stays false, but the
        /// transition is still recorded.
        /// </summary>
        internal void TrainMembersEntered(VWaitingRoom room)
        {
            lock (runGate)
            {
                if (!OwnsRoom(room)) return;
                bool ready = false;
                try
                {
                    var expected = world.GetRoomTypeMemberCount(room.Property.vRoomType);
                    var completed = Read(room, "_levelLoadCompleteActorIDs") as HashSet<ulong>;
                    var startedValue = Read(room, "_startNotified");
                    var members = new List<KeyValuePair<ulong, bool>>();
                    room.IterateAllPlayer(player =>
                    {
                        if (player.SteamID == 0) return;
                        members.Add(new KeyValuePair<ulong, bool>(player.SteamID,
                            player.LifeCycle == VCreatureLifeCycle.Alive && !player.Wasted));
                    });
                    // The expected count, load-complete actor IDs, member liveness, the start flag
                    // (false unless it is a bool) and session ending together decide readiness.
                    ready = TrainReturnReadiness.AreAllMembersReady(expected, completed, members,
                        startedValue is bool && (bool)startedValue, room.IsSessionEnding);
                }
                catch (Exception error) { WarnOnce("train-members", "Retour au train en attente : " + error.Message); }
                // The transition key is "<roomKey>:<stage>:<cycle>", so each stage and cycle of a
                // waiting room can notify once.
                var transition = RoomKey(room) + ":" + room.CurrentStage.ToString(CultureInfo.InvariantCulture)
                    + ":" + room.CurrentCycle.ToString(CultureInfo.InvariantCulture);
                lock (trainGate)
                {
                    trainMembersLoaded = ready;
                    trainTransition = transition;
                }
            }
        }
        private void NotifyTrainReturnIfReady()
        {
            lock (runGate)
            {
                if (!IsHost || !CanPresentRewards) return;
                string transition;
                lock (trainGate)
                {
                    if (!trainMembersLoaded || string.IsNullOrEmpty(trainTransition) || trainTransition == notifiedTrainTransition) return;
                    // The transition is marked notified before the sink call, so an exception from
                    // the sink does not repeat it.
                    transition = trainTransition; notifiedTrainTransition = transition;
                }
                sink.OnTrainReturnReady(transition);
            }
        }
        /// <summary>
        /// Rooms the adapter does not own are never held back. An exception from the sink blocks
        /// departure.
        /// </summary>
        internal bool CanDepartTrain(VWaitingRoom room)
        {
            if (!OwnsRoom(room)) return true;
            try { return sink.CanDepartTrain(); }
            catch (Exception error) { WarnOnce("train-departure", "Départ du train en attente : " + error.Message); return false; }
        }
        internal bool CanUseDepartureLever(ProtoActor actor)
        {
            // Only the local avatar in the waiting scene is gated, and every other actor may use
            // the lever.
            if (actor == null || !actor.AmIAvatar() || !(Hub.Main is InTramWaitingScene)) return true;
            try { return sink.CanDepartTrain(); }
            catch (Exception error) { WarnOnce("train-lever", "Levier du train en attente : " + error.Message); return false; }
        }
        internal bool CanChangeDepartureLever(IVroom room, ILevelObjectInfo levelObject, int nextState)
        {
            var waiting = room as VWaitingRoom;
            // Only moves of a tram lever in a waiting room to state 1 or 2 are checked. Every
            // other change passes.
            if (waiting == null || levelObject == null || !(levelObject.DataOrigin is NewTramLeverLevelObject)
                || (nextState != 1 && nextState != 2)) return true;
            return CanDepartTrain(waiting);
        }
        /// <summary>
        /// Slots 1–4 are generic, 5 and 6 are exempt, and 7 and up count as generic slot number
        /// minus 2. An occupied slot, or one within capacity, gives 0, and otherwise 3. For
        /// example, with capacity 4 an empty slot 7 is generic slot 5 and gives 3.
        /// </summary>
        internal int AdjustSlotKind(int original, InventoryController inventory, int slot)
        {
            var player = Read(inventory, "_self") as VPlayer; if (player == null || slot <= 0 || slot == 5 || slot == 6) return original;
            var normal = slot <= 4 ? slot : slot - 2;
            var slots = Read(inventory, "_inventorySlots") as System.Collections.IDictionary;
            if (slots != null && slots.Contains(slot) && slots[slot] != null) return 0;
            if (normal <= Stats(Id(player)).ItemCapacity) return 0;
            return 3;
        }
        /// <summary>
        /// Same numbering as AdjustSlotKind: slots 5 and 6 are never blocked, generic slots past
        /// the player's ItemCapacity are.
        /// </summary>
        internal bool IsInventorySlotBlocked(InventoryController inventory, int slot)
        {
            var player = Read(inventory, "_self") as VPlayer; if (player == null || slot <= 0 || slot == 5 || slot == 6) return false;
            return (slot <= 4 ? slot : slot - 2) > Stats(Id(player)).ItemCapacity;
        }
        /// <summary>
        /// Reports 5 generic slots when capacity is at least 5 or slot 7 holds an item, and
        /// otherwise 4. With no player it is 4.
        /// </summary>
        internal int NativeGenericSlotCount(InventoryController inventory)
        {
            var player = Read(inventory, "_self") as VPlayer;
            if (player == null) return 4;
            var slots = Read(inventory, "_inventorySlots") as System.Collections.IDictionary;
            var hasExtra = slots != null && slots.Contains(7) && slots[7] != null;
            return Stats(Id(player)).ItemCapacity >= 5 || hasExtra ? 5 : 4;
        }
        /// <summary>
        /// Takes a zero-based index, converted with +1 to the numbering above. Slots that hold an
        /// item are never hidden.
        /// </summary>
        internal bool IsSlotHidden(ProtoActor actor, int slot)
        {
            if (actor == null || actor.steamID == 0 || slot < 0) return false;
            var number = slot + 1;
            if (number == 5 || number == 6) return false;
            var items = Read(Read(actor, "inventory"), "slotItems") as System.Collections.IList;
            if (items != null && slot < items.Count && items[slot] != null) return false;
            var normal = number <= 4 ? number : number - 2;
            return normal > Stats(actor.steamID.ToString(CultureInfo.InvariantCulture)).ItemCapacity;
        }
        /// <summary>
        /// Adds slot 7 once capacity reaches 5 and drops items from slots past capacity. Keys are
        /// copied first because the dictionary changes during the loop, and the updated inventory
        /// is sent at the end.
        /// </summary>
        private void RefreshInventory(InventoryController inventory)
        {
            if (inventory == null) return;
            var player = Read(inventory, "_self") as VPlayer;
            var slots = Read(inventory, "_inventorySlots") as System.Collections.IDictionary;
            if (player == null || slots == null) return;
            var capacity = Stats(Id(player)).ItemCapacity;
            if (capacity >= 5 && !slots.Contains(7)) slots.Add(7, null);
            foreach (var key in slots.Keys.Cast<object>().ToArray())
            {
                int number = Convert.ToInt32(key, CultureInfo.InvariantCulture); if (number <= 0 || number == 5 || number == 6) continue;
                var normal = number <= 4 ? number : number - 2; var item = slots[key] as ItemElement;
                // A slot is emptied only after its item has actually been dropped.
                if (normal > capacity && item != null && TryDropOverflow(inventory, player, item)) slots[key] = null;
            }
            Call(inventory, "SendUpdateInven");
        }
        /// <summary>
        /// Takes the item out of play and spawns it as loot at the player's position. The position
        /// snaps to a nearby navigation point only if the result is finite and within 2 units. A
        /// spawn result of 0 or an exception re-parents the item to the inventory.
        /// </summary>
        private bool TryDropOverflow(InventoryController inventory, VPlayer player, ItemElement item)
        {
            if (item.ReserveDestroy || player.VRoom == null) return false;
            try
            {
                player.VRoom.CommunicationChannelController.CancelByItem(item.ItemID, ReasonOfCommunicationChannelCancel.ReasonOfSuccess);
                Call(inventory, "TurnOffItemElement", item);
                Call(inventory, "OnTurnOffItem", item);
                var position = player.PositionVector;
                var captured = world;
                if (captured != null)
                {
                    var snapped = captured.FindNearestPoly(position, 1f);
                    if (!float.IsNaN(snapped.x) && !float.IsInfinity(snapped.x) && Vector3.Distance(snapped, position) < 2f) position = snapped;
                }
                item.SetParent(null);
                var spawn = new PosWithRot { pos = position, rot = Vector3.zero };
                if (player.VRoom.SpawnLootingObject(item, spawn, player.IsIndoor,
                        ReasonOfSpawn.DropByGame, 0, 0, 0L, false, false) == 0)
                {
                    item.SetParent(inventory);
                    WarnOnce("overflow-drop", "Objet conservé dans son emplacement : dépôt au sol impossible.");
                    return false;
                }
                return true;
            }
            catch { item.SetParent(inventory); throw; }
        }
        /// <summary>
        /// Skipped while the game is recalculating slots. A nested call for the same inventory
        /// returns at once, and the entry is always removed in finally.
        /// </summary>
        internal void InventoryChanged(InventoryController inventory)
        {
            var recalculating = Read(inventory, "_isRecalculatingSlots");
            if (recalculating is bool && (bool)recalculating) return;
            lock (refreshingInventories) { if (!refreshingInventories.Add(inventory)) return; }
            try { RefreshInventory(inventory); }
            catch (Exception error) { WarnOnce("inventory-capacity", "Capacité d'inventaire : " + error.Message); }
            finally { lock (refreshingInventories) refreshingInventories.Remove(inventory); }
        }
        private readonly HashSet<InventoryController> refreshingInventories = new HashSet<InventoryController>();
        internal static readonly BindingFlags All = BindingFlags.Public | BindingFlags.Instance | BindingFlags.Static | BindingFlags.NonPublic;
        /// <summary>
        /// Looks up the field first and the property second. A null instance or a missing member
        /// gives null.
        /// </summary>
        internal static object Read(object instance, string name)
        {
            if (instance == null) return null;
            var type = instance.GetType();
            var field = AccessTools.Field(type, name); if (field != null) return field.GetValue(instance);
            var prop = AccessTools.Property(type, name); return prop == null ? null : prop.GetValue(instance, null);
        }
        /// <summary>
        /// Writes fields only. A null instance or a missing field does nothing.
        /// </summary>
        internal static void Write(object instance, string name, object value)
        {
            var field = instance == null ? null : AccessTools.Field(instance.GetType(), name); if (field != null) field.SetValue(instance, value);
        }
        /// <summary>
        /// Picks the first method with this name and argument count, so overloads with the same
        /// count are not told apart. It throws MissingMethodException when none matches and returns
        /// null for a null instance.
        /// </summary>
        internal static object Call(object instance, string name, params object[] args)
        {
            if (instance == null) return null;
            var method = instance.GetType().GetMethods(All).FirstOrDefault(m => m.Name == name && m.GetParameters().Length == args.Length);
            if (method == null) throw new MissingMethodException(instance.GetType().FullName, name);
            return method.Invoke(instance, args);
        }
        internal void WarnOnce(string key, string message)
        {
            // Each key logs once for the adapter's lifetime.
            lock (diagnostics) { if (!diagnostics.Add(key)) return; }
            MelonLogger.Warning("Power-Ups : " + message);
        }
        private sealed class StatOwner { public string Id; }
        private sealed class SaveCreation { public VWorld World; public VRoomManager Manager; public int Slot; }
    }
}
