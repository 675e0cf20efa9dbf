/*
 * Defines DistanceCalcMode, Linear or Exponential, within the Translate_version9 namespace.
 */
using UnityEngine;

namespace Low_Level_Training.Translate_version9
{
    public enum DistanceCalcMode { Linear, Exponential }
}
