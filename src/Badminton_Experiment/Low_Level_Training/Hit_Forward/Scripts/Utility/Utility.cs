/*
 * Defines DistanceCalcMode, Linear or Exponential, within the Hit_Forward namespace.
 */
using UnityEngine;

namespace Low_Level_Training.Hit_Forward
{
    public enum DistanceCalcMode { Linear, Exponential }
}
