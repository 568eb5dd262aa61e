using System.IO;
using LayoutFix.Windows;

namespace LayoutFix.App;

public static class AlertSound
{
    private static double waveVolume = -1;
    private static byte[] wave;
    private static byte[] previous;

    public static unsafe void Play(double volume)
    {
        volume = Math.Clamp(volume, 0, 1);
        if (wave == null || Math.Abs(waveVolume - volume) > 0.001)
        {
            // Keeps the old clip referenced so it is not collected while it may still play.
            previous = wave;
            var next = Make(volume);
            // Pinned, because with SND_ASYNC playback reads this memory after the call returns, so
            // the GC must not move it.
            wave = GC.AllocateArray<byte>(next.Length, true);
            next.CopyTo(wave, 0);
            waveVolume = volume;
        }

        fixed (byte* data = wave)
            Native.PlaySound(data, 0, Native.SND_ASYNC | Native.SND_MEMORY | Native.SND_NODEFAULT);
    }

    internal static byte[] Make(double volume)
    {
        // 7056 samples at 44100 Hz is 0.16 s.
        const int count = 7056;
        var samples = new short[count];
        for (var i = 0; i < count; i++)
        {
            var t = i / 44100.0;
            var envelope = Math.Min(1, t / 0.002) * Math.Exp(-t * 28);
            var tone = 0.75 * Math.Sin(Math.Tau * 2637 * t) + 0.25 * Math.Sin(Math.Tau * 5274 * t) * Math.Exp(-t * 40);
            samples[i] = (short)(tone * envelope * volume * 0.8 * short.MaxValue);
        }

        using var stream = new MemoryStream();
        using var writer = new BinaryWriter(stream);
        var length = count * 2;
        writer.Write("RIFF"u8);
        // 36 header bytes plus 14112 data bytes.
        writer.Write(36 + length);
        writer.Write("WAVE"u8);
        writer.Write("fmt "u8);
        writer.Write(16);
        writer.Write((short)1);
        writer.Write((short)1);
        writer.Write(44100);
        // Byte rate: 44100 × 2 bytes per mono 16-bit sample.
        writer.Write(88200);
        writer.Write((short)2);
        writer.Write((short)16);
        writer.Write("data"u8);
        writer.Write(length);
        foreach (var s in samples) writer.Write(s);
        writer.Flush();
        return stream.ToArray();
    }
}
