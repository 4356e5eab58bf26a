/*
 * Keeps a bulb's light on only while the item's main renderer exists, is enabled and active, and
 * the item is not pocketed. It checks once per frame after updates and writes only on change.
 */
using UnityEngine;

namespace LethalGoHome;

internal sealed class BulbGlow : MonoBehaviour
{
    private GrabbableObject item;
    private Light light;

    internal Light Light => light;

    internal void Init(GrabbableObject owner, Light l)
    {
        item = owner;
        light = l;
    }

    private void LateUpdate()
    {
        if (light == null || item == null) return;
        bool visible = item.mainObjectRenderer != null && item.mainObjectRenderer.enabled &&
            item.mainObjectRenderer.gameObject.activeInHierarchy && !item.isPocketed;
        if (light.enabled != visible) light.enabled = visible;
    }
}
