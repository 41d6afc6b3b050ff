/*
 * Shows a document the page printed to a temporary PDF, in a WebView2 on the main window's
 * environment, with the paper it was laid out for. Print sends it to the preferred printer at that
 * page size (the system dialog when none is set), Save PDF copies it where the person picks, and
 * the temporary file is deleted when the window closes.
 */
using System.Windows;
using Microsoft.Web.WebView2.Core;

namespace Renvivo.KhataGST.Desktop;

public partial class PrintPreviewWindow : Window
{
    /// <summary>
    /// Each of these is set once in the constructor and read by the handlers; _pdfPath is the
    /// temporary file this window deletes when it closes.
    /// </summary>
    private readonly CoreWebView2Environment _env;
    private readonly string _pdfPath;
    private readonly string _name;
    private readonly string _printer;
    private readonly double _widthInches;
    private readonly double _heightInches;

    public PrintPreviewWindow(CoreWebView2Environment env, string pdfPath, string name, string paperLabel,
        string preferredPrinter, double pageWidthInches, double pageHeightInches)
    {
        InitializeComponent();
        (_env, _pdfPath, _name, _printer) = (env, pdfPath, name, preferredPrinter ?? "");
        (_widthInches, _heightInches) = (pageWidthInches, pageHeightInches);
        // A null preferred printer was turned into "" just above, so the label names a printer
        // only when one is set.
        PaperText.Text = paperLabel + (_printer.Length > 0 ? " · " + _printer : "");
        Loaded += async (_, _) =>
        {
            try
            {
                // The viewer runs on the environment that was passed in, and PrintButton_Click
                // asks the same environment for print settings.
                await Viewer.EnsureCoreWebView2Async(_env);
                Viewer.CoreWebView2.Settings.AreDevToolsEnabled = false;
                Viewer.Source = new Uri(_pdfPath);
            }
            catch (Exception ex) { ShowError("The preview could not be shown. " + ex.Message); }
        };
        Closed += (_, _) =>
        {
            // Closing must not throw, so a file that cannot be deleted is left in place.
            try { if (File.Exists(_pdfPath)) File.Delete(_pdfPath); } catch { }
        };
    }

    private async void PrintButton_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            // With no preferred printer, the system dialog chooses the printer and paper itself,
            // and nothing here waits for its result.
            if (_printer.Length == 0)
            {
                Viewer.CoreWebView2.ShowPrintUI(CoreWebView2PrintDialogKind.System);
                return;
            }
            // The button stays disabled while PrintAsync is awaited, so a second click cannot
            // start a second job; finally turns it back on.
            PrintButton.IsEnabled = false;
            var settings = _env.CreatePrintSettings();
            settings.PrinterName = _printer;
            // Custom makes the printer use PageWidth and PageHeight, which are in inches. For
            // example, an 80 mm roll prints at about 3.15 inches wide.
            settings.MediaSize = CoreWebView2PrintMediaSize.Custom;
            settings.PageWidth = _widthInches;
            settings.PageHeight = _heightInches;
            settings.ShouldPrintHeaderAndFooter = false;
            var status = await Viewer.CoreWebView2.PrintAsync(settings);
            // A successful print closes the window, which also deletes the temporary PDF.
            if (status == CoreWebView2PrintStatus.Succeeded) Close();
            else ShowError($"'{_printer}' did not take the document. Check it is switched on, or choose another in Settings, Printer setup.");
        }
        catch (Exception ex) { ShowError("The document could not be printed. " + ex.Message); }
        finally { PrintButton.IsEnabled = true; }
    }

    private void SaveButton_Click(object sender, RoutedEventArgs e)
    {
        var dialog = new Microsoft.Win32.SaveFileDialog
        {
            Title = "Save this as a PDF",
            FileName = _name,
            Filter = "PDF document (*.pdf)|*.pdf",
            InitialDirectory = Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments),
        };
        if (dialog.ShowDialog(this) != true) return;
        // This copies the file rather than moving it, so the preview can still be printed or saved
        // again.
        try { File.Copy(_pdfPath, dialog.FileName, overwrite: true); }
        catch (Exception ex) { ShowError("The PDF could not be saved there. " + ex.Message); }
    }

    private void CloseButton_Click(object sender, RoutedEventArgs e) => Close();

    /// <summary>
    /// Errors appear in the window rather than a dialog, and each new message replaces the one
    /// before.
    /// </summary>
    private void ShowError(string message)
    {
        ErrorText.Text = message;
        ErrorText.Visibility = Visibility.Visible;
    }
}
