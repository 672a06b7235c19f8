using PhoneCamPro.Core.Models;

namespace PhoneCamPro.Core.Logic;

/// <summary>Bitrates en bits por segundo para cada preajuste.</summary>
public static class BitratePlanner
{
    private const long Floor = 500_000;

    /// <summary>
    /// Según píxeles por segundo y la eficiencia del códec; por Wi-Fi se pide menos que por USB.
    /// Nunca pasa del máximo del codificador cuando se conoce.
    /// </summary>
    public static long Automatic(int width, int height, int fps, string codec, string transport, long maxBitrate)
    {
        double bitsPerPixel = codec.ToLowerInvariant() switch
        {
            "h265" or "hevc" => 0.08,
            "av1" => 0.07,
            _ => 0.12,
        };
        double bps = (double)width * height * Math.Max(1, fps) * bitsPerPixel;
        if (transport == "wifi") bps *= 0.7;
        // Rounded to 100 kbps so the label does not jitter.
        return Cap(Math.Max(Floor, (long)Math.Round(bps / 100_000) * 100_000), maxBitrate);
    }

    public static long ForPreset(BitratePreset preset, int width, int height, int fps, string codec,
        string transport, long maxBitrate, double customMbps)
    {
        long auto = Automatic(width, height, fps, codec, transport, 0);
        long bps = preset switch
        {
            BitratePreset.Low => auto / 2,
            BitratePreset.High => auto * 3 / 2,
            BitratePreset.Maximum => maxBitrate > 0 ? maxBitrate : auto * 3,
            BitratePreset.Custom => (long)Math.Round(customMbps * 1_000_000),
            _ => auto,
        };
        return Cap(Math.Max(Floor, bps), maxBitrate);
    }

    private static long Cap(long bps, long maxBitrate) => maxBitrate > 0 ? Math.Min(bps, maxBitrate) : bps;
}
