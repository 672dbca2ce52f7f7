/*
 * Builds the whole Recovery UI in code in the constructor, then on Loaded runs the hardware scan
 * and the diagnostics check at the same time. The scan fills the facts shown in the Hardware list
 * and enables Export only if it succeeds. The check fills the diagnostics list and creates one
 * bound TestRow per item. SetItem keeps that list and its rows in step by key. Every diagnostic
 * change, sign-in and sign-out re-evaluates the upload gate text. The gateway client is shared
 * with the export dialog and disposed when this window closes.
 */
using System.Collections.ObjectModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Media;
using LordeLio.Core.Diagnostics;
using LordeLio.Core.Inventory;
using LordeLio.Windows.Diagnostics;
using LordeLio.Windows.Inventory;

namespace JalnoVex;

/// <summary>
/// The Recovery window: scans the hardware, runs the diagnostics and their tests, signs in to
/// LorroRex through the gateway, and opens Export &amp; Routing. Built in code like ExportWindow;
/// the XAML declares only the window.
/// </summary>
public partial class MainWindow : Window
{
    /// <summary>
    /// The diagnostic keys whose rows have a Run action.
    /// </summary>
    private static readonly string[] Actions = ["activation", "device-manager", "sound", "camera", "microphone", "keyboard", "antivirus"];

    private readonly WindowsHardwareInventoryService inventoryService = new();
    private readonly WindowsDiagnosticService diagnosticService = new();
    private readonly GatewayClient gateway = new();
    /// <summary>
    /// Starts with a placeholder row that has no reading; ScanAsync clears it on both success and
    /// failure.
    /// </summary>
    private readonly ObservableCollection<HardwareFact> facts = [new HardwareFact { Label = "Hardware" }];
    /// <summary>
    /// Items are whole records that SetItem replaces by key rather than mutates; the screen shows
    /// them through the TestRow bindings, not through this list.
    /// </summary>
    private readonly List<DiagnosticItem> diagnostics = [];
    /// <summary>
    /// Parallel to diagnostics: one row per item, with the row's Id equal to the item's Key.
    /// </summary>
    private readonly ObservableCollection<TestRow> testRows = [];
    private readonly StackPanel testPanel = new();
    private readonly TextBox identifier = new() { MinWidth = 180 };
    private readonly PasswordBox password = new() { MinWidth = 160, Padding = new Thickness(7), MinHeight = 31 };
    private readonly CheckBox usePin = new() { Content = "Use PIN", Margin = new Thickness(0, 22, 13, 0) };
    private readonly TextBlock scanStatus = StatusText(), signInStatus = StatusText(), gateStatus = StatusText();
    /// <summary>
    /// Assigned in the constructor because their click handlers call instance methods, which field
    /// initializers cannot reference.
    /// </summary>
    private readonly Button signInButton, signOutButton, exportButton;
    /// <summary>
    /// Stays null until a scan succeeds; the export button is enabled only then, which is what the
    /// null-forgiving use in the export handler relies on.
    /// </summary>
    private InventorySnapshot? inventory;

    private static TextBlock StatusText() => new() { TextWrapping = TextWrapping.Wrap, FontSize = 12, Foreground = Brushes.SlateGray, Margin = new Thickness(0, 8, 0, 4) };

