/*
 * Defines DistanceCalcMode with two options, Linear and Exponential, for LateralMove.
 */
using UnityEngine;

namespace Low_Level_Training.Lateral_Move.LateralMove
{
    public enum DistanceCalcMode { Linear, Exponential }
}
