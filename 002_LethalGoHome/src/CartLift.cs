/*
 * Draws white anti-aliased icons into 128×128 textures and returns them as sprites. It also raises
 * the local player's character while they hold a cart fitted with a reactor. Each CartIcon.Create*
 * method strokes a transparent pixel buffer with Line and Disc, which both write through Plot,
 * then uploads it once. For CartLift, Update eases the static `lift` towards Target, and
 * LateUpdate moves the controller by the gap between `lift` and `applied`, shifting its centre by
 * the same amount. A transpiler routes PlayerControllerB.Update's centre targets through
 * CenterTarget so the game's own easing agrees with that shift, and Reset undoes the shift.
 */
using System.Collections.Generic;
using System.Reflection.Emit;
using GameNetcodeStuff;
using HarmonyLib;
using UnityEngine;

namespace LethalGoHome;

internal static class CartIcon
{
    /// <summary>
    /// Side length in pixels; Line, Disc and Plot index the buffer as y * S + x, so every buffer
    /// must hold S * S entries.
    /// </summary>
    const int S = 128;

    public static Sprite Create()
    {
        var tex = new Texture2D(S, S, TextureFormat.RGBA32, false)
        {
            filterMode = FilterMode.Bilinear,
            name = "CartIcon",
        };
        // Strokes only ever raise alpha, so each pixel starts fully transparent.
        var px = new Color32[S * S];
        var clear = new Color32(0, 0, 0, 0);
        for (var i = 0; i < px.Length; i++)
        {
            px[i] = clear;
        }

        // A side view of a supermarket cart.
        var tl = new Vector2(30, 98);
        // Texture rows count upward from the bottom, so y = 98 is the basket's top edge and the
        // wheels near y = 20 sit at the bottom.
        var tr = new Vector2(112, 98);
        var br = new Vector2(100, 50);
        var bl = new Vector2(40, 50);
        Line(px, tl, tr, 4f);
        Line(px, tr, br, 4f);
        Line(px, br, bl, 4f);
        Line(px, bl, tl, 4f);
        // Five slats at t = 1/6 … 5/6 along the top and bottom edges; k = 3 gives t = 0.5 and runs
        // from (71, 98) to (70, 50).
        for (var k = 1; k < 6; k++)
        {
            var t = k / 6f;
            Line(px, Vector2.Lerp(tl, tr, t), Vector2.Lerp(bl, br, t), 2f);
        }
        // Cross bar halfway down the basket, from (35, 74) to (106, 74).
        Line(px, Vector2.Lerp(tl, bl, 0.5f), Vector2.Lerp(tr, br, 0.5f), 2f);
        // Handle rising up and left from the top-left corner, then a short grip bar across x =
        // 8…20.
        Line(px, tl, new Vector2(14, 110), 4f);
        Line(px, new Vector2(8, 110), new Vector2(20, 110), 5f);
        // Frame under the basket down to y = 30; the wheels of radius 8 centred at y = 20 reach
        // down to y = 12.
        Line(px, bl, new Vector2(42, 30), 3f);
        Line(px, new Vector2(42, 30), new Vector2(102, 30), 3f);
        Line(px, br, new Vector2(102, 30), 3f);
        Disc(px, new Vector2(46, 20), 8);
        Disc(px, new Vector2(98, 20), 8);

        tex.SetPixels32(px);
        tex.Apply();
        // Centre pivot at 100 pixels per unit, so the sprite is 1.28 units across.
        return Sprite.Create(tex, new Rect(0, 0, S, S), new Vector2(0.5f, 0.5f), 100f);
    }

    public static Sprite CreateRadio()
    {
        var tex = new Texture2D(S, S, TextureFormat.RGBA32, false)
        {
            filterMode = FilterMode.Bilinear,
            name = "RadioIcon",
        };
        // A new Color32 array is already all zeros, so this buffer starts transparent without a
        // clearing loop.
        var px = new Color32[S * S];
        Line(px, new Vector2(15, 37), new Vector2(113, 37), 4f);
        Line(px, new Vector2(15, 37), new Vector2(15, 88), 4f);
        Line(px, new Vector2(113, 37), new Vector2(113, 88), 4f);
        Line(px, new Vector2(15, 88), new Vector2(113, 88), 4f);
        Line(px, new Vector2(34, 90), new Vector2(45, 108), 4f);
        Line(px, new Vector2(45, 108), new Vector2(84, 108), 4f);
        Line(px, new Vector2(84, 108), new Vector2(95, 90), 4f);
        Disc(px, new Vector2(40, 62), 13);
        Disc(px, new Vector2(88, 62), 13);
        tex.SetPixels32(px);
        tex.Apply();
        return Sprite.Create(tex, new Rect(0, 0, S, S), new Vector2(0.5f, 0.5f), 100f);
    }

