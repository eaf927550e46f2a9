/*
 * Gives each survival player a temporary server-issued loadout, guards it with Harmony hooks on
 * the native inventory, and builds an indoor floor plan from the navigation mesh, plus plain data
 * classes for a survival snapshot. Install patches the hooks once. Each SurvivalHunterEquipment
 * registers itself in a shared static map keyed by inventory controller in Prepare, tops up shells
 * in Update and unregisters in Retire. Every hook first resolves that map through Owner and does
 * nothing for unregistered or no-longer-valid players. SurvivalMapCapture walks the navmesh nodes,
 * keeps walkable indoor triangles and hands them with an inside-room predicate to
 * SurvivalMapRaster.
 */
using HarmonyLib;
using MimesisPowerUps.Core;
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Threading;
using UnityEngine;

namespace MimesisPowerUps.Integration
{
    /// <summary>Brief server-granted hunter tool, installed only by survival.</summary>
    internal sealed class SurvivalHunterEquipment
    {
        /// <summary>
        /// Item master IDs: Prepare picks ShotgunId or BatId from the shotgun flag, and ShellId is
        /// the consumable that EnsureShell keeps in stock.
        /// </summary>
        internal const int ShotgunId = 1000, BatId = 1100, ShellId = 3000;
        /// <summary>
        /// 0 until Install succeeds, then 1; changed only through Interlocked so concurrent callers
        /// cannot both patch.
        /// </summary>
        static int installed;
        readonly VPlayer player;
        readonly IVroom room;
        readonly bool hunter, shotgun;
        readonly Func<bool> valid, playing;
        /// <summary>
        /// Items this instance created; BeforeExtract refuses to extract them and BeforeDeathDrop
        /// deletes them instead of letting them drop.
        /// </summary>
        readonly HashSet<ItemElement> leasedItems = new HashSet<ItemElement>();
        /// <summary>
        /// One entry per inventory controller: a later Prepare for the same controller replaces the
        /// earlier owner, and every access goes through registryGate.
        /// </summary>
        static readonly Dictionary<InventoryController, SurvivalHunterEquipment> owners =
            new Dictionary<InventoryController, SurvivalHunterEquipment>();
        static readonly object registryGate = new object();
        EquipmentItemElement weapon;
        /// <summary>
        /// adding is true while this instance inserts its own items, so BeforeAdd lets them through
        /// instead of rejecting them.
        /// </summary>
        bool retired, adding;
        internal bool Ready { get; private set; }

        internal static void Install(Harmony harmony)
        {
            // Only the first caller proceeds; if any Patch call throws, the flag drops back to 0
            // so a later call can retry, and the exception still propagates.
            if (Interlocked.CompareExchange(ref installed, 1, 0) != 0) return;
            try
            {
                // Both prefix and postfix top up the shell reserve, so a reload that consumes the
                // last shell is followed by a fresh one.
                harmony.Patch(AccessTools.Method(typeof(InventoryController), "HandleReloadWeapon"),
                    prefix: new HarmonyMethod(typeof(SurvivalHunterEquipment), nameof(BeforeReload)),
                    postfix: new HarmonyMethod(typeof(SurvivalHunterEquipment), nameof(AfterReload)));
                harmony.Patch(AccessTools.Method(typeof(InventoryController), "OnUseSkill"),
                    prefix: new HarmonyMethod(typeof(SurvivalHunterEquipment), nameof(BeforeSkill)));
                harmony.Patch(AccessTools.Method(typeof(InventoryController), "HandleAddItem"),
                    prefix: new HarmonyMethod(typeof(SurvivalHunterEquipment), nameof(BeforeAdd)));
                harmony.Patch(AccessTools.Method(typeof(InventoryController), "HandleExtractItem"),
                    prefix: new HarmonyMethod(typeof(SurvivalHunterEquipment), nameof(BeforeExtract)));
                harmony.Patch(AccessTools.Method(typeof(VCreature), "DropToFloorOnDeath"),
                    prefix: new HarmonyMethod(typeof(SurvivalHunterEquipment), nameof(BeforeDeathDrop)));
            }
            catch { Interlocked.Exchange(ref installed, 0); throw; }
        }

