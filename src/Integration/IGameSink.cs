/*
 * Declares the only channel through which detected game events (hits, monster and player deaths,
 * item returns, expedition start and end, a train transition) reach mod state, plus two queries
 * back: a train-departure check and a per-player StatBlock. Every argument is a plain string, int,
 * bool or string array, so implementers need no game types.
 */
using MimesisPowerUps.Core;

namespace MimesisPowerUps.Integration
{
    /// <summary>
    /// リフレクターが検出したゲームイベントを、ゲームから独立したゲーム状態（GameState）へ運ぶ
    /// 唯一の入口。リフレクターはこのインターフェースにのみ依存し、Assembly-CSharp を直接参照しない。
    /// </summary>
    public interface IGameSink
    {
        /// <summary>プレイヤーがモンスターに打撃を与えた。</summary>
        void OnHit(string monsterKey, int monsterMasterId, string attackerId);

        /// <summary>モンスターが死亡した。</summary>
        void OnMonsterDeath(string monsterKey, int monsterMasterId, string killerId);

        /// <summary>プレイヤーが死亡した。</summary>
        void OnPlayerDeath(string playerId);

        /// <summary>プレイヤーがアイテムを持ち帰った。</summary>
        void OnItemReturned(string expeditionId, string playerId);

        /// <summary>探検（experiment）が始まった。報酬数はゲーム固有の経済を知るこの層が渡す。</summary>
        void OnExpeditionBegin(string expeditionId, int skulls, int coins, bool special);

        /// <summary>探検が終わった。帰還できた生存者と、成功か否かを渡す。</summary>
        void OnExpeditionEnd(string expeditionId, string[] aliveIds, bool succeeded);

        /// <summary>
        /// Carries only a transition identifier, with no player, reward or outcome data, unlike the
        /// expedition calls above.
        /// </summary>
        void OnTrainReturnReady(string transitionId);

        /// <summary>
        /// Takes no arguments, so its answer can come only from state the implementation already
        /// holds from earlier event calls.
        /// </summary>
        bool CanDepartTrain();

        /// <summary>多重付与を反映した最終ステータスを返す。</summary>
        StatBlock GetStats(string playerId);
    }
}
