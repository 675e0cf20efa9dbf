/*
 * Defines DistanceCalcMode with two options, Linear and Exponential, for All_In_One.
 */
using UnityEngine;

namespace Low_Level_Training.All_In_One
{
    public enum DistanceCalcMode { Linear, Exponential }
}