    public static Sprite CreateReactor()
    {
        var tex = new Texture2D(S, S, TextureFormat.RGBA32, false)
        {
            filterMode = FilterMode.Bilinear,
            name = "ReactorIcon",
        };
        var px = new Color32[S * S];
        for (var i = 0; i < px.Length; i++)
        {
            px[i] = new Color32(0, 0, 0, 0);
        }

        Line(px, new Vector2(40, 84), new Vector2(104, 84), 4f);
        Line(px, new Vector2(40, 44), new Vector2(104, 44), 4f);
        Line(px, new Vector2(104, 92), new Vector2(104, 36), 5f);
        Line(px, new Vector2(112, 96), new Vector2(112, 32), 4f);
        Line(px, new Vector2(40, 84), new Vector2(26, 76), 4f);
        Line(px, new Vector2(40, 44), new Vector2(26, 52), 4f);
        Line(px, new Vector2(26, 76), new Vector2(26, 52), 4f);
        Line(px, new Vector2(70, 84), new Vector2(70, 44), 3f);
        Line(px, new Vector2(78, 84), new Vector2(78, 44), 3f);
        // Three short strokes fanning out to the left: i = 0 runs (20, 56)→(6, 52), i = 1 runs
        // (14, 64)→(4, 64), i = 2 runs (8, 72)→(2, 76).
        for (var i = 0; i < 3; i++)
        {
            Line(
                px,
                new Vector2(20 - i * 6, 64 + (i - 1) * 8),
                new Vector2(6 - i * 2, 64 + (i - 1) * 12),
                3f);
        }

        tex.SetPixels32(px);
        tex.Apply();
        return Sprite.Create(tex, new Rect(0, 0, S, S), new Vector2(0.5f, 0.5f), 100f);
    }

    public static Sprite CreateLightbulb()
    {
        var tex = new Texture2D(S, S, TextureFormat.RGBA32, false)
        {
            filterMode = FilterMode.Bilinear,
            name = "LightbulbIcon",
        };
        var px = new Color32[S * S];
        // The bulb is a circle of radius 35 about (64, 76), drawn as 24 chords starting from the
        // top point (64, 111).
        var c = new Vector2(64, 76);
        var p = c + new Vector2(0, 35);
        var segments = 24;
        for (var i = 1; i <= segments; i++)
        {
            // The angle is measured from +y with sin giving x, so the points go clockwise; i = 24
            // returns to the start and closes the outline.
            var a = i * Mathf.PI * 2f / segments;
            var next = c + new Vector2(Mathf.Sin(a) * 35f, Mathf.Cos(a) * 35f);
            Line(px, p, next, 4f);
            p = next;
        }

        // Neck sides, the base bar at y = 28, then two shorter bars below it for the screw cap.
        Line(px, new Vector2(44, 48), new Vector2(48, 28), 4f);
        Line(px, new Vector2(84, 48), new Vector2(80, 28), 4f);
        Line(px, new Vector2(48, 28), new Vector2(80, 28), 4f);
        Line(px, new Vector2(50, 20), new Vector2(78, 20), 4f);
        Line(px, new Vector2(57, 12), new Vector2(71, 12), 4f);
        tex.SetPixels32(px);
        tex.Apply();
        return Sprite.Create(tex, new Rect(0, 0, S, S), new Vector2(0.5f, 0.5f), 100f);
    }

    public static Sprite CreateGasTank()
    {
        var tex = new Texture2D(S, S, TextureFormat.RGBA32, false)
        {
            filterMode = FilterMode.Bilinear,
            name = "GasTankIcon",
        };
        var px = new Color32[S * S];
        // Tank body from y = 15 to 99, shoulders narrowing inward, then a neck from y = 105 to
        // 115.
        Line(px, new Vector2(46, 15), new Vector2(82, 15), 5f);
        Line(px, new Vector2(46, 15), new Vector2(46, 99), 5f);
        Line(px, new Vector2(82, 15), new Vector2(82, 99), 5f);
        Line(px, new Vector2(46, 99), new Vector2(56, 105), 5f);
        Line(px, new Vector2(82, 99), new Vector2(72, 105), 5f);
        Line(px, new Vector2(56, 105), new Vector2(56, 115), 4f);
        Line(px, new Vector2(72, 105), new Vector2(72, 115), 4f);
        Line(px, new Vector2(56, 115), new Vector2(72, 115), 4f);
        tex.SetPixels32(px);
        tex.Apply();
        return Sprite.Create(tex, new Rect(0, 0, S, S), new Vector2(0.5f, 0.5f), 100f);
    }

