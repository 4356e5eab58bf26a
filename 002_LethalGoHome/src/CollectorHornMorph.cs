/*
 * Blends a mesh between its rest shape and a per-vertex offset set, scaled by a weight, on a
 * private copy of the filter's mesh. Initialize must run first: it clones the shared mesh, swaps
 * the clone into the filter and snapshots its vertices. Apply rebuilds the vertices as rest plus
 * offset times weight. OnDestroy frees the clone.
 */
using UnityEngine;

namespace LethalGoHome;

internal sealed class CollectorHornMorph : MonoBehaviour
{
    private Mesh mesh;
    private Vector3[] rest;
    private Vector3[] delta;
    private Vector3[] working;
    /// <summary>
    /// Starts at -1 so that a first Apply with weight 0 still differs by more than the 0.001
    /// threshold and rebuilds the mesh.
    /// </summary>
    private float previous = -1f;

    internal void Initialize(MeshFilter filter, Vector3[] offsets)
    {
        mesh = Object.Instantiate(filter.sharedMesh);
        mesh.name = "Collector original horn morph";
        mesh.MarkDynamic();
        filter.sharedMesh = mesh;
        rest = mesh.vertices;
        delta = offsets;
        working = new Vector3[rest.Length];
        if (delta.Length != rest.Length)
        {
            Debug.LogError("Collector horn morph vertex mismatch");
            enabled = false;
        }
    }

    internal void Apply(float weight)
    {
        if (!enabled || mesh == null || Mathf.Abs(weight - previous) < 0.001f) return;
        previous = weight;
        for (int i = 0; i < rest.Length; i++) working[i] = rest[i] + delta[i] * weight;
        mesh.vertices = working;
        mesh.RecalculateNormals();
        mesh.RecalculateBounds();
    }

    private void OnDestroy()
    {
        if (mesh != null) Object.Destroy(mesh);
    }
}
