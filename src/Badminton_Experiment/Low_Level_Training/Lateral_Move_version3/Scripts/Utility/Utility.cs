/*
 * Defines DistanceCalcMode with two options, Linear and Exponential, for Lateral_Move_version3.
 */
using UnityEngine;

namespace Low_Level_Training.Lateral_Move_version3
{
    public enum DistanceCalcMode { Linear, Exponential }
}
