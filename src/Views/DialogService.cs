/*
 * Shows the app's modal dialogs: prompts, confirmations, save-file and folder pickers, and pairing
 * requests. Each dialog is parented to Owner only while that window is visible and not minimized;
 * otherwise it is centred on screen. Pairing requests pass through a first-in, first-out queue.
 * ShowPairRequest enqueues and schedules ShowNextPair on the dispatcher, which shows one window
 * modally, reports its answer, then schedules the next. DismissPairRequest drops queued requests
 * for a device name, or all of them when no name is given, and closes the open window if it
 * matches.
 */
using System.Windows;
using Microsoft.Win32;
using PhoneCamPro.Core.Models;
using PhoneCamPro.Services;

namespace PhoneCamPro.Views;

public sealed class DialogService : IDialogService
{
    public Window? Owner { get; set; }
    /// <summary>
    /// Each queued pairing request travels with the callback that receives the user's answer.
    /// </summary>
    private readonly Queue<(PairRequestEvent Request, Action<bool> Respond)> _pairQueue = new();
    /// <summary>
    /// Set only while a pairing window's ShowDialog runs; null means the next request may be shown.
    /// </summary>
    private PairRequestWindow? _currentPair;

    /// <summary>
    /// A null result makes callers fall back to unowned, screen-centred dialogs.
    /// </summary>
    private Window? VisibleOwner =>
        Owner is { IsVisible: true, WindowState: not WindowState.Minimized } ? Owner : null;

    public string? Prompt(string title, string message, string initialValue, string confirmLabel, Func<string, string?>? validate)
        => DialogWindow.Prompt(VisibleOwner, title, message, initialValue, confirmLabel, validate);

    public bool Confirm(string title, string message, string confirmLabel, bool destructive)
        => DialogWindow.Confirm(VisibleOwner, title, message, confirmLabel, destructive);

    public string? SaveFile(string title, string filter, string defaultFileName, string? initialDirectory = null)
    {
        var dlg = new SaveFileDialog
        {
            Title = title,
            Filter = filter,
            FileName = defaultFileName,
            AddExtension = true,
            OverwritePrompt = true,
        };
        if (!string.IsNullOrEmpty(initialDirectory) && Directory.Exists(initialDirectory))
            dlg.InitialDirectory = initialDirectory;
        return VisibleOwner is { } o ? dlg.ShowDialog(o) == true ? dlg.FileName : null
            : dlg.ShowDialog() == true ? dlg.FileName : null;
    }

    public string? PickFolder(string title, string? initialDirectory)
    {
        var dlg = new OpenFolderDialog { Title = title, Multiselect = false };
        if (!string.IsNullOrEmpty(initialDirectory) && Directory.Exists(initialDirectory))
            dlg.InitialDirectory = initialDirectory;
        return (VisibleOwner is { } o ? dlg.ShowDialog(o) : dlg.ShowDialog()) == true ? dlg.FolderName : null;
    }

    public void ShowPairRequest(PairRequestEvent request, Action<bool> respond)
    {
        _pairQueue.Enqueue((request, respond));
        // Scheduled rather than called inline, so this method returns before a modal loop starts;
        // an extra scheduled call finds a window open or the queue empty and returns.
        if (_currentPair == null)
            System.Windows.Threading.Dispatcher.CurrentDispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Normal, ShowNextPair);
    }

    public void DismissPairRequest(string? deviceName)
    {
        bool all = string.IsNullOrEmpty(deviceName);
        if (_pairQueue.Count > 0)
        {
            // When all is true the predicate rejects every item and the queue empties; otherwise
            // requests for other devices stay in their original order.
            var keep = _pairQueue.Where(p => !all && p.Request.DeviceName != deviceName).ToList();
            _pairQueue.Clear();
            foreach (var k in keep) _pairQueue.Enqueue(k);
        }
        if (_currentPair != null && (all || _currentPair.Request.DeviceName == deviceName))
            _currentPair.Dismiss();
    }

    private void ShowNextPair()
    {
        if (_currentPair != null || _pairQueue.Count == 0) return;
        var (request, respond) = _pairQueue.Dequeue();

        var dlg = new PairRequestWindow(request);
        if (VisibleOwner is { } o)
        {
            dlg.Owner = o;
        }
        else
        {
            dlg.WindowStartupLocation = WindowStartupLocation.CenterScreen;
            dlg.Topmost = true;
        }

        _currentPair = dlg;
        // The finally clears the current window even if ShowDialog throws, so later requests are
        // not blocked.
        try { dlg.ShowDialog(); }
        finally { _currentPair = null; }

        // When the window leaves Answer null, respond is never called for that request.
        if (dlg.Answer is { } answer) respond(answer);
        if (_pairQueue.Count > 0)
            System.Windows.Threading.Dispatcher.CurrentDispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Normal, ShowNextPair);
    }
}