        /// <summary>
        /// The room is captured here, so Valid later treats the player as invalid once player.VRoom
        /// changes.
        /// </summary>
        internal SurvivalHunterEquipment(VPlayer value, bool isHunter, bool isShotgun, Func<bool> isValid, Func<bool> isPlaying)
        {
            player = value; room = value.VRoom; hunter = isHunter; shotgun = isShotgun; valid = isValid; playing = isPlaying;
        }
        internal void Prepare()
        {
            if (!Valid()) throw new InvalidOperationException("Le joueur a quitté la préparation des équipements.");
            InventoryController inventory = player.InventoryControlUnit;
            // Registration comes before any inventory change so the hooks already see this owner,
            // while adding stays true and lets these server-made items past BeforeAdd.
            lock (registryGate) owners[inventory] = this;
            adding = true;
            try
            {
                if (hunter)
                {
                    inventory.ClearAllInventory(true);
                    int id = shotgun ? ShotgunId : BatId;
                    var info = GameData().GetItemInfo(id) as Bifrost.Cooked.ItemEquipmentInfo;
                    if (info == null) throw new InvalidOperationException("Arme native indisponible.");
                    // The weapon starts at full durability; gauge is filled to MaxGauge only for
                    // the shotgun and is 0 for the bat.
                    weapon = room.GetNewItemElement(id, false, 1, info.MaxDurability, shotgun ? info.MaxGauge : 0, 0)
                        as EquipmentItemElement;
                    if (weapon == null) throw new InvalidOperationException("Création de l'arme native refusée.");
                    // Added to the lease set before insertion, so the weapon is guarded from
                    // extraction and dropping as soon as it lands in a slot.
                    leasedItems.Add(weapon);
                    int slot;
                    if (inventory.HandleAddItem(weapon, out slot, true) != ReluProtocol.Enum.MsgErrorCode.Success)
                        throw new InvalidOperationException("Impossible d'équiper l'arme native.");
                    // The non-public method is called through reflection with the new slot, true
                    // and 0, and its boxed result is cast back to MsgErrorCode.
                    var changeActiveSlot = AccessTools.Method(typeof(InventoryController),
                        "ApplyChangeActiveInvenSlot");
                    if ((ReluProtocol.Enum.MsgErrorCode)changeActiveSlot.Invoke(inventory, new object[]
                    { slot, true, 0 })
                        != ReluProtocol.Enum.MsgErrorCode.Success)
                        throw new InvalidOperationException("Impossible de prendre l'arme en main.");
                    // preparing is true so the playing check is skipped and a failed shell grant
                    // throws instead of waiting for a retry.
                    EnsureShell(true);
                }
                else inventory.ClearAllInventory(true);
                // Ready turns true only after every step succeeded; any exception leaves it false,
                // and finally resets adding either way.
                Ready = true;
            }
            finally { adding = false; }
        }
        internal void Update()
        {
            // Does nothing until Prepare succeeded and while the player is not alive, or is
            // wasted, so shells are never granted to a dead player.
            if (!Ready || !Valid() || player.LifeCycle != VCreatureLifeCycle.Live
                || player.Wasted) return;
            if (shotgun) EnsureShell();
        }
        internal void Retire()
        {
            // The entry is removed only if it still points at this instance, so retiring an old
            // instance cannot unregister a newer one for the same inventory.
            retired = true; Ready = false;
            lock (registryGate)
                if (owners.TryGetValue(player.InventoryControlUnit, out var current) && current == this)
                    owners.Remove(player.InventoryControlUnit);
        }
        /// <summary>
        /// retired, a room change or a false callback each invalidate the owner; Owner then hides
        /// it from every hook.
        /// </summary>
        bool Valid() => !retired && player != null && player.VRoom == room && valid != null && valid();
        void EnsureShell(bool preparing = false)
        {
            if (!shotgun || !Valid() || (!preparing && (playing == null || !playing()))
                || player.LifeCycle != VCreatureLifeCycle.Live || player.Wasted) return;
            // Snapshot of held items; leased entries no longer held are dropped, but the weapon
            // stays leased even if it leaves the inventory. For example, a shell stack that was
            // consumed and removed leaves the set here.
            HashSet<ItemElement> held = new HashSet<ItemElement>(player.InventoryControlUnit.GetAllItemElements().Values);
            leasedItems.RemoveWhere(item => item != weapon && !held.Contains(item));
            // Any held shell stack with RemainCount above 0 means the reserve is fine, so at most
            // one new shell is created per call.
            foreach (KeyValuePair<int, ItemElement> heldItem in player.InventoryControlUnit.GetAllItemElements())
                if (heldItem.Value is ConsumableItemElement && heldItem.Value.ItemMasterID == ShellId
                    && ((ConsumableItemElement)heldItem.Value).RemainCount > 0) return;
            // The previous flag is restored rather than cleared because Prepare calls this with
            // adding already true.
            bool previous = adding; adding = true;
            try
            {
                var ammo = room.GetNewItemElement(ShellId, false, 1);
                // Only preparation fails here; during play and from the reload hooks the next call
                // tries again.
                if (ammo == null || player.InventoryControlUnit.HandleAddItem(ammo, out _, true)
                    != ReluProtocol.Enum.MsgErrorCode.Success)
                {
                    if (preparing) throw new InvalidOperationException("Impossible de fournir la réserve de cartouches.");
                    return;
                }
                leasedItems.Add(ammo);
            }
            finally { adding = previous; }
        }
        /// <summary>
        /// Offensive means an equipment item with a weapon type or a consumable with a bullet type;
        /// null is never offensive.
        /// </summary>
        internal static bool IsOffensive(ItemElement item)
        {
            if (item == null) return false;
            var info = GameData().GetItemInfo(item.ItemMasterID);
            if (info is Bifrost.Cooked.ItemEquipmentInfo equipment
                && equipment.WeaponType != Bifrost.ConstEnum.WeaponType.None) return true;
            return info is Bifrost.Cooked.ItemConsumableInfo consumable
                && consumable.BulletType != Bifrost.ConstEnum.BulletType.None;
        }
        /// <summary>
        /// Reads the "dataman" member of Hub.s through GameAdapter and returns null when it is not
        /// a DataManager.
        /// </summary>
        static ExcelDataManager GameData()
        {
            var data = GameAdapter.Read(Hub.s, "dataman") as DataManager;
            return data != null ? data.ExcelDataManager : null;
        }
        /// <summary>
        /// The dictionary lookup happens under the lock, the Valid check outside it; unregistered
        /// or invalid owners yield null.
        /// </summary>
        static SurvivalHunterEquipment Owner(InventoryController inventory)
        {
            SurvivalHunterEquipment owner;
            lock (registryGate) if (!owners.TryGetValue(inventory, out owner)) return null;
            return owner.Valid() ? owner : null;
        }
        static void BeforeReload(InventoryController __instance) { Owner(__instance)?.EnsureShell(); }
        static void AfterReload(InventoryController __instance) { Owner(__instance)?.EnsureShell(); }
        /// <summary>
        /// During play, each skill use by a shotgun owner resets the weapon to the shotgun's
        /// MaxDurability, so skill use does not wear it down.
        /// </summary>
        static void BeforeSkill(InventoryController __instance)
        {
            var owner = Owner(__instance);
            if (owner == null || !owner.shotgun || owner.weapon == null
                || owner.playing == null || !owner.playing()) return;
            if (GameData().GetItemInfo(ShotgunId) is Bifrost.Cooked.ItemEquipmentInfo info)
                owner.weapon.SetDurability(info.MaxDurability);
        }
        /// <summary>
        /// Returning false skips the native add with slot -1 and General_NotAllowedInSurvival.
        /// Non-hunters are refused every non-null item; hunters are refused only offensive items;
        /// the owner's own adds pass because adding is set.
        /// </summary>
        static bool BeforeAdd(InventoryController __instance, ItemElement __0, ref int __1,
            ref ReluProtocol.Enum.MsgErrorCode __result)
        {
            var owner = Owner(__instance);
            if (owner == null || owner.adding) return true;
            if (__0 == null || (owner.hunter && !IsOffensive(__0))) return true;
            __1 = -1;
            __result = ReluProtocol.Enum.MsgErrorCode.General_NotAllowedInSurvival;
            return false;
        }
        /// <summary>
        /// For hunters, a slot of 0 or less means the current active slot; extracting a leased item
        /// from that slot is skipped and returns null.
        /// </summary>
        static bool BeforeExtract(InventoryController __instance, int __0, ref ItemElement __result)
        {
            var owner = Owner(__instance);
            if (owner == null || !owner.hunter) return true;
            int slot = __0 > 0 ? __0 : __instance.GetCurrentInvenSlotIndex();
            if (!__instance.GetAllItemElements().TryGetValue(slot, out var item)
                || !owner.leasedItems.Contains(item)) return true;
            __result = null;
            return false;
        }
        /// <summary>
        /// Slots are collected first and removed in a second loop, so nothing is removed while the
        /// inventory map is being enumerated, and leased items vanish before the native death drop
        /// runs.
        /// </summary>
        static void BeforeDeathDrop(VCreature __instance)
        {
            var player = __instance as VPlayer;
            if (player == null) return;
            var owner = Owner(player.InventoryControlUnit);
            if (owner == null || !owner.hunter) return;
            var leased = new List<int>();
            foreach (KeyValuePair<int, ItemElement> item in player.InventoryControlUnit.GetAllItemElements())
                if (owner.leasedItems.Contains(item.Value)) leased.Add(item.Key);
            foreach (int slot in leased)
                player.InventoryControlUnit.RemoveInvenItem(slot, true, true);
        }
    }

