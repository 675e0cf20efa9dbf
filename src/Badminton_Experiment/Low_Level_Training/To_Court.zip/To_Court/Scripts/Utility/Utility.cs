/*
 * Defines DistanceCalcMode, Linear or Exponential, within the To_Court namespace.
 */
using UnityEngine;

namespace Low_Level_Training.To_Court
{
    public enum DistanceCalcMode { Linear, Exponential }
}
