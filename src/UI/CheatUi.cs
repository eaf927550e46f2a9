/*
 * Declares the host contracts behind a cheat panel: a gate and status line, an item list and
 * request runner, a raw command entry, and monster listing plus starting and stopping control of
 * one monster.
 */
using System.Collections.Generic;
using MimesisPowerUps.Core;
using MimesisPowerUps.Integration;
using UnityEngine;

namespace MimesisPowerUps.UI
{
    public enum CheatCommandKind { SpawnItem, GrantXp, SetStat, GiveCell, ControlMonster, StopMonsterControl }

    public interface IHostCheatHost
    {
        bool CanUseCheats { get; }
        string CheatStatus { get; }

        List<CheatItemView> GetCheatItems();
        void RunCheat(CheatRequest request);
    }

    public interface IHostCheatConsole
    {
        void RunCheatCommand(string text);
    }

    public interface IHostMonsterCheats
    {
        List<CheatMonsterView> GetCheatMonsters();
        MonsterControlView GetMonsterControl();
        void StartMonsterControl(int masterId);
        void StopMonsterControl();
    }
}
