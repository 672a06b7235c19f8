using PhoneCamPro.Core.Models;

namespace PhoneCamPro.Services;

/// <summary>The dialogs the view models ask for; the views implement it.</summary>
public interface IDialogService
{
    /// <summary>Asks for a text; null when cancelled. validate returns an error text or null.</summary>
    string? Prompt(string title, string message, string initialValue, string confirmLabel, Func<string, string?>? validate);

    bool Confirm(string title, string message, string confirmLabel, bool destructive);

    string? SaveFile(string title, string filter, string defaultFileName, string? initialDirectory = null);

    string? PickFolder(string title, string? initialDirectory);

    /// <summary>Queues a phone's pairing request; respond gets the user's answer.</summary>
    void ShowPairRequest(PairRequestEvent request, Action<bool> respond);

    /// <summary>Withdraws the requests of that device, or all with no name.</summary>
    void DismissPairRequest(string? deviceName);
}
