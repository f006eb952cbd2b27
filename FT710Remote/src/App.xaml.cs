using System.Windows;
using FT710Remote.Licensing;
using FT710Remote.ViewModels;

namespace FT710Remote;

/// <summary>
/// The start: the licence gate first, then the radio link on the serial port named by the first
/// argument (baud as the optional second), then the macros window.
/// </summary>
public partial class App : Application
{
    private const int DefaultBaud = 38400;

    private MainViewModel? _vm;

    protected override void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);

        // Shown at every start, so a licensed PC can deactivate and a trial sees its days. The
        // shutdown mode stays explicit until the main window exists, or closing this dialog would
        // end the program.
        var trial = new TrialManager();
        var activation = new ActivationWindow(trial, trial.Check());
        activation.ShowDialog();
        if (!activation.CanRun)
        {
            Shutdown();
            return;
        }

        _vm = new MainViewModel();
        if (e.Args.Length > 0)
        {
            var baud = e.Args.Length > 1 && int.TryParse(e.Args[1], out var b) ? b : DefaultBaud;
            try
            {
                _vm.LocalRadio.Open(e.Args[0], baud);
            }
            catch (Exception ex)
            {
                // Carry on unconnected; the macros window then asks for the radio.
                MessageBox.Show($"Could not open the radio on {e.Args[0]}: {ex.Message}",
                    "FT710Remote", MessageBoxButton.OK, MessageBoxImage.Warning);
            }
        }

        MainWindow = new MacrosWindow(_vm);
        ShutdownMode = ShutdownMode.OnMainWindowClose;
        MainWindow.Show();
    }

    protected override void OnExit(ExitEventArgs e)
    {
        _vm?.LocalRadio.Dispose();
        base.OnExit(e);
    }
}
