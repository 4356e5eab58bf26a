using System.IO;
using System.Text;
using UnityEngine;

namespace LethalGoHome;

/// <summary>
/// Procedurally generated sound effects for the cart: boost, crash, roll, ram,
/// scoop, spill, hop, charge, jet, overheat, ratchet, clank and skid. Played
/// through the cart's AudioSource so everyone nearby hears them.
/// </summary>
internal static class CartAudio
{
    /// <summary>
    /// Sample rate of every generated clip and of the Resonator coefficients. It is also the
    /// fallback rate for a WAV whose data comes before its fmt chunk.
    /// </summary>
    private const int Rate = 44100;

    public static AudioClip Boost, Crash, Roll, Ram, Scoop, Spill, Hop;
    public static AudioClip ChargeLoop, ChargeLevel1, ChargeLevel2;
    public static AudioClip JetLoop, JetStart, Overheat;
    public static AudioClip Ratchet, Clank, Skid;

    private static bool built;

    // Custom sounds dropped into GameAssets/Audio replace the generated ones.
    private static AudioClip customBoost, customCrash, customRoll, customRam, customScoop, customSpill, customHop, customCharge, customJet, customJetStart, customOverheat;
    private static AudioClip boostCart, scoopSmall, spillVoice;

    /// <summary>
    /// Must run before the first EnsureClips. Clips are chosen only once, so files loaded
    /// afterwards are never used.
    /// </summary>
    public static void LoadCustomClips(Plugin plugin)
    {
        customBoost = TryLoadWav("boost");
        customCrash = TryLoadWav("crash");
        customRoll = TryLoadWav("roll");
        customRam = TryLoadWav("ram");
        customScoop = TryLoadWav("scoop");
        customSpill = TryLoadWav("spill");
        customHop = TryLoadWav("hop");
        customCharge = TryLoadWav("charge");
        customJet = TryLoadWav("jet");
        customJetStart = TryLoadWav("jetstart");
        customOverheat = TryLoadWav("overheat");
    }

    /// <summary>Generates the shared clips once, on first use.</summary>
    public static void EnsureClips()
    {
        if (built)
        {
            return;
        }
        // Set before building, so every later call returns at once.
        built = true;

        Boost = customBoost ?? MakeBoost();
        Crash = customCrash ?? MakeCrash();
        Roll = customRoll ?? MakeRoll();
        Ram = customRam ?? MakeRam();
        Scoop = customScoop ?? MakeScoop();
        Spill = customSpill ?? MakeSpill();
        Hop = customHop ?? MakeHop();
        ChargeLoop = customCharge ?? MakeChargeLoop();
        // The charge chimes are always generated; no file replaces them.
        ChargeLevel1 = MakeDing(new[] { 880f }, "cart_charge1");
        ChargeLevel2 = MakeDing(new[] { 880f, 1320f }, "cart_charge2");
        JetLoop = customJet ?? MakeJetLoop();
        JetStart = customJetStart ?? MakeJetStart();
        Overheat = customOverheat ?? MakeOverheat();
        // These three, and the extra layers below, are read from disk here during the first
        // EnsureClips, not in LoadCustomClips.
        Ratchet = TryLoadWav("ratchet") ?? MakeRatchet();
        Clank = TryLoadWav("clank") ?? MakeClank();
        Skid = TryLoadWav("skid") ?? MakeSkid();
        // Extra layers played on top of a base sound. They stay null without a file, and Play
        // skips null clips.
        boostCart = TryLoadWav("boost_cart");
        scoopSmall = TryLoadWav("scoop_small");
        spillVoice = TryLoadWav("spill_voice");
    }

    public static void PlayBoost(AudioSource s)
    {
        EnsureClips();
        Play(s, Boost, 1.0f, 0.95f, 1.1f);
        Play(s, boostCart, 0.7f, 0.95f, 1.1f);
    }
    public static void PlayCrash(AudioSource s) { EnsureClips(); Play(s, Crash, 1.0f, 0.9f, 1.1f); }

