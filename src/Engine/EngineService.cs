/*
 * Runs the native engine as a child process and talks to it in JSON, one object per line. Commands
 * are serialized into its stdin under a lock. Each stdout line is posted to the captured
 * SynchronizationContext and parsed by OnLine, which dispatches on the "type" field to update the
 * shared SessionState, this service's status properties and its events. Start must come first:
 * until the process is running, every command returns false. The end of stdout counts as the
 * process exiting, which clears the phone state and, unless Stop asked for it, marks the engine
 * Failed.
 */
using System.Diagnostics;
using System.Text.Json;
using System.Text.Json.Nodes;
using CommunityToolkit.Mvvm.ComponentModel;
using PhoneCamPro.Core.Json;
using PhoneCamPro.Core.Localization;
using PhoneCamPro.Core.Models;
using PhoneCamPro.Services;

namespace PhoneCamPro.Engine;

/// <summary>
/// Ready follows the engine's ready event and Connected a phone attaching. Failed covers a missing
/// executable, a start error and an exit that Stop did not ask for.
/// </summary>
public enum EngineStatus
{
    Stopped,
    Starting,
    Ready,
    Connected,
    Failed,
}

/// <summary>A log line the engine wrote.</summary>
public sealed record EngineLogLine(string Level, string Message);

/// <summary>
/// Client of the native engine process. Speaks JSON lines over its stdin (commands) and stdout
/// (events); events fill <see cref="SessionState"/> through the SynchronizationContext that was
/// current when the service was created, so bindings see them on the UI thread.
/// </summary>
public sealed partial class EngineService : ObservableObject
{
    private readonly string _enginePath;
    private readonly SessionState _session;
    /// <summary>
    /// Captured at construction, so the service must be created on the UI thread for events to run
    /// there; with no context, events run on the output reader's thread.
    /// </summary>
    private readonly SynchronizationContext? _context = SynchronizationContext.Current;
    private readonly object _writeLock = new();
    private Process? _process;
    /// <summary>
    /// Set by Stop so that the exit which follows is not reported as a failure; Start clears it.
    /// </summary>
    private bool _stopping;

    public EngineService(string enginePath, string logsDir, SessionState session)
    {
        _enginePath = enginePath;
        LogsDir = logsDir;
        _session = session;
    }

    /// <summary>Where the engine writes its own log, beside the program's ui logs.</summary>
    public string LogsDir { get; }

    /// <summary>
    /// The toolkit generates Status, StatusTitle, StatusDetails and EngineVersion from these
    /// fields; SetStatus always sets the first three together.
    /// </summary>
    [ObservableProperty] private EngineStatus _status = EngineStatus.Stopped;
    [ObservableProperty] private string _statusTitle = L.T("Motor detenido");
    [ObservableProperty] private string _statusDetails = "";
    [ObservableProperty] private string _engineVersion = "";

    public event EventHandler? Connected;
    public event EventHandler? Disconnected;
    public event EventHandler<PairRequestEvent>? PairRequested;
    /// <summary>The phone withdrew its request; null withdraws all.</summary>
    public event EventHandler<string?>? PairCancelled;
    public event EventHandler<DeviceRecord>? Paired;
    public event EventHandler? StreamStopped;
    public event EventHandler<EngineLogLine>? Log;

    // --- Process ------------------------------------------------------------

    public bool Start(bool usbMonitor)
    {
        // A running process is kept as it is, so a different usbMonitor value has no effect until
        // the engine is stopped.
        if (_process is { HasExited: false }) return true;
        if (!File.Exists(_enginePath))
        {
            SetStatus(EngineStatus.Failed, L.T("No se encontró el motor"), _enginePath);
            return false;
        }
        // The engine gets this folder as its --logs argument, so it is created before launch.
        Directory.CreateDirectory(LogsDir);
        var psi = new ProcessStartInfo(_enginePath)
        {
            UseShellExecute = false,
            CreateNoWindow = true,
            RedirectStandardInput = true,
            RedirectStandardOutput = true,
            WorkingDirectory = Path.GetDirectoryName(_enginePath) ?? "",
        };
        // ArgumentList passes each item as one argument, so a logs folder containing spaces needs
        // no quoting.
        psi.ArgumentList.Add("--logs");
        psi.ArgumentList.Add(LogsDir);
        psi.ArgumentList.Add("--usb");
        psi.ArgumentList.Add(usbMonitor ? "on" : "off");
        try
        {
            _stopping = false;
            var process = new Process { StartInfo = psi };
            // This handler runs on a reader thread; the work is posted so that SessionState
            // changes happen on the captured context. Empty lines are dropped.
            process.OutputDataReceived += (_, e) =>
            {
                // A null line is the end of the engine's output: it has exited.
                if (e.Data is null) Post(() => OnExited(process));
                else if (e.Data.Length > 0) Post(() => OnLine(e.Data));
            };
            process.Start();
            // Stored only after Start succeeded, so Send never writes to a process that failed to
            // launch.
            _process = process;
            process.BeginOutputReadLine();
        }
        catch (Exception e) when (e is System.ComponentModel.Win32Exception or IOException)
        {
            SetStatus(EngineStatus.Failed, L.T("No se pudo iniciar el motor"), e.Message);
            return false;
        }
        // The status stays Starting until the engine's ready event moves it to Ready.
        SetStatus(EngineStatus.Starting, L.T("Iniciando el motor…"), "");
        return true;
    }

