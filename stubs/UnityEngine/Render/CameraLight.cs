// Engine stand-in (UnityEngine, UnityEngine.Rendering, HDRP lights): cameras, lights, the render-pipeline camera event and screen capture. A plain stand-in, not the engine.
using System;
using System.Collections.Generic;
using UnityEngine.Rendering;
using UnityEngine.Rendering.HighDefinition;

namespace UnityEngine.Rendering
{
    public struct ScriptableRenderContext { }

    public static class RenderPipelineManager
    {
        /// <summary>Raised for each camera as it renders: every active enabled camera once per frame, and on Camera.Render().</summary>
        public static event Action<ScriptableRenderContext, Camera> beginCameraRendering;

        internal static void BeginCamera(Camera camera) => beginCameraRendering?.Invoke(default, camera);
    }
}

namespace UnityEngine.Rendering.HighDefinition
{
    public enum HDLightTypeAndShape { Point }
    public enum LightUnit { Lumen }

    /// <summary>Writes its settings through to the Light on the same object.</summary>
    public class HDAdditionalLightData : MonoBehaviour
    {
        public LightUnit lightUnit { get; private set; }
        private Light Light => GetComponent<Light>();

        public void SetIntensity(float intensity, LightUnit unit) { lightUnit = unit; Light.intensity = intensity; }
        public void SetRange(float range) => Light.range = range;
        public void SetColor(Color color, float colorTemperature = -1f) => Light.color = color;
    }
}

namespace UnityEngine
{
    public enum CameraClearFlags { Skybox = 1, SolidColor = 2, Depth = 3, Nothing = 4 }
    public enum CameraType { Game = 1, SceneView = 2, Preview = 4, VR = 8, Reflection = 16 }
    public enum LightType { Spot, Directional, Point }

    public sealed class Light : Behaviour
    {
        public LightType type { get; set; } = LightType.Point;
        public Color color { get; set; } = Color.white;
        public float intensity { get; set; } = 1f;
        public float range { get; set; } = 10f;
    }

    public static class HDGameObjectExtension
    {
        /// <summary>Adds a point Light and its HD light data.</summary>
        public static HDAdditionalLightData AddHDLight(this GameObject gameObject, HDLightTypeAndShape lightTypeAndShape)
        {
            gameObject.AddComponent<Light>().type = LightType.Point;
            return gameObject.AddComponent<HDAdditionalLightData>();
        }
    }

    /// <summary>
    /// Keeps its settings and projects points with a real perspective from its transform; rendering draws
    /// nothing but raises RenderPipelineManager.beginCameraRendering (per frame for active enabled cameras).
    /// </summary>
    public sealed class Camera : Behaviour
    {
        private static readonly List<Camera> Live = new();

        static Camera() => Engine.AfterFrame += () =>
        {
            Live.RemoveAll(c => c == null);
            foreach (Camera c in Live.ToArray()) if (c != null && c.isActiveAndEnabled) c.Render();
        };

        internal void OnStandInAdded() => Live.Add(this);
        internal void OnStandInDestroyed() => Live.Remove(this);

        public float fieldOfView { get; set; } = 60f;
        public float nearClipPlane { get; set; } = 0.3f;
        public float farClipPlane { get; set; } = 1000f;
        public int cullingMask { get; set; } = -1;
        public RenderTexture targetTexture { get; set; }
        public CameraClearFlags clearFlags { get; set; } = CameraClearFlags.Skybox;
        public Color backgroundColor { get; set; }
        public CameraType cameraType { get; set; } = CameraType.Game;

        public void Render() => RenderPipelineManager.BeginCamera(this);

        /// <summary>(0,0) bottom-left to (1,1) top-right; z is the distance in front of the camera.</summary>
        public Vector3 WorldToViewportPoint(Vector3 position)
        {
            Vector3 p = Quaternion.Inverse(transform.rotation) * (position - transform.position);
            float tan = (float)Math.Tan(fieldOfView * 0.5f * Mathf.Deg2Rad);
            float aspect = (float)PixelWidth / Math.Max(1, PixelHeight);
            return new Vector3(0.5f + 0.5f * p.x / (p.z * tan * aspect), 0.5f + 0.5f * p.y / (p.z * tan), p.z);
        }

        /// <summary>Pixels on the target texture (or the screen), (0,0) bottom-left; z is the depth.</summary>
        public Vector3 WorldToScreenPoint(Vector3 position)
        {
            Vector3 v = WorldToViewportPoint(position);
            return new Vector3(v.x * PixelWidth, v.y * PixelHeight, v.z);
        }

        private int PixelWidth => targetTexture != null ? targetTexture.width : Screen.width;
        private int PixelHeight => targetTexture != null ? targetTexture.height : Screen.height;
    }

    public static class ScreenCapture
    {
        /// <summary>Nothing is drawn, so the capture is a screen-sized opaque black texture.</summary>
        public static Texture2D CaptureScreenshotAsTexture()
        {
            var t = new Texture2D(Screen.width, Screen.height, TextureFormat.RGBA32, false);
            t.Fill(new Color32(0, 0, 0, 255), 0, 0, t.width, t.height);
            return t;
        }
    }
}