    public static void PlayRam(AudioSource s) { EnsureClips(); Play(s, Ram, 1.0f, 0.9f, 1.1f); }
    public static void PlayScoop(AudioSource s) { EnsureClips(); Play(s, Scoop, 0.7f, 0.9f, 1.25f); Play(s, scoopSmall, 0.6f, 0.9f, 1.25f); }
    public static void PlaySpill(AudioSource s) { EnsureClips(); Play(s, Spill, 0.9f, 0.9f, 1.1f); Play(s, spillVoice, 0.7f, 0.9f, 1.1f); }
    public static void PlayHop(AudioSource s) { EnsureClips(); Play(s, Hop, 0.8f, 0.95f, 1.05f); }
    public static void PlayRatchet(AudioSource s) { EnsureClips(); Play(s, Ratchet, 0.8f, 0.95f, 1.05f); }
    public static void PlayClank(AudioSource s) { EnsureClips(); Play(s, Clank, 1.0f, 0.95f, 1.05f); }
    public static void PlayJetStart(AudioSource s) { EnsureClips(); Play(s, JetStart, 1.0f, 0.95f, 1.05f); }
    public static void PlayOverheat(AudioSource s) { EnsureClips(); Play(s, Overheat, 1.0f, 0.95f, 1.05f); }

    public static void PlayChargeLevel(AudioSource s, int level)
    {
        // Level 2 or more selects the two-note chime. Any other level, including 0, gets the
        // single note.
        EnsureClips();
        Play(s, level >= 2 ? ChargeLevel2 : ChargeLevel1, 0.7f, 1.0f, 1.0f);
    }

    private static void Play(AudioSource s, AudioClip clip, float volume, float minPitch, float maxPitch)
    {
        // The clip was read by the Play method, which built the clips first with EnsureClips.
        if (s == null || clip == null)
        {
            return;
        }

        // A random pitch per play keeps repeats from sounding identical. The pitch stays set on
        // the source afterwards.
        s.pitch = UnityEngine.Random.Range(minPitch, maxPitch);
        s.PlayOneShot(clip, volume);
        // Relay it through nearby walkie-talkies too, like the game's own one-shot sounds.
        WalkieTalkie.TransmitOneShotAudio(s, clip, volume);
    }

    /// <summary>Engine hum: a saw voice that revs up and dies away (1 s).</summary>
    private static AudioClip MakeBoost()
    {
        var length = 1f;
        var samples = (int)(length * Rate);
        var data = new float[samples];
        // Fixed seed, so the generated clip comes out the same on every run.
        var rng = new System.Random(7);
        var grit = new Resonator(800f, 90f);     // Engine block
        var body = new Resonator(1250f, 110f);   // Boxy cart body
        var top = new Resonator(2600f, 160f);    // Squeaky top-end
        var phase = 0.0;

        for (var i = 0; i < samples; i++)
        {
            var time = i / (float)Rate;
            var t01 = time / length;
            // Lumpy engine: a warm low drone with a little vibrato.
            var freq = 230f + 190f * Mathf.Sin(Mathf.Clamp01(t01 * 1.4f) * Mathf.PI * 0.85f) + 9f * Mathf.Sin(time * Mathf.PI * 2f * 6.5f);
            // Accumulating phase keeps the wave continuous while the frequency moves.
            phase += freq / Rate;
            if (phase >= 1.0)
            {
                phase -= 1.0;
            }
            var saw = (float)(2.0 * phase - 1.0);
            // Engine texture: a little noise on the saw.
            saw += (float)(rng.NextDouble() * 2.0 - 1.0) * 0.08f;
            var tone = grit.Step(saw) * 1.0f + body.Step(saw) * 0.7f + top.Step(saw) * 0.35f;
            // Quick in, clean out.
            var env = Mathf.Clamp01(time / 0.05f) * Mathf.Clamp01((length - time) / 0.25f);
            // 50 ms fade-in and 250 ms fade-out.
            data[i] = tone * env;
        }

        Normalize(data, 0.85f);
        return Clip("cart_boost", data);
    }

