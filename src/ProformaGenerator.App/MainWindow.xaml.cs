/*
 * Code-behind for the main shell window, which routes keys and focus requests to the MainViewModel
 * held in DataContext. On load it dismisses the splash, then attempts the automatic daily backup
 * and reports the outcome through the view model's status. Focus-request handlers move to the new
 * view model whenever DataContext changes. Enter and Escape are caught at preview level, before
 * the focused control sees them.
 */
using System.Windows;
using System.Windows.Input;
using ProformaGenerator.Core.Services;
using ProformaGenerator.App.ViewModels;

namespace ProformaGenerator.App;

public partial class MainWindow : Window
{
    public MainWindow()
    {
        InitializeComponent();
        Loaded += OnLoadedAsync;
        PreviewKeyDown += OnPreviewKeyDown;
        DataContextChanged += OnDataContextChanged;
    }

    /// <summary>
    /// The last backup date is stored only when the backup succeeded and returned a path; a result
    /// with neither success nor an error reports nothing.
    /// </summary>
    private async void OnLoadedAsync(object sender, RoutedEventArgs e)
    {
        if (DataContext is MainViewModel vm)
        {
            await vm.DismissSplashAsync().ConfigureAwait(true);

            var backup = await ProformaAppServices.TryAutomaticDailyBackupAsync()
                .ConfigureAwait(true);
            if (backup.Success && !string.IsNullOrWhiteSpace(backup.BackupPath))
            {
                await vm.UpdateLastBackupDateAsync(DateTime.UtcNow).ConfigureAwait(true);
                vm.ReportStatus($"Automatic daily backup created: {backup.BackupPath}");
            }
            else if (!string.IsNullOrWhiteSpace(backup.Error))
            {
                vm.ReportStatus($"Automatic backup failed: {backup.Error}");
            }
        }
    }

    private void OnDataContextChanged(object sender, DependencyPropertyChangedEventArgs e)
    {
        // Detaching from the replaced view model stops its focus requests from reaching this
        // window.
        if (e.OldValue is MainViewModel oldViewModel)
        {
            oldViewModel.FocusSectionSearchRequested -= FocusSectionSearch;
            oldViewModel.FocusQuickSearchRequested -= FocusQuickSearchBox;
        }

        if (e.NewValue is MainViewModel newViewModel)
        {
            newViewModel.FocusSectionSearchRequested += FocusSectionSearch;
            newViewModel.FocusQuickSearchRequested += FocusQuickSearchBox;
        }
    }

    private void OnPreviewKeyDown(object sender, KeyEventArgs e)
    {
        // Pushes the focused TextBox's text into its binding before any command runs, so a binding
        // that updates on lost focus does not leave the view model with stale text.
        if ((e.Key == Key.Enter || Keyboard.Modifiers == ModifierKeys.Control) && Keyboard.FocusedElement is System.Windows.Controls.TextBox textBox)
        {
            textBox.GetBindingExpression(System.Windows.Controls.TextBox.TextProperty)?.UpdateSource();
        }

        if (DataContext is not MainViewModel vm)
        {
            return;
        }

        if (e.Key == Key.Escape)
        {
            vm.EscapeCommand.Execute(null);
            e.Handled = true;
            return;
        }

        if (e.Key != Key.Enter || Keyboard.Modifiers != ModifierKeys.None)
        {
            return;
        }

        // Multi-line text boxes keep Enter for inserting new lines.
        if (e.OriginalSource is System.Windows.Controls.TextBox { AcceptsReturn: true })
        {
            return;
        }

        // While the quick-add overlay or quick search is open, Enter goes to the view model even
        // from a text box, so pressing Enter in the search field confirms the selection.
        if (vm.CurrentViewModel is InvoiceEditorViewModel { IsQuickAddOverlayOpen: true } ||
            vm.IsQuickSearchOpen)
        {
            if (vm.TryHandleEnter())
            {
                e.Handled = true;
            }

            return;
        }

        // Otherwise, Enter inside an ordinary text or password box is left to that control.
        if (e.OriginalSource is System.Windows.Controls.TextBox or System.Windows.Controls.PasswordBox)
        {
            return;
        }

        // Handled is set only when the view model used the key, so an unused Enter keeps its
        // normal routing.
        if (vm.TryHandleEnter())
        {
            e.Handled = true;
        }
    }

    private void FocusSectionSearch()
    {
        // The box is looked up by name under the current section's content; if the shown section
        // has no such box, the request is ignored.
        var box = VisualTreeHelpers.FindDescendant<System.Windows.Controls.TextBox>(
            SectionContentHost,
            "SectionSearchBox");
        if (box == null)
        {
            return;
        }

        box.Focus();
        box.SelectAll();
    }

    private void FocusQuickSearchBox()
    {
        // Queued on the dispatcher instead of running at once, so focusing happens after the
        // current event has finished processing.
        Dispatcher.BeginInvoke(new Action(() =>
        {
            QuickSearchBox.Focus();
            QuickSearchBox.SelectAll();
        }));
    }

    private void QuickSearchResults_OnMouseDoubleClick(object sender, MouseButtonEventArgs e)
    {
        if (DataContext is MainViewModel vm)
        {
            vm.ConfirmQuickSearchCommand.Execute(null);
        }
    }
}
