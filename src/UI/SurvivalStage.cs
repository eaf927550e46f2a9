/*
 * Survival stages for the UI. SelectingMonsters shares PreparingHunters' value 4, so Playing is 5
 * and Finished 6.
 */
using MimesisPowerUps.Core;
using MimesisPowerUps.Integration;
using UnityEngine;

namespace MimesisPowerUps.UI
{
    public enum SurvivalStage { Inactive, Configuring, Confirming, Loading, PreparingHunters, SelectingMonsters = PreparingHunters, Playing, Finished }
}
