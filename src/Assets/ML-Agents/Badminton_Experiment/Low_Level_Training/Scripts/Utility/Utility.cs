/*
 * Defines DistanceCalcMode, Linear or Exponential, within the Experiment_Low_Level_Training
 * namespace.
 */
using UnityEngine;

namespace Experiment_Low_Level_Training
{
    public enum DistanceCalcMode { Linear, Exponential }
}
