/*
 * Builds one device-upload payload as an anonymous object from an inventory snapshot, the
 * diagnostic results and the operator's form. Named inventory sections are looked up with Section,
 * which throws if one is missing. Single fields come from Value, which turns a missing label or
 * "Not reported" into an empty string. Diagnostic states are reduced to pass, warning and
 * completion flags that fill the Yes/No/Review fields. The rows from PreparedSheetRowsBuilder
 * travel alongside, and a SHA-256 report id ties the upload to its collection time, employee,
 * project and serial.
 */
using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using LordeLio.Core.Diagnostics;
using LordeLio.Core.Inventory;

namespace LordeLio.GoogleSheets;

/// <summary>Maps the upload form and collected facts into the workbook contract.</summary>
public static class UploadPayloadBuilder
{
    /// <summary>
    /// Throws if any of the nine sections read below is missing. Empty diagnostics are accepted and
    /// leave controllersPresent and checksCompleted false.
    /// </summary>
    public static object Build(
        InventorySnapshot inventory,
        IReadOnlyList<DiagnosticItem> diagnostics,
        UploadOperatorInput input)
    {
        // The prepared rows come from the same three inputs and are carried unchanged next to the
        // fields derived below.
        var preparedRows = PreparedSheetRowsBuilder.Build(inventory, diagnostics, input);
        var identity = Section(inventory, "identity");
        var firmware = Section(inventory, "firmware");
        var processor = Section(inventory, "processor");
        var memory = Section(inventory, "memory");
        var drives = Section(inventory, "drives");
        var graphics = Section(inventory, "graphics");
        var battery = Section(inventory, "battery");
        var touch = Section(inventory, "touch");
        var windows = Section(inventory, "windows");
        // FirstOrDefault leaves these null when a check is absent. Later uses go through ?., so a
        // missing camera or sound check reads as "No" and a missing wireless check as "Review".
        var camera = diagnostics.FirstOrDefault(item => item.Key == "camera");
        var wireless = diagnostics.FirstOrDefault(item => item.Key == "wireless-hardware");
        var sound = diagnostics.FirstOrDefault(item => item.Key == "sound");
        // For example, "Camera: Pass, Antivirus: Warning". No diagnostics gives an empty string.
        var diagnosticsSummary = string.Join(", ", diagnostics.Select(item => $"{item.Title}: {item.State}"));
        // The match ignores case, so "amzn" also replaces the project id with "Incoming Amazon
        // Returns".
        var amazonIntake = input.EmpId.Equals("AMZN", StringComparison.OrdinalIgnoreCase);
        // Only the "Disk N" rows themselves become drives; their serial, status and media type
        // rows do not. A value "256 GB|NVMe|A" with ByteValue 256060514304 gives name "A",
        // mediaType "NVMe" and sizeBytes "256060514304".
        var disks = drives.Values
            .Where(value => Regex.IsMatch(value.Label, @"^Disk \d+$", RegexOptions.IgnoreCase))
            .Select(value =>
            {
                // The value reads "size | connection | model". Empty entries are kept so each field
                // stays at its position. A missing connection defaults to "Internal", and a row
                // without ByteValue gives an empty size.
                var parts = value.Value.Split('|', StringSplitOptions.TrimEntries);
                // A value with fewer than three parts gives an empty name. For example "256 GB"
                // alone gives name "" and mediaType "Internal".
                return new
                {
                    name = parts.ElementAtOrDefault(2) ?? string.Empty,
                    mediaType = parts.ElementAtOrDefault(1) ?? "Internal",
                    sizeBytes = value.ByteValue?.ToString(CultureInfo.InvariantCulture) ?? string.Empty
                };
            })
            .ToArray();
        // Only the label "Primary" or labels starting with "Secondary" count. For example
        // "Secondary 2" becomes an adapter, while "Secondary video memory" is dropped. The label
        // becomes the type, and every entry gets the same technology string.
        var gpus = graphics.Values
            // "… video memory" rows belong to an adapter and are not adapters themselves.
            .Where(value => (value.Label == "Primary" || value.Label.StartsWith("Secondary", StringComparison.Ordinal)) &&
                !value.Label.EndsWith(" video memory", StringComparison.Ordinal))
            .Select(value => new
            {
                name = value.Value,
                type = value.Label,
                technology = "LordeLio vC"
            })
            .ToArray();
        var biosVersion = Value(firmware, "BIOS version");
        var secureBoot = Value(firmware, "Secure Boot");
        // Empty values still produce a summary. Health "Good" with charge "80%" gives "Health Good
        // | Current 80%", and both empty give "Health  | Current ".
        var batteryHealth = Value(battery, "Overall health");
        var batteryCharge = Value(battery, "Current charge");
        // Every item except NotApplicable is kept, so NotApplicable checks neither block nor count
        // toward the three flags below.
        var criticalDiagnosticItems = diagnostics
            .Where(item => item.State != DiagnosticState.NotApplicable)
            .ToArray();
        // True only when at least one item remains and all of them Pass. For example Pass, Pass,
        // Ready gives false, so status becomes "Review" and audioDevicesDetected stays empty.
        var controllersPresent = criticalDiagnosticItems.Length > 0 &&
            criticalDiagnosticItems.All(item => item.State == DiagnosticState.Pass);
        // A single Warning forces unitPasses and status to "No", overriding what the operator
        // entered.
        var hasDriverIssue = criticalDiagnosticItems.Any(item => item.State == DiagnosticState.Warning);
        // A camera item with a null or empty device list counts as no camera, and the cameras
        // array is then empty.
        var hasCamera = camera?.Devices is { Count: > 0 };
        // Any value in the touch section counts as a touchscreen, and each value becomes one
        // device entry.
        var touchscreenPresent = touch.Values.Count > 0;
        var reportId = CreateReportId(
            inventory,
            input,
            Value(identity, "Serial number"));
        var manufacturer = Value(identity, "Manufacturer");
        var modelEvidence = Value(identity, "Model");
        var modelOnlyValue = HardwareFormatting.NormalizeComputerModelOnly(manufacturer, modelEvidence);
        // It is trimmed and upper-cased both here and in CreateReportId, so " abc " and "ABC" give
        // the same employee id and the same report id.
        var tagEmployeeId = input.EmpId.Trim().ToUpperInvariant();
        // The match is case-sensitive, so "Append" or any other value leaves writeExecution false.
        var writeExecution = input.DuplicateAction is "append" or "overwrite";
        // Any Ready or Running item keeps this "No".
        var checksCompleted = criticalDiagnosticItems.Length > 0 &&
            criticalDiagnosticItems.All(item => item.State != DiagnosticState.Ready && item.State != DiagnosticState.Running);
        // Status fields resolve in three steps: any Warning gives "No", all Pass gives "Yes", and
        // anything else gives "Review". The Wi-Fi field applies the same steps to the wireless
        // item alone. techNotes joins the trimmed comments and the check summary with a space, and
        // drops the comments when they are empty.
        return new
        {
            sourceUploadKind = "upload",
            contractVersion = PreparedSheetRowsBuilder.Schema,
            preparedRows,
            reportId,
            clientTimestamp = inventory.CollectedAt.ToString("O"),
            empId = tagEmployeeId,
            session = new
            {
                tagEmployeeId,
                projectId = amazonIntake ? "Incoming Amazon Returns" : input.ProjectId,
                duplicateAction = input.DuplicateAction,
                writeExecution
            },
            device = new
            {
                uid = input.AssetTag,
                serialNumber = Value(identity, "Serial number"),
                identityEvidence = Value(identity, "Serial number"),
                manufacturer,
                modelOnly = modelOnlyValue,
                productFamily = Value(identity, "Family"),
                productSku = Value(identity, "System SKU"),
                chassisType = Value(identity, "Type")
            },
            firmware = new
            {
                biosVersion,
                secureBoot = secureBoot.Equals("Enabled", StringComparison.OrdinalIgnoreCase)
            },
            processors = new[]
            {
                new
                {
                    model = Value(processor, "Model"),
                    cores = 0
                }
            },
            memory = new
            {
                total = Value(memory, "Installed")
            },
            drives = disks,
            gpus,
            battery = new
            {
                present = battery.Values.Count > 0,
                health = batteryHealth,
                charge = batteryCharge,
                summary = $"Health {batteryHealth} | Current {batteryCharge}"
            },
            touch = new
            {
                present = touchscreenPresent,
                devices = touchscreenPresent
                    ? touch.Values.Select(value => new { name = value.Value, source = "LordeLio vC" }).ToArray()
                    : []
            },
            cameras = hasCamera
                ? camera!.Devices.Select(name => new { name, source = "LordeLio vC" }).ToArray()
                : [],
            windows = new
            {
                edition = Value(windows, "Edition"),
                version = Value(windows, "Edition"),
                build = Value(windows, "Build"),
                buildNumber = Value(windows, "Build"),
                fullBuild = Value(windows, "Build")
            },
            upload = new
            {
                empId = tagEmployeeId,
                techName = input.TechName,
                writeExecution,
                duplicateAction = input.DuplicateAction,
                row = new
                {
                    identity = new
                    {
                        techName = input.TechName,
                        assetTag = input.AssetTag,
                        sent = input.Sent,
                        trackingNumber = input.TrackingNumber,
                        location = input.Location,
                        palletNumber = input.PalletNumber,
                        fsnCode = input.FsnCode,
                        asinCode = input.AsinCode,
                        description = input.Description,
                        issue = input.Issue,
                        workingOnIt = input.WorkingOnIt,
                        comments = input.Comments,
                        unitPasses = hasDriverIssue ? "No" : input.UnitPasses
                    },
                    intake = new
                    {
                        assetTag = input.AssetTag,
                        status = hasDriverIssue ? "No" : controllersPresent ? "Yes" : "Review",
                        wifiNetworkAdaptersDetected = wireless?.State == DiagnosticState.Warning ? "No" : wireless?.State == DiagnosticState.Pass ? "Yes" : "Review",
                        // No diagnostic checks for Bluetooth, so it is left for review.
                        bluetoothDetected = "Review",
                        checksCompleted = checksCompleted ? "Yes" : "No",
                        cameraLaunchReviewed = hasCamera ? "Yes" : "No",
                        touchscreenDetected = touchscreenPresent ? "Yes" : "No",
                        speakerLanguageOptions = "US English",
                        // The speaker check lists every audio output it found.
                        soundCardPresent = sound?.Devices is { Count: > 0 } ? "Yes" : "No",
                        audioDevicesDetected = hasDriverIssue ? "No" : controllersPresent ? "Yes" : string.Empty,
                        techNotes = string.Join(" ", new[]
                        {
                            input.Comments.Trim(),
                            $"LordeLio vC upload. Checks: {diagnosticsSummary}"
                        }.Where(value => value.Length > 0))
                    }
                }
            },
            warnings = Array.Empty<string>()
        };
    }

