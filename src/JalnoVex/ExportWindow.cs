/*
 * Routes one machine's inventory snapshot, diagnostics and test results to three destinations: a
 * unit record written through the gateway's authenticated resolve and commit endpoints, a Sheets
 * row uploaded through the broker client, and a JSON file saved locally. Writing a unit takes two
 * steps: a server preflight, then a confirmed commit. A successful preflight is saved as a key
 * string built from the current inputs, and commit proceeds only while a freshly built key still
 * equals it. The Sheets path has a similar rule: project lookup, then duplicate check, then
 * upload, with the duplicateChecked flag cleared by edits to any input the check depends on. A
 * shared busy flag and SetEnabled keep the async operations from overlapping.
 */
using System.Net.Http;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using LordeLio.Core.Diagnostics;
using LordeLio.Core.Inventory;
using LordeLio.FennoVex;
using LordeLio.GoogleSheets;

namespace JalnoVex;

internal sealed class ExportWindow : Window
{
    /// <summary>
    /// Pairs a lot with its full ancestor path; the lot ComboBox renders items through ToString, so
    /// each entry reads like "Parent  /  Child   [#42]".
    /// </summary>
    private sealed record LotChoice(SolderioLot Lot, string Path)
    {
        public override string ToString() => $"{Path}   [#{Lot.LotId}]";
    }

    private readonly InventorySnapshot inventory; private readonly IReadOnlyList<DiagnosticItem> diagnostics; private readonly IReadOnlyList<TestRow> testRows; private readonly GatewayClient gateway; private readonly BrokerSheetsClient sheets;
    private readonly ComboBox lot = new() { MinWidth = 310 }; private readonly ComboBox category = new() { MinWidth = 210 }; private readonly ComboBox project = new() { MinWidth = 320 }; private readonly ComboBox duplicateAction = new() { MinWidth = 140 };
    private readonly TextBox assetTag = new() { MinWidth = 145 }, empId = new() { MinWidth = 110 }, technician = new() { MinWidth = 180 }, comments = new() { MinWidth = 700 };
    private readonly CheckBox showHidden = new() { Content = "Show Hidden Sheets" };
    private readonly TextBlock solderioStatus = StatusText(), sheetStatus = StatusText();
    private readonly Button preflightButton, commitButton, loadProjectsButton, duplicateButton, uploadButton;
    /// <summary>
    /// options stays null until LoadLotsAsync succeeds, and that keeps preflight disabled;
    /// existingUnitId comes from the last resolve; a null preflightKey means no valid preflight
    /// exists; busy is set for the length of every network operation.
    /// </summary>
    private SolderioCreationOptions? options; private int? existingUnitId; private string? preflightKey; private bool busy, duplicateChecked;
    /// <summary>
    /// Read once at construction from the inventory's identity section; each is an empty string
    /// when the section or label is absent.
    /// </summary>
    private readonly string serial, systemUuid, username;

    /// <summary>
    /// Shared styling for the two status lines, which carry every progress and error message in
    /// their sections.
    /// </summary>
    private static TextBlock StatusText() => new() { TextWrapping = TextWrapping.Wrap, FontSize = 12, Foreground = Brushes.SlateGray, Margin = new Thickness(0, 10, 0, 6) };

