/*
 * Times mod methods and frame health in the running game. Install patches every method of this
 * assembly whose name is in Messages with Pre and Post, which add each call's elapsed Stopwatch
 * ticks to that method's Stat, while FrameWatch tracks slow frames and a render-pipeline callback
 * counts camera renders. All counters share one window that Reset opens at the current frame and
 * time. Report divides them by that window's frames, and Ticker reports then resets every 15 s.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Reflection;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;
using UnityEngine.Rendering;
using Object = UnityEngine.Object;

namespace LethalGoHome;

/// <summary>
/// Diagnostic for the <c>PerfProbe</c> config entry: totals each mod method's CPU time with a
/// Harmony prefix and postfix that read a plain timestamp. With <c>PerfProbe</c> on, a report
/// is logged every 15 s: method totals per frame, camera renders per frame, FPS.
/// </summary>
internal static class PerfProbe
{
    private sealed class Stat
    {
        /// <summary>
        /// Per-method totals in Stopwatch ticks: ticks is the summed time, calls the call count,
        /// max the longest single call; Reset zeroes all three.
        /// </summary>
        public long ticks, calls, max;
    }

    /// <summary>
    /// Holds an entry only for methods Harmony patched without error; Post ignores any method
    /// without one.
    /// </summary>
    private static readonly Dictionary<MethodBase, Stat> stats = new();
    /// <summary>Method names timed wherever they're declared (Update, OnGUI, Face...).</summary>
    private static readonly HashSet<string> Messages = new()
    {
        "Update", "LateUpdate", "FixedUpdate", "OnGUI", "Face",
        "TickJumpBuffer", "FilterMove",
    };
    /// <summary>
    /// Longest unscaled frame in ms and the count of frames over 50 ms, written by FrameWatch and
    /// cleared by Reset.
    /// </summary>
    private static float worstFrame;
    private static int slowFrames;

    private static bool installed;
    /// <summary>
    /// Frame count and realtime at the last Reset; every per-frame and per-second figure is
    /// measured from them.
    /// </summary>
    private static int frameStart, cameraRenders;
    private static float timeStart;

    internal static void StartTicker(Plugin plugin)
    {
        Install();
        plugin.gameObject.AddComponent<Ticker>();
    }

    internal static void Install()
    {
        if (installed) return;
        installed = true; // even a partial install: restart the game to retry
        var harmony = new Harmony("lethalgohome.shoppingcart.perfprobe");
        var pre = new HarmonyMethod(typeof(PerfProbe).GetMethod(nameof(Pre), BindingFlags.NonPublic | BindingFlags.Static));
        var post = new HarmonyMethod(typeof(PerfProbe).GetMethod(nameof(Post), BindingFlags.NonPublic | BindingFlags.Static));
        // Only this assembly's methods named in Messages are patched. Harmony can't patch
        // generic or abstract methods, so those are filtered here.
        int patched = 0;
        foreach (var type in typeof(PerfProbe).Assembly.GetTypes())
        {
            if (type.IsGenericTypeDefinition || type == typeof(PerfProbe)) continue;
            // DeclaredOnly keeps an inherited method from being found again on each subclass.
            foreach (var method in type.GetMethods(BindingFlags.Public | BindingFlags.NonPublic
                                                   | BindingFlags.Instance | BindingFlags.Static | BindingFlags.DeclaredOnly))
            {
                // Matching is by name alone, in any type of the assembly; a null method body means
                // there is no IL to patch, so that method is skipped.
                if (!Messages.Contains(method.Name) || method.IsAbstract || method.IsGenericMethodDefinition
                    || method.GetMethodBody() == null) continue;
                try
                {
                    harmony.Patch(method, prefix: pre, postfix: post);
                    // The Stat is added only after Patch succeeds, so a method that fails to patch
                    // gets no row.
                    stats[method] = new Stat();
                    patched++;
                }
                catch (Exception e)
                {
                    Plugin.Log.LogDebug($"PerfProbe: couldn't time {type.Name}.{method.Name}: {e.Message}");
                }
            }
        }
        // Counts each camera render start through the scriptable render pipeline; Report divides
        // the count by frames.
        RenderPipelineManager.beginCameraRendering += (_, _) => cameraRenders++;
        // FrameWatch goes on the plugin object when one exists, else on a new GameObject.
        var watch = (Plugin.Instance != null ? Plugin.Instance.gameObject : new GameObject("LGH_PerfFrameWatch"))
            .AddComponent<FrameWatch>();
        Plugin.Log.LogInfo($"PerfProbe: timing {patched} methods");
        Reset();
    }

    /// <summary>Clock reads only, no per-call allocations.</summary>
    private static void Pre(out long __state) => __state = Stopwatch.GetTimestamp();
    /// <summary>
    /// Harmony passes Pre's timestamp in as __state and the patched method as __originalMethod.
    /// </summary>
    private static void Post(long __state, MethodBase __originalMethod)
    {
        if (!stats.TryGetValue(__originalMethod, out var s)) return;
        long dt = Stopwatch.GetTimestamp() - __state;
        s.ticks += dt; s.calls++;
        if (dt > s.max) s.max = dt;
    }

    internal static void Reset()
    {
        foreach (var s in stats.Values) { s.ticks = 0; s.calls = 0; s.max = 0; }
        worstFrame = 0f; slowFrames = 0;
        frameStart = Time.frameCount;
        timeStart = Time.realtimeSinceStartup;
        cameraRenders = 0;
        SketchOutline.BoundsRebuilds = 0;
        SketchOutline.FacesSkipped = 0;
        CollectorPreview.PosesSkipped = 0;
    }

    /// <summary>
    /// Example: 3,000,000 ticks summed at a Frequency of 10,000,000 is 300 ms, and over 600 frames
    /// that is 0.5 ms per frame. Max(1, ...) avoids a zero divisor right after Reset.
    /// </summary>
    internal static float ModMsPerFrame
        => stats.Values.Sum(s => s.ticks) * 1000f / Stopwatch.Frequency / Math.Max(1, Time.frameCount - frameStart);
    /// <summary>
    /// The 0.001 s floor keeps the divisor non-zero in the same frame as Reset.
    /// </summary>
    internal static float Fps => (Time.frameCount - frameStart) / Math.Max(0.001f, Time.realtimeSinceStartup - timeStart);

    internal static void Report(string label)
    {
        int frames = Math.Max(1, Time.frameCount - frameStart);
        float interval = Math.Max(0.001f, Time.realtimeSinceStartup - timeStart);
        // Summed over every stat, including uncalled ones that add zero; only methods called in
        // the window get a row.
        double modTotal = 0;
        var rows = new List<(string Name, double MsPerFrame, double CallsPerFrame)>();
        foreach (var kv in stats)
        {
            double ms = kv.Value.ticks * 1000.0 / Stopwatch.Frequency / frames;
            modTotal += ms;
            if (kv.Value.calls > 0)
                rows.Add(($"{kv.Key.DeclaringType.Name}.{kv.Key.Name}", ms, (double)kv.Value.calls / frames));
        }
        Plugin.Log.LogInfo($"[PERF] {label}: {frames / interval:0.0} fps ({interval * 1000f / frames:0.00} ms/frame) over {interval:0.0} s, "
                           + $"mod code {modTotal:0.000} ms/frame, {(double)cameraRenders / frames:0.0} camera renders per frame, "
                           + $"{Object.FindObjectsOfType<SketchOutline>().Length} item circles, "
                           + $"{Object.FindObjectsOfType<FacingCard>().Length} facing cards; "
                           + $"worst frame {worstFrame:0.0} ms, {slowFrames} frames over 50 ms; "
                           + $"circle size rebuilds {(double)SketchOutline.BoundsRebuilds / frames:0.0}/frame, "
                           + $"circle turns skipped {(double)SketchOutline.FacesSkipped / frames:0.0}/frame, "
                           + $"Collector poses skipped {(double)CollectorPreview.PosesSkipped / frames:0.00}/frame");
        // With no called methods, FirstOrDefault yields a default pair whose Key is null, which
        // the next check catches.
        var worst = stats.Where(kv => kv.Value.calls > 0).OrderByDescending(kv => kv.Value.max).FirstOrDefault();
        if (worst.Key != null)
            Plugin.Log.LogInfo($"[PERF]   slowest single call: {worst.Key.DeclaringType.Name}.{worst.Key.Name} "
                               + $"{worst.Value.max * 1000.0 / Stopwatch.Frequency:0.00} ms");
        // Only the 12 most costly methods by ms per frame are listed.
        foreach (var row in rows.OrderByDescending(r => r.MsPerFrame).Take(12))
            Plugin.Log.LogInfo($"[PERF]   {row.MsPerFrame,7:0.000} ms/frame  {row.CallsPerFrame,6:0.0} calls/frame  {row.Name}");
    }

    private sealed class FrameWatch : MonoBehaviour
    {
        private void Update()
        {
            float ms = Time.unscaledDeltaTime * 1000f;
            if (ms > worstFrame) worstFrame = ms;
            if (ms > 50f) slowFrames++;
        }
    }

    private sealed class Ticker : MonoBehaviour
    {
        private float next;
        private void Update()
        {
            // next starts at 0, so the first Update only resets; reports begin 15 s later and then
            // repeat every 15 s, each covering the window the previous Reset opened.
            if (Time.realtimeSinceStartup < next) return;
            if (next > 0f) Report("last 15 s");
            Reset();
            next = Time.realtimeSinceStartup + 15f;
        }
    }
}