    /// <summary>A metal crash: ringing partials, a rim tick and a low boom (0.9 s).</summary>
    private static AudioClip MakeCrash()
    {
        var length = 0.9f;
        var samples = (int)(length * Rate);
        var data = new float[samples];
        var rng = new System.Random(11);
        var ring = new[] { 417f, 1031f, 1597f, 2318f, 3260f, 4410f };
        var decay = new[] { 5f, 7f, 9f, 12f, 15f, 19f };

        for (var i = 0; i < samples; i++)
        {
            var time = i / (float)Rate;

            // A stack of metal partials that die off in under a second.
            var sum = 0f;
            for (var m = 0; m < ring.Length; m++)
            {
                // Dividing by m + 1.2 makes higher partials quieter, and their larger decay rates
                // make them die first.
                sum += Mathf.Sin(2f * Mathf.PI * ring[m] * time) * Mathf.Exp(-decay[m] * time) / (m + 1.2f);
            }
            // Rim tick at the start of the hit.
            var tick = (float)(rng.NextDouble() * 2.0 - 1.0) * Mathf.Exp(-28f * time);
            // Low boom underneath.
            var boom = Mathf.Sin(2f * Mathf.PI * 70f * time) * Mathf.Exp(-14f * time);
            data[i] = sum + tick * 0.9f + boom * 0.8f;
        }

        Normalize(data, 0.9f);
        return Clip("cart_crash", data);
    }

    /// <summary>A faint loop of wheels over carpet: quiet noise with a slow bump.</summary>
    private static AudioClip MakeRoll()
    {
        var length = 1.0f;
        var samples = (int)(length * Rate);
        var data = new float[samples];
        var rng = new System.Random(3);
        float lp = 0, lp2 = 0;

        for (var i = 0; i < samples; i++)
        {
            var t = i / (float)Rate;
            var white = (float)(rng.NextDouble() * 2.0 - 1.0);

            // Two low-passes give a soft rumble, not hiss.
            lp += (white - lp) * 0.02f;
            // The two passes close 2 % and then 5 % of the gap to their input per sample.
            lp2 += (lp - lp2) * 0.05f;

            // A wheel passes over a carpet seam a few times per loop.
            var bump = Mathf.Exp(-((t * 9f) % 1f) * 40f) * (float)(rng.NextDouble() * 2.0 - 1.0);
            // A short high click three times per loop.
            var thud = 0f;
            // The click sounds only in the first 8 % of each third of a second, about 27 ms.
            var wheel = (t * 3f) % 1f;
            if (wheel < 0.08f)
            {
                thud = Mathf.Sin(2f * Mathf.PI * 2900f * t) * Mathf.Exp(-wheel * 60f) * 0.15f;
            }

            data[i] = lp2 * 6f + bump * 0.35f + thud;
        }

        // Seamless loop: dissolve the tail into the head.
        var fade = 2205;
        // 2205 samples is 50 ms at 44100 Hz. The head crossfades from the last 50 ms into its own
        // start, then that tail is cut, so the end runs straight into the beginning. 44100 samples
        // become 41895.
        for (var i = 0; i < fade; i++)
        {
            var blend = i / (float)fade;
            var headSample = data[i];
            var tailSample = data[samples - fade + i];
            data[i] = headSample * blend + tailSample * (1f - blend);
        }
        System.Array.Resize(ref data, samples - fade);

        Normalize(data, 0.7f);
        return Clip("cart_roll", data);
    }