    /// <summary>Sanitized finite native map facts, never a serialization of MonoBehaviour data.</summary>
    internal static class SurvivalMapCapture
    {
        /// <summary>
        /// Caps on nodes visited and triangles kept; exceeding either ends the capture with no
        /// plan.
        /// </summary>
        internal const int MaximumNodes = 131072, MaximumTriangles = 65536;
        internal sealed class Diagnostic
        {
            /// <summary>
            /// Counters filled during the graph walk as each filter passes, so a failed capture
            /// still reports how far it got.
            /// </summary>
            internal int Visited, Walkable, Valid, Indoor;
            /// <summary>
            /// Set only on overflow; every other null result leaves it false.
            /// </summary>
            internal bool Terminal;
            internal string Message = "Préparation du plan…";
            public override string ToString()
                => "nodes=" + Visited + ",walkable=" + Walkable + ",valid=" + Valid + ",indoor=" + Indoor;
        }

        internal static SurvivalMapRaster Create(DungeonRoom room)
        {
            return Create(room, out _);
        }
        /// <summary>
        /// Every failure path returns null and sets a user-facing Message; only a non-empty
        /// triangle list yields a raster.
        /// </summary>
        internal static SurvivalMapRaster Create(DungeonRoom room, out Diagnostic diagnostic)
        {
            var info = new Diagnostic(); diagnostic = info;
            if (room == null || Hub.s == null) { info.Message = "La carte n'est pas encore disponible pour le plan."; return null; }
            // navman is read from Hub's instance property by reflection, public or not.
            var navmanProperty = typeof(Hub).GetProperty("navman", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
            object navman = navmanProperty == null ? null : navmanProperty.GetValue(Hub.s, null);
            if (navman == null) { info.Message = "Les déplacements de la carte se préparent encore."; return null; }
            var graph = GameAdapter.Read(navman, "recastGraph") as Pathfinding.NavmeshBase;
            var group = GameAdapter.Read(room, "_dungeonSpaceGroup") as ISpaceGroup;
            if (graph == null || group == null) { info.Message = "Les surfaces de la carte ne sont pas encore disponibles."; return null; }
            // Only indoor walkable patches (including raised decks/platforms)
            // enter the game-local plan.
            var triangles = new List<SurvivalMapTriangle>();
            int visited = 0; bool overflow = false;
            // Returning false from the callback stops the walk, which is how both caps end it
            // early.
            graph.GetNodes(delegate(Pathfinding.GraphNode node)
            {
                // visited is incremented before the test, so the 131073rd node sets overflow while
                // info.Visited stays at 131072.
                if (++visited > MaximumNodes) { overflow = true; return false; }
                info.Visited = visited;
                var mesh = node as Pathfinding.TriangleMeshNode;
                if (mesh == null || !mesh.Walkable) return true;
                info.Walkable++;
                Vector3 a = mesh.GetVertex(0), b = mesh.GetVertex(1), c = mesh.GetVertex(2);
                var triangle = new SurvivalMapTriangle
                {
                    Ax = a.x, Ay = a.y, Az = a.z,
                    Bx = b.x, By = b.y, Bz = b.z,
                    Cx = c.x, Cy = c.y, Cz = c.z
                };
                if (!SurvivalMapRaster.Valid(triangle)) return true;
                info.Valid++;
                // Multiplying by 0.33333334f takes the centroid: vertices at x = 0, 3 and 6 give x
                // = 3.
                if (!Inside(room, group, (a + b + c) * 0.33333334f)) return true;
                // This cap counts only triangles that passed every filter, so a large but mostly
                // outdoor mesh can still fit.
                if (triangles.Count >= MaximumTriangles) { overflow = true; return false; }
                triangles.Add(triangle); info.Indoor++;
                return true;
            });
            // Overflow discards any triangles already collected.
            if (overflow) {
                info.Terminal = true;
                info.Message = "Cette carte est trop complexe pour afficher son plan.";
                return null;
            }
            if (triangles.Count == 0) {
                // visited of 0 means the graph had no nodes yet; otherwise nodes existed but none
                // landed inside a room.
                info.Message = visited == 0
                    ? "Les surfaces de la carte se préparent encore."
                    : "Les pièces de cette carte n'ont pas encore pu être repérées.";
                return null;
            }
            // The raster gets the same room test, closed over this room and space group, for its
            // own queries.
            return new SurvivalMapRaster(triangles,
                (x, y, z) => Inside(room, group, new Vector3(x, y, z)));
        }

        static bool Inside(DungeonRoom room, ISpaceGroup group, Vector3 point)
        {
            // Non-finite coordinates and positions NavMeshConstants rejects are refused before any
            // native room query.
            if (float.IsNaN(point.x) || float.IsNaN(point.y) || float.IsNaN(point.z)
                || float.IsInfinity(point.x) || float.IsInfinity(point.y)
                || float.IsInfinity(point.z) || !NavMeshConstants.IsValid(point)) return false;
            if (Member(room, group, point)) return true;
            // The native room/space API is stricter than a visible stepped,
            // sloped or raised piece of navigable geometry. Probe upward from
            // its own walkable triangle; never enlarge the final plan raster.
            foreach (float height in surfaceProbeHeights)
                if (Member(room, group, new Vector3(point.x, point.y + height, point.z)))
                    return true;
            return false;
        }
        /// <summary>
        /// Tried in ascending order and the first hit wins, so a point is lifted by at most 0.5
        /// units.
        /// </summary>
        static readonly float[] surfaceProbeHeights = { 0.05f, 0.15f, 0.30f, 0.5f };
        static bool Member(DungeonRoom room, ISpaceGroup group, Vector3 point)
        {
            // A point counts only if the room accepts it and the space group also finds a space
            // there.
            return room.ValidPosition(point) && group.GetSpace(point) != null;
        }
    }

