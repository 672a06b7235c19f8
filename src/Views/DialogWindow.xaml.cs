/*
 * A modal window used both for yes/no confirmations and single-line text prompts, created only
 * through the static Confirm and Prompt helpers. The private constructor fills in the texts,
 * applies a danger style for destructive actions, and either shows the input panel with its text
 * selected or focuses Cancel. Confirming runs the optional validator on the trimmed input and
 * keeps the window open, showing the returned error, until the validator returns null. Cancel
 * closes the window with a false result.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace PhoneCamPro.Views;

public partial class DialogWindow : Window
{
    private readonly Func<string, string?>? _validate;

    private DialogWindow(string title, string message, string confirmLabel, bool destructive, bool withInput, string initial, Func<string, string?>? validate)
    {
        InitializeComponent();
        _validate = validate;
        Title = title;
        TitleText.Text = title;
        MessageText.Text = message;
        ConfirmButton.Content = confirmLabel;
        // FindResource throws if no Button.Danger resource is reachable from this window.
        if (destructive) ConfirmButton.Style = (Style)FindResource("Button.Danger");

        if (withInput)
        {
            InputPanel.Visibility = Visibility.Visible;
            Input.Text = initial;
            // Focus is set on Loaded because the input cannot take focus before the window is
            // shown.
            Loaded += (_, _) => { Input.Focus(); Input.SelectAll(); };
        }
        else
        {
            Loaded += (_, _) => CancelButton.Focus();
        }
    }

    /// <summary>
    /// Trimmed, and the validator receives this same trimmed text; "  ab " validates and returns
    /// as "ab".
    /// </summary>
    public string Value => Input.Text.Trim();

    public static bool Confirm(Window? owner, string title, string message, string confirmLabel, bool destructive)
    {
        var dlg = new DialogWindow(title, message, confirmLabel, destructive, false, "", null);
        Attach(dlg, owner);
        return dlg.ShowDialog() == true;
    }

    public static string? Prompt(Window? owner, string title, string message, string initial, string confirmLabel, Func<string, string?>? validate)
    {
        var dlg = new DialogWindow(title, message, confirmLabel, false, true, initial, validate);
        Attach(dlg, owner);
        // Value is read after the window closes; its text box still holds the text. Cancel yields
        // null.
        return dlg.ShowDialog() == true ? dlg.Value : null;
    }

    private static void Attach(Window dlg, Window? owner)
    {
        // Unlike DialogService's check, a minimized owner still counts here; unowned dialogs are
        // centred and kept topmost.
        if (owner is { IsVisible: true })
            dlg.Owner = owner;
        else
        {
            dlg.WindowStartupLocation = WindowStartupLocation.CenterScreen;
            dlg.Topmost = true;
        }
    }

    private void OnInputChanged(object sender, TextChangedEventArgs e)
    {
        // Any edit hides the previous error until the next confirm attempt.
        ErrorText.Visibility = Visibility.Collapsed;
    }

    private void OnConfirm(object sender, RoutedEventArgs e)
    {
        // Only prompts validate; Confirm passes no validator and has the input panel hidden.
        if (InputPanel.Visibility == Visibility.Visible && _validate != null)
        {
            var err = _validate(Value);
            if (err != null)
            {
                ErrorText.Text = err;
                ErrorText.Visibility = Visibility.Visible;
                Input.Focus();
                return;
            }
        }
        // Setting DialogResult closes the window and makes ShowDialog return true.
        DialogResult = true;
    }

    private void OnCancel(object sender, RoutedEventArgs e) => DialogResult = false;

    private void OnDragArea(object sender, MouseButtonEventArgs e)
    {
        // Presses that start in the text box are excluded, so dragging there selects text instead
        // of moving the window.
        if (e.ButtonState == MouseButtonState.Pressed && e.OriginalSource is not TextBox) DragMove();
    }
}