    public static Sprite CreateJuicePouch()
    {
        var tex = new Texture2D(S, S, TextureFormat.RGBA32, false)
        {
            filterMode = FilterMode.Bilinear,
            name = "JuicePouchIcon",
        };
        var px = new Color32[S * S];
        // Pouch tapering slightly towards the top, with a slanted straw rising from its top edge.
        Line(px, new Vector2(38, 15), new Vector2(90, 15), 5f);
        Line(px, new Vector2(38, 15), new Vector2(43, 92), 5f);
        Line(px, new Vector2(90, 15), new Vector2(85, 92), 5f);
        Line(px, new Vector2(43, 92), new Vector2(85, 92), 5f);
        Line(px, new Vector2(65, 92), new Vector2(76, 115), 4f);
        tex.SetPixels32(px);
        tex.Apply();
        return Sprite.Create(tex, new Rect(0, 0, S, S), new Vector2(0.5f, 0.5f), 100f);
    }

    public static Sprite CreateBrass()
    {
        var tex = new Texture2D(S, S, TextureFormat.RGBA32, false)
        {
            filterMode = FilterMode.Bilinear,
            name = "HornIcon",
        };
        var px = new Color32[S * S];
        // Tube from x = 12 to 73, widening into a bell that ends in the vertical line at x = 112,
        // with a loop above the tube.
        Line(px, new Vector2(12, 57), new Vector2(73, 57), 5f);
        Line(px, new Vector2(12, 70), new Vector2(73, 70), 5f);
        Line(px, new Vector2(73, 57), new Vector2(112, 37), 5f);
        Line(px, new Vector2(73, 70), new Vector2(112, 90), 5f);
        Line(px, new Vector2(112, 37), new Vector2(112, 90), 5f);
        Line(px, new Vector2(30, 57), new Vector2(30, 42), 4f);
        Line(px, new Vector2(30, 42), new Vector2(65, 42), 4f);
        Line(px, new Vector2(65, 42), new Vector2(65, 57), 4f);
        tex.SetPixels32(px);
        tex.Apply();
        return Sprite.Create(tex, new Rect(0, 0, S, S), new Vector2(0.5f, 0.5f), 100f);
    }

    /// <summary>
    /// Coverage comes from each pixel centre's distance to the segment, which gives a soft edge
    /// about one pixel wide. With width 4, a pixel within 1.5 is fully opaque and one at 2.5 or
    /// more is untouched.
    /// </summary>
    static void Line(Color32[] px, Vector2 a, Vector2 b, float width)
    {
        // The scan box is padded by width + 1 on each side and clamped to the image, so strokes
        // near an edge are cut off rather than indexing outside the buffer.
        var x0 = Mathf.Max(0, (int)(Mathf.Min(a.x, b.x) - width - 1));
        var x1 = Mathf.Min(S - 1, (int)(Mathf.Max(a.x, b.x) + width + 1));
        var y0 = Mathf.Max(0, (int)(Mathf.Min(a.y, b.y) - width - 1));
        var y1 = Mathf.Min(S - 1, (int)(Mathf.Max(a.y, b.y) + width + 1));
        var d = b - a;
        // The floor stops a zero-length segment from dividing by zero; t then becomes 0 and the
        // stroke draws a dot at a.
        var l = Mathf.Max(d.sqrMagnitude, 0.0001f);
        for (var y = y0; y <= y1; y++)
        {
            for (var x = x0; x <= x1; x++)
            {
                var p = new Vector2(x + 0.5f, y + 0.5f);
                // Projecting onto the segment and clamping t to [0, 1] gives the nearest point on
                // the segment, so ends are rounded.
                var t = Mathf.Clamp01(Vector2.Dot(p - a, d) / l);
                var dist = Vector2.Distance(p, a + d * t);
                Plot(px, x, y, Mathf.Clamp01(width * 0.5f + 0.5f - dist));
            }
        }
    }

