/*
 * Plain data describing a survival round for display: the stage, roles, timer and configuration
 * flags, one entry per player, selectable maps, and a minimap with floor data, wall segments and
 * player markers. The classes carry no behaviour; they are only filled in and read.
 */
using System;
using System.Collections.Generic;

namespace MimesisPowerUps.UI
{
    /// <summary>
    /// Unlike the other view classes in this namespace, it is not marked Serializable, and it holds
    /// its texture as a plain object.
    /// </summary>
    public sealed class MonsterPreviewView
    {
        public int MasterId;
        public object Texture;
        public bool IsLoading;
        public string Status = "";
    }

    [Serializable]
    public sealed class SurvivalView
    {
        public SurvivalStage Stage;
        public bool IsHost;
        public bool CanConfigure;
        public bool IsHunter;
        public bool HasShotgun;
        public bool CanReturn;
        public bool TestMode;
        public bool PropHunt;
        public bool IsProp;
        public int ChangePropCooldownSeconds;
        public bool RandomRoles = true;
        public long ConfigurationRevision;
        public int RequiredHunters;
        public int SecondsRemaining;
        public string LocalPlayerId = "";
        public string RoundId = "";
        public string MapId = "";
        public string MapName = "";
        public string Notice = "";
        public string ConfirmationToken = "";
        public string ResultText = "";
        public List<SurvivalPlayerView> Players = new List<SurvivalPlayerView>();
        /// <summary>
        /// Null unless a minimap has been attached.
        /// </summary>
        public SurvivalMinimapView Minimap;
    }

    [Serializable]
    public sealed class SurvivalPlayerView
    {
        public string Id = "";
        public string Name = "Joueur";
        public bool IsHunter;
        public bool HasShotgun;
        public bool Alive = true;
        public string PropName = "";
        public int NativeActorId;
        public int PropItemId;
        public float PropSizeX;
        public float PropSizeY;
        public float PropSizeZ;
    }

    [Serializable]
    public sealed class SurvivalMapView
    {
        public string Id = "";
        public string Name = "";
        public bool Available = true;
        public string UnavailableReason = "";
    }

    [Serializable]
    public sealed class SurvivalMinimapView
    {
        /// <summary>
        /// Bounds of the map on the X and Z axes. Walls and markers place themselves on the same
        /// two axes.
        /// </summary>
        public float MinX;
        public float MaxX;
        public float MinZ;
        public float MaxZ;
        public bool Ready;
        public bool Failed;
        public int GridWidth;
        public int GridHeight;
        /// <summary>
        /// FloorIndex picks one of FloorCount floors, and each marker carries a FloorIndex of its
        /// own.
        /// </summary>
        public int FloorIndex;
        public int FloorCount;
        public float FloorY;
        public string Status = "";
        public string Cells = "";
        public List<SurvivalWallSegment> Walls = new List<SurvivalWallSegment>();
        public List<SurvivalMapMarker> Markers = new List<SurvivalMapMarker>();
    }

    [Serializable]
    public sealed class SurvivalWallSegment
    {
        /// <summary>
        /// A wall is a flat segment from (X1, Z1) to (X2, Z2), with no height component.
        /// </summary>
        public float X1;
        public float Z1;
        public float X2;
        public float Z2;
    }

    [Serializable]
    public sealed class SurvivalMapMarker
    {
        public string PlayerId = "";
        public bool IsHunter;
        public bool Alive = true;
        /// <summary>
        /// Unlike walls, markers also keep a Y coordinate and a Yaw heading.
        /// </summary>
        public float X;
        public float Y;
        public float Z;
        public float Yaw;
        public int FloorIndex;
    }
}
