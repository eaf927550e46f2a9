/*
 * Host contracts for monster previews: select, read and clear the current one, or fetch one
 * directly by master id.
 */
using MimesisPowerUps.Core;
using MimesisPowerUps.Integration;
using UnityEngine;

namespace MimesisPowerUps.UI
{
    public interface IMonsterPreviewHost
    {
        void SelectMonsterPreview(int masterId);
        MonsterPreviewView GetMonsterPreview();
        void ClearMonsterPreview();
    }

    public interface IMonsterPreviewCacheHost
    {
        MonsterPreviewView GetMonsterPreview(int masterId);
    }
}
