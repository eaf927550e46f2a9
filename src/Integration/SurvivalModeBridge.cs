/*
 * Plain data classes describing a survival round: points, the chosen map, players, hunter loadout
 * state, pawns, wall segments, and a snapshot that gathers them all. They hold public fields only,
 * with strings starting empty and lists starting empty rather than null. SurvivalPoint converts to
 * and from Unity's Vector3.
 */
using System.Collections.Generic;
using UnityEngine;

namespace MimesisPowerUps.Integration
{
    public sealed class SurvivalPoint
    {
        public float X;
        public float Y;
        public float Z;

        /// <summary>
        /// Builds a new Vector3 on each read, so changing the result does not change the point.
        /// </summary>
        internal Vector3 Vector => new(X, Y, Z);
        /// <summary>
        /// Returns an independent copy, so callers can change it without affecting the original.
        /// </summary>
        internal SurvivalPoint Copy() => new() { X = X, Y = Y, Z = Z };
        internal static SurvivalPoint From(Vector3 value) => new() { X = value.x, Y = value.y, Z = value.z };
    }

    public sealed class SurvivalNativeMap
    {
        public int DungeonMasterId;
        public int MapId;
        public string Name = "";
        public int Width;
        public int Depth;
    }

    public sealed class SurvivalNativePlayer
    {
        public int ActorId;
        public string PlayerId = "";
        public string Name = "";
        public bool Alive;
        public long Health;
        public long MaxHealth;
        public float X;
        public float Y;
        public float Z;
    }

    public sealed class SurvivalNativeHunter
    {
        public int ActorId;
        public string PlayerId = "";
        public bool Ready;
        public bool ShotgunCarrier;
        public bool Alive;
        public long Health;
        public long MaxHealth;
    }

    public sealed class SurvivalNativePawn
    {
        public int ActorId;
        public int MasterId;
        public string PlayerId = "";
        public bool Alive;
    }

    /// <summary>
    /// A wall as a segment on the horizontal plane, running from (X1, Z1) to (X2, Z2); no height is
    /// stored.
    /// </summary>
    public sealed class SurvivalNativeWall
    {
        public float X1;
        public float Z1;
        public float X2;
        public float Z2;
    }

    public sealed class SurvivalNativeSnapshot
    {
        public bool Active;
        public bool Ready;
        public bool Entering;
        public bool Returning;
        public bool TestMode;
        public bool LoadoutsReady;
        public string Token = "";
        public string Status = "";
        public long RoomId;
        public int DungeonMasterId;
        public int MapId;
        /// <summary>
        /// Horizontal bounds on X and Z only; Y is not bounded.
        /// </summary>
        public float MinX;
        public float MaxX;
        public float MinZ;
        public float MaxZ;
        /// <summary>
        /// Starts null, unlike the lists below it.
        /// </summary>
        public SurvivalPoint Entry;
        /// <summary>
        /// A new snapshot marks the map plan as approximate until something sets this to false.
        /// </summary>
        public bool MapPlanIsApproximate = true;
        public List<SurvivalNativeWall> Walls = [];
        public List<SurvivalPoint> MonsterPoints = [];
        public List<SurvivalNativePlayer> Players = [];
        public List<SurvivalNativePawn> Pawns = [];
        public List<SurvivalNativeHunter> Hunters = [];
    }
}