    /// <summary>
    /// First throws when no section has the key, so a snapshot missing any requested section makes
    /// Build fail instead of sending empty fields.
    /// </summary>
    private static InventorySection Section(InventorySnapshot snapshot, string key) =>
        snapshot.Sections.First(section => section.Key == key);

    /// <summary>
    /// Takes the first value whose label matches exactly. A missing label, a null Value or "Not
    /// reported" in any case all give an empty string.
    /// </summary>
    private static string Value(InventorySection section, string label)
    {
        var value = section.Values.FirstOrDefault(item => item.Label == label)?.Value ?? string.Empty;
        return value.Equals("Not reported", StringComparison.OrdinalIgnoreCase) ? string.Empty : value;
    }

    private static string CreateReportId(
        InventorySnapshot inventory,
        UploadOperatorInput input,
        string serialNumber)
    {
        // The parts are joined with "|" in a fixed order. The same collection time, employee id,
        // project and serial always give the same id, while a new CollectedAt gives a new one. An
        // empty serial still yields an id.
        var material = string.Join(
            '|',
            "lordelio-vc",
            inventory.CollectedAt.ToString("O"),
            input.EmpId.Trim().ToUpperInvariant(),
            input.ProjectId.Trim(),
            serialNumber.Trim());
        // The 32-byte digest becomes 64 lower-case hex characters, so every id is "ttvc-" followed
        // by 64 characters.
        var digest = SHA256.HashData(Encoding.UTF8.GetBytes(material));
        return "ttvc-" + Convert.ToHexString(digest).ToLowerInvariant();
    }
}
