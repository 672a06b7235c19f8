using System.Security.Cryptography;
using CommunityToolkit.Mvvm.ComponentModel;
using QRCoder;
using PhoneCamPro.Engine;

namespace PhoneCamPro.Services;

/// <summary>
/// The pairing QR: a URI with the PC's name, addresses, port and a one-time pairing token, drawn
/// as a PNG. The token is handed to the engine, which accepts a phone that presents it.
/// </summary>
public sealed partial class QrService : ObservableObject
{
    /// <summary>After this a token is stale and a new one is made.</summary>
    public static readonly TimeSpan Lifetime = TimeSpan.FromMinutes(5);

    private readonly SessionState _session;
    private readonly EngineService _engine;
    private DateTime _createdUtc;

    public QrService(SessionState session, EngineService engine)
    {
        _session = session;
        _engine = engine;
    }

    [ObservableProperty] private string _token = "";
    [ObservableProperty] private string _uri = "";
    /// <summary>The QR as PNG bytes; an Image binds to it directly.</summary>
    [ObservableProperty] private byte[]? _png;

    /// <summary>Makes a new QR when there is none or it is stale.</summary>
    public void EnsureFresh()
    {
        if (Png is not null && DateTime.UtcNow - _createdUtc < Lifetime) return;
        _createdUtc = DateTime.UtcNow;
        Token = Convert.ToHexString(RandomNumberGenerator.GetBytes(16)).ToLowerInvariant();
        Uri = $"phonecampro://pair?pc={System.Uri.EscapeDataString(_session.PcName)}" +
              $"&addr={string.Join(',', _session.Addresses)}&port={_session.Port}&token={Token}";
        using var data = new QRCodeGenerator().CreateQrCode(Uri, QRCodeGenerator.ECCLevel.M);
        Png = new PngByteQRCode(data).GetGraphic(8);
        _engine.SetPairingToken(Token);
    }
}
