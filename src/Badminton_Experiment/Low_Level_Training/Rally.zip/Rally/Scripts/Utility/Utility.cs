/*
 * Defines DistanceCalcMode, Linear or Exponential, within the Low_Level_Training.Rally namespace.
 */
using UnityEngine;

namespace Low_Level_Training.Rally
{
    public enum DistanceCalcMode { Linear, Exponential }
}
