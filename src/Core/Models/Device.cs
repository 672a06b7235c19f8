namespace PhoneCamPro.Core.Models;

/// <summary>La descripción que el teléfono envía al conectarse.</summary>
public sealed class DeviceInfo
{
    public string Manufacturer { get; set; } = "";
    public string Model { get; set; } = "";
    public string Platform { get; set; } = "";
    public string OsVersion { get; set; } = "";
    public string AppVersion { get; set; } = "";
    /// <summary>
    /// These defaults keep the collections non-null when the phone's JSON leaves them out.
    /// </summary>
    public List<CameraInfo> Cameras { get; set; } = [];
    public List<EncoderInfo> Encoders { get; set; } = [];
    /// <summary>
    /// Null when the phone sends no audio section. ProfileClamper then treats audio as unavailable.
    /// </summary>
    public AudioInfo? Audio { get; set; }

    /// <summary>
    /// A null id gives null without searching. Ids compare ordinally, and the first match wins if
    /// ids repeat.
    /// </summary>
    public CameraInfo? FindCamera(string? id) =>
        id is null ? null : Cameras.FirstOrDefault(c => c.Id == id);
}

public sealed class CameraInfo
{
    public string Id { get; set; } = "";
    /// <summary>"back", "front" o "external".</summary>
    public string Facing { get; set; } = "";
    /// <summary>"main", "ultrawide", "tele"…</summary>
    public string Lens { get; set; } = "";
    public string Name { get; set; } = "";
    public List<CameraMode> Modes { get; set; } = [];
    /// <summary>
    /// Defaults to a new instance, so HasOis and HasEis read false when the phone omits controls.
    /// </summary>
    public CameraControls Controls { get; set; } = new();
    /// <summary>Zooms ópticos de una cámara física multi-zoom; vacío si sólo tiene uno.</summary>
    public List<double> ZoomRatios { get; set; } = [];
}

public sealed class CameraMode
{
    public int Width { get; set; }
    public int Height { get; set; }
    public List<int> Fps { get; set; } = [];
    public List<string> Codecs { get; set; } = [];
}

public sealed class CameraControls
{
    public bool HasOis { get; set; }
    public bool HasEis { get; set; }
}

public sealed class EncoderInfo
{
    public string Codec { get; set; } = "";
    public bool Hw { get; set; }
    public string Name { get; set; } = "";
    public int MaxWidth { get; set; }
    public int MaxHeight { get; set; }
    public long MaxBitrate { get; set; }
}

public sealed class AudioInfo
{
    public bool Available { get; set; }
}

/// <summary>Estado que el teléfono informa mientras está conectado.</summary>
public sealed class DeviceStatus
{
    /// <summary>
    /// Every field is nullable because a status report may leave any of them out.
    /// </summary>
    public int? Battery { get; set; }
    public bool? Charging { get; set; }
    public double? BatteryTempC { get; set; }
    /// <summary>none, light, moderate, severe, critical, emergency o shutdown.</summary>
    public string? ThermalStatus { get; set; }
    public double? ThermalHeadroom { get; set; }
    public double? Fps { get; set; }
    public long? Bitrate { get; set; }
    public long? TargetBitrate { get; set; }
    public int? EncoderQueue { get; set; }
}

/// <summary>Un dispositivo emparejado que el PC recuerda (sin claves).</summary>
public sealed class DeviceRecord
{
    public string DeviceName { get; set; } = "";
    public string Model { get; set; } = "";
    public string Platform { get; set; } = "";
    public string DeviceId { get; set; } = "";
    public DateTime PairedAt { get; set; }
}

/// <summary>
/// Filled from the whole pair_request message, so its fields match that message's top-level keys.
/// </summary>
public sealed class PairRequestEvent
{
    public string DeviceName { get; set; } = "";
    public string Code { get; set; } = "";
}
