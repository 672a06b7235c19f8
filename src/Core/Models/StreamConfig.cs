namespace PhoneCamPro.Core.Models;

/// <summary>Lo que se pide al teléfono para un stream.</summary>
public sealed record StreamConfig
{
    public string CameraId { get; init; } = "";
    public double ZoomRatio { get; init; } = 1.0;
    public int Width { get; init; }
    public int Height { get; init; }
    public int Fps { get; init; }
    public bool HighSpeed { get; init; }
    public string Codec { get; init; } = "h264";
    /// <summary>En bits por segundo.</summary>
    public long Bitrate { get; init; }
    /// <summary>"vbr" o "cbr".</summary>
    public string BitrateMode { get; init; } = "vbr";
    public bool Adaptive { get; init; }
    public int KeyframeIntervalSec { get; init; } = 2;
    public bool Audio { get; init; }
    /// <summary>"off", "ois" o "eis".</summary>
    public string Stabilization { get; init; } = "off";
    public bool Hdr { get; init; }
}

/// <summary>La etapa de salida del motor: tamaño y encuadre de la webcam virtual.</summary>
public sealed record OutputSettings
{
    public int Width { get; init; }
    public int Height { get; init; }
    public int Fps { get; init; }
    public string Orientation { get; init; } = "auto";
    public int Rotation { get; init; }
    public bool Mirror { get; init; }
    public string Fit { get; init; } = "fit";
}

/// <summary>Un perfil de stream: integrado o guardado por el usuario.</summary>
public sealed record StreamProfile(string Name, bool BuiltIn, StreamConfig Config)
{
    public string Summary =>
        $"{Logic.Format.ResolutionShort(Config.Width, Config.Height)} · {Config.Fps} FPS · " +
        $"{Logic.Format.Codec(Config.Codec)} · {Logic.Format.Bitrate(Config.Bitrate)}";
}

/// <summary>
/// Preajustes de bitrate. Smart es el nombre que usa el controlador para el automático.
/// </summary>
public enum BitratePreset
{
    Automatic,
    Smart = Automatic,
    Low,
    Medium,
    High,
    Maximum,
    Custom,
}

/// <summary>Una cámara física con un zoom concreto.</summary>
public sealed record LensOption(string CameraId, double ZoomRatio, string Label);

public sealed record ResolutionOption(int Width, int Height)
{
    public string ShortLabel => Logic.Format.ResolutionShort(Width, Height);
    public string Label => $"{Width} × {Height} · {ShortLabel}";
}

public sealed record FpsOption(int Fps, bool HighSpeed)
{
    public string Label => HighSpeed ? $"{Fps} FPS (alta velocidad)" : $"{Fps} FPS";
}

public sealed record CodecOption(string Codec, long MaxBitrate)
{
    public string Label => Logic.Format.CodecLong(Codec);
}
