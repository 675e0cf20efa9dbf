/*
 * Defines DistanceCalcMode, Linear or Exponential, within the Translate_version3 namespace.
 */
using UnityEngine;

namespace Low_Level_Training.Translate_version3
{
    public enum DistanceCalcMode { Linear, Exponential }
}