    public MainWindow()
    {
        InitializeComponent();
        Background = new SolidColorBrush(Color.FromRgb(240, 244, 248));
        // The Content set here replaces whatever InitializeComponent loaded.
        var scroll = new ScrollViewer { VerticalScrollBarVisibility = ScrollBarVisibility.Auto }; Content = scroll;
        var root = new StackPanel { Margin = new Thickness(24) }; scroll.Content = root;
        root.Children.Add(new TextBlock { Text = "LordeLio for PC | Recovery", FontSize = 21, FontWeight = FontWeights.Bold, Foreground = Brushes.DarkSlateGray, Margin = new Thickness(0, 0, 0, 17) });

        var account = ExportWindow.Section(root, "LorroRex Sign-in");
        var fields = new WrapPanel();
        fields.Children.Add(ExportWindow.FieldControl("USER", identifier)); fields.Children.Add(ExportWindow.FieldControl("PASSWORD / PIN", password)); fields.Children.Add(usePin);
        signInButton = ExportWindow.Button("Sign In", async (_, _) => await SignInAsync());
        signOutButton = ExportWindow.Button("Sign Out", async (_, _) => await SignOutAsync());
        // Stays disabled until a sign-in leaves the gateway signed in.
        signOutButton.IsEnabled = false;
        fields.Children.Add(signInButton); fields.Children.Add(signOutButton);
        account.Children.Add(fields); account.Children.Add(signInStatus);
        signInStatus.Text = "Not signed in.";

        var hardware = ExportWindow.Section(root, "Hardware");
        var grid = new GridView();
        grid.Columns.Add(new GridViewColumn { Header = "Component", Width = 300, DisplayMemberBinding = new Binding(nameof(HardwareFact.Label)) });
        grid.Columns.Add(new GridViewColumn { Header = "Reading", Width = 620, DisplayMemberBinding = new Binding(nameof(HardwareFact.Value)) });
        hardware.Children.Add(new ListView { ItemsSource = facts, View = grid, MaxHeight = 320 });
        hardware.Children.Add(scanStatus);

        var tests = ExportWindow.Section(root, "Diagnostics");
        tests.Children.Add(testPanel);
        // A placeholder that CheckAsync removes when it succeeds or fails.
        testPanel.Children.Add(new TextBlock { Text = "Checking...", Foreground = Brushes.SlateGray });
        tests.Children.Add(gateStatus);

        // The lambda reads inventory and the user name when clicked, not when built; ShowDialog
        // blocks this window until the export dialog closes.
        exportButton = ExportWindow.Button("Export & Routing", (_, _) => new ExportWindow(this, inventory!, diagnostics, testRows, gateway, identifier.Text.Trim()).ShowDialog());
        exportButton.IsEnabled = false;
        root.Children.Add(exportButton);

        Closed += (_, _) => gateway.Dispose();
        // Both tasks start on the UI thread, so their continuations return there and can touch
        // controls; each catches its own errors, so one failing does not stop the other.
        Loaded += async (_, _) => await Task.WhenAll(ScanAsync(), CheckAsync());
    }

    private async Task ScanAsync()
    {
        // Progress captures the UI synchronization context when it is constructed, so reports
        // update the label on the UI thread; the third of nine sections reads "Read <title> (3 of
        // 9).".
        var progress = new Progress<InventoryProgress>(report => scanStatus.Text = $"Read {report.Section.Title} ({report.Completed} of {report.Total}).");
        try
        {
            inventory = await inventoryService.ScanAsync(progress);
            facts.Clear();
            foreach (var section in inventory.Sections)
            {
                // A section with a message gets one row labelled with its bare title, and each
                // value gets a "Title | Label" row; a section "Disk" with Model and Size values
                // adds "Disk | Model" and "Disk | Size".
                if (section.Message is not null) facts.Add(new HardwareFact { Label = section.Title, Value = section.Message });
                foreach (var value in section.Values) facts.Add(new HardwareFact { Label = $"{section.Title} | {value.Label}", Value = value.Value });
            }
            // The 0.0 format rounds to one decimal: 12.34 seconds shows as "12.3 s".
            scanStatus.Text = $"Scan finished in {inventory.Elapsed.TotalSeconds:0.0} s.";
            // Reached only on success; any failure, even after inventory was assigned, leaves
            // Export disabled.
            exportButton.IsEnabled = true;
        }
        catch (Exception ex) { facts.Clear(); facts.Add(new HardwareFact { Label = "Hardware", Value = "Not read" }); scanStatus.Text = "Hardware scan failed: " + ex.Message; }
    }

    private async Task CheckAsync()
    {
        try
        {
            // Appends, relying on CheckAsync running once from Loaded while the list is empty.
            diagnostics.AddRange((await diagnosticService.CheckAsync()).Items);
            testPanel.Children.Clear();
            foreach (var item in diagnostics) AddRow(item);
        }
        catch (Exception ex) { testPanel.Children.Clear(); testPanel.Children.Add(new TextBlock { Text = "Diagnostics failed: " + ex.Message, TextWrapping = TextWrapping.Wrap }); }
        // Runs after a failure too, so the gate text reflects an empty list.
        UpdateGate();
    }