    /// <summary>
    /// The window owns the Sheets client it creates here and disposes it when the window closes;
    /// the gateway is shared with the caller and is not disposed.
    /// </summary>
    public ExportWindow(Window owner, InventorySnapshot inventory, IReadOnlyList<DiagnosticItem> diagnostics, IReadOnlyList<TestRow> tests, GatewayClient gateway, string loginIdentifier)
    {
        Owner = owner; this.inventory = inventory; this.diagnostics = diagnostics; this.testRows = tests; this.gateway = gateway; sheets = new BrokerSheetsClient(gateway); username = loginIdentifier;
        serial = Field("identity", "Serial number"); systemUuid = Field("identity", "System UUID");
        Title = "LordeLio for PC | Export & Routing"; Width = 1010; Height = 770; MinWidth = 900; MinHeight = 630; WindowStartupLocation = WindowStartupLocation.CenterOwner;
        Background = new SolidColorBrush(Color.FromRgb(240, 244, 248));
        var scroll = new ScrollViewer { VerticalScrollBarVisibility = ScrollBarVisibility.Auto }; Content = scroll;
        var root = new StackPanel { Margin = new Thickness(24) }; scroll.Content = root;
        root.Children.Add(new TextBlock { Text = "LordeLio for PC | Export & Routing", FontSize = 21, FontWeight = FontWeights.Bold, Foreground = Brushes.DarkSlateGray });
        root.Children.Add(new TextBlock { Text = "Controlled inventory preflight / commit • Google Sheets • Local diagnostic report", FontSize = 11, Foreground = Brushes.SlateGray, Margin = new Thickness(0, 3, 0, 17) });

        var solderio = Section(root, "LorroRex Inventory");
        var identity = new WrapPanel();
        identity.Children.Add(FieldControl("LOT (PARENT / CHILD)", lot));
        identity.Children.Add(FieldControl("UNIT CATEGORY", category));
        identity.Children.Add(FieldControl("ASSET TAG (OPTIONAL)", assetTag));
        solderio.Children.Add(identity);
        var actions = new WrapPanel { Margin = new Thickness(0, 10, 0, 0) };
        // The buttons are assigned in the constructor because they are readonly fields whose
        // handlers call the instance's async operations.
        preflightButton = Button("Resolve Unit (Preflight)", async (_, _) => await ResolveAsync());
        commitButton = Button("Commit to LorroRex", async (_, _) => await CommitAsync());
        // Commit stays disabled until a successful preflight sets preflightKey, and SetEnabled
        // keeps enforcing that later.
        commitButton.IsEnabled = false;
        actions.Children.Add(preflightButton); actions.Children.Add(commitButton); solderio.Children.Add(actions);
        solderioStatus.Text = "Sign in on the Recovery window before routing inventory."; solderio.Children.Add(solderioStatus);
        // Changing the lot or category invalidates any preflight, because both are part of the
        // preflight key.
        lot.SelectionChanged += (_, _) => InvalidatePreflight();
        category.SelectionChanged += (_, _) => InvalidatePreflight();
        // The asset tag is also part of the duplicate check, so an edit requires a new one.
        assetTag.TextChanged += (_, _) => { InvalidatePreflight(); duplicateChecked = false; };

        var sheetsSection = Section(root, "vC Sheets Upload");
        // Prefills only when the trimmed login contains nothing but letters, digits, underscore or
        // hyphen; for example "jdoe_1" becomes "JDOE_1", while a login containing "@" leaves the
        // box empty.
        empId.Text = System.Text.RegularExpressions.Regex.IsMatch(username.Trim(), "^[A-Za-z0-9_\\-]+$")
            ? username.Trim().ToUpperInvariant() : "";
        // Falls back to an empty name when no session is present.
        technician.Text = gateway.Session?.User.DisplayName ?? "";
        // This placeholder text is compared literally in InvalidateProjects, CheckDuplicateAsync
        // and UploadAsync, so all of them must change together.
        project.Items.Add("Load projects to choose...");
        project.SelectedIndex = 0;
        // UploadAsync lower-cases the chosen entry before sending it, so the server receives
        // "skip", "append" or "overwrite".
        duplicateAction.ItemsSource = new[] { "Skip", "Append", "Overwrite" }; duplicateAction.SelectedIndex = 0;
        var attrs = new WrapPanel();
        attrs.Children.Add(FieldControl("EMP ID", empId)); attrs.Children.Add(FieldControl("PROJECT", project));
        attrs.Children.Add(FieldControl("TECHNICIAN", technician)); attrs.Children.Add(FieldControl("DUPLICATE ACTION", duplicateAction));
        sheetsSection.Children.Add(attrs); sheetsSection.Children.Add(FieldControl("TECHNICIAN COMMENTS / NOTES", comments));
        var sheetActions = new WrapPanel { Margin = new Thickness(0, 9, 0, 0) };
        loadProjectsButton = Button("Load Projects", async (_, _) => await LoadProjectsAsync());
        duplicateButton = Button("Check Duplicate", async (_, _) => await CheckDuplicateAsync());
        uploadButton = Button("Upload to vC Sheets", async (_, _) => await UploadAsync());
        sheetActions.Children.Add(loadProjectsButton); sheetActions.Children.Add(showHidden);
        sheetActions.Children.Add(duplicateButton); sheetActions.Children.Add(uploadButton);
        sheetsSection.Children.Add(sheetActions);
        sheetStatus.Text = "EMP ID prefills from entered LorroRex login. Confirm it matches your assigned Sheets employee ID.";
        sheetsSection.Children.Add(sheetStatus);
        // The project list depends on the employee and on hidden-sheet visibility, so changing
        // either clears the list and the duplicate check.
        empId.TextChanged += (_, _) => InvalidateProjects();
        // A duplicate check applies to one project only, so selecting another project voids it.
        project.SelectionChanged += (_, _) => duplicateChecked = false;
        showHidden.Checked += (_, _) => InvalidateProjects();
        showHidden.Unchecked += (_, _) => InvalidateProjects();

        var local = Section(root, "Local Report");
        local.Children.Add(Button("Save Local Diagnostic Report (.json)", (_, _) => SaveLocal()));
        local.Children.Add(new TextBlock { Text = "Local reports do not transmit data. Network submissions are opt-in; a preflight and explicit confirmation are required for unit changes.", FontSize = 10, Foreground = Brushes.Gray });

        root.Children.Add(Button("Close", (_, _) => Close()));
        // Releases the broker Sheets client created in the constructor.
        Closed += (_, _) => sheets.Dispose();
        // Lots are fetched only when already signed in, but SetEnabled runs in both cases so the
        // buttons reflect the sign-in state once the window appears.
        Loaded += async (_, _) => { if (gateway.IsSignedIn) await LoadLotsAsync(); SetEnabled(); };
    }

