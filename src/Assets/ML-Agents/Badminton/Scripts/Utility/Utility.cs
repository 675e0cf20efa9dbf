/*
 * Defines DistanceCalcMode with two options, Linear and Exponential, in this namespace.
 */
using UnityEngine;

namespace Badminton.Utility
{
    public enum DistanceCalcMode { Linear, Exponential }
}
