/*
 * Defines DistanceCalcMode, Linear or Exponential, within the Locate_Arm namespace.
 */
using UnityEngine;

namespace Low_Level_Training.Locate_Arm
{
    public enum DistanceCalcMode { Linear, Exponential }
}
