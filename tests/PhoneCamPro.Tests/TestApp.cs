/*
 * Builds the whole app for one test on a data folder and lets the test step through app callbacks
 * on its own thread. The constructor may write an edited phone description and a settings file. It
 * then installs a queueing SynchronizationContext and creates AppHost, starting it if asked.
 * Callbacks the app posts wait in that queue until WaitFor pumps them one at a time. Connected and
 * Streaming chain waits so tests begin from a known state. Dispose shuts the host down before
 * restoring the thread's context and cleaning up.
 */
using System.Collections.Concurrent;
using System.Text.Json.Nodes;
using PhoneCamPro.Core.Models;
using PhoneCamPro.Services;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace PhoneCamPro.Tests;

/// <summary>
/// The program as the start joins it, on a temporary data folder, with the engine stand-in.
/// Engine events queue on a context that WaitFor pumps on the test thread, as the UI thread would.
/// </summary>
internal sealed class TestApp : IDisposable
{
    private readonly PumpContext _context = new();
    /// <summary>
    /// Captured during construction, before the constructor replaces it, so Dispose can put it
    /// back.
    /// </summary>
    private readonly SynchronizationContext? _previous = SynchronizationContext.Current;
    /// <summary>
    /// True only when the folder was created here; a folder passed in belongs to the caller and is
    /// kept.
    /// </summary>
    private readonly bool _ownsDataDir;

    public TestApp(Action<JsonObject>? phone = null, bool wizardDone = true, string? dataDir = null, bool start = true)
    {
        _ownsDataDir = dataDir is null;
        DataDir = dataDir ?? Directory.CreateTempSubdirectory("phonecam-").FullName;
        string? phonePath = null;
        if (phone is not null)
        {
            // The base description sits next to the test binaries; the test's edit goes into a
            // copy written to DataDir.
            var json = JsonNode.Parse(File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "phone.json")))!.AsObject();
            phone(json);
            phonePath = Path.Combine(DataDir, "phone.json");
            File.WriteAllText(phonePath, json.ToJsonString());
        }
        // Environment variables are process-wide, so tests run one at a time under the assembly
        // attribute above. With no edit this is set to null, which clears any earlier value.
        Environment.SetEnvironmentVariable("PHONECAM_STUB_PHONE", phonePath);
        // Written only when absent, so a second TestApp on the same folder keeps what the first
        // one saved. The file also turns usbMonitor off.
        if (wizardDone && !File.Exists(Path.Combine(DataDir, "settings.json")))
            File.WriteAllText(Path.Combine(DataDir, "settings.json"), "{\"wizardCompleted\":true,\"usbMonitor\":false}");

        // Installed before AppHost is built, so callbacks the app posts from here on go to the
        // pump queue.
        SynchronizationContext.SetSynchronizationContext(_context);
        Host = new AppHost(DataDir, EnginePath, Dialogs);
        if (start) Host.Start();
    }

    public static string EnginePath =>
        Path.Combine(AppContext.BaseDirectory, OperatingSystem.IsWindows() ? "PhoneCamEngine.exe" : "PhoneCamEngine");

    public string DataDir { get; }
    public FakeDialogs Dialogs { get; } = new();
    public AppHost Host { get; }
    public SessionState Session => Host.Session;

    public IEnumerable<string> NotificationKeys => Host.Notifications.Items.Select(n => n.Key);

    public Notification? Notice(string key) => Host.Notifications.Items.FirstOrDefault(n => n.Key == key);

    /// <summary>Runs queued engine events until the condition holds.</summary>
    public void WaitFor(Func<bool> condition, string what = "condition")
    {
        // A ten-second deadline. The condition is tested before each pump, so one that already
        // holds returns without running anything.
        var end = DateTime.UtcNow.AddSeconds(10);
        while (!condition())
        {
            if (DateTime.UtcNow > end) throw new TimeoutException($"Timed out waiting for {what}");
            // Runs at most one queued callback, waiting up to 50 ms for one to arrive.
            _context.Pump(TimeSpan.FromMilliseconds(50));
        }
    }

    /// <summary>Connects the phone and waits until the draft is filled for it.</summary>
    public TestApp Connected()
    {
        // Being connected is not enough: the draft must also be filled for the phone before tests
        // use it.
        WaitFor(() => Session.IsConnected && Host.Controller.Draft.IsComplete, "phone");
        return this;
    }

    public TestApp Streaming()
    {
        Connected();
        // Start must accept the draft; the wait then needs the first stats as well as the
        // streaming flag.
        Assert.True(Host.Controller.Start());
        WaitFor(() => Session.IsStreaming && Session.Stats is not null, "stream");
        return this;
    }

    public void Dispose()
    {
        // Shutdown runs while the pump context is still installed; only then is the thread's
        // earlier context restored.
        Host.Shutdown();
        SynchronizationContext.SetSynchronizationContext(_previous);
        Environment.SetEnvironmentVariable("PHONECAM_STUB_PHONE", null);
        // A folder passed in by the test is left for that test to delete.
        if (_ownsDataDir) Directory.Delete(DataDir, true);
    }

    private sealed class PumpContext : SynchronizationContext
    {
        /// <summary>
        /// Holds callbacks posted from any thread, in FIFO order, until Pump takes them.
        /// </summary>
        private readonly BlockingCollection<(SendOrPostCallback Callback, object? State)> _queue = new();

        /// <summary>
        /// Only Post is overridden; Send keeps the base behaviour of running the callback at once
        /// on the calling thread.
        /// </summary>
        public override void Post(SendOrPostCallback d, object? state) => _queue.Add((d, state));

        public void Pump(TimeSpan wait)
        {
            // The callback runs on the thread that calls Pump, which here is the test thread.
            if (_queue.TryTake(out var item, wait)) item.Callback(item.State);
        }
    }
}

/// <summary>Dialog answers set by the test; a pair request waits for the test to answer it.</summary>
internal sealed class FakeDialogs : IDialogService
{
    /// <summary>
    /// Returned by Prompt when the validator accepts it.
    /// </summary>
    public string? PromptAnswer;
    /// <summary>
    /// True by default, so confirmations go ahead unless a test turns this off.
    /// </summary>
    public bool ConfirmAnswer = true;
    public string? SaveFileAnswer;
    public string? LastValidation;
    /// <summary>
    /// The respond callback is kept so the test can answer later, for example
    /// PairRequests[0].Respond(true).
    /// </summary>
    public List<(PairRequestEvent Request, Action<bool> Respond)> PairRequests { get; } = [];
    public List<string?> Dismissed { get; } = [];

    public string? Prompt(string title, string message, string initialValue, string confirmLabel, Func<string, string?>? validate)
    {
        // The validator sees the answer, or an empty string when none is set. Any message it
        // returns is kept and makes Prompt return null.
        LastValidation = validate?.Invoke(PromptAnswer ?? "");
        return LastValidation is null ? PromptAnswer : null;
    }

    public bool Confirm(string title, string message, string confirmLabel, bool destructive) => ConfirmAnswer;
    public string? SaveFile(string title, string filter, string defaultFileName, string? initialDirectory = null) => SaveFileAnswer;
    /// <summary>
    /// No folder is ever chosen.
    /// </summary>
    public string? PickFolder(string title, string? initialDirectory) => null;
    public void ShowPairRequest(PairRequestEvent request, Action<bool> respond) => PairRequests.Add((request, respond));
    public void DismissPairRequest(string? deviceName) => Dismissed.Add(deviceName);
}