    /// <summary>
    /// Unlike Line, the scan box is not clamped, so out-of-range pixels are skipped one at a time
    /// below.
    /// </summary>
    static void Disc(Color32[] px, Vector2 c, float r)
    {
        for (var y = (int)(c.y - r - 1); y <= (int)(c.y + r + 1); y++)
        {
            for (var x = (int)(c.x - r - 1); x <= (int)(c.x + r + 1); x++)
            {
                if (x < 0 || y < 0 || x >= S || y >= S)
                {
                    continue;
                }

                var dist = Vector2.Distance(new Vector2(x + 0.5f, y + 0.5f), c);
                // A pixel at distance r or less is fully opaque, and the edge fades out by r +
                // 0.5.
                Plot(px, x, y, Mathf.Clamp01(r + 0.5f - dist));
            }
        }
    }

    /// <summary>
    /// Colour is always white. Keeping the larger alpha means overlapping strokes never add up
    /// beyond either one; a = 0.5 stores alpha 127.
    /// </summary>
    static void Plot(Color32[] px, int x, int y, float a)
    {
        if (a <= 0)
        {
            return;
        }

        var i = y * S + x;
        var alpha = (byte)Mathf.Max(px[i].a, (int)(a * 255));
        px[i] = new Color32(255, 255, 255, alpha);
    }
}

// While the local player holds a cart fitted with a reactor, the character is raised to the
// reactor's ride height, with a larger step offset so it can climb on. When the cart is let go,
// the lift eases back down and the character returns to its normal height.
[HarmonyPatch]
internal sealed class CartLift : MonoBehaviour
{
    /// <summary>
    /// Lets Create add the component only once.
    /// </summary>
    static CartLift instance;
    /// <summary>
    /// Eased height the character should be raised to.
    /// </summary>
    static float lift;
    /// <summary>
    /// Height actually applied to the controller, which is also the amount its centre is currently
    /// shifted down. Both are static so Reset and CenterTarget can reach them.
    /// </summary>
    static float applied;

    // How far the local player's character is currently raised.
    internal static float Current
    {
        get { return applied; }
    }

    internal static void Create(Plugin plugin)
    {
        if (instance == null)
        {
            instance = plugin.gameObject.AddComponent<CartLift>();
        }
    }

    /// <summary>
    /// Gives RideHeight only when a live player holds a cart that names them as holder, is not
    /// pocketed and has a Reactor; otherwise 0.
    /// </summary>
    internal static float Target(PlayerControllerB p)
    {
        if (p == null || p.isPlayerDead || !p.isHoldingObject)
        {
            return 0f;
        }

        var cart = p.currentlyHeldObjectServer as ShoppingCartItem;
        if (cart == null || cart.playerHeldBy != p || cart.isPocketed || cart.Reactor == null)
        {
            return 0f;
        }

        return JetReactorItem.RideHeight;
    }

    void Update()
    {
        var p = GameNetworkManager.Instance != null ? GameNetworkManager.Instance.localPlayerController : null;
        var target = Target(p);
        // With no player or a dead one, the lift is dropped at once instead of eased, and the step
        // offset is put back.
        if (p == null || p.isPlayerDead)
        {
            RestoreStep();
            Reset(p);
            return;
        }

        UpdateStep(p, target > 0f);
        // Rises at 1.8 units per second and sinks at 3; at 60 fps that is 0.03 or 0.05 per frame.
        lift = Mathf.MoveTowards(lift, target, Time.deltaTime * (target > lift ? 1.8f : 3f));
    }

    CharacterController stepController;
    float savedStepOffset;
    bool stepAdjusted;

    /// <summary>
    /// Raises the step offset while lifted so the character can climb on. The original value is
    /// saved once per adjustment and restored if the controller changes, is null or disabled, or
    /// the lift is no longer active.
    /// </summary>
    void UpdateStep(PlayerControllerB p, bool active)
    {
        var c = p.thisController;
        if (stepAdjusted && (c != stepController || !active
            || c == null || !c.enabled))
        {
            RestoreStep();
        }

        if (!active || c == null || !c.enabled)
        {
            return;
        }

        if (!stepAdjusted)
        {
            stepController = c;
            savedStepOffset = c.stepOffset;
            stepAdjusted = true;
        }

        // Uses the larger of the saved offset and the configured step, kept just under the
        // controller's height. Saved 0.3 and config 1.0 give 1.0 at height 2, but 0.79 at height
        // 0.8.
        c.stepOffset = Mathf.Min(
            Mathf.Max(savedStepOffset, CartConfig.TurbineStepHeight.Value),
            Mathf.Max(0.01f, c.height - 0.01f));
    }

    void RestoreStep()
    {
        if (stepAdjusted && stepController != null)
        {
            // The saved value is capped again in case the controller's height has changed since it
            // was saved.
            stepController.stepOffset = Mathf.Min(
                savedStepOffset,
                Mathf.Max(0.01f, stepController.height - 0.01f));
        }

        stepController = null;
        stepAdjusted = false;
    }

