namespace PhoneCamPro.Core.Models;

public sealed class DecoderInfo
{
    public string Codec { get; set; } = "";
    public bool Hw { get; set; }
    public int MaxWidth { get; set; }
    public int MaxHeight { get; set; }
    public bool TenBit { get; set; }
}

/// <summary>Estadísticas del stream medidas por el motor.</summary>
public sealed class StreamStats
{
    public double Fps { get; set; }
    public double DecodeFps { get; set; }
    public double BitrateKbps { get; set; }
    public double LatencyMs { get; set; }
    public double RttMs { get; set; }
    public int Width { get; set; }
    public int Height { get; set; }
    public string Codec { get; set; } = "";
    /// <summary>"d3d11va" o "software".</summary>
    public string Decoder { get; set; } = "";
    public long DroppedPhone { get; set; }
    public long DroppedPc { get; set; }
    public int OutputWidth { get; set; }
    public int OutputHeight { get; set; }
    /// <summary>Aplicaciones que usan la cámara virtual; negativo si el motor no lo sabe.</summary>
    public int VcamClients { get; set; }
    public bool VcamInUse { get; set; }
    public string Transport { get; set; } = "";
}

public sealed class VcamState
{
    /// <summary>"mediafoundation", "directshow" o vacío.</summary>
    public string Backend { get; set; } = "";
    public bool Ok { get; set; }
    public string Name { get; set; } = "";
    public string Message { get; set; } = "";
}

public sealed class GpuInfo
{
    public string Name { get; set; } = "";
    public string Vendor { get; set; } = "";
}

/// <summary>Un teléfono Android visto por ADB.</summary>
public sealed class UsbDevice
{
    public string Model { get; set; } = "";
    public string Serial { get; set; } = "";
    /// <summary>"device", "unauthorized", "offline"…</summary>
    public string State { get; set; } = "";
    public bool Tunnel { get; set; }
}

/// <summary>Un iPhone visto por el servicio de dispositivos Apple.</summary>
public sealed class IosUsbDevice
{
    public string Serial { get; set; } = "";
    public int ProductId { get; set; }
}
