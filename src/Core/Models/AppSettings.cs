namespace PhoneCamPro.Core.Models;

/// <summary>Ajustes del programa, guardados en settings.json.</summary>
public sealed class AppSettings
{
    public bool WizardCompleted { get; set; }
    public bool ShowStats { get; set; }
    /// <summary>Vigila los teléfonos conectados por cable.</summary>
    public bool UsbMonitor { get; set; } = true;

    // Última elección de stream.
    public bool UseAutoMode { get; set; }
    public string? LastProfile { get; set; }
    public string? CameraId { get; set; }
    public double? ZoomRatio { get; set; }
    public int? Width { get; set; }
    public int? Height { get; set; }
    public int? Fps { get; set; }
    public string? Codec { get; set; }
    public BitratePreset BitratePreset { get; set; } = BitratePreset.Smart;
    public double CustomBitrateMbps { get; set; } = 20;
    public string BitrateMode { get; set; } = "vbr";
    /// <summary>Sin valor, se activa en Wi-Fi.</summary>
    public bool? Adaptive { get; set; }
    public int KeyframeIntervalSec { get; set; } = 2;
    public string Stabilization { get; set; } = "off";

    // Salida (webcam virtual).
    public string OutputResolution { get; set; } = "stream";
    public string OutputOrientation { get; set; } = "auto";
    public string OutputFit { get; set; } = "fit";
    public int OutputRotation { get; set; }
    public bool OutputMirror { get; set; }

    // Audio y grabación.
    /// <summary>"phone" toma el micrófono del teléfono; "off" no envía audio.</summary>
    public string AudioMode { get; set; } = "off";
    public string AudioOutputDeviceId { get; set; } = "";
    /// <summary>Vacío: Vídeos\PhoneCam Pro.</summary>
    public string RecordingFolder { get; set; } = "";
    /// <summary>"mp4" o "mkv".</summary>
    public string RecordingContainer { get; set; } = "mp4";
}
