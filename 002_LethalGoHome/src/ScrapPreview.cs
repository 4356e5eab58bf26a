using System;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace LethalGoHome;

// Hologram preview for the collected-scrap panel.
//
// When the game's preview clone of a newly collected item shows nothing but
// scan-node-layer renderers, it is filled with hologram copies of the item's
// own visible meshes. The prefix notes which item box DisplayNewScrapFound
// is about to fill; the postfix adds the copies to the clone it created.
[HarmonyPatch]
internal static class ScrapPreview
{
    private const int ScanNodeLayer = 22;
    private const int UILayer = 5;

    private static Transform container;
    private static GrabbableObject source;
    private static int childrenBefore;
    internal static int Filled;
    internal static GameObject LastPreview;

    [HarmonyPatch(typeof(HUDManager), "DisplayNewScrapFound")]
    [HarmonyPrefix]
    private static void Before(HUDManager __instance)
    {
        // These are cleared first, so an early return leaves the postfix nothing to act on.
        container = null;
        source = null;
        List<GrabbableObject> pending = __instance.itemsToBeDisplayed;
        if (pending == null || pending.Count == 0 || pending[0] == null || __instance.ScrapItemBoxes == null)
        {
            return;
        }
        // The same index DisplayNewScrapFound reads when it builds its clone.
        int index = Traverse.Create(__instance).Field("nextBoxIndex").GetValue<int>();
        if (index < 0 || index >= __instance.ScrapItemBoxes.Length || __instance.ScrapItemBoxes[index] == null)
        {
            return;
        }
        container = __instance.ScrapItemBoxes[index].itemObjectContainer;
        source = pending[0];
        // The postfix treats a rise in the child count as the new clone. It then takes the last
        // child.
        childrenBefore = container != null ? container.childCount : 0;
    }

    [HarmonyPatch(typeof(HUDManager), "DisplayNewScrapFound")]
    [HarmonyPostfix]
    private static void After(HUDManager __instance)
    {
        try
        {
            // If no child was added, the game built no clone in this call.
            if (container == null || source == null || container.childCount <= childrenBefore)
            {
                return;
            }
            GameObject preview = container.GetChild(container.childCount - 1).gameObject;
            // Only a preview whose enabled renderers are all on the scan-node
            // layer is filled.
            foreach (Renderer br in preview.GetComponentsInChildren<Renderer>(true))
            {
                // Disabled renderers are ignored. Any enabled renderer off the scan-node layer
                // means the clone already shows the item.
                if (br.gameObject.layer != ScanNodeLayer && br.enabled)
                {
                    return;
                }
            }
            Material holo = __instance.hologramMaterial;
            int parts = 0;
            Transform src = source.transform;
            foreach (Renderer r in source.GetComponentsInChildren<Renderer>())
            {
                if (!r.enabled || !r.gameObject.activeInHierarchy || r.gameObject.layer == ScanNodeLayer || r.name == "SketchOutline")
                {
                    continue;
                }
                Mesh mesh = null;
                if (r is MeshRenderer)
                {
                    mesh = r.GetComponent<MeshFilter>()?.sharedMesh;
                }
                else if (r is SkinnedMeshRenderer skin && skin.sharedMesh != null)
                {
                    // A skinned mesh has no MeshFilter, so it is baked in its current pose into a
                    // new Mesh, destroyed with the part that shows it.
                    mesh = new Mesh();
                    skin.BakeMesh(mesh);
                }
                if (mesh == null)
                {
                    continue;
                }
                // Source space -> preview's item-root space, per-axis scale
                // kept, shear dropped.
                Matrix4x4 m = src.worldToLocalMatrix * r.localToWorldMatrix;
                // Layer 5 is Unity's built-in UI layer.
                GameObject copy = new GameObject("HologramPart") { layer = UILayer };
                copy.transform.SetParent(preview.transform, false);
                copy.transform.localPosition = m.GetColumn(3);
                // The rotation is rebuilt from the forward axis (column 2) and the up axis (column
                // 1). Their lengths do not matter here.
                copy.transform.localRotation = Quaternion.LookRotation(m.GetColumn(2), m.GetColumn(1));
                copy.transform.localScale = new Vector3(m.GetColumn(0).magnitude, m.GetColumn(1).magnitude, m.GetColumn(2).magnitude);
                copy.AddComponent<MeshFilter>().sharedMesh = mesh;
                if (r is SkinnedMeshRenderer) copy.AddComponent<BakedMesh>().mesh = mesh;
                MeshRenderer mr = copy.AddComponent<MeshRenderer>();
                // Each submesh gets the hologram material, and there is at least one slot even
                // when subMeshCount is 0.
                Material[] mats = new Material[Mathf.Max(1, mesh.subMeshCount)];
                for (int i = 0; i < mats.Length; i++) mats[i] = holo;
                mr.sharedMaterials = mats;
                mr.rendererPriority = 70;
                mr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
                parts++;
            }
            // Only a preview that received at least one part is counted and remembered.
            if (parts > 0)
            {
                Filled++;
                LastPreview = preview;
            }
        }
        catch (Exception e)
        {
            // The error is logged and not rethrown, so the game's own display code carries on.
            Plugin.Log.LogWarning("Collected-scrap preview: " + e.Message);
        }
        finally
        {
            // This runs even after an exception, so the next call never sees stale state.
            container = null;
            source = null;
        }
    }

    private sealed class BakedMesh : MonoBehaviour
    {
        internal Mesh mesh;

        private void OnDestroy() => Destroy(mesh);
    }
}
