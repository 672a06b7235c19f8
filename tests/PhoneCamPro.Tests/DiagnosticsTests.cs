/*
 * Tests cover the diagnostics log, the diagnostics zip export, the diagnostics page rows and an
 * engine whose executable does not exist. The log and engine tests build DiagnosticsService or
 * EngineService directly on temporary folders. The others drive a TestApp whose dialog object
 * supplies the save path, and they check the notice filed under the key diag.
 */
using System.IO.Compression;
using PhoneCamPro.Engine;
using PhoneCamPro.Services;

namespace PhoneCamPro.Tests;

public class DiagnosticsTests
{
    [Fact]
    public void LogKeepsEntriesWritesTodaysUiFileAndPrunesOldOnes()
    {
        string dir = Directory.CreateTempSubdirectory("phonecam-").FullName;
        string logs = Directory.CreateDirectory(Path.Combine(dir, "logs")).FullName;
        // Both old files are backdated by 15 days. Afterwards only the ui- file is gone, so
        // pruning removes old UI logs and leaves engine logs in place.
        string old = Path.Combine(logs, "ui-20200101.log"), engineLog = Path.Combine(logs, "engine-20200101.log");
        File.WriteAllText(old, "old");
        File.WriteAllText(engineLog, "old");
        File.SetLastWriteTime(old, DateTime.Now.AddDays(-15));
        File.SetLastWriteTime(engineLog, DateTime.Now.AddDays(-15));

        using (var log = new DiagnosticsService(dir))
        {
            log.Warn("visible");
            // An entry whose source is motor stays out of the UI file, as the DoesNotContain check
            // at the end confirms.
            log.Add("WARNING", "motor", "engine line");
            // Adding MaxEntries entries after two earlier ones leaves exactly MaxEntries, so the
            // oldest are dropped. An empty level is stored as info.
            for (int i = 0; i < DiagnosticsService.MaxEntries; i++) log.Add("", "ui", "x");
            Assert.Equal(DiagnosticsService.MaxEntries, log.Entries.Count);
            Assert.Equal("info", log.Entries[^1].Level);
            log.Clear();
            Assert.Empty(log.Entries);
        }
        Assert.False(File.Exists(old));
        Assert.True(File.Exists(engineLog));
        // Today's file still holds the warning written before Clear, so Clear empties only the
        // in-memory list. The level is padded to five characters, as in [WARN ].
        string today = File.ReadAllText(Path.Combine(logs, $"ui-{DateTime.Now:yyyyMMdd}.log"));
        Assert.Contains("[WARN ] ui: visible", today);
        Assert.DoesNotContain("engine line", today);
        Directory.Delete(dir, true);
    }

    [Fact]
    public void ExportZipsSystemInfoSessionLogSettingsAndLogs()
    {
        using var app = new TestApp().Connected();
        // The export waits for the engine's connect line, so the session log written into the zip
        // contains it.
        app.WaitFor(() => app.Host.Log.Entries.Any(e => e.Source == "motor" && e.Message.Contains("conectado")));
        string zip = Path.Combine(app.DataDir, "diag.zip");
        // The dialog object returns this path as its save-file answer, so the export runs without
        // any real UI.
        app.Dialogs.SaveFileAnswer = zip;
        app.Host.Diagnostics.ExportCommand.Execute(null);

        using var archive = ZipFile.OpenRead(zip);
        var names = archive.Entries.Select(e => e.FullName).ToList();
        Assert.Contains("system-info.txt", names);
        Assert.Contains("settings.json", names);
        // Both of today's log files, UI and engine, are packed under logs/.
        Assert.Contains($"logs/ui-{DateTime.Now:yyyyMMdd}.log", names);
        Assert.Contains($"logs/engine-{DateTime.Now:yyyyMMdd}.log", names);
        using var session = new StreamReader(archive.GetEntry("ui-log-session.txt")!.Open());
        Assert.Contains("motor: Teléfono conectado por wifi", session.ReadToEnd());
        Assert.Equal(Core.Logic.Severity.Success, app.Notice("diag")!.Severity);
        Assert.False(app.Host.Diagnostics.IsExporting);
    }

    [Fact]
    public void ExportToAMissingFolderTellsTheErrorAndCancelDoesNothing()
    {
        using var app = new TestApp(start: false);
        // With no save answer set, the dialog counts as cancelled and no diag notice is posted.
        app.Host.Diagnostics.ExportCommand.Execute(null);
        Assert.Null(app.Notice("diag"));

        // A folder that does not exist makes writing the zip fail. This is reported as an Error
        // notice, and IsExporting is reset to false.
        app.Dialogs.SaveFileAnswer = Path.Combine(app.DataDir, "missing", "diag.zip");
        app.Host.Diagnostics.ExportCommand.Execute(null);
        Assert.Equal(Core.Logic.Severity.Error, app.Notice("diag")!.Severity);
        Assert.False(app.Host.Diagnostics.IsExporting);
    }

    [Fact]
    public void PageShowsStreamPhoneAndDecoderRowsAndSystemInfo()
    {
        using var app = new TestApp().Streaming();
        var vm = app.Host.Diagnostics;
        // The phone rows come from the phone status, which arrives only with a later status
        // message, hence the wait.
        app.WaitFor(() => app.Session.PhoneStatus is not null);
        string Row(IEnumerable<ViewModels.StatRow> rows, string label) => rows.Single(r => r.Label == label).Value;

        Assert.Equal("1920 × 1080", Row(vm.StreamRows, "Resolución"));
        // GPU (D3D11VA) is the label for the d3d11va decoder name that the engine program sends
        // when a hardware decoder matches the stream codec.
        Assert.Equal("GPU (D3D11VA)", Row(vm.StreamRows, "Decodificador"));
        Assert.Equal("82% · cargando", Row(vm.PhoneRows, "Batería"));
        Assert.Equal(["H.264 / AVC", "H.265 / HEVC"], vm.Decoders.Select(d => d.Codec));
        Assert.Equal(("1.0.0-stub", "GPU simulada"), (vm.EngineVersion, vm.GpuText));
        Assert.True(vm.VcamOk);
        Assert.False(string.IsNullOrEmpty(vm.OsText));

        string info = vm.BuildSystemInfo();
        Assert.Contains("(estado: Connected)", info);
        Assert.Contains("Teléfono conectado: Acme Phone S1", info);
        Assert.Contains("Configuración efectiva: cámara 0 1920x1080@30", info);
        Assert.Contains("Teléfono de prueba", info);
    }

    [Fact]
    public void EngineThatIsMissingFailsAndRefusesCommands()
    {
        var session = new SessionState();
        // The executable path does not exist, so Start returns false and Status becomes Failed.
        // StartStream then returns false instead of throwing.
        var engine = new EngineService(Path.Combine(Path.GetTempPath(), "no-engine.exe"), Path.GetTempPath(), session);
        Assert.False(engine.Start(false));
        Assert.Equal(EngineStatus.Failed, engine.Status);
        Assert.False(engine.StartStream(new Core.Models.StreamConfig()));
    }
}
