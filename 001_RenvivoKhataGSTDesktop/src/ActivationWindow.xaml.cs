/*
 * Collects a licence number and activation key, or a licence file, and closes with DialogResult
 * true only after the licence service reports success. Both fields are trimmed, and the Activate
 * path locks the buttons while the service call runs; on failure it shows the error and unlocks
 * them. The Import path passes the file dialog to LicenceImport, then reloads the service, so
 * IsLicensed decides success rather than the import result alone. Exit always closes with
 * DialogResult false.
 */
using System.Windows;

namespace Renvivo.KhataGST.Desktop;

/// <summary>
/// The "enter your licence and activation key" window.
///
/// Two ways in:
///   1. Type the licence number + activation key from the invoice.
///   2. Import a licence file through a file dialog.
/// </summary>
public partial class ActivationWindow : Window
{
    private readonly Renvivo.Licensing.Client.LicenceService _licenceService;
    private readonly string? _appDataDir;

    /// <summary>
    /// appDataDir is only passed on to LicenceImport. allowSkip changes the wording and the Exit
    /// label, not what Exit does.
    /// </summary>
    public ActivationWindow(
        Renvivo.Licensing.Client.LicenceService licenceService,
        string? appDataDir,
        bool allowSkip = false)
    {
        InitializeComponent();
        _licenceService = licenceService;
        _appDataDir = appDataDir;

        // When skipping is allowed the trial has ended; closing this leaves the
        // app view-only, so say that plainly.
        if (allowSkip)
        {
            IntroText.Text =
                "Your 14-day trial has ended. Enter the licence number and activation key "
              + "from your invoice to resume billing. Your data is safe — you can still "
              + "view, print and export everything without activating.";
            ExitButton.Content = "Continue view-only";
        }
    }

    private async void ActivateButton_Click(object sender, RoutedEventArgs e)
    {
        string licenceId = LicenceIdBox.Text.Trim();
        string activationKey = ActivationKeyBox.Text.Trim();

        if (licenceId.Length == 0 || activationKey.Length == 0)
        {
            ShowError("Enter both the licence number and the activation key.");
            return;
        }

        // Both buttons stay disabled during the await, so a second click or Exit cannot start
        // another activation or close the window mid-call. They are re-enabled only on failure,
        // because success closes the window.
        ActivateButton.IsEnabled = false;
        ExitButton.IsEnabled = false;
        ActivateButton.Content = "Activating…";
        ErrorText.Visibility = Visibility.Collapsed;

        // The running assembly's version is sent with the activation, and 1.0.0 is sent when the
        // assembly has no version.
        string appVersion = System.Reflection.Assembly.GetExecutingAssembly()
                                .GetName().Version?.ToString() ?? "1.0.0";

        var (ok, error) = await _licenceService.ActivateAsync(
            licenceId,
            activationKey,
            appVersion);

        if (ok)
        {
            DialogResult = true;
            Close();
            return;
        }

        // Falls back to a generic message when the service reports failure without an error text.
        ShowError(error ?? "Activation failed. Please check the details and try again.");
        ActivateButton.IsEnabled = true;
        ExitButton.IsEnabled = true;
        ActivateButton.Content = "Activate";
    }

    private async void ImportButton_Click(object sender, RoutedEventArgs e)
    {
        ErrorText.Visibility = Visibility.Collapsed;

        var result = LicenceImport.FromFileDialog(this, _appDataDir);
        // Cancelled is checked before Ok, so dismissing the dialog shows no error.
        if (result.Cancelled) return;

        if (!result.Ok)
        {
            ShowError(result.Error);
            return;
        }

        // Confirm it took before claiming success.
        await _licenceService.LoadAsync();

        if (!_licenceService.IsLicensed)
        {
            ShowError("That licence was read, but it is not valid for this installation. "
                    + "Please send us your registration code again.");
            return;
        }

        // The company name comes from the import result.
        MessageBox.Show(this,
            $"Registered to {result.Company}.\n\nThank you — KhataGST is now licensed.",
            "KhataGST", MessageBoxButton.OK, MessageBoxImage.Information);

        DialogResult = true;
        Close();
    }

    private void ExitButton_Click(object sender, RoutedEventArgs e)
    {
        // Lets the customer close this window without activating.
        DialogResult = false;
        Close();
    }

    private void ShowError(string message)
    {
        ErrorText.Text = message;
        ErrorText.Visibility = Visibility.Visible;
    }
}
