using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text.RegularExpressions;
using Bifrost.Cooked;
using ReluProtocol;
using ReluProtocol.Enum;
using ReluServerBase.Threading;
using UnityEngine;

namespace MimesisPowerUps.Integration
{
    public sealed class CheatItemEntry
    {
        public int Id;
        public string Name = "";
    }

    /// <summary>
    /// The game calls behind the host's item tools: the item table and the creation of an item at
    /// the host's feet.
    /// </summary>
    public static class CheatGameActions
    {
        /// <summary>
        /// Every item of the game's data table, ordered by id. Rows whose master id differs from
        /// their key are skipped. Empty while the data manager is not loaded.
        /// </summary>
        public static List<CheatItemEntry> GetItems()
        {
            List<CheatItemEntry> result = new List<CheatItemEntry>();
            ExcelDataManager data = Data();
            if (data == null || data.ItemInfoDict == null) return result;
            List<int> ids = new List<int>(data.ItemInfoDict.Keys); ids.Sort();
            foreach (int id in ids)
            {
                var info = id > 0 ? data.GetItemInfo(id) : null;
                if (info == null || info.MasterID != id) continue;
                result.Add(new CheatItemEntry { Id = id, Name = ItemName(id, info.Name) });
            }
            return result;
        }

        /// <summary>
        /// Creates the item on the floor at the host's position, in the room the host is in. The
        /// host is found on the room manager's executor, and the item is made on that room's own
        /// executor. done runs exactly once, possibly on a game thread, with a French message;
        /// only the checks made before anything is queued answer on the calling thread.
        /// </summary>
        public static void SpawnItem(string saveKey, int itemId, Action<bool, string> done)
        {
            if (done == null) throw new ArgumentNullException("done");
            GameAdapter adapter = GameAdapter.Instance;
            VWorld world = NativeWorld();
            if (adapter == null || !adapter.IsHost || world == null || !world.Running || !ReferenceEquals(GameAdapter.Read(adapter, "world"), world) ||
                string.IsNullOrEmpty(saveKey) || adapter.SaveKey != saveKey)
            {
                done(false, "Apparition réservée à l'hôte dans une partie prête.");
                return;
            }
            ExcelDataManager data = Data();
            if (itemId <= 0 || data == null || data.GetItemInfo(itemId) == null)
            {
                done(false, "Objet #" + itemId.ToString(CultureInfo.InvariantCulture) + " inconnu du jeu.");
                return;
            }
            string hostId = adapter.LocalPlayerId;
            CommandExecutor manager = GameAdapter.Read(world.VRoomManager, "_commandExecutor") as CommandExecutor;
            if (manager == null || !manager.Invoke(new Command(delegate { FindRoom(world, hostId, itemId, done); })))
                done(false, "Le serveur n'accepte pas l'apparition pour le moment.");
        }

        /// <summary>
        /// Runs on the room manager's executor.
        /// </summary>
        private static void FindRoom(VWorld world, string hostId, int itemId, Action<bool, string> done)
        {
            try
            {
                if (!SameWorld(world)) { done(false, "La partie a changé : apparition annulée."); return; }
                VPlayer host = MonsterControlServer.FindHost(world, hostId, true);
                IVroom room = host == null ? null : host.VRoom;
                if (room == null) { done(false, "Ton joueur n'est dans aucune zone chargée."); return; }
                CommandExecutor executor = room.GetCommandExecutor();
                if (executor == null || !executor.Invoke(new Command(delegate { Spawn(world, room, hostId, itemId, done); })))
                    done(false, "La zone n'accepte pas l'apparition pour le moment.");
            }
            catch (Exception error) { done(false, "Apparition impossible : " + error.Message); }
        }

        /// <summary>
        /// Runs on the room's executor. The host is looked up again in this room, because they may
        /// have changed rooms since FindRoom.
        /// </summary>
        private static void Spawn(VWorld world, IVroom room, string hostId, int itemId, Action<bool, string> done)
        {
            try
            {
                if (!SameWorld(world)) { done(false, "La partie a changé : apparition annulée."); return; }
                if (room.IsSessionEnding) { done(false, "La zone se ferme : apparition annulée."); return; }
                VPlayer host = null;
                room.IterateAllPlayer(delegate(VPlayer player) { if (player != null && GameAdapter.Id(player) == hostId) host = player; });
                if (host == null) { done(false, "Ton joueur a changé de zone : apparition annulée."); return; }
                if (host.Wasted || host.LifeCycle != VCreatureLifeCycle.Alive) { done(false, "Ton joueur doit être en vie pour faire apparaître un objet."); return; }
                ExcelDataManager data = Data();
                var info = data == null ? null : data.GetItemInfo(itemId);
                if (info == null) { done(false, "Objet #" + itemId.ToString(CultureInfo.InvariantCulture) + " inconnu du jeu."); return; }
                // Equipment starts at its full durability and gauge, as the hunters' weapons do.
                ItemEquipmentInfo equipment = info as ItemEquipmentInfo;
                ItemElement item = equipment != null
                    ? room.GetNewItemElement(itemId, false, 1, equipment.MaxDurability, equipment.MaxGauge, 0)
                    : room.GetNewItemElement(itemId, false, 1);
                if (item == null) { done(false, "Le jeu a refusé de créer cet objet."); return; }
                // The same drop as an overflowing inventory slot: snapped to the navmesh when a
                // finite point lies within 2 units, otherwise at the player's own position.
                Vector3 position = host.PositionVector;
                Vector3 snapped = world.FindNearestPoly(position, 1f);
                if (!float.IsNaN(snapped.x) && !float.IsInfinity(snapped.x) && Vector3.Distance(snapped, position) < 2f) position = snapped;
                PosWithRot spawn = new PosWithRot { pos = position, rot = Vector3.zero };
                if (room.SpawnLootingObject(item, spawn, host.IsIndoor, ReasonOfSpawn.DropByGame, 0, 0, 0L, false, false) == 0)
                {
                    done(false, "Le jeu a refusé de poser cet objet au sol.");
                    return;
                }
                done(true, "Objet apparu à ta position : " + ItemName(itemId, info.Name) + ".");
            }
            catch (Exception error) { done(false, "Apparition impossible : " + error.Message); }
        }

        private static bool SameWorld(VWorld world) { return world.Running && ReferenceEquals(NativeWorld(), world); }

        /// <summary>
        /// The data name with its words split: "FlashLight_Big" becomes "Flash Light Big". A
        /// blank name gives "Objet #5120".
        /// </summary>
        private static string ItemName(int id, string name)
        {
            string words = Regex.Replace(Regex.Replace(name ?? "", "([a-z0-9])([A-Z])", "$1 $2"), "[_\\s]+", " ").Trim();
            return words.Length > 0 ? words : "Objet #" + id.ToString(CultureInfo.InvariantCulture);
        }

        private static VWorld NativeWorld()
        {
            return Hub.s == null ? null : GameAdapter.Read(Hub.s, "vworld") as VWorld;
        }

        private static ExcelDataManager Data()
        {
            DataManager data = Hub.s == null ? null : GameAdapter.Read(Hub.s, "dataman") as DataManager;
            return data == null ? null : data.ExcelDataManager;
        }
    }
}
