/*
 * Defines DistanceCalcMode, Linear or Exponential, within the Rover_Locate_Arm namespace.
 */
using UnityEngine;

namespace Low_Level_Training.Rover_Locate_Arm
{
    public enum DistanceCalcMode { Linear, Exponential }
}
