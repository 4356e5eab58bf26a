using GameNetcodeStuff;
using UnityEngine;
using UnityEngine.UI;

namespace LethalGoHome;

/// <summary>
/// The owner's death screen during the bulb failure: a camera in front of the character renders it
/// on a dark background into a texture that the full-screen View shows. Current is the screen on
/// show, and it removes itself when its time is up.
/// </summary>
internal sealed class BulbDeathScreen : MonoBehaviour
{
    internal static BulbDeathScreen Current;

    internal RawImage View;
    internal Camera Cam;
    private RenderTexture texture;
    private PlayerControllerB player;
    private float end;

    internal static void Show(PlayerControllerB player, float seconds)
    {
        if (Current != null) Destroy(Current.gameObject);
        var root = new GameObject("BulbDeathScreen");
        var canvas = root.AddComponent<Canvas>();
        canvas.renderMode = RenderMode.ScreenSpaceOverlay;
        canvas.sortingOrder = 500;
        var screen = root.AddComponent<BulbDeathScreen>();
        screen.player = player;
        screen.end = Time.realtimeSinceStartup + seconds;
        screen.texture = new RenderTexture(512, 512, 16);

        var background = new GameObject("Background", typeof(RectTransform)).AddComponent<Image>();
        Stretch(background, root.transform);
        background.color = new Color(0.02f, 0.02f, 0.03f, 1f);
        screen.View = new GameObject("View", typeof(RectTransform)).AddComponent<RawImage>();
        Stretch(screen.View, root.transform);
        screen.View.texture = screen.texture;

        screen.Cam = new GameObject("BulbDeathCamera").AddComponent<Camera>();
        screen.Cam.transform.SetParent(root.transform, false);
        screen.Cam.clearFlags = CameraClearFlags.SolidColor;
        screen.Cam.backgroundColor = background.color;
        screen.Cam.targetTexture = screen.texture;
        screen.Aim();
        Current = screen;
    }

    private static void Stretch(Graphic graphic, Transform parent)
    {
        var rect = graphic.rectTransform;
        rect.SetParent(parent, false);
        rect.anchorMin = Vector2.zero;
        rect.anchorMax = Vector2.one;
        rect.offsetMin = rect.offsetMax = Vector2.zero;
    }

    // The camera stands 2.2 m in front of the character at chest height, looking back at it.
    private void Aim()
    {
        if (player == null) return;
        Transform body = player.transform;
        Cam.transform.position = body.position + body.forward * 2.2f + Vector3.up * 1.3f;
        Cam.transform.LookAt(body.position + Vector3.up * 1.1f);
    }

    private void LateUpdate()
    {
        if (Time.realtimeSinceStartup >= end || player == null) { Destroy(gameObject); return; }
        Aim();
    }

    private void OnDestroy()
    {
        if (Current == this) Current = null;
        if (texture != null) texture.Release();
    }
}
