/*
 * Defines DistanceCalcMode with two options, Linear and Exponential, for To_Court_Wrist.
 */
using UnityEngine;

namespace Low_Level_Training.To_Court_Wrist
{
    public enum DistanceCalcMode { Linear, Exponential }
}