    void OnDestroy()
    {
        RestoreStep();
    }

    /// <summary>
    /// Runs after Update has eased `lift` this frame and moves the controller by the remaining gap;
    /// gaps under 0.0005 are ignored.
    /// </summary>
    void LateUpdate()
    {
        var p = GameNetworkManager.Instance != null ? GameNetworkManager.Instance.localPlayerController : null;
        if (p == null || p.isPlayerDead || p.thisController == null
            || !p.thisController.enabled)
        {
            return;
        }

        var delta = lift - applied;
        if (Mathf.Abs(delta) < 0.0005f)
        {
            return;
        }

        var c = p.thisController;
        if (delta > 0f)
        {
            // Move the controller up, shift its centre down by the distance actually moved,
            // and settle with a small downward step.
            var before = p.transform.position.y;
            c.Move(Vector3.up * delta);
            // Move can be blocked, for example by a ceiling, so only the rise actually achieved is
            // counted and the rest is retried next frame.
            var lifted = Mathf.Max(0f, p.transform.position.y - before);
            var c2 = c.center;
            c2.y -= lifted;
            c.center = c2;
            applied += lifted;
            c.Move(Vector3.down * 0.02f);
        }
        else
        {
            // Lowering shifts the centre back up and moves the body down by the same amount, and
            // counts the full delta whether or not Move was blocked.
            var c2 = c.center;
            c2.y -= delta;
            c.center = c2;
            c.Move(Vector3.up * delta);
            applied += delta;
        }
    }

    /// <summary>
    /// Adds the applied lift back to the centre so the collider's offset is undone, then zeroes
    /// both heights so the next lift starts from the ground.
    /// </summary>
    internal static void Reset(PlayerControllerB p)
    {
        if (applied != 0f && p != null && p.thisController != null)
        {
            var c = p.thisController.center;
            c.y += applied;
            p.thisController.center = c;
        }

        applied = 0f;
        lift = 0f;
    }

    [HarmonyPatch(typeof(PlayerControllerB), "TeleportPlayer")]
    [HarmonyPostfix]
    static void AfterTeleport(PlayerControllerB __instance)
    {
        // A teleport moves the player outright, so the local player's lift is cleared instead of
        // eased back.
        if (GameNetworkManager.Instance != null && __instance == GameNetworkManager.Instance
            .localPlayerController)
        {
            Reset(__instance);
        }
    }

    // The vanilla update eases the controller centre towards fixed targets. For the local
    // player, those targets are lowered by the applied lift so they stay in step with the
    // shifted centre.
    internal static float CenterTarget(PlayerControllerB p, float vanilla)
    {
        if (applied <= 0f || p == null || GameNetworkManager.Instance == null
            || p != GameNetworkManager.Instance.localPlayerController)
        {
            return vanilla;
        }

        // For example, a vanilla target of 1.28 with 0.5 applied becomes 0.78.
        return vanilla - applied;
    }

    [HarmonyPatch(typeof(PlayerControllerB), "Update")]
    [HarmonyTranspiler]
    static IEnumerable<CodeInstruction> LowerCenterTargets(
        IEnumerable<CodeInstruction> instructions)
    {
        var center = AccessTools.Method(typeof(CartLift), nameof(CenterTarget));
        var replaced = 0;
        foreach (var instruction in instructions)
        {
            // Each float constant 1.28 or 0.72 is swapped for a call that leaves a float on the
            // stack just as the constant did.
            if (instruction.opcode == OpCodes.Ldc_R4
                && instruction.operand is float f
                && (Mathf.Approximately(f, 1.28f) || Mathf.Approximately(f, 0.72f)))
            {
                // Loads the player (this), then the original constant, for CenterTarget. Labels
                // move to the first new instruction so jumps that landed on the constant still
                // land here.
                yield return new CodeInstruction(OpCodes.Ldarg_0)
                    .MoveLabelsFrom(instruction);
                yield return new CodeInstruction(OpCodes.Ldc_R4, f);
                yield return new CodeInstruction(OpCodes.Call, center);
                replaced++;
            }
            else
            {
                yield return instruction;
            }
        }

        // Any count other than two means the game's Update no longer matches, so the patch only
        // warns and still returns the code.
        if (replaced != 2)
        {
            Plugin.Log.LogWarning($"CartLift: expected 2 collider-centre constants in PlayerControllerB.Update, found {replaced}; standing on the turbine may not work.");
        }
    }
}