    /// <summary>A looping wheel squeal over a hiss (1 s).</summary>
    private static AudioClip MakeSkid()
    {
        var length = 1.0f;
        var samples = (int)(length * Rate);
        var data = new float[samples];
        var rng = new System.Random(23);
        var squeal = new Resonator(1900f, 70f);
        var hiss = new Resonator(3400f, 900f);
        var phase = 0.0;

        for (var i = 0; i < samples; i++)
        {
            var time = i / (float)Rate;
            // A little vibrato keeps it from being a flat pitch.
            var freq = 950f + 60f * Mathf.Sin(time * 2f * Mathf.PI * 7f) + 25f * Mathf.Sin(time * 2f * Mathf.PI * 13f);
            phase += freq / Rate;
            if (phase >= 1.0)
            {
                phase -= 1.0;
            }
            var noise = (float)(rng.NextDouble() * 2.0 - 1.0);
            // Mostly saw with some noise, fed to the squeal resonator.
            var saw = (float)(2.0 * phase - 1.0) * 0.6f + noise * 0.4f;

            // Choppy bow pressure instead of a steady hold.
            var chop = 0.6f + 0.4f * Mathf.Sin(time * 2f * Mathf.PI * 21f);
            // chop swings between 0.2 and 1.0 at 21 Hz.
            data[i] = squeal.Step(saw) * chop + hiss.Step(noise) * 0.5f;
        }

        // Seamless loop.
        var fade = 2205;
        // Same 50 ms crossfade and trim as the roll loop.
        for (var i = 0; i < fade; i++)
        {
            var blend = i / (float)fade;
            data[i] = data[i] * blend + data[samples - fade + i] * (1f - blend);
        }
        System.Array.Resize(ref data, samples - fade);

        Normalize(data, 0.6f);
        return Clip("cart_skid", data);
    }

    /// <summary>A dull low thud with a short squeak (0.4 s).</summary>
    private static AudioClip MakeRam()
    {
        var length = 0.4f;
        var samples = (int)(length * Rate);
        var data = new float[samples];
        var rng = new System.Random(5);

        for (var i = 0; i < samples; i++)
        {
            var time = i / (float)Rate;
            // Falls from 110 Hz to 86 Hz over the 0.4 s.
            var freq = 110f - 60f * time;
            var thump = Mathf.Sin(2f * Mathf.PI * freq * time) * Mathf.Exp(-12f * time);
            var squeak = Mathf.Sin(2f * Mathf.PI * 1430f * time) * Mathf.Exp(-16f * time) * 0.4f;
            // A dry tick that dies out almost instantly, for a sharp attack.
            var tick = (float)(rng.NextDouble() * 2.0 - 1.0) * Mathf.Exp(-45f * time) * 0.6f;
            data[i] = thump + squeak + tick;
        }

        Normalize(data, 0.9f);
        return Clip("cart_ram", data);
    }

    /// <summary>A rising rub then a light plastic tap (0.18 s).</summary>
    private static AudioClip MakeScoop()
    {
        var length = 0.18f;
        var samples = (int)(length * Rate);
        var data = new float[samples];

        for (var i = 0; i < samples; i++)
        {
            var time = i / (float)Rate;
            // Sweeps from 600 Hz to 2400 Hz over the clip.
            var freq = 600f + 1800f * time / length;
            var rub = Mathf.Sin(2f * Mathf.PI * freq * time) * Mathf.Exp(-14f * time);
            var tap = Mathf.Sin(2f * Mathf.PI * 2100f * time) * Mathf.Exp(-30f * time) * 0.3f;
            data[i] = rub + tap;
        }

        Normalize(data, 0.6f);
        return Clip("cart_scoop", data);
    }

    /// <summary>A handful of small rattles (0.6 s).</summary>
    private static AudioClip MakeSpill()
    {
        var length = 0.6f;
        var samples = (int)(length * Rate);
        var data = new float[samples];
        var rng = new System.Random(9);

        for (var tap = 0; tap < 7; tap++)
        {
            // Seven taps start anywhere in the first 0.45 s, and each rings to the end of the
            // buffer.
            var start = (int)(rng.NextDouble() * 0.45 * Rate);
            var freq = 700f + (float)rng.NextDouble() * 2600f;
            var amp = 0.4f + (float)rng.NextDouble() * 0.6f;
            for (var j = start; j < samples; j++)
            {
                var time = (j - start) / (float)Rate;
                data[j] += Mathf.Sin(2f * Mathf.PI * freq * time) * Mathf.Exp(-35f * time) * amp
                    + (float)(rng.NextDouble() * 2.0 - 1.0) * Mathf.Exp(-120f * time) * amp * 0.5f;
            }
        }

        Normalize(data, 0.8f);
        return Clip("cart_spill", data);
    }

