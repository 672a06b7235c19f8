using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.Input;
using PhoneCamPro.Core.Logic;

namespace PhoneCamPro.Services;

/// <summary>A message shown to the user, with an optional action button.</summary>
public sealed record Notification(string Key, string Title, string Message, Severity Severity,
    string? ActionLabel = null, Action? Action = null)
{
    public bool HasAction => ActionLabel is not null && Action is not null;
}

/// <summary>The notifications on screen: one per key, a new one replacing the old.</summary>
public sealed class NotificationService
{
    public NotificationService()
    {
        DismissCommand = new RelayCommand<Notification>(n => { if (n is not null) Items.Remove(n); });
        RunActionCommand = new RelayCommand<Notification>(n =>
        {
            // Only a notification still on screen runs, so a double click runs the action once.
            if (n is null || !Items.Remove(n)) return;
            n.Action?.Invoke();
        });
    }

    public ObservableCollection<Notification> Items { get; } = [];
    public IRelayCommand<Notification> DismissCommand { get; }
    public IRelayCommand<Notification> RunActionCommand { get; }

    public void Info(string title, string message, string key) => Show(key, title, message, Severity.Info);
    public void Warning(string title, string message, string key) => Show(key, title, message, Severity.Warning);
    public void Error(string title, string message, string key) => Show(key, title, message, Severity.Error);

    public void Success(string title, string message, string key, string? actionLabel = null, Action? action = null) =>
        Add(new Notification(key, title, message, Severity.Success, actionLabel, action));

    public void Show(string key, string title, string message, Severity severity) =>
        Add(new Notification(key, title, message, severity));

    private void Add(Notification notification)
    {
        var old = Items.FirstOrDefault(n => n.Key == notification.Key);
        if (old is not null) Items[Items.IndexOf(old)] = notification;
        else Items.Add(notification);
    }
}
