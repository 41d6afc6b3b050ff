/*
 * The small window an owner sees while the close-time backup runs: what is being copied, where it
 * goes, then whether the backup email went. A failure stays on screen until the person closes it;
 * closing it in any way sets Finished, which is what the main window waits on before it closes.
 */
using System.Windows;

namespace Renvivo.KhataGST.Desktop;

public partial class BackupProgressWindow : Window
{
    public BackupProgressWindow(bool needed)
    {
        InitializeComponent();
        HeadingText.Text = needed
            ? "Backing up your books before KhataGST closes…"
            : "Nothing has changed since the last backup. Closing…";
        Bar.IsIndeterminate = !needed;
        Closed += (_, _) => Finished = true;
    }

    /// <summary>Set once the person has seen the outcome, or the window has closed.</summary>
    public bool Finished { get; set; }

    public void Report(int done, int total, string company, string year, IReadOnlyList<string>? where, string file)
    {
        Bar.IsIndeterminate = false;
        Bar.Maximum = Math.Max(1, total);
        Bar.Value = Math.Min(done, total);
        var what = string.IsNullOrWhiteSpace(company) ? "All your books" : company + (string.IsNullOrWhiteSpace(year) ? "" : ", " + year);
        StepText.Text = $"{what} ({Math.Min(done + 1, Math.Max(total, 1))} of {Math.Max(total, 1)})"
                        + (string.IsNullOrWhiteSpace(file) ? "" : "\n" + file);
        WhereText.Text = where is { Count: > 0 } ? "Saved to: " + string.Join("; ", where) : "";
    }

    public void Done(int steps)
    {
        Bar.IsIndeterminate = false;
        Bar.Maximum = Math.Max(1, steps);
        Bar.Value = Bar.Maximum;
        HeadingText.Text = "Your books are backed up.";
        StepText.Text = "";
    }

    public void Failed(string error)
    {
        HeadingText.Text = "The backup did not finish.";
        ErrorText.Text = error + "\n\nYour books themselves are not affected. Try Backup now from Settings next time you open KhataGST.";
        ErrorText.Visibility = Visibility.Visible;
        CloseButton.Visibility = Visibility.Visible;
    }

    public void Posting(string text)
    {
        MailText.Text = text.Contains('@') && !text.StartsWith("Sent", StringComparison.Ordinal)
            ? "Emailing the backup to " + text + "…" : text;
        MailText.Visibility = Visibility.Visible;
    }

    public void PostingSkipped(string text)
    {
        MailText.Text = "The backup email did not go: " + text;
        MailText.Visibility = Visibility.Visible;
    }

    private void CloseButton_Click(object sender, RoutedEventArgs e) => Finished = true;
}