    /// <summary>
    /// Copy returns a new instance, so edits to the copy leave the source untouched.
    /// </summary>
    public sealed class SurvivalPoint { public float X, Y, Z; internal Vector3 Vector => new Vector3(X, Y, Z);
        internal SurvivalPoint Copy() => new SurvivalPoint { X = X, Y = Y, Z = Z };
        internal static SurvivalPoint From(Vector3 value) => new SurvivalPoint { X = value.x, Y = value.y, Z = value.z }; }
    public sealed class SurvivalNativeMap { public int DungeonMasterId, MapId, Width, Depth; public string Name = ""; }
    public sealed class SurvivalNativePlayer { public int ActorId; public string PlayerId = "", Name = ""; public bool Alive; public long Health, MaxHealth;
        public float X, Y, Z, Yaw; public int PropItemId; public string PropName=""; public float PropSizeX,PropSizeY,PropSizeZ; }
    public sealed class SurvivalNativeHunter { public int ActorId; public string PlayerId = ""; public bool Ready, ShotgunCarrier, Alive; public long Health, MaxHealth; }
    public sealed class SurvivalNativePawn { public int ActorId; public int MasterId; public string PlayerId=""; public bool Alive; }
    public sealed class SurvivalNativeWall { public float X1, Z1, X2, Z2; }
    /// <summary>
    /// Every list field starts empty rather than null, and MapPlanIsApproximate starts true until
    /// set otherwise.
    /// </summary>
    public sealed class SurvivalNativeSnapshot {
        public bool Active, Entering, Ready, Returning, TestMode, LoadoutsReady;
        public long RoomId; public int DungeonMasterId, MapId;
        public float MinX, MaxX, MinZ, MaxZ; public SurvivalPoint Entry;
        public bool MapReady, MapFailed; public int GridWidth, GridHeight;
        public string Token="";
        public string Status = ""; public bool MapPlanIsApproximate = true;
        public List<SurvivalNativeWall> Walls = new List<SurvivalNativeWall>();
        public string MapStatus = "";
        public List<SurvivalMapFloorRaster> MapFloors = new List<SurvivalMapFloorRaster>();
        public List<SurvivalPoint> MonsterPoints = new List<SurvivalPoint>();
        public List<SurvivalNativePlayer> Players = new List<SurvivalNativePlayer>();
        public List<SurvivalNativePawn> Pawns = new List<SurvivalNativePawn>();
        public List<SurvivalNativeHunter> Hunters = new List<SurvivalNativeHunter>();
    }
}