    public void Stop()
    {
        var process = _process;
        if (process is null) return;
        // Set before quit is sent, so the exit it causes is not shown as a failure.
        _stopping = true;
        Send(new { type = "quit" });
        try
        {
            // The engine gets three seconds to quit on its own; after that it and any child
            // processes are killed. An InvalidOperationException here is ignored.
            if (!process.WaitForExit(3000)) process.Kill(entireProcessTree: true);
        }
        catch (InvalidOperationException) { }
        // Cleared before the posted exit event runs, so OnExited's process check lets that event
        // through to clear the session.
        _process = null;
        process.Dispose();
        SetStatus(EngineStatus.Stopped, L.T("Motor detenido"), "");
    }

    // --- Commands: false when the engine is not running --------------------------------

    public bool StartStream(StreamConfig config) => Send(new { type = "start_stream", config });
    public bool StopStream() => Send(new { type = "stop_stream" });
    public bool SetBitrate(long bitrate) => Send(new { type = "set_bitrate", bitrate });
    public bool SetControls(Dictionary<string, object?> controls) => Send(new { type = "set_controls", controls });
    public bool SetOutput(OutputSettings output) => Send(new { type = "set_output", output });
    public bool SetStatsOverlay(bool enabled) => Send(new { type = "set_stats_overlay", enabled });
    public bool RecordStart(string path, string container) => Send(new { type = "record_start", path, container });
    public bool RecordStop() => Send(new { type = "record_stop" });
    public bool SetUsb(bool enabled) => Send(new { type = "set_usb", enabled });
    public bool Disconnect() => Send(new { type = "disconnect" });
    public bool SetPairingToken(string token) => Send(new { type = "pairing_token", token });
    public bool AnswerPair(string deviceName, bool accept) => Send(new { type = "pair_answer", deviceName, accept });

    private bool Send(object message)
    {
        // The lock stops lines written from different threads from interleaving, and keeps the
        // running check and the write together.
        lock (_writeLock)
        {
            if (_process is not { HasExited: false } p) return false;
            try
            {
                p.StandardInput.WriteLine(JsonSerializer.Serialize(message, JsonDefaults.Options));
                p.StandardInput.Flush();
                return true;
            }
            catch (IOException)
            {
                return false;
            }
        }
    }

    // --- Events ---------------------------------------------------------------

    private void Post(Action action)
    {
        if (_context is null) action();
        else _context.Post(_ => action(), null);
    }

    /// <summary>
    /// A missing field gives default, which is null for reference types; the callers replace it
    /// with an empty value.
    /// </summary>
    private static T? Get<T>(JsonNode? node) => node is null ? default : node.Deserialize<T>(JsonDefaults.Options);

