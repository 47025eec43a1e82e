/*
 * Plays a short synthesized click when the capture-sound setting is on. PlayIfOn checks the
 * setting, then the test hook, then plays the WAV bytes that Build makes, logging any playback
 * failure. Build mixes two decaying tone-plus-noise bursts into 16-bit mono samples and wraps them
 * in a RIFF header.
 */
using System.IO;

namespace ScreenshotTool.Services;

/// <summary>
/// Confirms a screenshot was taken.
/// A short soft click, synthesized in code so nothing ships in the build output.
/// Plays on its own thread: a sound stuck on a headset must never stall a capture.
/// </summary>
public static class CaptureSound
{
    public static Action? PlayOverrideForTests { get; set; }

    public static void PlayIfOn()
    {
        if (!SettingsService.Current.PlayCaptureSound) return;
        if (PlayOverrideForTests != null) { PlayOverrideForTests(); return; }
        // The bytes are built on first play and reused afterward.
        var wav = _wav ??= Build();
        Task.Run(() =>
        {
            try
            {
                using var ms = new MemoryStream(wav);
                using var player = new System.Media.SoundPlayer(ms);
                player.PlaySync();
            }
            catch (Exception ex) { ErrorLog.LogException(ex, "CaptureSound"); }
        });
    }

    private static byte[]? _wav;

    public static byte[] Build()
    {
        const int rate = 22050;
        // 22050 * 0.12 gives 2646 samples.
        int samples = (int)(rate * 0.12);
        var data = new short[samples];
        // A fixed seed makes the noise, and so the bytes, the same on every build.
        var rnd = new Random(7);
        void Click(int start, double gain)
        {
            const double f = 1800;
            int dur = (int)(rate * 0.030);
            for (int i = 0; i < dur && start + i < samples; i++)
            {
                double env = Math.Exp(-i / (rate * 0.004));
                double v = (Math.Sin(2 * Math.PI * f * i / rate) * 0.35 + (rnd.NextDouble() * 2 - 1) * 0.65) * env * gain;
                data[start + i] += (short)(v * 32767 * 0.22);
            }
        }
        Click(0, 1);
        // Starts at sample 1212, after the first 661-sample burst ends, so the two never overlap.
        Click((int)(rate * 0.055), 0.7);

        using var ms = new MemoryStream();
        using var w = new BinaryWriter(ms);
        w.Write(System.Text.Encoding.ASCII.GetBytes("RIFF"));
        // RIFF size is 36 header bytes plus data: 36 + 5292 = 5328.
        w.Write(36 + samples * 2);
        w.Write(System.Text.Encoding.ASCII.GetBytes("WAVE"));
        w.Write(System.Text.Encoding.ASCII.GetBytes("fmt "));
        w.Write(16); w.Write((short)1); w.Write((short)1); w.Write(rate);
        w.Write(rate * 2); w.Write((short)2); w.Write((short)16);
        w.Write(System.Text.Encoding.ASCII.GetBytes("data"));
        w.Write(samples * 2);
        foreach (var s in data) w.Write(s);
        w.Flush();
        return ms.ToArray();
    }
}
