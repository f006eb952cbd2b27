using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using FT710Remote.Cat;
using FT710Remote.Macros;
using FT710Remote.ViewModels;

namespace FT710Remote;

/// <summary>
/// The CAT macro panel.
///
/// A left click on a filled button sends its commands to the radio; a left click on an empty one opens the
/// editor. A right click opens the editor on that button, so there is always a way to change it. The Edit
/// toggle shows the editor for all buttons at once.
/// </summary>
public partial class MacrosWindow : Window
{
    private readonly MainViewModel _vm;
    private MacroStore.Data _data;
    private bool _sending;

    public MacrosWindow(MainViewModel vm)
    {
        _vm = vm;
        InitializeComponent();
        _data = MacroStore.Load();

        // Put it back where it was last used, but never somewhere it cannot be reached from — a display may
        // have been unplugged since, and a window off the right of the display has no close button.
        if (_data.Left is { } left && _data.Top is { } top && OnScreen(left, top))
        {
            WindowStartupLocation = WindowStartupLocation.Manual;
            Left = left;
            Top = top;
        }

        ShowButtons();

        Closing += (_, _) =>
        {
            _data.Left = Left;
            _data.Top = Top;
            MacroStore.Save(_data);
        };
    }

    // Any part of the window still showing on a display counts; a sliver is enough to drag it back.
    private static bool OnScreen(double left, double top) =>
        left >= SystemParameters.VirtualScreenLeft - 50
        && top >= SystemParameters.VirtualScreenTop - 10
        && left < SystemParameters.VirtualScreenLeft + SystemParameters.VirtualScreenWidth - 100
        && top < SystemParameters.VirtualScreenTop + SystemParameters.VirtualScreenHeight - 60;

    private void ShowButtons()
    {
        ButtonsPanel.ItemsSource = null;
        // A new list each time, so nothing else holds the reference. The null first makes the
        // panel rebuild even when the source looks the same.
        ButtonsPanel.ItemsSource = _data.Buttons.Select(b => new MacroButton
        {
            Name = string.IsNullOrWhiteSpace(b.Name) ? (b.IsEmpty ? "—" : "Macro") : b.Name,
            Commands = b.IsEmpty ? "Empty. Right-click to edit." : b.Commands,
        }).ToList();
    }

    private async void Macro_Click(object sender, RoutedEventArgs e)
    {
        if (sender is not FrameworkElement { Tag: MacroButton button }) return;

        // Tag holds the MacroButton built by ShowButtons. IndexOf compares references, so two
        // buttons with the same name and commands still give their own index.
        var index = ((List<MacroButton>)ButtonsPanel.ItemsSource).IndexOf(button);
        if (index < 0) return;
        // Buttons and _data.Buttons are built in the same order, so an index into one picks the
        // same slot in the other.
        var slot = _data.Buttons[index];

        if (slot.IsEmpty)
        {
            StartEditing(index);
            return;
        }

        // The commands are parsed before the connection checks, so a badly written macro reports
        // its own problem even with the radio offline.
        var (commands, problem) = MacroStore.Parse(slot.Commands);
        if (problem != null)
        {
            Status(problem, true);
            return;
        }

        if (!_vm.IsConnected)
        {
            Status("Connect the radio first.", true);
            return;
        }

        // The radio is asked through whichever PC holds the USB cable. While a Remote operator has the link,
        // that is not this application, and the macro has nowhere to go. Say so rather than pretending.
        if (_vm.IsRemoteClientConnected)
        {
            Status("Macros work on a radio connected to this PC, not over Remote yet.", true);
            return;
        }

        // Two fingers, two clicks: a second click while the first is still going would interleave the two
        // commands and the radio would answer a question neither asked. Ignore it rather than queue it.
        if (_sending) return;
        // Cleared in finally, so a command that throws does not lock out every later click.
        _sending = true;

        var name = string.IsNullOrWhiteSpace(slot.Name) ? $"Macro {index + 1}" : slot.Name;
        Status($"Sending {name}…", false);

        // Read on the UI thread before the work moves to the thread pool.
        var radio = _vm.LocalRadio;
        try
        {
            // The commands go one after another with a short pause between them; the answer to the last
            // query is what gets shown.
            var reply = await Task.Run(async () =>
            {
                string? answer = null;
                foreach (var command in commands)
                {
                    var isQuery = CatCommandClassifier.ExpectsReply(command);
                    // The 600 is passed with every command. A command that is not a query still
                    // goes through the same call, but its response is not kept.
                    var response = radio.ExecuteExternalCat("macro", command, isQuery, 600);
                    if (isQuery) answer = response;
                    // The 40 ms pause also follows the last command, so a macro of n commands
                    // takes at least n × 40 ms. Three commands take 120 ms.
                    await Task.Delay(40);
                }
                return answer;
            });

            // The commands are joined with no separator.
            Status($"Sent {name}: " + string.Join("", commands) +
                   (reply is { Length: > 0 } ? $"  Radio answered {reply}" : ""), false);
        }
        catch (Exception ex)
        {
            Status($"{name} stopped: {ex.Message}", true);
        }
        finally
        {
            _sending = false;
        }
    }

