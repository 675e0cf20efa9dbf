/*
 * Defines DistanceCalcMode, Linear or Exponential, within the Lateral_Move_version15 namespace.
 */
using UnityEngine;

namespace Low_Level_Training.Lateral_Move_version15
{
    public enum DistanceCalcMode { Linear, Exponential }
}
