/*
 * Defines DistanceCalcMode with two options, Linear and Exponential, for Rally_Translate.
 */
using UnityEngine;

namespace Low_Level_Training.Rally_Translate
{
    public enum DistanceCalcMode { Linear, Exponential }
}
