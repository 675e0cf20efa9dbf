/*
 * Defines DistanceCalcMode with two options, Linear and Exponential, for Translate_version4.
 */
using UnityEngine;

namespace Low_Level_Training.Translate_version4
{
    public enum DistanceCalcMode { Linear, Exponential }
}
