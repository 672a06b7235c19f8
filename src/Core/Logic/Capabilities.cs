using System.Globalization;
using PhoneCamPro.Core.Localization;
using PhoneCamPro.Core.Models;

namespace PhoneCamPro.Core.Logic;

/// <summary>Las opciones de stream que el teléfono conectado y este PC pueden usar.</summary>
public static class Capabilities
{
    /// <summary>A partir de aquí un modo es de alta velocidad (cámara lenta).</summary>
    public const int HighSpeedFps = 120;

    /// <summary>Una opción por cámara, o una por zoom en una cámara física multi-zoom.</summary>
    public static IEnumerable<LensOption> LensOptions(DeviceInfo? device)
    {
        if (device is null) yield break;
        foreach (var cam in device.Cameras)
        {
            string name = CameraName(cam);
            if (cam.ZoomRatios.Count > 1)
            {
                foreach (double zoom in cam.ZoomRatios)
                    yield return new LensOption(cam.Id, zoom, $"{name} · {zoom.ToString("0.#", CultureInfo.InvariantCulture)}×");
            }
            else
            {
                yield return new LensOption(cam.Id, cam.ZoomRatios.Count == 1 ? cam.ZoomRatios[0] : 1.0, name);
            }
        }
    }

    private static string CameraName(CameraInfo cam)
    {
        if (!string.IsNullOrWhiteSpace(cam.Name)) return cam.Name;
        string facing = cam.Facing switch
        {
            "back" => L.T("Trasera"),
            "front" => L.T("Frontal"),
            _ => L.T("Externa"),
        };
        return cam.Lens switch
        {
            "ultrawide" => L.F($"{facing} gran angular"),
            "tele" => L.F($"{facing} teleobjetivo"),
            _ => facing,
        };
    }

    /// <summary>La cámara trasera principal, si no la primera trasera, si no la primera.</summary>
    public static CameraInfo? BestBackMainCamera(DeviceInfo device)
    {
        var back = device.Cameras.Where(c => c.Facing == "back").ToList();
        return back.FirstOrDefault(c => c.Lens is "main" or "wide") ?? back.FirstOrDefault()
               ?? device.Cameras.FirstOrDefault();
    }

    /// <summary>El zoom más cercano a 1×: el del sensor principal.</summary>
    public static double MainZoom(CameraInfo cam) =>
        cam.ZoomRatios.Count == 0 ? 1.0 : cam.ZoomRatios.OrderBy(z => Math.Abs(z - 1.0)).First();

    /// <summary>Los tamaños de la cámara, de mayor a menor.</summary>
    public static IEnumerable<ResolutionOption> Resolutions(CameraInfo? cam) =>
        cam is null ? [] : cam.Modes
            .Select(m => new ResolutionOption(m.Width, m.Height))
            .Distinct()
            .OrderByDescending(r => (long)r.Width * r.Height)
            .ThenByDescending(r => r.Width);

    /// <summary>Las tasas a un tamaño, de menor a mayor; las de alta velocidad, marcadas.</summary>
    public static IEnumerable<FpsOption> FrameRates(CameraInfo? cam, int width, int height) =>
        cam is null ? [] : cam.Modes
            .Where(m => m.Width == width && m.Height == height)
            .SelectMany(m => m.Fps)
            .Distinct()
            .Order()
            .Select(f => new FpsOption(f, f >= HighSpeedFps));

    /// <summary>
    /// Los códecs que el teléfono codifica a ese tamaño y el PC decodifica, los de
    /// decodificación por hardware primero, con el bitrate máximo del codificador.
    /// </summary>
    public static IEnumerable<CodecOption> CodecOptions(DeviceInfo? device, IReadOnlyList<DecoderInfo> decoders,
        CameraInfo? cam, int width, int height)
    {
        if (device is null || cam is null) return [];
        var modeCodecs = cam.Modes.Where(m => m.Width == width && m.Height == height)
                                  .SelectMany(m => m.Codecs).ToHashSet();
        var options = new List<(CodecOption Option, bool HwDecode)>();
        foreach (var codec in device.Encoders.Select(e => e.Codec).Distinct())
        {
            // A mode that lists no codecs takes any of the phone's encoders.
            if (modeCodecs.Count > 0 && !modeCodecs.Contains(codec)) continue;
            var encoder = device.Encoders.Where(e => e.Codec == codec && Fits(e.MaxWidth, e.MaxHeight, width, height))
                                         .OrderByDescending(e => e.Hw).FirstOrDefault();
            if (encoder is null) continue;
            var decoder = decoders.Where(d => d.Codec == codec && Fits(d.MaxWidth, d.MaxHeight, width, height))
                                  .OrderByDescending(d => d.Hw).FirstOrDefault();
            if (decoder is null) continue;
            options.Add((new CodecOption(codec, encoder.MaxBitrate), decoder.Hw));
        }
        return options.OrderByDescending(o => o.HwDecode).Select(o => o.Option).ToList();
    }

    /// <summary>Un límite de 0 significa que no se conoce; el tamaño se mira en ambas orientaciones.</summary>
    private static bool Fits(int maxWidth, int maxHeight, int width, int height) =>
        maxWidth <= 0 || maxHeight <= 0 ||
        (Math.Max(width, height) <= Math.Max(maxWidth, maxHeight) && Math.Min(width, height) <= Math.Min(maxWidth, maxHeight));
}
