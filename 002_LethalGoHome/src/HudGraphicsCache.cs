using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

namespace LethalGoHome
{
    // Spaceship screens and room doors reveal the HUD through CanvasGroup alpha. Follow both the graphic
    // and its parent CanvasGroup chain instead of relying on camera position.
    internal static class HudGraphicsCache
    {
        private static readonly List<Graphic> graphics = new List<Graphic>();
        private static readonly List<CanvasGroup> groups = new List<CanvasGroup>();
        private static float nextRefresh;

        internal static List<Graphic> Graphics
        {
            get
            {
                // Rescanned at most every 5 unscaled seconds, or whenever the list is empty.
                // Entries may have been destroyed since the last scan.
                if (Time.unscaledTime >= nextRefresh || graphics.Count == 0)
                {
                    nextRefresh = Time.unscaledTime + 5f;
                    graphics.Clear();
                    graphics.AddRange(UnityEngine.Object.FindObjectsOfType<Graphic>());
                }
                return graphics;
            }
        }

        internal static float GroupAlpha(Graphic g)
        {
            float alpha = 1f;
            // The shared list is refilled on each call, and inactive parents are skipped.
            g.GetComponentsInParent(false, groups);
            foreach (CanvasGroup group in groups)
            {
                // Disabled groups are ignored. Enabled alphas multiply, so 0.5 and 0.4 give 0.2.
                if (group.enabled) { alpha *= group.alpha; }
            }
            return alpha;
        }
    }
}
