/*
 * Builds a fixed phone and a fixed decoder list in memory, for tests of the rules that read them.
 */
using PhoneCamPro.Core.Models;

namespace PhoneCamPro.Tests;

/// <summary>A phone description for the rules that read one.</summary>
internal static class TestPhone
{
    /// <summary>
    /// The mic flag sets whether audio is reported as available. The encoders cap AV1 at 1920x1080
    /// and 30 Mbps, while H.264 and H.265 reach 3840x2160. Against Decoders, a 3840x2160 H.265
    /// stream exceeds the 1920x1080 software limit, while H.264 fits under 4096x2304.
    /// </summary>
    public static DeviceInfo Create(bool mic = true) => new()
    {
        Manufacturer = "Test",
        Model = "Phone",
        Platform = "android",
        Cameras =
        [
            new CameraInfo
            {
                // The back camera has three modes: only 1080p offers 240 fps and AV1, and 4K stays
                // at 30 fps.
                Id = "0", Facing = "back", Lens = "main", ZoomRatios = [0.6, 1.0, 2.0],
                Controls = new CameraControls { HasOis = true },
                Modes =
                [
                    new CameraMode { Width = 3840, Height = 2160, Fps = [30], Codecs = ["h264", "h265"] },
                    new CameraMode { Width = 1920, Height = 1080, Fps = [30, 60, 240], Codecs = ["h264", "h265", "av1"] },
                    new CameraMode { Width = 1280, Height = 720, Fps = [30, 60], Codecs = ["h264"] },
                ],
            },
            new CameraInfo
            {
                Id = "1", Facing = "front", Lens = "main",
                Modes = [new CameraMode { Width = 1280, Height = 720, Fps = [30], Codecs = ["h264"] }],
            },
        ],
        Encoders =
        [
            new EncoderInfo { Codec = "h264", Hw = true, MaxWidth = 3840, MaxHeight = 2160, MaxBitrate = 50_000_000 },
            new EncoderInfo { Codec = "h265", Hw = true, MaxWidth = 3840, MaxHeight = 2160, MaxBitrate = 40_000_000 },
            new EncoderInfo { Codec = "av1", Hw = true, MaxWidth = 1920, MaxHeight = 1080, MaxBitrate = 30_000_000 },
        ],
        Audio = new AudioInfo { Available = mic },
    };

    /// <summary>H.264 in hardware, H.265 only in software up to 1080p, no AV1.</summary>
    public static List<DecoderInfo> Decoders() =>
    [
        new DecoderInfo { Codec = "h265", Hw = false, MaxWidth = 1920, MaxHeight = 1080 },
        new DecoderInfo { Codec = "h264", Hw = true, MaxWidth = 4096, MaxHeight = 2304 },
    ];
}
