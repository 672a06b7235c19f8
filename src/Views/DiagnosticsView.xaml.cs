/*
 * Keeps the diagnostics log list scrolled to its newest entry while the view is visible and the
 * view model's AutoScroll flag is on. It follows whichever DiagnosticsViewModel is the
 * DataContext, moving its collection-change handler from the old model to the new one. Bursts of
 * added entries are merged into one background-priority scroll, and becoming visible also scrolls,
 * which covers entries added while hidden.
 */
using System.Collections.Specialized;
using System.Windows;
using System.Windows.Controls;
using PhoneCamPro.ViewModels;

namespace PhoneCamPro.Views;

public partial class DiagnosticsView : UserControl
{
    private DiagnosticsViewModel? _vm;
    private bool _scrollPending;

    public DiagnosticsView()
    {
        InitializeComponent();
        DataContextChanged += OnDataContextChanged;
        IsVisibleChanged += (_, _) => ScrollToEnd();
    }

    private void OnDataContextChanged(object sender, DependencyPropertyChangedEventArgs e)
    {
        // Unhooking the previous model's Entries stops a replaced view model from still triggering
        // scrolls here.
        if (_vm != null) _vm.Entries.CollectionChanged -= OnEntriesChanged;
        _vm = e.NewValue as DiagnosticsViewModel;
        if (_vm != null) _vm.Entries.CollectionChanged += OnEntriesChanged;
    }

    private void OnEntriesChanged(object? sender, NotifyCollectionChangedEventArgs e)
    {
        // Only additions matter; the pending flag means many entries added in one pass queue a
        // single scroll.
        if (e.Action != NotifyCollectionChangedAction.Add || _scrollPending || !IsVisible) return;
        _scrollPending = true;
        // Background priority runs after higher-priority dispatcher work such as layout, so the
        // newest item is in the list when it is scrolled to.
        Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Background, () =>
        {
            _scrollPending = false;
            ScrollToEnd();
        });
    }

    private void ScrollToEnd()
    {
        if (_vm == null || !_vm.AutoScroll || !IsVisible || _vm.Entries.Count == 0) return;
        LogList.ScrollIntoView(_vm.Entries[^1]);
    }
}