    private void OnLine(string line)
    {
        JsonNode? msg;
        // Output that is not JSON, such as plain text the engine prints, is forwarded as an info
        // log line.
        try { msg = JsonNode.Parse(line); }
        catch (JsonException)
        {
            Log?.Invoke(this, new EngineLogLine("info", line));
            return;
        }
        // The literal line null parses to a null node and is ignored.
        if (msg is null) return;
        var s = _session;
        // A missing or unknown type matches no case, and the line is dropped.
        switch ((string?)msg["type"])
        {
            case "ready":
                // Every field falls back to an empty or zero value, so a partial ready event still
                // leaves the session usable.
                EngineVersion = (string?)msg["version"] ?? "";
                s.PcName = (string?)msg["pcName"] ?? "";
                s.Port = (int?)msg["port"] ?? 0;
                // Replace refills the existing collections instead of swapping them, so bindings
                // to them stay attached.
                SessionState.Replace(s.Addresses, Get<List<string>>(msg["addresses"]) ?? []);
                s.Gpu = Get<GpuInfo>(msg["gpu"]) ?? new();
                SessionState.Replace(s.Decoders, Get<List<DecoderInfo>>(msg["decoders"]) ?? []);
                s.Vcam = Get<VcamState>(msg["vcam"]) ?? new();
                s.AdbAvailable = (bool?)msg["adbAvailable"] ?? false;
                s.AppleUsbAvailable = (bool?)msg["appleUsbAvailable"] ?? false;
                // Kept nullable: when the field is missing, the driver state stays unknown instead
                // of becoming not installed.
                s.MicInstalled = (bool?)msg["micInstalled"];
                SessionState.Replace(s.PairedDevices, Get<List<DeviceRecord>>(msg["pairedDevices"]) ?? []);
                s.EngineReady = true;
                // For example, version 1.4.2 and port 5000 give the details v1.4.2 · puerto 5000.
                SetStatus(EngineStatus.Ready, L.T("Motor listo"), L.F($"v{EngineVersion} · puerto {s.Port}"));
                break;
            case "usb":
                SessionState.Replace(s.UsbDevices, Get<List<UsbDevice>>(msg["devices"]) ?? []);
                SessionState.Replace(s.IosUsbDevices, Get<List<IosUsbDevice>>(msg["ios"]) ?? []);
                // Marks that a USB list arrived, even when both lists are empty.
                s.UsbEventReceived = true;
                break;
            case "pair_request":
                // The request is deserialized from the whole message; if that yields null, no
                // event is raised.
                if (Get<PairRequestEvent>(msg) is { } request) PairRequested?.Invoke(this, request);
                break;
            case "pair_cancelled":
                // A missing deviceName gives null, which means every pending request is withdrawn.
                PairCancelled?.Invoke(this, (string?)msg["deviceName"]);
                break;
            case "paired":
                if (Get<DeviceRecord>(msg["device"]) is { } record)
                {
                    /// <summary>
                    /// The device is appended to the bound list first, and then Paired announces
                    /// it.
                    /// </summary>
                    s.PairedDevices.Add(record);
                    Paired?.Invoke(this, record);
                }
                break;
            case "connected":
                s.Device = Get<DeviceInfo>(msg["device"]);
                s.Transport = (string?)msg["transport"] ?? "";
                s.Address = (string?)msg["address"] ?? "";
                // A connection ends any reconnecting state. IsConnected is set after the device,
                // transport and address, and ConnectedTitle is built from the values just stored.
                s.Reconnecting = false;
                s.IsConnected = true;
                SetStatus(EngineStatus.Connected, L.T("Teléfono conectado"), s.ConnectedTitle);
                Connected?.Invoke(this, EventArgs.Empty);
                break;
            case "reconnecting":
                s.Reconnecting = true;
                break;
            case "disconnected":
                // The phone's state is cleared first; the reconnecting field then tells whether
                // the engine will try again.
                DropPhone();
                s.Reconnecting = (bool?)msg["reconnecting"] ?? false;
                SetStatus(EngineStatus.Ready, L.T("Motor listo"), L.T("Esperando al teléfono"));
                Disconnected?.Invoke(this, EventArgs.Empty);
                break;
            case "stream_started":
                s.IsStreaming = true;
                s.IsStarting = false;
                s.EffectiveConfig = Get<StreamConfig>(msg["config"]);
                break;
            case "stream_stopped":
                EndStream();
                StreamStopped?.Invoke(this, EventArgs.Empty);
                break;
            case "stats":
                s.Stats = Get<StreamStats>(msg["stats"]);
                break;
            case "phone_status":
                s.PhoneStatus = Get<DeviceStatus>(msg["status"]);
                break;
            case "recording":
                // Each recording event carries running totals and also turns IsRecording on, so a
                // missed start still shows the recording.
                s.RecordingMs = (long?)msg["ms"] ?? 0;
                s.RecordingBytes = (long?)msg["bytes"] ?? 0;
                s.IsRecording = true;
                break;
            case "recording_stopped":
                s.IsRecording = false;
                break;
            case "mic":
                // A missing installed field sets the driver state back to unknown.
                s.MicInstalled = (bool?)msg["installed"];
                s.MicCapturing = (bool?)msg["capturing"] ?? false;
                s.MicBufferedMs = (int?)msg["bufferedMs"] ?? 0;
                break;
            case "vcam":
                s.Vcam = Get<VcamState>(msg["vcam"]) ?? new();
                break;
            case "log":
                Log?.Invoke(this, new EngineLogLine((string?)msg["level"] ?? "info", (string?)msg["message"] ?? ""));
                break;
        }
    }

    /// <summary>
    /// Clears everything about the stream. It runs when the stream stops and, through DropPhone,
    /// when the phone goes.
    /// </summary>
    private void EndStream()
    {
        _session.IsStarting = false;
        _session.IsStreaming = false;
        _session.EffectiveConfig = null;
        _session.Stats = null;
    }

    /// <summary>The phone is gone, and with it the stream, the recording and its status.</summary>
    private void DropPhone()
    {
        EndStream();
        _session.IsRecording = false;
        _session.PhoneStatus = null;
        _session.IsConnected = false;
        _session.Device = null;
        _session.Transport = "";
        _session.Address = "";
    }

    private void OnExited(Process process)
    {
        // The exit of a process other than the current one, such as one replaced by a later Start,
        // is ignored. After Stop has cleared the field, the exit still runs.
        if (_process is not null && _process != process) return;
        // Only a connected session is cleared, so an exit with no phone leaves the phone fields
        // alone.
        if (_session.IsConnected) DropPhone();
        _session.EngineReady = false;
        if (!_stopping)
        {
            // ExitCode is read only when the process has exited. Otherwise the code is null and
            // the details carry no number, for example Código de salida instead of Código de
            // salida 1.
            int? code = process.HasExited ? process.ExitCode : null;
            SetStatus(EngineStatus.Failed, L.T("El motor se cerró"), L.F($"Código de salida {code}"));
        }
    }

    private void SetStatus(EngineStatus status, string title, string details)
    {
        Status = status;
        StatusTitle = title;
        StatusDetails = details;
    }
}
