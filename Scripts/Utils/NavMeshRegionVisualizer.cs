/*
 * Holds gizmo settings for a navigation-mesh visualizer component: warning and error colors and a
 * label toggle. It also defines a region record that groups an id, an area value and a list of
 * triangle indices.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.AI;

namespace Utils
{

    public class NavMeshRegionVisualizer : MonoBehaviour
    {

        [Header("Gizmo Settings")]
        [SerializeField] private Color warningColor = Color.yellow;
        [SerializeField] private Color errorColor = Color.red;
        [SerializeField] private bool showRegionLabels = true;
    }

    public struct NavMeshRegion
    {
        public readonly int RegionId;
        public float Area;
        public readonly List<int> TriangleIndices;

        public NavMeshRegion(int id)
        {
            RegionId = id;
            Area = 0f;
            TriangleIndices = new List<int>();
        }
    }



}
