/*
 * Builds four trigger boxes above the passenger seats, each linked back to the tank through
 * EntityLocator so interaction resolves to the tank; Clear removes them.
 */
using RoR2;
using UnityEngine;

namespace NormeRix.Behemoth.Runtime010 {
// Four trigger markers, one above each passenger seat.
internal static class BehemothBoardingPoints {
    /// <summary>
    /// Needs at least four seats. Offset and size are divided by scale, so with scale 2 the local
    /// offset is 0.4 and the box is 1.1 by 1.5 by 1.1.
    /// </summary>
    internal static GameObject[] Create(GameObject tank, Transform[] seats, float scale) {
        var points = new GameObject[4];
        for (int i = 0; i < 4; i++) {
            var mark = new GameObject("Behemoth boarding point " + (i + 1));
            points[i] = mark;
            mark.layer = LayerIndex.defaultLayer.intVal;
            mark.transform.SetParent(seats[i], false);
            mark.transform.localPosition = Vector3.up * (.8f / scale);
            mark.AddComponent<EntityLocator>().entity = tank;
            var marker = mark.AddComponent<BoxCollider>();
            marker.isTrigger = true;
            marker.size = new Vector3(2.2f, 3f, 2.2f) * (1f / scale);
        }
        return points;
    }

    internal static void Clear(GameObject[] points) {
        if (points == null) return;
        // Deactivating first turns the triggers off immediately, because Destroy only takes effect
        // at the end of the frame.
        foreach (var point in points) if ((bool)point) { point.SetActive(false); Object.Destroy(point); }
    }
}
}
