// STAND-IN for the native engine (PhoneCamEngine.exe) and the phone it receives, which are not
// rebuilt here. It speaks the program's JSON-lines protocol on stdin/stdout and plays one simulated
// phone described by phone.json beside it (or the file named by PHONECAM_STUB_PHONE): a paired
// phone connects right after "ready"; an unpaired one asks to pair once it is given a pairing token
// and connects when accepted. Streams, stats, recording and USB are simulated from the commands'
// own values; no video is received, decoded or shown.
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Text.Json;
using System.Text.Json.Nodes;

string? Arg(string name) => Array.IndexOf(args, name) is var i and >= 0 && i + 1 < args.Length ? args[i + 1] : null;

string logsDir = Arg("--logs") ?? Path.Combine(AppContext.BaseDirectory, "logs");
string phonePath = Environment.GetEnvironmentVariable("PHONECAM_STUB_PHONE") is { Length: > 0 } env
    ? env : Path.Combine(AppContext.BaseDirectory, "phone.json");
var engine = new StubEngine(JsonNode.Parse(File.ReadAllText(phonePath))!.AsObject(), logsDir, Arg("--usb") == "on");
engine.Run();

sealed class StubEngine(JsonObject phone, string logsDir, bool usbOn)
{
    private readonly object _lock = new();
    private readonly JsonObject _pc = phone["pc"]!.AsObject();
    private readonly StreamWriter _log = OpenLog(logsDir);
    private bool _paired = (bool?)phone["paired"] ?? false;
    private bool _usbOn = usbOn, _pairRequested, _connected, _streaming;
    private string _transport = "";
    private JsonObject _config = new(), _output = new();
    private long _bitrate;
    private FileStream? _recording;
    private DateTime _recordingStart, _lastTick = DateTime.UtcNow;

    private string Serial => (string?)phone["usbSerial"] ?? "SIM";
    private bool HasMic => (bool?)phone["device"]?["audio"]?["available"] ?? false;

    private static StreamWriter OpenLog(string dir)
    {
        Directory.CreateDirectory(dir);
        var stream = new FileStream(Path.Combine(dir, $"engine-{DateTime.Now:yyyyMMdd}.log"), FileMode.Append, FileAccess.Write, FileShare.ReadWrite);
        return new StreamWriter(stream) { AutoFlush = true };
    }

    public void Run()
    {
        lock (_lock)
        {
            Emit(new JsonObject
            {
                ["type"] = "ready",
                ["version"] = (string?)_pc["version"],
                ["pcName"] = Environment.MachineName,
                ["port"] = (int?)_pc["port"],
                ["addresses"] = new JsonArray(LocalAddresses().Select(a => (JsonNode)a).ToArray()),
                ["gpu"] = _pc["gpu"]?.DeepClone(),
                ["decoders"] = _pc["decoders"]?.DeepClone(),
                ["vcam"] = _pc["vcam"]?.DeepClone(),
                ["adbAvailable"] = (bool?)_pc["adbAvailable"],
                ["appleUsbAvailable"] = (bool?)_pc["appleUsbAvailable"],
                ["micInstalled"] = (bool?)_pc["micInstalled"],
                ["pairedDevices"] = _paired ? new JsonArray(Record()) : new JsonArray(),
            });
            Log("info", $"Motor simulado listo (USB {(_usbOn ? "activado" : "desactivado")})");
            if (_usbOn) EmitUsb();
            if (_paired) Connect(_usbOn ? "usb" : "wifi");
        }
        using var timer = new Timer(_ => { lock (_lock) Tick(); }, null, 250, 250);
        while (Console.ReadLine() is { } line)
        {
            if (line.Trim().Length == 0) continue;
            JsonObject msg;
            try { msg = JsonNode.Parse(line)!.AsObject(); }
            catch (Exception e) when (e is JsonException or InvalidOperationException or NullReferenceException)
            {
                lock (_lock) Log("warn", $"Comando ilegible: {line}");
                continue;
            }
            lock (_lock)
            {
                if (!Handle(msg)) break;
            }
        }
        lock (_lock) StopRecording();
    }