    /// <summary>Rubber spring: a fast falling tone with one elastic wobble (0.35 s).</summary>
    private static AudioClip MakeHop()
    {
        var length = 0.35f;
        var samples = (int)(length * Rate);
        var data = new float[samples];
        var phase = 0.0;
        for (var i = 0; i < samples; i++)
        {
            var t = i / (float)Rate;
            // Starts near 320 Hz and sinks toward 180 Hz. An 18 Hz wobble of up to 30 % rides on
            // the falling part.
            var freq = 180f + 140f * Mathf.Exp(-6f * t) * (1f + 0.3f * Mathf.Sin(2f * Mathf.PI * 18f * t));
            phase += freq / Rate;
            data[i] = Mathf.Sin((float)(2.0 * System.Math.PI * phase)) * Mathf.Exp(-7f * t);
        }
        Normalize(data, 0.6f);
        return Clip("cart_hop", data);
    }

    /// <summary>Pawl over ratchet teeth: three bursts of six sharp ticks (0.9 s).</summary>
    private static AudioClip MakeRatchet()
    {
        var length = 0.9f;
        var samples = (int)(length * Rate);
        var data = new float[samples];
        var rng = new System.Random(31);
        // Three evenly spaced bursts, like push-strokes.
        for (var burst = 0; burst < 3; burst++)
        {
            for (var tooth = 0; tooth < 6; tooth++)
            {
                // Bursts are 0.28 s apart and teeth 32 ms apart. The last tooth starts at 0.05 + 2
                // * 0.28 + 5 * 0.032 = 0.77 s.
                var start = (int)((0.05 + burst * 0.28 + tooth * 0.032) * Rate);
                // 735 samples is 1/60 s per tick. The samples bound keeps late ticks inside the
                // buffer.
                for (var i = start; i < samples && i < start + 735; i++)
                {
                    var t = (i - start) / (float)Rate;
                    data[i] += (Mathf.Sin(2f * Mathf.PI * 3100f * t) * 0.6f
                        + (float)(rng.NextDouble() * 2.0 - 1.0) * 0.5f)
                        * Mathf.Exp(-260f * t);
                }
            }
        }
        Normalize(data, 0.7f);
        return Clip("cart_ratchet", data);
    }

    /// <summary>Two metal-on-metal thunks (0.6 s).</summary>
    private static AudioClip MakeClank()
    {
        var length = 0.6f;
        var samples = (int)(length * Rate);
        var data = new float[samples];
        var ring = new[] { 260f, 690f, 1210f, 1980f };
        for (var hit = 0; hit < 2; hit++)
        {
            // The second hit lands 70 ms after the first, at 60 % gain.
            var start = (int)(hit * 0.07f * Rate);
            var gain = hit == 0 ? 1.0f : 0.6f;
            for (var i = start; i < samples; i++)
            {
                var t = (i - start) / (float)Rate;
                var v = 0f;
                for (var m = 0; m < ring.Length; m++)
                {
                    // Higher partials are quieter and decay faster, at rates of 8, 13, 18 and 23
                    // per second.
                    v += Mathf.Sin(2f * Mathf.PI * ring[m] * t) * Mathf.Exp(-(8f + m * 5f) * t) / (m + 1f);
                }
                v += Mathf.Sin(2f * Mathf.PI * 70f * t) * Mathf.Exp(-18f * t) * 0.8f;
                data[i] += v * gain;
            }
        }
        Normalize(data, 0.9f);
        return Clip("cart_clank", data);
    }

