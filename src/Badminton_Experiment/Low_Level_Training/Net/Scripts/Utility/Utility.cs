/*
 * Defines DistanceCalcMode with two options, Linear and Exponential, for the Net namespace.
 */
using UnityEngine;

namespace Low_Level_Training.Net
{
    public enum DistanceCalcMode { Linear, Exponential }
}
