using PhoneCamPro.Core.Models;

namespace PhoneCamPro.ViewModels;

/// <summary>Combines local Windows metadata with an optional companion status.</summary>
public sealed record DeviceListItem(DeviceRecord Device, DeviceStatus? Status);

/// <summary>Decoder summary line for the capabilities table.</summary>
public sealed record DecoderRow(string Codec, bool Hw, string Limits, bool TenBit)
{
    /// <summary>
    /// Table text for Hw: true gives "Hardware", false gives "Software", never anything else.
    /// </summary>
    public string HwLabel => Hw ? "Hardware" : "Software";
}
