using PhoneCamPro.Core.Localization;
using PhoneCamPro.Core.Models;

namespace PhoneCamPro.Core.Logic;

/// <summary>Un perfil ajustado al teléfono, con cada cambio explicado.</summary>
public sealed record ClampResult(StreamConfig Config, IReadOnlyList<string> Adjustments);

/// <summary>Ajusta la configuración de un perfil a lo que el teléfono y el PC pueden hacer.</summary>
public static class ProfileClamper
{
    /// <summary>
    /// La cámara y el zoom dados se conservan; sin ellos, la trasera principal. Devuelve null
    /// sin teléfono.
    /// </summary>
    public static ClampResult? Clamp(StreamProfile profile, DeviceInfo? device, IReadOnlyList<DecoderInfo> decoders,
        string? cameraId, double? zoomRatio, string transport, bool audio)
    {
        if (device is null) return null;
        // The given camera comes first, then the profile's own, then the best back main camera. An
        // id that no camera has falls through to the next choice.
        var cam = device.FindCamera(cameraId) ?? device.FindCamera(profile.Config.CameraId)
                  ?? Capabilities.BestBackMainCamera(device);
        if (cam is null) return null;

        var wanted = profile.Config;
        var adjustments = new List<string>();

        var resolutions = Capabilities.Resolutions(cam).ToList();
        // A camera with no resolutions cannot be clamped. NearestLower also needs a non-empty
        // list.
        if (resolutions.Count == 0) return null;
        var res = resolutions.FirstOrDefault(r => r.Width == wanted.Width && r.Height == wanted.Height)
                  ?? NearestLower(resolutions, wanted.Width, wanted.Height);
        if (res.Width != wanted.Width || res.Height != wanted.Height)
            adjustments.Add(L.F($"Resolución {wanted.Width}×{wanted.Height} → {res.Width}×{res.Height}"));

        var rates = Capabilities.FrameRates(cam, res.Width, res.Height).ToList();
        // The exact rate is used if offered, then the highest normal-speed rate below it, then the
        // lowest rate at all. Wanted 60 with 30, 120 (high speed) and 240 (high speed) gives 30;
        // with only 120 and 240 it gives 120.
        var fps = rates.FirstOrDefault(f => f.Fps == wanted.Fps)
                  ?? rates.Where(f => !f.HighSpeed && f.Fps < wanted.Fps).MaxBy(f => f.Fps)
                  ?? rates.MinBy(f => f.Fps);
        if (fps is null) return null;
        if (fps.Fps != wanted.Fps) adjustments.Add(L.F($"{wanted.Fps} FPS → {fps.Fps} FPS"));

        var codecs = Capabilities.CodecOptions(device, decoders, cam, res.Width, res.Height).ToList();
        // The wanted codec is used if offered, then H.264, then whatever comes first.
        var codec = codecs.FirstOrDefault(c => c.Codec == wanted.Codec)
                    ?? codecs.FirstOrDefault(c => c.Codec == "h264") ?? codecs.FirstOrDefault();
        if (codec is null) return null;
        if (codec.Codec != wanted.Codec)
            adjustments.Add(L.F($"Códec {Format.Codec(wanted.Codec)} → {Format.Codec(codec.Codec)}"));

        // A bitrate of zero or less means automatic, planned from the clamped size, rate and
        // codec.
        long bitrate = wanted.Bitrate > 0
            ? wanted.Bitrate
            : BitratePlanner.Automatic(res.Width, res.Height, fps.Fps, codec.Codec, transport, codec.MaxBitrate);
        // A MaxBitrate of zero is treated as no cap.
        if (codec.MaxBitrate > 0 && bitrate > codec.MaxBitrate)
        {
            adjustments.Add(L.F($"Bitrate {Format.Bitrate(bitrate)} → {Format.Bitrate(codec.MaxBitrate)}"));
            bitrate = codec.MaxBitrate;
        }

        // Stabilization the camera lacks, and any unknown value, becomes "off".
        string stabilization = wanted.Stabilization switch
        {
            "ois" when cam.Controls.HasOis => "ois",
            "eis" when cam.Controls.HasEis => "eis",
            _ => "off",
        };
        if (stabilization != wanted.Stabilization)
            adjustments.Add(L.T("Estabilización desactivada: esta cámara no la ofrece"));

        var config = wanted with
        {
            CameraId = cam.Id,
            ZoomRatio = cam.Id == cameraId && zoomRatio is { } z ? z : Capabilities.MainZoom(cam),
            Width = res.Width,
            Height = res.Height,
            Fps = fps.Fps,
            HighSpeed = fps.HighSpeed,
            Codec = codec.Codec,
            Bitrate = bitrate,
            Stabilization = stabilization,
            Audio = audio && device.Audio?.Available == true,
        };
        return new ClampResult(config, adjustments);
    }

    /// <summary>El mayor tamaño que no pasa del pedido; si ninguno cabe, el menor.</summary>
    public static ResolutionOption NearestLower(IEnumerable<ResolutionOption> options, int width, int height)
    {
        var list = options.ToList();
        // A size must fit in both dimensions. Wanted 1920×1080 with 1280×720, 1440×1080 and
        // 3840×2160 gives 1440×1080. Areas are taken as long so large sizes cannot overflow int.
        // The list must not be empty.
        return list.Where(r => r.Width <= width && r.Height <= height)
                   .MaxBy(r => (long)r.Width * r.Height)
               ?? list.MinBy(r => (long)r.Width * r.Height)!;
    }
}
