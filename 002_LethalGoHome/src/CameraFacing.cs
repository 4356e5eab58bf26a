using System;
using UnityEngine;
using UnityEngine.Rendering;
using HarmonyLib;

namespace LethalGoHome;

// Raises BeforeRender for every camera the render pipeline draws, skipping
// preview and reflection cameras. Only the first failure is logged.
internal static class CameraFacing {
    static bool hooked, warned;
    internal static event Action<Camera> BeforeRender;
    internal static void Hook() {
        // A second subscription would raise BeforeRender twice per camera.
        if (hooked) return;
        hooked = true;
        RenderPipelineManager.beginCameraRendering += (_, cam) => {
            if (cam == null || cam.cameraType == CameraType.Preview || cam.cameraType == CameraType.Reflection)
                return;
            try { BeforeRender?.Invoke(cam); }
            catch (Exception e) {
                // Only the first failure is logged. Later exceptions are swallowed so rendering
                // continues.
                if (!warned) Plugin.Log.LogWarning("Camera-facing effect failed: " + e);
                warned = true;
            }
        };
    }
}