    /// <summary>
    /// Takes the first section with a matching key, then the first value whose label matches
    /// case-insensitively; it returns "" if either is missing.
    /// </summary>
    private string Field(string section, string label) =>
        inventory.Sections.FirstOrDefault(s => s.Key == section)?.Values
            .FirstOrDefault(v => v.Label.Equals(label, StringComparison.OrdinalIgnoreCase))?.Value ?? "";

    /// <summary>
    /// Adds a white bordered card to root and returns the card's inner panel, with the heading
    /// already added, for the caller to fill.
    /// </summary>
    internal static StackPanel Section(StackPanel root, string heading)
    {
        var border = new Border { Background = Brushes.White, CornerRadius = new CornerRadius(12), BorderBrush = Brushes.LightGray, BorderThickness = new Thickness(1), Padding = new Thickness(15), Margin = new Thickness(0, 0, 0, 12) };
        root.Children.Add(border);
        var panel = new StackPanel(); border.Child = panel;
        panel.Children.Add(new TextBlock { Text = heading, FontSize = 15, FontWeight = FontWeights.Bold, Margin = new Thickness(0, 0, 0, 10), Foreground = Brushes.DarkSlateGray });
        return panel;
    }
    /// <summary>
    /// Stacks a small bold caption over the control and gives text boxes and combo boxes the same
    /// padding and minimum height so they line up in a WrapPanel.
    /// </summary>
    internal static StackPanel FieldControl(string heading, FrameworkElement control)
    {
        var panel = new StackPanel { Margin = new Thickness(0, 0, 13, 10) };
        panel.Children.Add(new TextBlock { Text = heading, FontSize = 10, FontWeight = FontWeights.Bold, Foreground = Brushes.SlateGray, Margin = new Thickness(0, 0, 0, 4) });
        if (control is TextBox box) { box.Padding = new Thickness(7); box.MinHeight = 31; }
        if (control is ComboBox combo) { combo.Padding = new Thickness(6); combo.MinHeight = 31; }
        panel.Children.Add(control); return panel;
    }
    /// <summary>
    /// Creates a styled button with the given handler attached to Click.
    /// </summary>
    internal static Button Button(string label, RoutedEventHandler action)
    { var b = new Button { Content = label, Padding = new Thickness(12, 8, 12, 8), Background = new SolidColorBrush(Color.FromRgb(224, 245, 246)), BorderBrush = Brushes.LightGray, MinHeight = 35, Margin = new Thickness(0,0,8,8) }; b.Click += action; return b; }

