using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using PhoneCamPro.Core.Localization;
using PhoneCamPro.Core.Logic;
using PhoneCamPro.Core.Models;

namespace PhoneCamPro.Services;

/// <summary>
/// What the engine has told about the PC, the phone and the stream. The engine client fills it;
/// the view models read it and listen to PropertyChanged by property name.
/// </summary>
public sealed partial class SessionState : ObservableObject
{
    // --- The PC -------------------------------------------------------------
    [ObservableProperty] private bool _engineReady;
    [ObservableProperty] private string _pcName = "";
    [ObservableProperty] private int _port;
    [ObservableProperty] private GpuInfo _gpu = new();
    [ObservableProperty] private VcamState _vcam = new();
    [ObservableProperty] private bool _adbAvailable;
    [ObservableProperty] private bool _appleUsbAvailable;
    /// <summary>Set once the engine has sent a USB device list, even an empty one.</summary>
    [ObservableProperty] private bool _usbEventReceived;
    /// <summary>Null until the engine says whether the virtual microphone driver is installed.</summary>
    [ObservableProperty] private bool? _micInstalled;
    [ObservableProperty] private bool _micCapturing;
    [ObservableProperty] private int _micBufferedMs;

    public ObservableCollection<string> Addresses { get; } = [];
    public ObservableCollection<DecoderInfo> Decoders { get; } = [];
    public ObservableCollection<UsbDevice> UsbDevices { get; } = [];
    public ObservableCollection<IosUsbDevice> IosUsbDevices { get; } = [];
    public ObservableCollection<DeviceRecord> PairedDevices { get; } = [];

    public IReadOnlyList<DecoderInfo> DecoderList => Decoders;

    // --- The phone ----------------------------------------------------------
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(DeviceModel), nameof(DeviceName), nameof(ConnectedTitle))]
    private DeviceInfo? _device;

    [ObservableProperty] private bool _isConnected;
    [ObservableProperty] private bool _reconnecting;

    /// <summary>"usb" or "wifi"; empty with no phone.</summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsUsb), nameof(ConnectedTitle))]
    private string _transport = "";

    [ObservableProperty] private string _address = "";
    [ObservableProperty] private DeviceStatus? _phoneStatus;

    public bool IsUsb => Transport == "usb";
    public string DeviceModel => Device?.Model ?? "";
    public string DeviceName => Device is { } d ? $"{d.Manufacturer} {d.Model}".Trim() : "";
    public string ConnectedTitle => L.F($"{DeviceName} · {Format.Transport(Transport)}");

    // --- The stream ---------------------------------------------------------
    [ObservableProperty] private bool _isStarting;
    [ObservableProperty] private bool _isStreaming;
    /// <summary>The config the phone confirmed for the running stream.</summary>
    [ObservableProperty] private StreamConfig? _effectiveConfig;
    [ObservableProperty] private StreamStats? _stats;

    [ObservableProperty] private bool _isRecording;
    [ObservableProperty] private long _recordingMs;
    [ObservableProperty] private long _recordingBytes;

    /// <summary>Replaces a bound collection's items in place.</summary>
    public static void Replace<T>(ObservableCollection<T> collection, IEnumerable<T> items)
    {
        var list = items.ToList();
        collection.Clear();
        foreach (var item in list) collection.Add(item);
    }
}
