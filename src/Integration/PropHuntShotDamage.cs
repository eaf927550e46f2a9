/*
 * Detects accepted shotgun uses and supplies the aiming, hit-testing and damage steps that follow
 * from them. A Harmony prefix and postfix on InventoryController.OnUseSkill work as a pair: the
 * prefix records the shooter, the selected shotgun and its remaining amount, and the postfix
 * raises ShotFired only if the call succeeded and that amount dropped. GetAim, TryRayHit and
 * ClearShot turn a shooter's pose into a ray, test it against a yaw-rotated box and check walls
 * and doors. ApplyLethalHit records an authorization keyed by the damage arguments, which
 * IsAuthorized checks later. Install must have run before any ShotFired event can be raised.
 */
using System;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Threading;
using HarmonyLib;
using UnityEngine;

namespace MimesisPowerUps.Integration
{
    internal static class PropHuntShotDamage
    {
        /// <summary>
        /// Reflects the private "_self" field. If it is missing, Install throws and BeforeUse
        /// returns without recording anything.
        /// </summary>
        private static readonly FieldInfo inventoryOwner = typeof(InventoryController).GetField("_self", BindingFlags.Instance | BindingFlags.NonPublic);
        /// <summary>
        /// Entries are keyed by reference to the ApplyDamageArgs object and vanish once that object
        /// is collected, so nothing here keeps the arguments alive.
        /// </summary>
        private static readonly ConditionalWeakTable<ApplyDamageArgs, Authorization> authorized = new ConditionalWeakTable<ApplyDamageArgs, Authorization>();
        /// <summary>
        /// Holds 0 or 1 and is changed only through Interlocked, so concurrent Install calls patch
        /// at most once.
        /// </summary>
        private static int installed;

        internal static event Action<VPlayer> ShotFired;

        internal static void Install(Harmony harmony)
        {
            if (harmony == null) throw new ArgumentNullException("harmony");
            // Only the caller that moves the flag from 0 to 1 applies the patch; later calls
            // return without patching again.
            if (Interlocked.CompareExchange(ref installed, 1, 0) != 0) return;
            try
            {
                var target = AccessTools.Method(typeof(InventoryController), "OnUseSkill", new Type[] { typeof(int) });
                if (target == null || inventoryOwner == null) throw new MissingMemberException("Native accepted shotgun API unavailable.");
                harmony.Patch(target,
                    prefix: new HarmonyMethod(typeof(PropHuntShotDamage), "BeforeUse"),
                    postfix: new HarmonyMethod(typeof(PropHuntShotDamage), "AfterUse"));
            }
            catch
            {
                // The flag is reset before rethrowing, so a failed Install can be tried again
                // instead of staying marked as installed.
                Interlocked.Exchange(ref installed, 0);
                throw;
            }
        }

        /// <summary>
        /// Harmony binds __0 to the skill id argument, and the __state set here is handed to
        /// AfterUse for the same call; a null state means the shot is ignored.
        /// </summary>
        private static void BeforeUse(InventoryController __instance, int __0, out ShotState __state)
        {
            __state = null;
            if (__instance == null || __0 != 10900 || inventoryOwner == null) return;
            var owner = inventoryOwner.GetValue(__instance) as VPlayer;
            if (!PropHuntHitboxes.IsLivePlayer(owner) || owner.Wasted || owner.LifeCycle != VCreatureLifeCycle.Alive) return;
            ItemElement selected;
            // Looks up the item in the current slot; an empty slot leaves the state null.
            if (!__instance.GetAllItemElements().TryGetValue(__instance.GetCurrentInvenSlotIndex(), out selected)) return;
            var weapon = selected as EquipmentItemElement;
            if (weapon == null || weapon.ItemMasterID != SurvivalHunterEquipment.ShotgunId || weapon.RemainAmount <= 0) return;
            // Gauge is the remaining amount before the use, and AfterUse compares against it.
            __state = new ShotState { Player = owner, Weapon = weapon, Gauge = weapon.RemainAmount };
        }

        private static void AfterUse(int __0, ReluProtocol.Enum.MsgErrorCode __result, ShotState __state)
        {
            // A shot counts only when the call returned NONE and the amount fell: Gauge 5 with 4
            // left raises the event, while 5 left (use refused or nothing consumed) does not.
            if (__0 != 10900 || __result != ReluProtocol.Enum.MsgErrorCode.NONE || __state == null || __state.Weapon.RemainAmount >= __state.Gauge) return;
            // Copying the delegate first means a handler removed between the null check and the
            // call cannot cause a null invocation.
            var fired = ShotFired;
            if (fired != null) fired(__state.Player);
        }

