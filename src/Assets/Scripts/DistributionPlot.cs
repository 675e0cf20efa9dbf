/*
 * Records where each shuttle landed and whether it was in court, reports the in-court fraction,
 * and creates marker objects under its own transform. The two lists grow together, so index i in
 * each describes the same landing.
 */
using System.Collections.Generic;
using UnityEngine;

public class DistributionPlot : MonoBehaviour
{
    private readonly List<Vector3> positions = new List<Vector3>();
    private readonly List<bool> inCourtFlags = new List<bool>();
    private int shownCount;

    public void AddPosition(Vector3 groundHitPos, bool inCourt)
    {
        positions.Add(groundHitPos);
        inCourtFlags.Add(inCourt);
    }

    public int GetPositionsCount()
    {
        return positions.Count;
    }

    public float GetIn_DistRatio()
    {
        if (positions.Count == 0)
        {
            return 0f;
        }

        // For example, 3 in-court landings out of 4 give 0.75.
        return (float)inCourtFlags.FindAll(inCourt => inCourt).Count / positions.Count;
    }

    public void ShowDropPoints()
    {
        // shownCount persists between calls, so each call only adds markers for points recorded
        // since the last one.
        for (; shownCount < positions.Count; shownCount++)
        {
            var marker = new GameObject(inCourtFlags[shownCount] ? "DropPoint_In" : "DropPoint_Out");
            marker.transform.parent = transform;
            marker.transform.localPosition = positions[shownCount];
        }

        Debug.Log($"in court ratio : {GetIn_DistRatio()} ({positions.Count} points)");
    }
}
