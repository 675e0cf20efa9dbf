/*
 * Defines DistanceCalcMode with two options, Linear and Exponential, for the Target namespace.
 */
using UnityEngine;

namespace Low_Level_Training.Target
{
    public enum DistanceCalcMode { Linear, Exponential }
}