    /// <summary>
    /// One line per diagnostic: title, status and detail bound to its TestRow, and a Run button
    /// for a row with an action.
    /// </summary>
    private void AddRow(DiagnosticItem item)
    {
        // A key in Actions still counts as automatic when its item is NotApplicable; such a camera
        // row gets "Automatic" and no Run button.
        var interactive = Actions.Contains(item.Key) && item.State != DiagnosticState.NotApplicable;
        var row = new TestRow(item.Key, item.Title, interactive ? "Interactive" : "Automatic") { Status = Status(item.State), Detail = Detail(item) };
        testRows.Add(row);
        var line = new DockPanel { Margin = new Thickness(0, 0, 0, 8) };
        var run = ExportWindow.Button("Run", async (_, _) => await RunAsync(row));
        // The button's IsEnabled follows the row's CanRun through a binding whose Source is the
        // row.
        run.SetBinding(IsEnabledProperty, new Binding(nameof(TestRow.CanRun)) { Source = row });
        // Collapsed, not Hidden, so automatic rows reserve no space for the button.
        run.Visibility = interactive ? Visibility.Visible : Visibility.Collapsed;
        // The button is docked and added before the text because DockPanel stretches its last
        // child over the remaining space.
        DockPanel.SetDock(run, Dock.Right);
        line.Children.Add(run);
        var text = new StackPanel();
        text.Children.Add(new TextBlock { Text = row.Title, FontWeight = FontWeights.Bold });
        var status = new TextBlock { Foreground = Brushes.DarkSlateGray }; status.SetBinding(TextBlock.TextProperty, new Binding(nameof(TestRow.Status)) { Source = row });
        var detail = new TextBlock { TextWrapping = TextWrapping.Wrap, FontSize = 11, Foreground = Brushes.SlateGray }; detail.SetBinding(TextBlock.TextProperty, new Binding(nameof(TestRow.Detail)) { Source = row });
        text.Children.Add(status); text.Children.Add(detail);
        line.Children.Add(text);
        testPanel.Children.Add(line);
    }

    /// <summary>
    /// Runs a row's action. The row reads Running meanwhile; the manual tests (sound, camera,
    /// microphone, keyboard) end with the technician's Pass or Fail. An error shows in the row's
    /// Detail and the item keeps its earlier state.
    /// </summary>
    private async Task RunAsync(TestRow row)
    {
        // Rows are made only from diagnostics, so First finds the matching item.
        var item = diagnostics.First(value => value.Key == row.Id);
        // item still holds the earlier state; restoring it later undoes this Running state.
        SetItem(item with { State = DiagnosticState.Running });
        try
        {
            switch (row.Id)
            {
                case "activation":
                    diagnosticService.OpenActivationSettings();
                    SetItem(await diagnosticService.CheckActivationAsync());
                    // Returning skips the verdict prompt; the state comes from the fresh
                    // activation check.
                    return;
                case "device-manager":
                    diagnosticService.OpenDeviceManager();
                    // Only opens the tool; setting the earlier item undoes Running without asking
                    // for a verdict.
                    SetItem(item);
                    return;
                case "antivirus":
                    var scanned = await diagnosticService.RunDefenderQuickScanAsync();
                    SetItem(scanned);
                    // Any result other than Pass, Warning included, also opens Windows Security.
                    if (scanned.State != DiagnosticState.Pass) diagnosticService.OpenWindowsSecurity();
                    return;
                // Cases are tried in order: sound with a null or empty device list opens settings,
                // otherwise the speaker test plays. Both paths go on to the verdict.
                case "sound" when item.Devices is not { Count: > 0 }: diagnosticService.OpenSoundSettings(); break;
                case "sound": await diagnosticService.PlaySpeakerTestAsync(); break;
                case "camera": diagnosticService.OpenCamera(); break;
                case "microphone": diagnosticService.OpenSoundSettings(); break;
                // ShowKeyboardTest blocks until its dialog closes, so the verdict prompt follows
                // the test.
                case "keyboard": ShowKeyboardTest(); break;
            }

            // Cancel, or closing the box, falls to the default arm and restores the earlier item.
            var verdict = MessageBox.Show(this, $"Did the {row.Title} test pass?", "Technician Verdict", MessageBoxButton.YesNoCancel, MessageBoxImage.Question);
            SetItem(verdict switch
            {
                MessageBoxResult.Yes => item with { State = DiagnosticState.Pass, Detail = "Passed the technician's test." },
                MessageBoxResult.No => item with { State = DiagnosticState.Fail, Detail = "Failed the technician's test." },
                _ => item
            });
        }
        catch (Exception ex)
        {
            // Must come before writing Detail, because SetItem overwrites Detail from the item.
            SetItem(item);
            row.Detail = $"{row.Title} could not run: {ex.Message}";
        }
    }