        /// <summary>
        /// Origin is the feet position plus an eye offset rotated by yaw. The default offset is
        /// used when no native eye position exists, and a native offset outside ±1 horizontally or
        /// 0.25–3 vertically rejects the aim. With yaw 90, cos is 0 and sin is 1, so the origin
        /// gains eye.z on x and −eye.x on z.
        /// </summary>
        internal static bool GetAim(VPlayer player, out Vector3 origin, out Vector3 direction)
        {
            origin = direction = default(Vector3);
            if (!PropHuntHitboxes.IsLivePlayer(player) || player.Position == null || player.Wasted || player.LifeCycle != VCreatureLifeCycle.Alive) return false;
            var position = player.PositionVector; var yaw = player.Position.yaw; var pitch = player.Position.pitch;
            if (!Finite(position) || !Angle(yaw) || !Angle(pitch)) return false;
            var eye = new Vector3(0f, 1.6498334f, 0f);
            DataManager data = GameAdapter.Read(Hub.s, "dataman") as DataManager;
            var native = data == null || data.AnimNotiManager == null ? null : data.AnimNotiManager.GetEyeRaycastPos(player.PrefabName);
            if (native != null)
            {
                eye = native.pos;
                if (!Finite(eye) || Math.Abs(eye.x) > 1f || Math.Abs(eye.z) > 1f || eye.y < .25f || eye.y > 3f) return false;
            }
            var angle = yaw * Math.PI / 180d;
            var cos = Math.Cos(angle); var sin = Math.Sin(angle);
            origin = new Vector3(position.x + (float)(cos * eye.x + sin * eye.z), position.y + eye.y, position.z + (float)(-sin * eye.x + cos * eye.z));
            direction = Direction(yaw, pitch);
            return Finite(origin) && Finite(direction);
        }

        /// <summary>
        /// Converts degrees to a unit vector. Yaw 0 and pitch 0 give (0,0,1), yaw 90 gives (1,0,0),
        /// and positive pitch points downward. Invalid angles yield the zero vector.
        /// </summary>
        internal static Vector3 Direction(float yaw, float pitch)
        {
            if (!Angle(yaw) || !Angle(pitch)) return default(Vector3);
            var yawRad = yaw * Math.PI / 180d; var pitchRad = pitch * Math.PI / 180d; var horizontal = Math.Cos(pitchRad);
            return new Vector3((float)(Math.Sin(yawRad) * horizontal), (float)(-Math.Sin(pitchRad)), (float)(Math.Cos(yawRad) * horizontal));
        }

        /// <summary>
        /// Uses the slab method on a box whose floor sits at feet, centred there in x and z and
        /// rotated by yaw. On success, distance is the entry point along the normalized ray, or 0
        /// when the origin is already inside the box.
        /// </summary>
        internal static bool TryRayHit(Vector3 origin, Vector3 direction, Vector3 feet, float yaw, Vector3 size, float maxRange, out float distance)
        {
            distance = 0f;
            if (!Finite(origin) || !Finite(direction) || !Finite(feet) || !Angle(yaw) || !PropHuntHitboxes.ValidSize(size) || !Finite(maxRange) || maxRange <= 0f || maxRange > 10000f) return false;
            var length = Math.Sqrt((double)direction.x * direction.x + (double)direction.y * direction.y + (double)direction.z * direction.z);
            if (length < 1e-8) return false;
            var yawRad = yaw * Math.PI / 180d; var cos = Math.Cos(yawRad); var sin = Math.Sin(yawRad);
            var ox = (double)origin.x - feet.x; var oz = (double)origin.z - feet.z;
            // Rotates the origin offset into the box frame with the inverse of the rotation GetAim
            // applies, so both use the same yaw convention.
            var lx = cos * ox - sin * oz; var ly = (double)origin.y - feet.y; var lz = sin * ox + cos * oz;
            var dx = (cos * direction.x - sin * direction.z) / length;
            var dy = direction.y / length;
            var dz = (sin * direction.x + cos * direction.z) / length;
            // Starting the interval at [0, maxRange] rejects boxes that lie wholly behind the
            // origin or beyond range.
            double enter = 0, exit = maxRange;
            if (!Slab(lx, dx, -size.x * .5, size.x * .5, ref enter, ref exit) || !Slab(ly, dy, 0, size.y, ref enter, ref exit) || !Slab(lz, dz, -size.z * .5, size.z * .5, ref enter, ref exit)) return false;
            distance = (float)enter;
            return true;
        }

