/*
 * Declares what the game integration reports and asks for: hit, kill and player-death events,
 * expedition start and end with the living ids, train-return readiness, a departure check and
 * per-player stat lookup.
 */
using MelonLoader;
using Newtonsoft.Json;
using Steamworks;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using MimesisPowerUps.Core;

namespace MimesisPowerUps.Integration
{
    public interface IGameSink
    {
        void OnHit(string monsterKey, int monsterMasterId, string attackerId);
        void OnMonsterDeath(string monsterKey, int monsterMasterId, string killerId);
        void OnPlayerDeath(string playerId);
        void OnExpeditionBegin(string expeditionId, int skulls, int coins, bool special);
        void OnExpeditionEnd(string expeditionId, string[] aliveIds);
        void OnTrainReturnReady(string transitionId);
        bool CanDepartTrain();
        StatBlock GetStats(string playerId);
    }
}
