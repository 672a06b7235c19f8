using PhoneCamPro.Core.Localization;
using PhoneCamPro.Core.Logic;
using PhoneCamPro.Core.Models;

namespace PhoneCamPro.Services;

/// <summary>The automatic mode's choice for the connected phone, with a one-line summary.</summary>
public sealed record AutoModePlan(StreamConfig Config, string Summary);

/// <summary>
/// Picks the best stream for the phone, the PC's decoders and the transport: the back main
/// camera at 1080p (or the nearest lower size), 60 FPS over USB and 30 over Wi-Fi, the first
/// codec both sides handle (hardware decoding first), and the automatic bitrate.
/// </summary>
public sealed class AutoModeService
{
    public AutoModePlan? Plan(DeviceInfo? device, IReadOnlyList<DecoderInfo> decoders, string transport, bool audio)
    {
        if (device is null) return null;
        var cam = Capabilities.BestBackMainCamera(device);
        var sizes = Capabilities.Resolutions(cam).ToList();
        if (cam is null || sizes.Count == 0) return null;
        var res = ProfileClamper.NearestLower(sizes, 1920, 1080);

        int wantedFps = transport == "usb" ? 60 : 30;
        var rates = Capabilities.FrameRates(cam, res.Width, res.Height).Where(f => !f.HighSpeed).ToList();
        var fps = rates.Where(f => f.Fps <= wantedFps).MaxBy(f => f.Fps) ?? rates.MinBy(f => f.Fps);
        var codec = Capabilities.CodecOptions(device, decoders, cam, res.Width, res.Height).FirstOrDefault();
        if (fps is null || codec is null) return null;

        var config = new StreamConfig
        {
            CameraId = cam.Id,
            ZoomRatio = Capabilities.MainZoom(cam),
            Width = res.Width,
            Height = res.Height,
            Fps = fps.Fps,
            Codec = codec.Codec,
            Bitrate = BitratePlanner.Automatic(res.Width, res.Height, fps.Fps, codec.Codec, transport, codec.MaxBitrate),
            Adaptive = transport != "usb",
            Audio = audio && device.Audio?.Available == true,
        };
        string summary = L.F($"{res.ShortLabel} · {fps.Fps} FPS · {Format.Codec(codec.Codec)} · {Format.Bitrate(config.Bitrate)}");
        return new AutoModePlan(config, summary);
    }
}