    private bool Handle(JsonObject msg)
    {
        switch ((string?)msg["type"])
        {
            case "pairing_token":
                if (!_paired && !_pairRequested && !_connected)
                {
                    _pairRequested = true;
                    Emit(new JsonObject
                    {
                        ["type"] = "pair_request",
                        ["deviceName"] = (string?)phone["deviceName"],
                        ["code"] = Random.Shared.Next(0, 1_000_000).ToString("000000"),
                    });
                }
                break;
            case "pair_answer":
                _pairRequested = false;
                if ((bool?)msg["accept"] != true) { Log("info", "Emparejamiento rechazado"); break; }
                _paired = true;
                Emit(new JsonObject { ["type"] = "paired", ["device"] = Record() });
                Connect(_usbOn ? "usb" : "wifi");
                break;
            case "start_stream":
                if (!_connected) { Log("error", "start_stream sin teléfono conectado"); break; }
                _config = msg["config"]!.DeepClone().AsObject();
                _config["audio"] = ((bool?)_config["audio"] ?? false) && HasMic;
                _bitrate = (long?)_config["bitrate"] ?? 0;
                _streaming = true;
                Emit(new JsonObject { ["type"] = "stream_started", ["config"] = _config.DeepClone() });
                Log("info", $"Stream {_config["width"]}x{_config["height"]}@{_config["fps"]} {_config["codec"]} audio={_config["audio"]}");
                break;
            case "stop_stream":
                if (!_streaming) break;
                StopRecording();
                _streaming = false;
                Emit(new JsonObject { ["type"] = "stream_stopped" });
                break;
            case "set_bitrate":
                _bitrate = (long?)msg["bitrate"] ?? _bitrate;
                break;
            case "set_controls":
                if (msg["controls"]?["zoomRatio"] is { } zoom) _config["zoomRatio"] = zoom.DeepClone();
                break;
            case "set_output":
                _output = msg["output"]?.DeepClone().AsObject() ?? new();
                break;
            case "record_start":
                if (!_streaming) { Log("error", "record_start sin stream"); Emit(new JsonObject { ["type"] = "recording_stopped" }); break; }
                StopRecording();
                _recording = new FileStream((string)msg["path"]!, FileMode.Create, FileAccess.Write, FileShare.Read);
                _recordingStart = DateTime.UtcNow;
                Emit(new JsonObject { ["type"] = "recording", ["ms"] = 0, ["bytes"] = 0 });
                break;
            case "record_stop":
                StopRecording();
                break;
            case "set_stats_overlay":
                Log("info", $"Estadísticas en pantalla: {((bool?)msg["enabled"] == true ? "sí" : "no")}");
                break;
            case "set_usb":
                _usbOn = (bool?)msg["enabled"] ?? false;
                EmitUsb();
                break;
            case "disconnect":
                if (!_connected) break;
                StopRecording();
                _streaming = _connected = false;
                Emit(new JsonObject { ["type"] = "disconnected" });
                // With the cable in and the USB monitor on, the phone comes back over USB.
                if (_usbOn) Connect("usb");
                break;
            case "quit":
                return false;
            case var other:
                Log("info", $"Comando {other}");
                break;
        }
        return true;
    }

    private void Connect(string transport)
    {
        _connected = true;
        _transport = transport;
        Emit(new JsonObject
        {
            ["type"] = "connected",
            ["device"] = phone["device"]?.DeepClone(),
            ["transport"] = transport,
            ["address"] = transport == "usb" ? $"usb:{Serial}" : (string?)phone["wifiAddress"],
        });
        Log("info", $"Teléfono conectado por {transport}");
    }

    private void EmitUsb()
    {
        var devices = new JsonArray();
        if (_usbOn)
            devices.Add(new JsonObject { ["model"] = (string?)phone["device"]?["model"], ["serial"] = Serial, ["state"] = "device", ["tunnel"] = _connected && _transport == "usb" });
        Emit(new JsonObject { ["type"] = "usb", ["devices"] = devices, ["ios"] = new JsonArray() });
    }