    private void Macro_RightClick(object sender, MouseButtonEventArgs e)
    {
        if (sender is not FrameworkElement { Tag: MacroButton button }) return;
        // Unlike a left click, this passes -1 through when the button is not found. StartEditing
        // then opens the editor without moving focus.
        StartEditing(((List<MacroButton>)ButtonsPanel.ItemsSource).IndexOf(button));
        e.Handled = true;
    }

    /// <summary>One line of the editor.</summary>
    public sealed class EditorRow
    {
        public int Number { get; init; }
        public string Name { get; set; } = "";
        public string Commands { get; set; } = "";
    }

    private void StartEditing(int focusIndex)
    {
        // The rows are copies, so typing in the editor does not change _data until Save. Cancel
        // throws the rows away.
        EditorRows.ItemsSource = _data.Buttons.Select((b, i) => new EditorRow
        {
            Number = i + 1,
            Name = b.Name,
            Commands = b.Commands,
        }).ToList();

        if (EditToggle.IsChecked != true)
        {
            // Checking the toggle calls ApplyEditMode, which shows the editor.
            EditToggle.IsChecked = true;
        }
        else
        {
            ApplyEditMode();
        }

        // -1 means open the editor with no row focused, as the Edit toggle does.
        if (focusIndex < 0) return;

        // After the layout pass, so the container exists and can be asked for where it is.
        Dispatcher.BeginInvoke(new Action(() =>
        {
            if (EditorRows.ItemContainerGenerator.ContainerFromIndex(focusIndex) is FrameworkElement row)
            {
                row.BringIntoView();
                // The two text boxes in the row are name then commands; put the cursor where the work is.
                FindTextBoxes(row).LastOrDefault()?.Focus();
            }
        }), System.Windows.Threading.DispatcherPriority.Loaded);
    }

    private static IEnumerable<TextBox> FindTextBoxes(DependencyObject parent)
    {
        // This is a depth-first walk, so text boxes come out in tree order and the last one is the
        // commands box.
        for (int i = 0; i < System.Windows.Media.VisualTreeHelper.GetChildrenCount(parent); i++)
        {
            var child = System.Windows.Media.VisualTreeHelper.GetChild(parent, i);
            if (child is TextBox box) yield return box;
            foreach (var inner in FindTextBoxes(child)) yield return inner;
        }
    }

    private void EditToggle_Changed(object sender, RoutedEventArgs e)
    {
        // Opening the editor for the first time needs the data loaded into it.
        if (EditToggle.IsChecked == true && EditorRows.ItemsSource == null)
        {
            StartEditing(-1);
            return;
        }
        ApplyEditMode();
    }

    private void ApplyEditMode()
    {
        var editing = EditToggle.IsChecked == true;
        EditorPanel.Visibility = editing ? Visibility.Visible : Visibility.Collapsed;
        ButtonsPanel.Visibility = editing ? Visibility.Collapsed : Visibility.Visible;
        // Clearing the rows makes the next opening reload from _data, so edits that were never
        // saved do not come back.
        if (!editing) EditorRows.ItemsSource = null;

        Status(editing
            ? "Give each button a name and its CAT commands, then Save."
            : "Click a button to send it to the radio. Right-click a button to edit it.", false);
    }

    private void Save_Click(object sender, RoutedEventArgs e)
    {
        if (EditorRows.ItemsSource is not List<EditorRow> rows) return;

        // Check every line before taking any of them, so a typo in button three does not throw away
        // the names typed into button one.
        foreach (var row in rows)
        {
            // A blank line is allowed and saves as an empty button.
            if (string.IsNullOrWhiteSpace(row.Commands)) continue;
            var (_, problem) = MacroStore.Parse(row.Commands);
            if (problem != null)
            {
                Status($"Button {row.Number}: {problem}", true);
                return;
            }
        }

        // The rows replace the whole list, keeping the editor's order and count.
        _data.Buttons = rows.Select(r => new MacroButton
        {
            Name = r.Name.Trim(),
            Commands = r.Commands.Trim(),
        }).ToList();

        MacroStore.Save(_data);
        ShowButtons();
        EditToggle.IsChecked = false;
        Status("Saved.", false);
    }

    private void Cancel_Click(object sender, RoutedEventArgs e)
    {
        // Back to the stored data, which is still the last Save.
        EditToggle.IsChecked = false;
    }

    private void Status(string text, bool problem)
    {
        StatusText.Text = text;
        // This is a resource reference, so the colour follows the "Orange" and "Cyan" resources if
        // they change.
        StatusText.SetResourceReference(TextBlock.ForegroundProperty, problem ? "Orange" : "Cyan");
    }
}
