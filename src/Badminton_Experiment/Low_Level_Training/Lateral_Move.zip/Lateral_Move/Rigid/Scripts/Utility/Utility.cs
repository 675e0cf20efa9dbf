/*
 * Defines DistanceCalcMode, Linear or Exponential, within the Lateral_Move.Rigid namespace.
 */
using UnityEngine;

namespace Low_Level_Training.Lateral_Move.Rigid
{
    public enum DistanceCalcMode { Linear, Exponential }
}