        private static bool Slab(double origin, double direction, double min, double max, ref double enter, ref double exit)
        {
            // A ray nearly parallel to this axis never crosses the slab's planes, so it hits only
            // if its origin already lies between them.
            if (Math.Abs(direction) < 1e-10) return origin >= min && origin <= max;
            var a = (min - origin) / direction; var b = (max - origin) / direction;
            if (a > b) { var swap = a; a = b; b = swap; }
            enter = Math.Max(enter, a); exit = Math.Min(exit, b);
            // The three axes narrow one shared interval; once entry passes exit, the ray misses
            // the box.
            return enter <= exit;
        }

        /// <summary>
        /// Checks from origin to a point 0.002 short of hitPoint, so the surface that was hit does
        /// not count as blocking. The shot passes only if no nav wall blocks, CheckBlockByWall
        /// returns true, and the door test, run one unit lower, finds no closed door.
        /// </summary>
        internal static bool ClearShot(VWorld world, Vector3 origin, Vector3 hitPoint)
        {
            if (world == null || !Finite(origin) || !Finite(hitPoint)) return false;
            var difference = hitPoint - origin;
            // Coincident points have no direction to normalize and count as clear.
            if (difference.sqrMagnitude < 1e-6f) return true;
            var near = hitPoint - difference.normalized * .002f;
            var lift = new Vector3(0f, 1f, 0f);
            return !world.IsHitBlockedByNavWall(origin, near, .002f) && PhysicsUtility.CheckBlockByWall(origin, near)
                && !world.IsHitBlockedByClosedDoor(origin - lift, near - lift);
        }

        /// <summary>
        /// Deals current HP plus one so the hit always exceeds the remaining health, for example
        /// 100 HP gives 101. At long.MaxValue it stays unchanged to avoid overflow. The
        /// authorization is stored before ApplyDamage so IsAuthorized already succeeds during that
        /// call, and it is removed again if the call throws.
        /// </summary>
        internal static bool ApplyLethalHit(VPlayer attacker, VPlayer victim)
        {
            if (!PropHuntHitboxes.IsLivePlayer(attacker) || !PropHuntHitboxes.IsLivePlayer(victim) || attacker == victim || attacker.VRoom != victim.VRoom || attacker.Wasted || victim.Wasted || attacker.LifeCycle != VCreatureLifeCycle.Alive || victim.LifeCycle != VCreatureLifeCycle.Alive) return false;
            var current = victim.StatControlUnit.GetCurrentHP();
            if (current <= 0) return false;
            var amount = current == long.MaxValue ? current : current + 1L;
            var args = new ApplyDamageArgs(attacker, victim, MutableStatChangeCause.ActiveInteract, amount, 0L, 10900, 19001, ReluProtocol.Enum.HitType.NORMAL, "Prop Hunt");
            authorized.Add(args, new Authorization { Attacker = attacker, Victim = victim, Room = attacker.VRoom });
            try { victim.StatControlUnit.ApplyDamage(args); return true; }
            catch { authorized.Remove(args); throw; }
        }

        /// <summary>
        /// Succeeds only for arguments registered by ApplyLethalHit whose attacker and victim are
        /// still live, still match the arguments, and are both still in the recorded room.
        /// </summary>
        internal static bool IsAuthorized(ApplyDamageArgs args)
        {
            Authorization authority;
            return args != null && authorized.TryGetValue(args, out authority) && PropHuntHitboxes.IsLivePlayer(authority.Attacker) && PropHuntHitboxes.IsLivePlayer(authority.Victim)
                && args.Attacker == authority.Attacker && args.Victim == authority.Victim && authority.Attacker.VRoom == authority.Room && authority.Victim.VRoom == authority.Room;
        }

        /// <summary>
        /// Accepts finite angles within ±360000 degrees; larger values are rejected rather than
        /// reduced.
        /// </summary>
        private static bool Angle(float value) { return Finite(value) && Math.Abs(value) <= 360000f; }
        private static bool Finite(Vector3 value) { return Finite(value.x) && Finite(value.y) && Finite(value.z); }
        private static bool Finite(float value) { return !float.IsNaN(value) && !float.IsInfinity(value); }

        /// <summary>
        /// Carries the prefix's snapshot to the postfix for a single OnUseSkill call.
        /// </summary>
        private sealed class ShotState
        {
            internal VPlayer Player;
            internal EquipmentItemElement Weapon;
            internal int Gauge;
        }

        /// <summary>
        /// Snapshot of the players and room at the time a lethal hit was issued.
        /// </summary>
        private sealed class Authorization
        {
            internal VPlayer Attacker;
            internal VPlayer Victim;
            internal IVroom Room;
        }
    }
}