    /// <summary>Fan hum with a turbine whine, made to loop (1 s).</summary>
    private static AudioClip MakeJetLoop()
    {
        // Exactly one second before the loop trim.
        var samples = Rate;
        var data = new float[samples];
        var rng = new System.Random(21);
        float lowpass = 0, lp2 = 0, lp3 = 0;
        for (var i = 0; i < samples; i++)
        {
            var t = i / (float)Rate;
            var white = (float)(rng.NextDouble() * 2.0 - 1.0);
            // Deep air rush: a low-pass for a bass-heavy drone.
            lowpass += (white - lowpass) * 0.05f;
            // First-order high-pass: the output follows changes in the input (white minus the
            // previous white), not its level.
            lp2 = 0.9f * (lp2 + white - lp3); // High-pass for the airy hiss on top
            lp3 = white;
            // Turbine whine with its octave above.
            var whine = Mathf.Sin(2f * Mathf.PI * 1320f * t) * 0.12f
                + Mathf.Sin(2f * Mathf.PI * 2640f * t) * 0.05f;
            var pulse = 0.85f + 0.15f * Mathf.Sin(2f * Mathf.PI * 30f * t);
            data[i] = (lowpass * 3f + lp2 * 0.35f) * pulse + whine;
        }
        // Blend ends so the loop doesn't click.
        var fade = 2205;
        // Same 50 ms crossfade and trim.
        for (var i = 0; i < fade; i++)
        {
            var blend = i / (float)fade;
            data[i] = data[i] * blend + data[samples - fade + i] * (1f - blend);
        }
        System.Array.Resize(ref data, samples - fade);
        Normalize(data, 0.8f);
        return Clip("cart_jet", data);
    }

    /// <summary>Fan ignites: roaring swell into the hum (0.7 s).</summary>
    private static AudioClip MakeJetStart()
    {
        var length = 0.7f;
        var samples = (int)(length * Rate);
        var data = new float[samples];
        var rng = new System.Random(23);
        float lowpass = 0;
        double phase = 0;
        for (var i = 0; i < samples; i++)
        {
            var t = i / (float)Rate;
            var white = (float)(rng.NextDouble() * 2.0 - 1.0);
            // The low-pass coefficient opens from 0.02 to 0.32 across the clip, so the roar
            // brightens.
            lowpass += (white - lowpass) * (0.02f + 0.3f * t / length);
            // Pitch sweeps from 300 Hz to 1500 Hz.
            phase += (300f + 1200f * t / length) / Rate;
            var whine = Mathf.Sin((float)(2.0 * System.Math.PI * phase)) * 0.25f;
            var env = Mathf.Clamp01(t / 0.05f) * Mathf.Clamp01((length - t) / 0.2f);
            data[i] = (lowpass * 2.5f + whine) * env;
        }
        Normalize(data, 0.9f);
        return Clip("cart_jetstart", data);
    }

    /// <summary>Spark burst from a burning fan (1.1 s).</summary>
    private static AudioClip MakeOverheat()
    {
        var length = 1.1f;
        var samples = (int)(length * Rate);
        var data = new float[samples];
        var rng = new System.Random(29);
        for (var s = 0; s < 6; s++)
        {
            // Bursts come every 0.16 s plus up to 50 ms of jitter, and gain falls from 1.0 to 0.35
            // by the sixth. The latest start, about 0.9 s, still fits the 1.1 s clip.
            var start = (int)((0.05 + s * 0.16 + rng.NextDouble() * 0.05) * Rate);
            var gain = 1f - s * 0.13f;
            // 5512 samples is about 0.125 s per burst.
            for (var i = start; i < samples && i < start + 5512; i++)
            {
                var t = (i - start) / (float)Rate;
                data[i] += ((float)(rng.NextDouble() * 2.0 - 1.0) * 0.8f
                    + Mathf.Sin(2f * Mathf.PI * 90f * t)) * Mathf.Exp(-20f * t) * gain;
            }
        }
        for (var i = 0; i < samples; i++)
        {
            var t = i / (float)Rate;
            // Dying fan wind-down under the sparks.
            data[i] += Mathf.Sin(2f * Mathf.PI * (2200f - 900f * t) * t) * 0.08f * Mathf.Exp(-2f * t);
        }
        Normalize(data, 0.9f);
        return Clip("cart_overheat", data);
    }