    /// <summary>Shows every key pressed until the technician closes the dialog.</summary>
    private void ShowKeyboardTest()
    {
        // A sorted set shows each key once in string order; pressing B, A, B shows "A  B".
        var keys = new SortedSet<string>();
        var pressed = new TextBlock { Text = "Press each key, then close this window.", TextWrapping = TextWrapping.Wrap, FontSize = 15, Margin = new Thickness(18) };
        var dialog = new Window { Owner = this, Title = "Keyboard Test", Width = 620, Height = 340, WindowStartupLocation = WindowStartupLocation.CenterOwner, Content = pressed };
        dialog.PreviewKeyDown += (_, e) =>
        {
            // Keys pressed with Alt arrive as Key.System with the real key in SystemKey; without
            // this, Alt+F would show as "System".
            keys.Add((e.Key == Key.System ? e.SystemKey : e.Key).ToString());
            pressed.Text = "Keys pressed: " + string.Join("  ", keys);
            // Marks the key handled so no other handler in the dialog receives it.
            e.Handled = true;
        };
        dialog.ShowDialog();
    }

    /// <summary>Replaces the diagnostic with the same key, so the list and its row change together.</summary>
    private void SetItem(DiagnosticItem item)
    {
        // Replacing the item in place keeps its position in the list.
        diagnostics[diagnostics.FindIndex(value => value.Key == item.Key)] = item;
        var row = testRows.First(value => value.Id == item.Key);
        row.Status = Status(item.State);
        row.Detail = Detail(item);
        // Every state change re-evaluates the upload gate.
        UpdateGate();
    }

    /// <summary>
    /// Warning shows as "Review"; NotApplicable and any other state show "N/A".
    /// </summary>
    private static string Status(DiagnosticState state) => state switch
    {
        DiagnosticState.Ready => "Pending",
        DiagnosticState.Running => "Running",
        DiagnosticState.Pass => "Pass",
        DiagnosticState.Fail => "Fail",
        DiagnosticState.Warning => "Review",
        _ => "N/A"
    };

    /// <summary>
    /// Detail "2 found" with devices A and B gives "2 found (A, B)"; a null or empty device list
    /// gives the detail alone.
    /// </summary>
    private static string Detail(DiagnosticItem item)
        => item.Devices is { Count: > 0 } devices ? $"{item.Detail} ({string.Join(", ", devices)})" : item.Detail;

    private void UpdateGate()
    {
        var gate = DiagnosticUploadGate.Evaluate(diagnostics, gateway.IsSignedIn);
        // An incomplete state overrides the rest; complete with a failure while signed out reads
        // "Tests complete with failures, which the upload reports. Sign in to upload.".
        gateStatus.Text = !gate.TestsComplete ? "Tests incomplete: finish every applicable test before uploading."
            : (gate.HasFailedTests ? "Tests complete with failures, which the upload reports. " : "All tests complete. ")
              + (gate.CanUpload ? "Ready to upload." : "Sign in to upload.");
    }

    private async Task SignInAsync()
    {
        // Disabled while a login is pending so it cannot be sent twice.
        signInButton.IsEnabled = false;
        try
        {
            // The identifier is sent untrimmed here, while Export is given the trimmed text; a
            // null IsChecked counts as unchecked.
            var session = await gateway.LoginAsync(identifier.Text, password.Password, usePin.IsChecked == true);
            signInStatus.Text = "Signed in as " + session.User.DisplayName + ".";
        }
        catch (Exception ex) { signInStatus.Text = "Sign-in failed: " + ex.Message; }
        finally { password.Clear(); signInButton.IsEnabled = true; signOutButton.IsEnabled = gateway.IsSignedIn; UpdateGate(); }
    }

    private async Task SignOutAsync()
    {
        // The status and buttons change only after the logout call completes.
        await gateway.LogoutAsync();
        signInStatus.Text = "Signed out.";
        signOutButton.IsEnabled = false;
        UpdateGate();
    }
}