    /// <summary>
    /// Every action button is disabled while busy or signed out; preflight also needs loaded
    /// options, and commit also needs a current preflightKey.
    /// </summary>
    private void SetEnabled() { var signedIn = gateway.IsSignedIn; preflightButton.IsEnabled = !busy && signedIn && options is not null; commitButton.IsEnabled = !busy && signedIn && preflightKey is not null; loadProjectsButton.IsEnabled = !busy && signedIn; duplicateButton.IsEnabled = !busy && signedIn; uploadButton.IsEnabled = !busy && signedIn; showHidden.IsEnabled = !busy && signedIn; }

    private async Task LoadLotsAsync()
    {
        try
        {
            solderioStatus.Text = "Loading live lots and unit categories...";
            // Any failure here, including the dictionary step below, is caught and reported, and
            // options stays null if the fetch itself failed.
            options = await gateway.GetOptionsAsync();
            // ToDictionary throws on a repeated LotId, and that surfaces as a load failure.
            var byId = options.Lots.ToDictionary(x => x.LotId);
            lot.ItemsSource = options.Lots.Select(item => {
                // Walks up through parent ids and prepends each name: lot C under B under A gives
                // "A  /  B  /  C". The walk stops at an unknown parent id or at a lot already
                // visited, so a parent cycle cannot loop.
                var path = new List<string> { item.Name }; var seenLots = new HashSet<int> { item.LotId }; var cursor = item;
                while (cursor.ParentLotId is int parent && byId.TryGetValue(parent, out var parentLot) && seenLots.Add(parent)) { path.Insert(0, parentLot.Name); cursor = parentLot; }
                return new LotChoice(item, string.Join("  /  ", path));
            }).OrderBy(x => x.Path, StringComparer.OrdinalIgnoreCase).ToArray();
            category.ItemsSource = options.UnitCategories;
            solderioStatus.Text = $"Loaded {options.Lots.Count} lots with clear parent/child paths and {options.UnitCategories.Count} categories.";
        }
        catch (Exception ex) { solderioStatus.Text = "Could not load LorroRex options: " + ex.Message; }
        finally { SetEnabled(); }
    }
    /// <summary>
    /// Joins every input the preflight depended on, for example "SN1|42|7|TAG|t1:Pass,t2:Fail".
    /// Test statuses are included, so a test that changes status after resolution also expires the
    /// preflight; a missing lot or category becomes an empty segment.
    /// </summary>
    private string CurrentPreflightKey() =>
        $"{serial}|{(lot.SelectedItem as LotChoice)?.Lot.LotId}|{(category.SelectedItem as SolderioUnitCategory)?.ConfigValueId}|{assetTag.Text.Trim()}|{string.Join(",", testRows.Select(x => x.Id + ":" + x.Status))}";
    /// <summary>
    /// Clears the saved preflight and the resolved unit id, so commit needs a new resolve.
    /// </summary>
    private void InvalidatePreflight() { preflightKey = null; existingUnitId = null; if (commitButton is not null) commitButton.IsEnabled = false; }

