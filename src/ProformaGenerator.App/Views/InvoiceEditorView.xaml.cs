/*
 * Code-behind for the invoice editor. It hosts a WebView2 PDF preview and answers view model
 * requests for focus, preview navigation and printing. Its event subscriptions move to the new
 * view model whenever DataContext changes. The preview navigates to the view model's
 * PdfPreviewPath when the source changes, and again whenever the view becomes visible with the
 * preview open.
 */
using System.Windows;
using System.Windows.Controls;
using ProformaGenerator.App.ViewModels;
using Microsoft.Web.WebView2.Core;
using System.Windows.Input;

namespace ProformaGenerator.App.Views;

public partial class InvoiceEditorView : UserControl
{
    public InvoiceEditorView()
    {
        InitializeComponent();
        DataContextChanged += OnDataContextChanged;
        Loaded += (_, _) => TryFocusCustomerIfRequested();
        // Navigating again on becoming visible shows the current preview file when the user
        // returns to the editor.
        IsVisibleChanged += async (_, _) =>
        {
            if (IsVisible && DataContext is InvoiceEditorViewModel { IsPdfPreviewOpen: true })
            {
                await NavigatePdfPreviewAsync();
            }
        };
    }

    private void OnDataContextChanged(object sender, DependencyPropertyChangedEventArgs e)
    {
        if (e.OldValue is InvoiceEditorViewModel oldVm)
        {
            oldVm.FocusCustomerRequested -= FocusCustomerComboBox;
            oldVm.PrintPdfPreviewRequested -= PrintPdfPreviewAsync;
            oldVm.PdfPreviewSourceChanged -= OnPdfPreviewSourceChanged;
        }

        if (e.NewValue is InvoiceEditorViewModel newVm)
        {
            newVm.FocusCustomerRequested += FocusCustomerComboBox;
            newVm.PrintPdfPreviewRequested += PrintPdfPreviewAsync;
            newVm.PdfPreviewSourceChanged += OnPdfPreviewSourceChanged;
        }
    }

    private void OnPdfPreviewSourceChanged()
    {
        // The handler cannot await, and the navigation method reports its own WebView failures
        // through the status line.
        _ = NavigatePdfPreviewAsync();
    }

    private async System.Threading.Tasks.Task NavigatePdfPreviewAsync()
    {
        if (DataContext is not InvoiceEditorViewModel viewModel) return;

        var path = viewModel.PdfPreviewPath;
        // A blank path or a missing file is skipped silently, which leaves the previous page in
        // the viewer.
        if (string.IsNullOrWhiteSpace(path) || !System.IO.File.Exists(path)) return;

        try
        {
            await PdfPreviewWebView.EnsureCoreWebView2Async().ConfigureAwait(true);
            PdfPreviewWebView.CoreWebView2.Navigate(new Uri(path).AbsoluteUri);
        }
        catch (Exception ex)
        {
            viewModel.ReportStatus($"Preview viewer failed: {ex.Message}. Install the WebView2 Runtime if prompted.");
        }
    }

    private async System.Threading.Tasks.Task PrintPdfPreviewAsync()
    {
        try
        {
            await PdfPreviewWebView.EnsureCoreWebView2Async().ConfigureAwait(true);
            // The browser print dialog prints whatever the WebView currently shows, so it depends
            // on an earlier navigation to the PDF.
            PdfPreviewWebView.CoreWebView2.ShowPrintUI(CoreWebView2PrintDialogKind.Browser);
        }
        catch (Exception ex)
        {
            if (DataContext is InvoiceEditorViewModel viewModel)
            {
                viewModel.ReportStatus($"Print failed: {ex.Message}");
            }
        }
    }

    private void FocusCustomerComboBox()
    {
        // Queued at Input priority, so it runs after pending layout and data binding; a
        // non-editable combo box opens its drop-down so the user can pick right away.
        Dispatcher.BeginInvoke(new Action(() =>
        {
            CustomerComboBox.Focus();
            if (!CustomerComboBox.IsEditable)
            {
                CustomerComboBox.IsDropDownOpen = true;
            }
        }), System.Windows.Threading.DispatcherPriority.Input);
    }

    private void TryFocusCustomerIfRequested()
    {
    }

    private void ProductPicker_OnMouseDoubleClick(object sender, MouseButtonEventArgs e)
    {
        if (DataContext is InvoiceEditorViewModel vm)
        {
            vm.ConfirmPickerProductCommand.Execute(null);
        }
    }
}
