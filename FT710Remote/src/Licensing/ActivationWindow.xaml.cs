/*
 * Shows a trial or licence status and lets the user activate a key, retry an unreachable server,
 * deactivate this PC or open a purchase page. ApplyStatus turns a status into text, button
 * visibility and the CanRun flag. The handlers call the trial manager under a wait cursor and feed
 * the refreshed status back through ApplyStatus. Activation and a successful retry close the
 * dialog with DialogResult true, so the caller reads CanRun after it returns.
 */
using System;
using System.Windows;
using System.Windows.Input;

namespace FT710Remote.Licensing;

public partial class ActivationWindow : Window
{
    private readonly TrialManager _trial;

    /// <summary>True when the user may now run the app (still trialling or licensed).</summary>
    public bool CanRun { get; private set; }

    public ActivationWindow(TrialManager trial, TrialStatus status)
    {
        _trial = trial;
        InitializeComponent();
        ApplyStatus(status);
    }

    private void ApplyStatus(TrialStatus status)
    {
        // Expired and Offline leave CanRun false, so closing the window in those states does not
        // let the app run.
        CanRun = status.State is TrialState.Trial or TrialState.Licensed;

        // With DaysRemaining 1 the text reads "1 day"; with 3 it reads "3 days".
        StatusText.Text = status.State switch
        {
            TrialState.Trial =>
                $"Your free trial has {status.DaysRemaining} day" +
                $"{(status.DaysRemaining == 1 ? "" : "s")} remaining.\n" +
                "Enter a licence key to activate, or close this window to continue your trial.",
            TrialState.Expired =>
                $"Your {_trial.TrialDays}-day free trial has ended on this PC.\n" +
                "Please purchase a licence key to continue using 710 Console.",
            TrialState.Licensed =>
                "Your licence is active on this PC.",
            TrialState.Offline =>
                status.Message ?? "The licence server could not be reached.",
            _ => ""
        };

        // For Offline the message is already in StatusText, so it is cleared here rather than
        // shown twice.
        ErrorText.Text = status.State != TrialState.Offline ? status.Message ?? "" : "";

        // Retry is shown only for Offline, and Deactivate only for Licensed.
        RetryButton.Visibility = status.State == TrialState.Offline
            ? Visibility.Visible : Visibility.Collapsed;
        DeactivateButton.Visibility = status.State == TrialState.Licensed
            ? Visibility.Visible : Visibility.Collapsed;
    }

    private void Activate_Click(object sender, RoutedEventArgs e)
    {
        string key = KeyBox.Text.Trim();
        // Because the key is trimmed first, input that is only whitespace is rejected here and
        // never reaches the trial manager.
        if (string.IsNullOrEmpty(key))
        {
            ErrorText.Text = "Please paste your licence key.";
            return;
        }

        (bool activated, string message) = WithBusyCursor(() => _trial.ActivateLicence(key));
        if (!activated)
        {
            // The window stays open and CanRun keeps its value, so the user can correct the key
            // and try again.
            ErrorText.Text = message;
            return;
        }

        MessageBox.Show(this, message + "\nThank you for supporting 710 Console!",
            "Activated", MessageBoxButton.OK, MessageBoxImage.Information);
        CanRun = true;
        DialogResult = true;
    }

    /// <summary>Shows the wait cursor while a synchronous call runs.</summary>
    private T WithBusyCursor<T>(Func<T> work)
    {
        Cursor previous = Cursor;
        Cursor = Cursors.Wait;
        // The finally block restores the cursor even if the work throws. The exception still
        // propagates to the caller.
        try { return work(); }
        finally { Cursor = previous; }
    }

    private void Retry_Click(object sender, RoutedEventArgs e)
    {
        ApplyStatus(WithBusyCursor(_trial.Check));
        // The dialog closes only if the refreshed status is Trial or Licensed; otherwise it stays
        // open showing the new status.
        if (CanRun)
        {
            DialogResult = true;
        }
    }

    private void Deactivate_Click(object sender, RoutedEventArgs e)
    {
        MessageBoxResult confirm = MessageBox.Show(this,
            "Remove this PC from your licence? 710 Console will stop working here " +
            "until you activate again.",
            "Deactivate", MessageBoxButton.YesNo, MessageBoxImage.Question);
        if (confirm != MessageBoxResult.Yes) return;

        (bool done, string message) = WithBusyCursor(_trial.DeactivateThisPc);
        if (!done)
        {
            ErrorText.Text = message;
            return;
        }

        MessageBox.Show(this, message, "Deactivated", MessageBoxButton.OK, MessageBoxImage.Information);
        // The status is re-checked so the text, the buttons and CanRun match the deactivated state
        // while the window stays open.
        ApplyStatus(WithBusyCursor(_trial.Check));
    }

    private void Purchase_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(
                "https://paypal.me/consolevendor") { UseShellExecute = true });
        }
        catch
        {
            // If the browser cannot be launched, the address is shown as text instead.
            ErrorText.Text = "Could not open browser. Visit https://paypal.me/consolevendor";
        }
    }
}