    private async Task ResolveAsync()
    {
        // Requires a selected lot; the category is optional here but is required below before
        // new-unit creation is approved.
        if (busy || !gateway.IsSignedIn || lot.SelectedItem is not LotChoice selected) { solderioStatus.Text = "Select a lot and sign in before resolution."; return; }
        // Treats "Not reported" the same as a missing serial.
        if (string.IsNullOrWhiteSpace(serial) || serial.Equals("Not reported", StringComparison.OrdinalIgnoreCase)) { solderioStatus.Text = "A verified BIOS serial is required before resolution."; return; }
        // Invalidates first, so a failed or rejected resolve leaves no stale key behind.
        busy = true; InvalidatePreflight(); SetEnabled();
        try
        {
            // The cast throws if Build returns something other than this dictionary type, and the
            // catch below reports it as a preflight failure.
            var payload = (Dictionary<string, object?>)CanonicalInventoryBuilder.Build(inventory, diagnostics, false);
            // The one serial read from inventory is sent as both the unit serial and the BIOS
            // serial.
            payload["lot_id"] = selected.Lot.LotId; payload["unit_serial_number"] = serial; payload["bios_serial_number"] = serial;
            if (!string.IsNullOrWhiteSpace(systemUuid)) payload["system_uuid"] = systemUuid;
            if (category.SelectedItem is SolderioUnitCategory cat) payload["unit_category_config_value_id"] = cat.ConfigValueId;
            using var response = await gateway.PostAuthenticatedAsync("api/v1/units/resolve", payload);
            var text = await response.Content.ReadAsStringAsync();
            // Only the first 250 characters of the error body are shown.
            if (!response.IsSuccessStatusCode) throw new InvalidOperationException($"Resolve HTTP {(int)response.StatusCode}: {text[..Math.Min(250, text.Length)]}");
            using var document = JsonDocument.Parse(text); var root = document.RootElement;
            // Missing or mistyped response fields fall back to an empty status, zero matches and
            // no review.
            var status = root.TryGetProperty("status", out var statusValue) ? statusValue.GetString() ?? "" : "";
            var count = root.TryGetProperty("match_count", out var countValue) && countValue.TryGetInt32(out var parsedCount) ? parsedCount : 0;
            var review = root.TryGetProperty("requires_user_review", out var reviewValue) && reviewValue.ValueKind == JsonValueKind.True;
            if (root.TryGetProperty("unit", out var unit) && unit.ValueKind == JsonValueKind.Object && unit.TryGetProperty("unit_id", out var unitId) && unitId.TryGetInt32(out var parsedUnit)) existingUnitId = parsedUnit;
            var allowed = root.TryGetProperty("creation_policy", out var policy) && policy.ValueKind == JsonValueKind.Object
                && policy.TryGetProperty("creation_allowed", out var allowedValue) && allowedValue.ValueKind == JsonValueKind.True;
            // Commit is allowed only without a review flag and in one of two cases: exactly one
            // match with a unit id, or NOT_FOUND with zero matches and no unit, a server creation
            // flag of true and a chosen category. For example, two matches leave the key null and
            // show "Review required."
            var singleMatch = existingUnitId.HasValue && count == 1;
            var approvedNew = status.Equals("NOT_FOUND", StringComparison.OrdinalIgnoreCase) && count == 0 && !existingUnitId.HasValue && allowed && category.SelectedItem is SolderioUnitCategory;
            if (!review && (singleMatch || approvedNew)) preflightKey = CurrentPreflightKey();
            solderioStatus.Text = $"Server preflight: {status}. Matches: {count}. " +
                (preflightKey is null ? "Review required. Changes blocked." : singleMatch ? "Existing unit identified; update eligible after confirmation." : "Server approved new-unit creation, subject to technician confirmation.");
            // The label tells the technician which kind of write a commit would make.
            commitButton.Content = singleMatch ? "Update Existing Unit" : approvedNew ? "Create New Unit" : "Commit to LorroRex";
        }
        catch (Exception ex) { solderioStatus.Text = "Unit preflight failed: " + ex.Message; }
        finally { busy = false; SetEnabled(); }
    }

    private async Task CommitAsync()
    {
        // Rebuilds the key and compares it with the saved one; any edit since resolution, or a
        // missing lot, discards the preflight.
        if (busy || !gateway.IsSignedIn || preflightKey is null || CurrentPreflightKey() != preflightKey || lot.SelectedItem is not LotChoice selected)
        { InvalidatePreflight(); solderioStatus.Text = "Preflight expired or selection changed. Resolve again."; return; }
        // Pending or running tests block submission even when the preflight is valid.
        if (testRows.Any(t => t.Status is "Pending" or "Running")) { solderioStatus.Text = "Complete all applicable tests before submitting inventory."; return; }
        // The dialog states create or update according to whether resolution found an existing
        // unit id.
        if (MessageBox.Show(this, $"This will {(existingUnitId is null ? "CREATE a new" : "UPDATE an existing")} LorroRex unit.\nSerial: {serial}\nLot: {selected.Path} (#{selected.Lot.LotId})\nContinue?", "Confirm Real LorroRex Write", MessageBoxButton.YesNo, MessageBoxImage.Warning) != MessageBoxResult.Yes) return;
        // Whatever the outcome, the finally block invalidates the preflight, so every further
        // write needs a new resolve.
        busy = true; SetEnabled();
        // Declared outside the try so the finally block can dispose it even when reading or
        // checking the response throws.
        HttpResponseMessage? response = null;
        try
        {
            // The serial is passed twice, matching the unit and BIOS serial fields used during
            // resolution.
            var context = new SolderioCommitContext(existingUnitId, selected.Lot.LotId, (category.SelectedItem as SolderioUnitCategory)?.ConfigValueId, assetTag.Text.Trim(), serial, serial, systemUuid, false, existingUnitId is null ? "New unit" : "Existing unit", null);
            // Each commit attempt is given a newly generated Guid.
            var payload = CanonicalInventoryBuilder.BuildCommit(inventory, diagnostics, false, context, Guid.NewGuid());
            response = await gateway.PostAuthenticatedAsync("api/v1/units/commit", payload);
            var text = await response.Content.ReadAsStringAsync();
            // Any exception, including this one, is shown as an uncertain status, because the
            // server may already have applied the write before the failure was seen.
            if (!response.IsSuccessStatusCode) throw new InvalidOperationException($"Commit HTTP {(int)response.StatusCode}: {text[..Math.Min(260, text.Length)]}");
            solderioStatus.Text = "LorroRex accepted the submission. Re-resolve before making any additional changes.";
        }
        catch (Exception ex) { solderioStatus.Text = "Commit status uncertain; verify LorroRex record BEFORE retrying. " + ex.Message; }
        finally { response?.Dispose(); busy = false; InvalidatePreflight(); SetEnabled(); }
    }

