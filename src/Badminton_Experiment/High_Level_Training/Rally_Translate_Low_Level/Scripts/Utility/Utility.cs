/*
 * Defines DistanceCalcMode, Linear or Exponential, for the Rally_Translate_Low_Level namespace.
 */
using UnityEngine;

namespace High_Level_Training.Rally_Translate_Low_Level
{
    public enum DistanceCalcMode { Linear, Exponential }
}