    /// <summary>Buzz-saw over a tone, looping (0.5 s): reads as "powering up".</summary>
    private static AudioClip MakeChargeLoop()
    {
        // 0.5 s holds whole cycles of every component (110 of the saw, 55 of the tone, 6 of the
        // pulse), so the loop joins without a click.
        var samples = Rate / 2; // Half a second at 44100
        var data = new float[samples];
        for (var i = 0; i < samples; i++)
        {
            var t = i / (float)Rate;
            var saw = 2f * (t * 220f % 1f) - 1f;              // 220 Hz saw
            var tone = Mathf.Sin(2f * Mathf.PI * 110f * t);
            var pulse = 0.65f + 0.35f * Mathf.Sin(2f * Mathf.PI * 12f * t);
            data[i] = (saw * 0.45f + tone * 0.55f) * pulse;
        }
        Normalize(data, 0.6f);
        return Clip("cart_charge", data);
    }

    /// <summary>Short chimes that step up: one note for the first threshold,
    /// two for the second.</summary>
    private static AudioClip MakeDing(float[] notes, string name)
    {
        var note = 0.09f;
        // One note lasts 0.09 + 0.35 = 0.44 s, and two notes last 0.53 s.
        var total = notes.Length * note + 0.35f;
        var samples = (int)(total * Rate);
        var data = new float[samples];
        for (var n = 0; n < notes.Length; n++)
        {
            // Each note starts 90 ms after the previous one and rings to the end of the buffer.
            var start = (int)(n * note * Rate);
            for (var i = start; i < samples; i++)
            {
                var t = (i - start) / (float)Rate;
                // A bright sine plus a quiet bell overtone, ringing out over ~0.3 s.
                data[i] += (Mathf.Sin(2f * Mathf.PI * notes[n] * t)
                    + 0.3f * Mathf.Sin(2f * Mathf.PI * notes[n] * 2.76f * t))
                    * Mathf.Exp(-9f * t);
            }
        }
        Normalize(data, 0.6f);
        return Clip(name, data);
    }

    /// <summary>
    /// Scales the buffer so the loudest sample's magnitude equals peak. Near-silent buffers are
    /// left alone rather than amplified without bound.
    /// </summary>
    private static void Normalize(float[] data, float peak)
    {
        var max = 0f;
        foreach (var v in data)
        {
            max = Mathf.Max(max, Mathf.Abs(v));
        }
        if (max < 1e-6f)
        {
            return;
        }
        var gain = peak / max;
        for (var i = 0; i < data.Length; i++)
        {
            data[i] *= gain;
        }
    }

    private static AudioClip Clip(string name, float[] data)
    {
        // Mono, and loaded fully into memory rather than streamed.
        var clip = AudioClip.Create(name, data.Length, 1, Rate, false);
        clip.SetData(data, 0);
        return clip;
    }

    /// <summary>
    /// Two-pole resonator: a narrow band around one frequency. Runs a signal
    /// through "pipes" to turn it into distinct cart tones.
    /// </summary>
    private sealed class Resonator
    {
        private readonly float a1, a2, gain;
        private float y1, y2;

        public Resonator(float freq, float bandwidth)
        {
            // Pole radius from the bandwidth. Example: 800 Hz with 90 Hz gives r ≈ exp(-0.0064) ≈
            // 0.9936 and gain ≈ 0.0064.
            var r = Mathf.Exp(-Mathf.PI * bandwidth / Rate);
            a1 = 2f * r * Mathf.Cos(2f * Mathf.PI * freq / Rate);
            a2 = -r * r;
            gain = 1f - r; // Keep the pipes roughly level whatever they cut
        }