    private JsonObject Record() => new()
    {
        ["deviceName"] = (string?)phone["deviceName"],
        ["model"] = (string?)phone["device"]?["model"],
        ["platform"] = (string?)phone["device"]?["platform"],
        ["deviceId"] = Serial,
        ["pairedAt"] = DateTime.UtcNow,
    };

    private void Tick()
    {
        var now = DateTime.UtcNow;
        double seconds = (now - _lastTick).TotalSeconds;
        _lastTick = now;
        if (!_connected) return;
        // The phone reports its status while connected; the encoder's figures are zero while no
        // stream runs.
        int fps = _streaming ? (int?)_config["fps"] ?? 0 : 0;
        long bitrate = _streaming ? _bitrate : 0;
        var status = phone["status"]?.DeepClone().AsObject() ?? new();
        status["fps"] = fps;
        status["bitrate"] = bitrate;
        status["targetBitrate"] = bitrate;
        status["encoderQueue"] = 0;
        Emit(new JsonObject { ["type"] = "phone_status", ["status"] = status });
        if (!_streaming) return;
        string codec = (string?)_config["codec"] ?? "";
        bool hwDecode = _pc["decoders"]!.AsArray().Any(d => (string?)d!["codec"] == codec && (bool?)d["hw"] == true);
        Emit(new JsonObject
        {
            ["type"] = "stats",
            ["stats"] = new JsonObject
            {
                ["fps"] = fps, ["decodeFps"] = fps, ["bitrateKbps"] = _bitrate / 1000.0,
                ["latencyMs"] = _transport == "usb" ? 35 : 80, ["rttMs"] = _transport == "usb" ? 2 : 12,
                ["width"] = (int?)_config["width"], ["height"] = (int?)_config["height"], ["codec"] = codec,
                ["decoder"] = hwDecode ? "d3d11va" : "software", ["droppedPhone"] = 0, ["droppedPc"] = 0,
                ["outputWidth"] = (int?)_output["width"] ?? (int?)_config["width"],
                ["outputHeight"] = (int?)_output["height"] ?? (int?)_config["height"],
                ["vcamClients"] = 0, ["vcamInUse"] = false, ["transport"] = _transport,
            },
        });
        if (_recording is not null)
        {
            // The file grows by what the running bitrate would have written since the last tick.
            _recording.Write(new byte[(int)(_bitrate / 8 * seconds)]);
            _recording.Flush();
            Emit(new JsonObject
            {
                ["type"] = "recording",
                ["ms"] = (long)(now - _recordingStart).TotalMilliseconds,
                ["bytes"] = _recording.Length,
            });
        }
    }

    private void StopRecording()
    {
        if (_recording is null) return;
        string path = _recording.Name;
        long bytes = _recording.Length;
        _recording.Dispose();
        _recording = null;
        Emit(new JsonObject { ["type"] = "recording_stopped", ["path"] = path, ["bytes"] = bytes });
        Log("info", $"Grabación terminada: {path} ({bytes} bytes)");
    }

    private static IEnumerable<string> LocalAddresses() =>
        NetworkInterface.GetAllNetworkInterfaces()
            .Where(n => n.OperationalStatus == OperationalStatus.Up && n.NetworkInterfaceType != NetworkInterfaceType.Loopback)
            .SelectMany(n => n.GetIPProperties().UnicastAddresses)
            .Where(a => a.Address.AddressFamily == AddressFamily.InterNetwork)
            .Select(a => a.Address.ToString());

    private void Log(string level, string message)
    {
        _log.WriteLine($"{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff} [{level.ToUpperInvariant(),-5}] {message}");
        Emit(new JsonObject { ["type"] = "log", ["level"] = level, ["message"] = message });
    }

    private static void Emit(JsonObject message)
    {
        Console.Out.WriteLine(message.ToJsonString());
        Console.Out.Flush();
    }
}
