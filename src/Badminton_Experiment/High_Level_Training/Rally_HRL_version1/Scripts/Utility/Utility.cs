/*
 * Defines DistanceCalcMode with two options, Linear and Exponential, for Rally_HRL_version1.
 */
using UnityEngine;

namespace High_Level_Training.Rally_HRL_version1
{
    public enum DistanceCalcMode { Linear, Exponential }
}
