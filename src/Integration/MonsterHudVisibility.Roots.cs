using System;
using UnityEngine;

namespace MimesisPowerUps.Integration {
internal static partial class MonsterHudVisibility {
    /// <summary>
    /// The scene's UI root held in one of the GameplayFields, read by field name. Names outside
    /// that list, a missing field, a value that is not a component and a destroyed component all
    /// give null.
    /// </summary>
    static Component KnownGameplayRoot(GameMainBase scene, string field) {
        if (scene == null || string.IsNullOrEmpty(field) || Array.IndexOf(GameplayFields, field) < 0) return null;
        var root = GameAdapter.Read(scene, field) as Component;
        // Unity's equality makes a destroyed component equal null, so it is returned as a real
        // null.
        return root == null ? null : root;
    }
}

}