        public float Step(float x)
        {
            var y = gain * x + a1 * y1 + a2 * y2;
            y2 = y1;
            y1 = y;
            return y;
        }
    }

    /// <summary>
    /// Loads &lt;baseName&gt;.wav from the plugin folder or GameAssets/Audio when
    /// present (16-bit PCM or 32-bit float WAV, mono or stereo), so custom
    /// sounds can replace the generated ones.
    /// </summary>
    internal static AudioClip TryLoadWav(string baseName)
    {
        try
        {
            // The plugin folder wins over GameAssets/Audio when both hold the file.
            var path = Path.Combine(Plugin.PluginDir, baseName + ".wav");
            if (!File.Exists(path))
            {
                path = Path.Combine(Plugin.PluginDir, "GameAssets", "Audio", baseName + ".wav");
            }
            if (!File.Exists(path))
            {
                return null;
            }
            var clip = ReadWav(File.ReadAllBytes(path), $"cart_{baseName}");
            if (clip != null)
            {
                Plugin.Log.LogInfo($"Using custom sound {path}");
            }
            return clip;
        }
        catch (System.Exception e)
        {
            // Any read or parse error leaves null, so the generated sound is used.
            Plugin.Log.LogWarning($"Could not load {baseName}.wav: {e.Message}");
            return null;
        }
    }

    private static AudioClip ReadWav(byte[] b, string name)
    {
        // 44 bytes is the smallest canonical WAV header. Anything shorter, or without the RIFF
        // tag, is rejected.
        if (b.Length < 44 || b[0] != 'R' || b[1] != 'I' || b[2] != 'F' || b[3] != 'F')
        {
            return null;
        }
        // Skips the 12-byte RIFF header to reach the first chunk.
        var pos = 12;
        // Defaults used if the data chunk comes before any fmt chunk.
        int channels = 1, rate = Rate, bits = 16;
        var format = 1;
        while (pos + 8 <= b.Length)
        {
            var tag = Encoding.ASCII.GetString(b, pos, 4);
            var size = System.BitConverter.ToInt32(b, pos + 4);
            var start = pos + 8;
            if (tag == "fmt ")
            {
                // Standard fmt layout: format tag at 0, channels at 2, sample rate at 4, bits per
                // sample at 14.
                format = System.BitConverter.ToInt16(b, start);
                channels = System.BitConverter.ToInt16(b, start + 2);
                rate = System.BitConverter.ToInt32(b, start + 4);
                bits = System.BitConverter.ToInt16(b, start + 14);
            }
            else if (tag == "data")
            {
                // A truncated file reads only the bytes present.
                size = System.Math.Min(size, b.Length - start);
                float[] data;
                if (format == 1 && bits == 16)
                {
                    // Samples stay interleaved across channels, as SetData expects.
                    data = new float[size / 2];
                    for (var i = 0; i < data.Length; i++)
                    {
                        // Dividing by 32768 maps -32768..32767 into [-1, 1).
                        data[i] = System.BitConverter.ToInt16(b, start + i * 2) / 32768f;
                    }
                }
                else if (format == 3 && bits == 32)
                {
                    data = new float[size / 4];
                    for (var i = 0; i < data.Length; i++)
                    {
                        data[i] = System.BitConverter.ToSingle(b, start + i * 4);
                    }
                }
                else
                {
                    Plugin.Log.LogWarning($"{name}: only 16-bit PCM or 32-bit float WAV is supported.");
                    return null;
                }
                // Length is counted per channel, so a stereo file's sample count is halved.
                var clip = AudioClip.Create(name, data.Length / channels, channels, rate, false);
                clip.SetData(data, 0);
                return clip;
            }
            pos = start + size + (size & 1); // Chunks are word-aligned
        }
        return null;
    }
}