    /// <summary>
    /// Resets the project list to the single placeholder and clears the duplicate check.
    /// </summary>
    private void InvalidateProjects()
    {
        duplicateChecked = false;
        if (project is null) return;
        // ItemsSource is cleared first because WPF does not allow Items to be modified while an
        // ItemsSource is set.
        project.ItemsSource = null; project.Items.Clear(); project.Items.Add("Load projects to choose..."); project.SelectedIndex = 0;
    }
    private async Task LoadProjectsAsync()
    {
        if (busy || !gateway.IsSignedIn) return;
        // The id is trimmed and upper-cased before lookup.
        var employee = empId.Text.Trim().ToUpperInvariant();
        if (employee.Length == 0) { sheetStatus.Text = "Enter your employee ID."; return; }
        busy = true; SetEnabled();
        try
        {
            var result = await sheets.ListProjectsAsync(employee, showHidden.IsChecked == true);
            if (!result.Ok) throw new InvalidOperationException(result.Error ?? "Project lookup rejected.");
            // After the await, the result is dropped if the EMP ID text no longer matches the id
            // that was queried.
            if (!employee.Equals(empId.Text.Trim(), StringComparison.OrdinalIgnoreCase)) { sheetStatus.Text = "EMP ID changed while loading. Reload projects."; return; }
            // Clearing the list removes the placeholder, so the first loaded project becomes the
            // selection.
            project.Items.Clear(); foreach (var item in result.Projects) project.Items.Add(item);
            if (project.Items.Count > 0) project.SelectedIndex = 0;
            sheetStatus.Text = $"Projects: {result.Projects.Count}. EMP {employee} • {result.EmployeeName}. Hidden sheet visibility: {(showHidden.IsChecked == true ? "on" : "off")}.";
            duplicateChecked = false;
        }
        catch (Exception ex) { sheetStatus.Text = "Project lookup failed: " + ex.Message; }
        finally { busy = false; SetEnabled(); }
    }
    private async Task CheckDuplicateAsync()
    {
        // Does nothing unless the selected project item is a string.
        if (busy || !gateway.IsSignedIn || project.SelectedItem is not string selected) return;
        if (selected == "Load projects to choose...") { sheetStatus.Text = "Load actual Sheets projects first."; return; }
        busy = true; SetEnabled();
        try
        {
            // Sends the raw EMP ID and asset tag text, with an empty final argument.
            var result = await sheets.CheckDuplicateAsync(empId.Text, selected, serial, assetTag.Text, "");
            if (!result.Ok) throw new InvalidOperationException(result.Error ?? "Duplicate lookup failed.");
            // The flag is set even when a duplicate exists; the chosen duplicate action then
            // decides how the upload treats it.
            duplicateChecked = true;
            sheetStatus.Text = result.Duplicate
                ? $"Duplicate found on {result.SheetName} (row {result.RowNumber}). Select Skip / Append / Overwrite carefully."
                : "No existing serial/asset duplicate found on " + result.SheetName + ". Upload can be submitted.";
        }
        catch (Exception ex) { sheetStatus.Text = "Duplicate check failed: " + ex.Message; }
        finally { busy = false; SetEnabled(); }
    }
    private async Task UploadAsync()
    {
        // Upload requires a duplicate check against the currently selected project. Project, EMP
        // ID, asset tag or visibility changes reset that check.
        if (busy || !gateway.IsSignedIn || project.SelectedItem is not string selectedProject || !duplicateChecked || selectedProject == "Load projects to choose...")
        { sheetStatus.Text = "Sign in, select the project, and complete Check Duplicate before uploading."; return; }
        // Pending or running tests block the upload, so the overall result below is computed only
        // from finished tests.
        if (testRows.Any(t => t.Status is "Pending" or "Running")) { sheetStatus.Text = "Complete all applicable tests before uploading results."; return; }
        // Falls back to "skip" if nothing is selected.
        var action = (duplicateAction.SelectedItem as string ?? "Skip").ToLowerInvariant();
        if (MessageBox.Show(this, $"Upload real diagnostic data to Sheets?\nEmployee: {empId.Text}\nProject: {selectedProject}\nDuplicate action: {action}", "Confirm Sheets Upload", MessageBoxButton.YesNo, MessageBoxImage.Warning) != MessageBoxResult.Yes) return;
        busy = true; SetEnabled();
        try
        {
            // The overall result checks Fail before Review: statuses Pass, Review and Fail
            // together give "FAIL", and Pass with Review gives "REVIEW REQUIRED".
            var operatorInput = new UploadOperatorInput(
                empId.Text,
                selectedProject,
                action,
                assetTag.Text,
                technician.Text,
                "",
                "",
                "",
                "",
                "",
                "",
                "",
                "",
                "",
                comments.Text,
                testRows.Any(x => x.Status == "Fail") ? "FAIL" : testRows.Any(x => x.Status == "Review") ? "REVIEW REQUIRED" : "PASS");
            var payload = UploadPayloadBuilder.Build(inventory, diagnostics, operatorInput);
            var result = await sheets.UploadAsync(payload);
            // A response that is not Ok is shown as an unconfirmed upload, while an exception is
            // caught below as an uncertain status.
            sheetStatus.Text = result.Ok ? $"Upload successful: {result.SheetName}, row {result.RowNumber}." : "Sheets did not confirm upload: " + (result.Error ?? "unknown error");
            // Each upload consumes the duplicate check, so the next upload needs a new one.
            duplicateChecked = false;
        }
        catch (Exception ex) { sheetStatus.Text = "Upload status uncertain; inspect Sheets before retrying: " + ex.Message; }
        finally { busy = false; SetEnabled(); }
    }
    /// <summary>
    /// Runs synchronously without the busy flag or any network call, so it works while signed out.
    /// </summary>
    private void SaveLocal()
    {
        // The suggested file name carries the local time to the minute, in the format year, month,
        // day, hyphen, hour, minute.
        var dialog = new Microsoft.Win32.SaveFileDialog { Title = "Save LordeLio Recovery Report", Filter = "JSON report (*.json)|*.json", FileName = "lordelio-recovery-" + DateTime.Now.ToString("yyyyMMdd-HHmm") + ".json" };
        if (dialog.ShowDialog(this) != true) return;
        // Status precedence is Fail, then Review, then Pending or Running, then pass, so a failed
        // test outranks incomplete testing.
        var payload = new { schema_version = "adi.lordelio.recovery.windows.v1", generated_utc = DateTimeOffset.Now, testing_status = testRows.Any(x => x.Status == "Fail") ? "UNIT FAILS" : testRows.Any(x => x.Status == "Review") ? "REVIEW REQUIRED" : testRows.Any(x => x.Status is "Pending" or "Running") ? "TESTING INCOMPLETE" : "UNIT PASSES", inventory, diagnostics };
        try
        {
            // Serialization and write errors are caught and shown in the Sheets status line.
            File.WriteAllText(dialog.FileName, JsonSerializer.Serialize(payload, new JsonSerializerOptions { WriteIndented = true, PropertyNamingPolicy = JsonNamingPolicy.CamelCase }));
            sheetStatus.Text = "Local report saved: " + Path.GetFileName(dialog.FileName);
        }
        catch (Exception ex) { sheetStatus.Text = "Local report could not be saved: " + ex.Message; }
    }
}
