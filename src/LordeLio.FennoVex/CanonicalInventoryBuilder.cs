/*
 * Turns an inventory snapshot and a list of diagnostic results into the nested dictionary that is
 * serialized as a unit report. Build fills the root with schema, tool version, collection time and
 * a flat "fields" map, then adds one block per hardware area. Each area builder looks up a named
 * snapshot section and returns either a block with state "unknown", null (the key is left out), or
 * a block with state "known". BuildCommit calls Build and adds submission and unit-identity keys
 * on top, so it relies on Build returning a string-keyed dictionary. Lookups share the
 * Section/Value helpers and the Missing test, which decides whether a value is written at all.
 */
using System.Globalization;
using System.Reflection;
using System.Text.RegularExpressions;
using LordeLio.Core.Diagnostics;
using LordeLio.Core.Inventory;

namespace LordeLio.FennoVex;

public static partial class CanonicalInventoryBuilder
{
    /// <summary>
    /// Binary gigabyte, 2^30 = 1073741824 bytes. Byte counts are divided by it, so 17179869184
    /// bytes becomes 16 GB.
    /// </summary>
    private const double BytesPerGigabyte = 1024d * 1024d * 1024d;

    /// <summary>
    /// The ten diagnostic keys that may appear in the report's diagnostics items.
    /// ToCanonicalDiagnostic drops any other key, compared case-insensitively, though such an item
    /// can still decide unit_result in BuildDiagnostics.
    /// </summary>
    private static readonly string[] DiagnosticKeys =
    [
        "keyboard",
        "sound",
        "microphone",
        "touchscreen",
        "bios-lock",
        "mdm-lock",
        "device-manager",
        "antivirus",
        "camera",
        "fingerprint"
    ];

    /// <summary>
    /// The root is an ordinal-keyed dictionary returned as object. The area blocks go in through
    /// AddObject, so builders that return null leave their key out instead of writing a null.
    /// </summary>
    public static object Build(
        InventorySnapshot snapshot,
        IReadOnlyList<DiagnosticItem> diagnostics,
        bool overrideUsed)
    {
        // tool_version is the entry assembly version cut to three parts, or "0.0.0" when there is
        // no entry assembly or version. collected_at is written in UTC in the round-trip "O"
        // format with invariant culture.
        Dictionary<string, object?> result = new(StringComparer.Ordinal)
        {
            ["report_schema"] = "lordelio-unit-v1",
            ["tool_version"] = Assembly.GetEntryAssembly()?.GetName().Version?.ToString(3) ?? "0.0.0",
            ["collected_at"] = snapshot.CollectedAt.UtcDateTime.ToString("O", CultureInfo.InvariantCulture),
            ["fields"] = BuildFields(snapshot)
        };

        AddObject(result, "memory", BuildMemory(snapshot));
        AddObject(result, "storage", BuildStorage(snapshot));
        AddObject(result, "graphics", BuildGraphics(snapshot));
        AddObject(result, "display", BuildDisplay(snapshot));
        AddObject(result, "connectivity", BuildConnectivity(snapshot));
        AddObject(result, "security", BuildSecurity(snapshot));
        AddObject(result, "power", BuildPower(snapshot));
        AddObject(result, "battery", BuildBattery(snapshot));
        // Camera and fingerprint blocks come from diagnostics, not from the snapshot, and are left
        // out unless BuildPresence finds a finished check that reported devices.
        AddObject(result, "camera_hardware", BuildPresence(diagnostics, "camera"));
        AddObject(result, "fingerprint_hardware", BuildPresence(diagnostics, "fingerprint"));
        // Diagnostics is assigned directly because BuildDiagnostics never returns null.
        result["diagnostics"] = BuildDiagnostics(diagnostics, overrideUsed);
        return result;
    }

    /// <summary>
    /// Reuses the full report from Build and adds the keys needed to commit it. Keys set here
    /// replace any Build key of the same name.
    /// </summary>
    public static object BuildCommit(
        InventorySnapshot snapshot,
        IReadOnlyList<DiagnosticItem> diagnostics,
        bool overrideUsed,
        SolderioCommitContext context,
        Guid submissionId)
    {
        // The cast holds because Build always returns a Dictionary<string, object?>. It would
        // throw if Build's return type changed.
        Dictionary<string, object?> result = (Dictionary<string, object?>)Build(snapshot, diagnostics, overrideUsed);
        result["submission_id"] = submissionId.ToString();
        result["lot_id"] = context.LotId;

        // The category config value is sent only for a new unit, when no UnitId exists. An
        // existing unit is identified by unit_id further down.
        if (context.UnitId is null && context.UnitCategoryConfigValueId is int categoryConfigValueId)
        {
            result["unit_category_config_value_id"] = categoryConfigValueId;
        }

        Put(result, "unit_serial_number", context.UnitSerialNumber);
        Put(result, "bios_serial_number", context.BiosSerialNumber);
        Put(result, "system_uuid", context.SystemUuid);
        // Always written, true or false, unlike the optional identity keys above that Put skips
        // when missing.
        result["confirm_duplicate_match_creation"] = context.ConfirmDuplicateMatchCreation;

        if (context.IntentionalDuplicateRequestId is int intentionalDuplicateRequestId)
        {
            result["intentional_duplicate_request_id"] = intentionalDuplicateRequestId;
        }

        // asset_tag is nested under this check, so an asset tag is sent only together with an
        // existing unit_id. A whitespace-only tag is dropped and any other tag is trimmed.
        if (context.UnitId is not null)
        {
            result["unit_id"] = context.UnitId.Value;

            if (!string.IsNullOrWhiteSpace(context.AssetTag))
            {
                result["asset_tag"] = context.AssetTag.Trim();
            }
        }

        return result;
    }

    /// <summary>
    /// Builds the flat fields map of Observation entries. Known skips missing values, so an absent
    /// or "Not reported" source value leaves the key out rather than writing an empty value.
    /// </summary>
    private static Dictionary<string, object?> BuildFields(InventorySnapshot snapshot)
    {
        Dictionary<string, object?> fields = [];
        // The manufacturer is read once and passed on, because model normalization takes it
        // together with the raw model text.
        string manufacturer = Value(snapshot, "identity", "Manufacturer");
        Known(fields, "manufacturer", manufacturer);
        Known(fields, "unit_model",
            HardwareFormatting.NormalizeComputerModelOnly(
                manufacturer,
                Value(snapshot, "identity", "Model")));

        // The same raw processor text feeds both the cleaned model name and the speed. "X100 @
        // 2.40GHz" gives model "X100" and speed 2.4.
        string processorText = Value(snapshot, "processor", "Model");
        Known(fields, "processor_model", NormalizeProcessorModel(processorText));
        double? processorSpeed = ExtractProcessorSpeedGhz(processorText);
        // A speed of zero or none is left out, so processor_speed_ghz appears only with a positive
        // value.
        if (processorSpeed is > 0)
        {
            fields["processor_speed_ghz"] = Observation(processorSpeed);
        }

        Known(fields, "operating_system", Value(snapshot, "windows", "Edition"));
        Known(fields, "bios_version", Value(snapshot, "firmware", "BIOS version"));
        // Windows Build and Release remain distinct real schema fields.
        Known(fields, "os_build", Value(snapshot, "windows", "Build"));
        Known(fields, "windows_display_version", Value(snapshot, "windows", "Release"));
        // A fixed value, always written, not read from the snapshot.
        fields["keyboard_language"] = Observation("US English");
        return fields;
    }

    /// <summary>
    /// Each step strips one pattern, in order: a leading "Nth Gen" or "Nth Generation", an "@ n.nn
    /// GHz" rating, a "(n.n GHz)" note, a trailing "with … Radeon … Graphics" phrase, and a
    /// trailing "CPU". Whitespace runs are then collapsed. The order matters: "10th Gen Model X100
    /// CPU @ 2.40GHz" becomes "Model X100 CPU @ 2.40GHz", then "Model X100 CPU", then "Model X100".
    /// If the CPU step ran first, "CPU" would not yet be at the end and would stay. Null input
    /// gives an empty string.
    /// </summary>
    public static string NormalizeProcessorModel(string value)
    {
        // Remove source-specific metadata without losing the official
        // manufacturer name or additional CPU capabilities.
        string result = Regex.Replace(value ?? string.Empty,
            "^\\s*\\d+(?:st|nd|rd|th)\\s+Gen(?:eration)?\\s+", string.Empty,
            RegexOptions.IgnoreCase);
        // The rating is removed before the trailing-CPU step, so the "CPU" in front of it ends up
        // at the end of the text and can be stripped.
        result = Regex.Replace(result, "\\s*@\\s*[0-9]+(?:\\.[0-9]+)?\\s*GHz\\b",
            string.Empty, RegexOptions.IgnoreCase);
        result = Regex.Replace(result, "\\s*\\([0-9]+(?:\\.[0-9]+)?\\s*GHz\\)",
            string.Empty, RegexOptions.IgnoreCase);
        result = Regex.Replace(result, "\\s+with\\s+(?:AMD\\s+)?Radeon(?:\\(TM\\))?\\s+Graphics\\s*$",
            string.Empty, RegexOptions.IgnoreCase);
        result = Regex.Replace(result, "\\s+CPU\\s*$", string.Empty,
            RegexOptions.IgnoreCase);
        return Regex.Replace(result, "\\s+", " ").Trim();
    }

    /// <summary>
    /// Prefers the "@ n GHz" rated speed over a "(n GHz)" note when both are present. Parsing uses
    /// invariant culture, so "2.40" reads as 2.4 under any locale. Returns null for null input, for
    /// no match, or for a number that does not parse.
    /// </summary>
    public static double? ExtractProcessorSpeedGhz(string value)
    {
        Match rated = RatedSpeedRegex().Match(value ?? string.Empty);
        Match match = rated.Success ? rated : SpeedRegex().Match(value ?? string.Empty);
        return match.Success && double.TryParse(match.Groups[1].Value,
            NumberStyles.Number, CultureInfo.InvariantCulture, out double speed)
            ? speed
            : null;
    }

    /// <summary>
    /// Returns Unknown when the memory section is absent or timed out. Returns Unknown as well when
    /// neither a total nor any module size can be found. Otherwise returns a known block with
    /// whatever total, slot count and modules were found.
    /// </summary>
    private static Dictionary<string, object?> BuildMemory(InventorySnapshot snapshot)
    {
        InventorySection? section = Section(snapshot, "memory");
        if (section is null || section.TimedOut)
        {
            return Unknown();
        }

        InventoryValue? installed = section.Values.FirstOrDefault(
            value => value.Label.Equals("Installed", StringComparison.OrdinalIgnoreCase));
        // An exact byte count, when positive, wins over the displayed text. 8589934592 bytes
        // becomes 8 GB, rounded to two decimals. Otherwise the first number in the "Installed"
        // text is taken as gigabytes.
        double? totalGb = installed?.ByteValue is > 0
            ? Math.Round(installed.ByteValue.Value / BytesPerGigabyte, 2)
            : ParseGigabytes(Value(section, "Installed"));

        List<object> modules = [];
        // Every row that is not a summary row or a "<slot> installation" / "<slot> memory type"
        // companion row is treated as a module slot. Its label becomes the slot name and is used
        // to find its companion rows.
        foreach (InventoryValue row in section.Values.Where(item =>
            item.Label is not ("Installed" or "Slots populated")
            && !item.Label.EndsWith(" installation", StringComparison.Ordinal)
            && !item.Label.EndsWith(" memory type", StringComparison.Ordinal)))
        {
            double? sizeGb = row.ByteValue is > 0
                ? Math.Round(row.ByteValue.Value / BytesPerGigabyte, 2)
                : ParseGigabytes(row.Value);
            // A row with neither a positive byte count nor any number in its text is not a module
            // and is skipped.
            if (sizeGb is null)
            {
                continue;
            }

            // The speed is the first integer in the text that is at least 800, so sizes and
            // generation digits are passed over. In "8 GB DDR4 3200 MHz" the integers are 8, 4 and
            // 3200, and 3200 is chosen. With no such integer the result is 0 and speed_mhz is
            // omitted.
            int speed = IntegerRegex().Matches(row.Value)
                .Select(match => int.TryParse(match.Value, out int parsed) ? parsed : 0)
                .FirstOrDefault(number => number >= 800);
            string installation = Value(section, $"{row.Label} installation");
            Dictionary<string, object?> module = new()
            {
                ["slot"] = row.Label,
                ["size_gb"] = sizeGb.Value,
                ["install_type"] = InstallType(installation, "removable_module")
            };

            if (speed > 0)
            {
                module["speed_mhz"] = speed;
            }

            Put(module, "ram_type", Value(section, $"{row.Label} memory type"));
            modules.Add(module);
        }

        if (totalGb is null && modules.Count == 0)
        {
            return Unknown();
        }

        Dictionary<string, object?> result = new() { ["state"] = "known" };
        if (totalGb is not null)
        {
            result["total_gb"] = totalGb.Value;
        }

        // Written only when the "Slots populated" text parses as a whole integer. Text such as "2
        // of 2" does not parse, and the key is omitted.
        if (int.TryParse(Value(section, "Slots populated"), out int slotCount))
        {
            result["slot_count"] = slotCount;
        }

        if (modules.Count > 0)
        {
            result["modules"] = modules;
        }

        return result;
    }

    /// <summary>
    /// Rows labelled "Disk &lt;n&gt;" hold "size | interface | model" split on '|'. Companion rows
    /// named after the disk label add installation, serial, status and media type. An empty device
    /// list gives Unknown.
    /// </summary>
    private static Dictionary<string, object?> BuildStorage(InventorySnapshot snapshot)
    {
        InventorySection? section = Section(snapshot, "drives");
        if (section is null || section.TimedOut)
        {
            return Unknown();
        }

        List<object> devices = [];
        foreach (InventoryValue row in section.Values.Where(item => DiskLabelRegex().IsMatch(item.Label)))
        {
            string[] parts = row.Value.Split('|', StringSplitOptions.TrimEntries);
            // An exact byte count wins. Otherwise the first part is parsed, so "(512 GB)" becomes
            // 549755813888 bytes.
            long? size = row.ByteValue ?? ParseBytes(parts.ElementAtOrDefault(0));
            string? connection = parts.ElementAtOrDefault(1);
            string? model = parts.ElementAtOrDefault(2);
            string installation = Value(section, $"{row.Label} installation");

            Dictionary<string, object?> device = new()
            {
                ["slot"] = row.Label,
                ["install_type"] = DriveInstallType(installation)
            };

            // The unchecked cast cannot change the value here, because the size was just checked
            // to be positive.
            if (size is > 0)
            {
                device["size_gb"] = HardwareFormatting.AdvertisedDriveGigabytes(
                    unchecked((ulong)size.Value));
            }

            Put(device, "interface", connection);
            Put(device, "model", model);
            Put(device, "serial", Value(section, $"{row.Label} serial"));
            Put(device, "health", Value(section, $"{row.Label} status"));
            string windowsMediaType = Value(section, $"{row.Label} media type");
            // The catalog type and the media type are set independently. A drive with an NVMe
            // interface and no media-type row gets both storage_type "NVMe" and media_type "SSD".
            string storageType = StorageCatalogType(connection, model);
            if (!string.IsNullOrEmpty(storageType))
            {
                device["storage_type"] = storageType;
            }

            // Media type precedence: the media type reported by Windows first, then an NVMe
            // interface, then "SSD" in the model. If none applies, media_type is left out.
            if (!Missing(windowsMediaType))
            {
                device["media_type"] = windowsMediaType;
            }
            else if (!string.IsNullOrWhiteSpace(connection)
                     && connection.Contains("NVMe", StringComparison.OrdinalIgnoreCase))
            {
                device["media_type"] = "SSD";
            }
            else if (!string.IsNullOrWhiteSpace(model)
                     && model.Contains("SSD", StringComparison.OrdinalIgnoreCase))
            {
                device["media_type"] = "SSD";
            }
            devices.Add(device);
        }

        return devices.Count == 0
            ? Unknown()
            : new Dictionary<string, object?> { ["state"] = "known", ["devices"] = devices };
    }

    /// <summary>
    /// Only rows labelled exactly "Primary" or starting with "Secondary" are adapters. Empty names
    /// are skipped, and an empty list gives Unknown.
    /// </summary>
    private static Dictionary<string, object?> BuildGraphics(InventorySnapshot snapshot)
    {
        InventorySection? section = Section(snapshot, "graphics");
        if (section is null || section.TimedOut)
        {
            return Unknown();
        }

        List<object> adapters = [];
        // "… video memory" rows are looked up below as an adapter's memory, not taken as adapters.
        foreach (InventoryValue row in section.Values.Where(item =>
            (item.Label == "Primary" || item.Label.StartsWith("Secondary", StringComparison.Ordinal)) &&
            !item.Label.EndsWith(" video memory", StringComparison.Ordinal)))
        {
            string name = Clean(row.Value);
            if (name.Length == 0)
            {
                continue;
            }

            // Role and model are always written, even when the role is "unknown". Vendor goes
            // through Put, so an empty vendor leaves the key out.
            Dictionary<string, object?> adapter = new()
            {
                ["role"] = GpuRole(name),
                ["model"] = GpuModel(name)
            };
            Put(adapter, "vendor", GpuVendor(name));

            // Video memory comes from the "<label> video memory" row. "2 GB" gives 2048 and "128
            // MB" gives 128. The source tag is written only together with a parsed value.
            int? memoryMb = ParseMegabytes(Value(section, $"{row.Label} video memory"));
            if (memoryMb is not null)
            {
                adapter["vram_mb"] = memoryMb.Value;
                adapter["vram_source"] = "Win32_VideoController";
            }

            adapters.Add(adapter);
        }

        return adapters.Count == 0
            ? Unknown()
            : new Dictionary<string, object?> { ["state"] = "known", ["adapters"] = adapters };
    }

    /// <summary>
    /// Returns null, so the display key is omitted, only when both the touch and display sections
    /// are absent or timed out. If either one is usable, a known block is returned, even if it
    /// holds nothing else.
    /// </summary>
    private static Dictionary<string, object?>? BuildDisplay(InventorySnapshot snapshot)
    {
        InventorySection? touch = Section(snapshot, "touch");
        InventorySection? display = Section(snapshot, "display");
        if ((touch is null || touch.TimedOut) && (display is null || display.TimedOut))
        {
            return null;
        }

        Dictionary<string, object?> result = new() { ["state"] = "known" };
        // Touch is reported only as detected. A touch section with no values adds nothing rather
        // than stating that touch is absent.
        if (touch is not null && !touch.TimedOut && touch.Values.Count > 0)
        {
            result["touchscreen"] = new Dictionary<string, object?> { ["detected"] = true };
        }

        if (display is not null && !display.TimedOut)
        {
            List<object> monitors = [];
            // Each "<prefix> size" row starts a monitor, and its prefix is used to find "<prefix>
            // native resolution" and "<prefix> refresh rate". The size is the first decimal in the
            // text, so "15.6 in" gives 15.6.
            foreach (InventoryValue size in display.Values.Where(value =>
                value.Label.EndsWith(" size", StringComparison.OrdinalIgnoreCase)))
            {
                string prefix = size.Label[..^" size".Length];
                double? diagonal = ParseGigabytes(size.Value);
                string resolution = Value(display, $"{prefix} native resolution");
                string refreshText = Value(display, $"{prefix} refresh rate");
                Dictionary<string, object?> monitor = new();
                if (diagonal is not null)
                {
                    monitor["size_inches"] = diagonal.Value;
                }

                Put(monitor, "native_resolution", resolution);
                // Only the first number in the refresh text is kept, so "59.95 Hz" gives 59.95.
                Match decimalMatch = DecimalRegex().Match(refreshText);
                if (decimalMatch.Success && double.TryParse(decimalMatch.Value, NumberStyles.Number,
                        CultureInfo.InvariantCulture, out double refresh))
                {
                    monitor["refresh_rate_hz"] = refresh;
                }

                if (monitor.Count > 0)
                {
                    monitors.Add(monitor);
                }
            }

            // Fallback for when size rows produced no monitors: one monitor per native-resolution
            // row, carrying only the resolution text.
            if (monitors.Count == 0)
            {
                foreach (InventoryValue resolution in display.Values.Where(value =>
                    value.Label.EndsWith(" native resolution", StringComparison.OrdinalIgnoreCase)))
                {
                    monitors.Add(new Dictionary<string, object?>
                    {
                        ["native_resolution"] = Clean(resolution.Value)
                    });
                }
            }

            if (monitors.Count > 0)
            {
                result["monitors"] = monitors;

                // On a unit whose identity Type is "Laptop", the first monitor is treated as the
                // built-in panel. Its values are copied both to the top level and into
                // built_in_panel, where the size is stored under screen_size_in rather than
                // size_inches.
                if (Value(snapshot, "identity", "Type").Equals("Laptop",
                        StringComparison.OrdinalIgnoreCase)
                    && monitors[0] is Dictionary<string, object?> primary)
                {
                    if (primary.TryGetValue("size_inches", out object? screenSize))
                    {
                        result["screen_size_inches"] = screenSize;
                    }

                    if (primary.TryGetValue("native_resolution", out object? nativeResolution))
                    {
                        result["native_resolution"] = nativeResolution;
                    }

                    if (primary.TryGetValue("refresh_rate_hz", out object? refreshRate))
                    {
                        result["refresh_rate_hz"] = refreshRate;
                    }

                    Dictionary<string, object?> builtIn = new() { ["built_in"] = true };
                    if (primary.TryGetValue("size_inches", out screenSize))
                    {
                        builtIn["screen_size_in"] = screenSize;
                    }

                    if (primary.TryGetValue("native_resolution", out nativeResolution))
                    {
                        builtIn["native_resolution"] = nativeResolution;
                    }

                    if (primary.TryGetValue("refresh_rate_hz", out refreshRate))
                    {
                        builtIn["refresh_rate_hz"] = refreshRate;
                    }

                    result["built_in_panel"] = builtIn;
                }
            }
        }

        return result;
    }

    /// <summary>
    /// Always returns a known block once the network section is usable. The wifi and cellular keys
    /// are each always written by AddNetwork, as either unknown or present.
    /// </summary>
    private static Dictionary<string, object?> BuildConnectivity(InventorySnapshot snapshot)
    {
        InventorySection? section = Section(snapshot, "network");
        if (section is null || section.TimedOut)
        {
            return Unknown();
        }

        Dictionary<string, object?> result = new() { ["state"] = "known" };
        // Wi-Fi is matched by exact label, case-insensitive. Cellular takes the first row whose
        // label contains "WAN" or "Cellular".
        string? wifi = section.Values.FirstOrDefault(
            value => value.Label.Equals("Wi-Fi", StringComparison.OrdinalIgnoreCase))?.Value;
        AddNetwork(result, "wifi", wifi);

        string? wan = section.Values.FirstOrDefault(value =>
            value.Label.Contains("WAN", StringComparison.OrdinalIgnoreCase)
            || value.Label.Contains("Cellular", StringComparison.OrdinalIgnoreCase))?.Value;
        AddNetwork(result, "cellular", wan);

        return result;
    }

    /// <summary>
    /// Security facts come from the firmware section. Each fact is written only when its value can
    /// be read, so a known block may contain no facts at all.
    /// </summary>
    private static Dictionary<string, object?> BuildSecurity(InventorySnapshot snapshot)
    {
        InventorySection? firmware = Section(snapshot, "firmware");
        if (firmware is null || firmware.TimedOut)
        {
            return Unknown();
        }

        Dictionary<string, object?> result = new() { ["state"] = "known" };
        string secureBoot = Value(firmware, "Secure Boot");
        // Only the exact words "Enabled" and "Disabled" set secure_boot. Any other text leaves the
        // key out.
        if (secureBoot.Equals("Enabled", StringComparison.OrdinalIgnoreCase))
        {
            result["secure_boot"] = true;
        }
        else if (secureBoot.Equals("Disabled", StringComparison.OrdinalIgnoreCase))
        {
            result["secure_boot"] = false;
        }

        // FirstValue tries the labels in order and returns the first value that is not missing,
        // which lets several label spellings map to one key.
        Put(result, "absolute_status", FirstValue(firmware,
            "Absolute / Computrace", "Absolute Status", "Computrace"));
        Put(result, "bios_admin_password", FirstValue(firmware,
            "BIOS admin password", "Administrator Password", "Setup Password"));

        string tpm = FirstValue(firmware, "TPM", "TPM status");
        if (!Missing(tpm))
        {
            // present is false when the TPM text contains "not" anywhere, for example "Not
            // present". "TPM 2.0" gives present true and version "2.0".
            Match version = TpmVersionRegex().Match(tpm);
            result["tpm"] = new Dictionary<string, object?>
            {
                ["state"] = "known",
                ["present"] = !tpm.Contains("not", StringComparison.OrdinalIgnoreCase),
                ["version"] = version.Groups[1].Value
            };
        }

        return result;
    }

    /// <summary>
    /// Returns null, so the power key is omitted, when the firmware section is unusable or neither
    /// the backlight nor the wattage could be read.
    /// </summary>
    private static object? BuildPower(InventorySnapshot snapshot)
    {
        InventorySection? firmware = Section(snapshot, "firmware");
        if (firmware is null || firmware.TimedOut)
        {
            return null;
        }

        Dictionary<string, object?> result = [];
        string backlight = FirstValue(firmware, "Keyboard backlight", "Keyboard Backlight");
        if (!Missing(backlight))
        {
            // Whole words only, so "Unknown" is neither kind. The positive words are tested first,
            // unless "not" comes just before them, so "Not present" is absent.
            if (Regex.IsMatch(backlight, "(?<!\\bnot\\s+)\\b(?:Yes|Present)\\b", RegexOptions.IgnoreCase))
            {
                result["keyboard_backlight"] = new Dictionary<string, object?> { ["present"] = true };
            }
            else if (Regex.IsMatch(backlight, "\\b(?:No|Not|Absent)\\b", RegexOptions.IgnoreCase))
            {
                result["keyboard_backlight"] = new Dictionary<string, object?>
                {
                    ["state"] = "confirmed_absent"
                };
            }
        }

        string adapter = FirstValue(firmware, "AC adapter wattage", "AC Adapter Wattage", "Adapter wattage");
        // The wattage is the first integer in the text, so "65 W" gives 65.
        Match wattage = IntegerRegex().Match(adapter);
        if (wattage.Success && int.TryParse(wattage.Value, out int watts))
        {
            result["ac_adapter_wattage"] = watts;
        }

        if (result.Count == 0)
        {
            return null;
        }

        // The state is added only after the empty check, so a block is never produced that holds a
        // state and nothing else.
        result["state"] = "known";
        return result;
    }

    private static Dictionary<string, object?> BuildBattery(InventorySnapshot snapshot)
    {
        InventorySection? section = Section(snapshot, "battery");
        if (section is null || section.TimedOut)
        {
            return Unknown();
        }

        // A battery is confirmed absent only when the section has no values and its message says
        // "No battery". Any other case is reported as detected, even with no values.
        if (section.Values.Count == 0 && (section.Message?.Contains("No battery",
                StringComparison.OrdinalIgnoreCase) ?? false))
        {
            return new Dictionary<string, object?> { ["state"] = "confirmed_absent", ["present"] = false };
        }

        Dictionary<string, object?> result = new()
        {
            ["state"] = "known",
            ["detected"] = true
        };

        string health = Value(section, "Overall health");
        // The first number in the health text is kept, so "85.3 %" gives 85.3.
        Match healthMatch = DecimalRegex().Match(health);
        if (healthMatch.Success && double.TryParse(healthMatch.Value, NumberStyles.Number,
                CultureInfo.InvariantCulture, out double healthPercent))
        {
            result["health_percent"] = healthPercent;
        }

        return result;
    }

    /// <summary>
    /// Returns null when the key has no diagnostic, when the check is still Ready or Running or is
    /// NotApplicable, or when it lists no devices. A finished check with devices gives present
    /// true, whether it passed or failed.
    /// </summary>
    private static Dictionary<string, object?>? BuildPresence(
        IReadOnlyList<DiagnosticItem> diagnostics,
        string key)
    {
        DiagnosticItem? item = diagnostics.FirstOrDefault(value => value.Key == key);
        return item is null
            || item.State is DiagnosticState.Ready or DiagnosticState.Running or
                DiagnosticState.NotApplicable
            || item.Devices is not { Count: > 0 }
            ? null
            : new Dictionary<string, object?> { ["state"] = "known", ["present"] = true };
    }

    /// <summary>
    /// The items list holds only the canonical Pass/Fail entries for known keys. unit_result looks
    /// at every diagnostic.
    /// </summary>
    private static object BuildDiagnostics(
        IReadOnlyList<DiagnosticItem> diagnostics,
        bool overrideUsed)
    {
        Dictionary<string, object>[] items = diagnostics
            .Select(ToCanonicalDiagnostic)
            .Where(item => item is not null)
            .Cast<Dictionary<string, object>>()
            .ToArray();

        Dictionary<string, object?> result = new()
        {
            ["state"] = "known",
            ["override_used"] = overrideUsed,
            ["items"] = items
        };

        // Any Fail gives "fail", including a diagnostic whose key is not in DiagnosticKeys. "pass"
        // needs at least one emitted item and every diagnostic Pass or NotApplicable. Otherwise
        // unit_result is left out, for example while a check is still running.
        if (diagnostics.Any(item => item.State == DiagnosticState.Fail))
        {
            result["unit_result"] = "fail";
        }
        else if (items.Length > 0 && diagnostics.All(item =>
            item.State == DiagnosticState.Pass || item.State == DiagnosticState.NotApplicable))
        {
            result["unit_result"] = "pass";
        }

        return result;
    }

    /// <summary>
    /// Maps Pass and Fail to report states. The lock checks use "unlocked" and "locked" instead of
    /// "pass" and "fail". Every other state, and any key outside DiagnosticKeys, returns null and
    /// is filtered out by BuildDiagnostics.
    /// </summary>
    private static Dictionary<string, object>? ToCanonicalDiagnostic(DiagnosticItem item)
    {
        string? state = item.State switch
        {
            DiagnosticState.Pass => item.Key is "bios-lock" or "mdm-lock" ? "unlocked" : "pass",
            DiagnosticState.Fail => item.Key is "bios-lock" or "mdm-lock" ? "locked" : "fail",
            _ => null
        };

        if (state is null || !DiagnosticKeys.Contains(item.Key, StringComparer.OrdinalIgnoreCase))
        {
            return null;
        }

        Dictionary<string, object> result = new()
        {
            ["key"] = item.Key,
            ["state"] = state
        };

        if (!Missing(item.Detail))
        {
            result["detail"] = Clean(item.Detail);
        }

        if (item.Devices is { Count: > 0 })
        {
            // The device list object is placed into the report as it is.
            result["devices"] = item.Devices;
        }

        return result;
    }

    private static void AddObject(Dictionary<string, object?> target, string key, object? value)
    {
        if (value is not null)
        {
            target[key] = value;
        }
    }

    /// <summary>
    /// Always writes the key. Missing text becomes a state "unknown" object, and any other text
    /// becomes known and present with the trimmed model.
    /// </summary>
    private static void AddNetwork(
        Dictionary<string, object?> result,
        string key,
        string? model)
    {
        if (Missing(model))
        {
            result[key] = new { state = "unknown" };
            return;
        }

        result[key] = new { state = "known", present = true, model = Clean(model) };
    }

    /// <summary>
    /// The dedicated-GPU words are checked first, so a name matching both lists counts as
    /// dedicated. A Radeon name counts as integrated only when it ends in "Radeon Graphics", and
    /// other Radeon names get "unknown".
    /// </summary>
    private static string GpuRole(string name)
    {
        if (name.Contains("NVIDIA", StringComparison.OrdinalIgnoreCase)
            || name.Contains("GeForce", StringComparison.OrdinalIgnoreCase))
        {
            return "dedicated";
        }

        return name.Contains("Intel", StringComparison.OrdinalIgnoreCase)
            || name.Contains("UHD", StringComparison.OrdinalIgnoreCase)
            || name.Contains("Iris", StringComparison.OrdinalIgnoreCase)
            || name.EndsWith("Radeon Graphics", StringComparison.OrdinalIgnoreCase)
            ? "integrated"
            : "unknown";
    }

    /// <summary>
    /// Returns an empty string when no vendor word matches, which makes Put leave the vendor key
    /// out.
    /// </summary>
    private static string GpuVendor(string name)
    {
        if (name.Contains("NVIDIA", StringComparison.OrdinalIgnoreCase)
            || name.Contains("GeForce", StringComparison.OrdinalIgnoreCase))
        {
            return "NVIDIA";
        }

        if (name.Contains("Intel", StringComparison.OrdinalIgnoreCase))
        {
            return "Intel";
        }

        return name.Contains("AMD", StringComparison.OrdinalIgnoreCase)
            || name.Contains("Radeon", StringComparison.OrdinalIgnoreCase)
            ? "AMD"
            : string.Empty;
    }

    /// <summary>
    /// Strips one leading vendor prefix and every "(R)" and "(TM)" mark. The marked prefix form is
    /// listed before the bare form in the pattern, so the mark is removed together with the prefix.
    /// </summary>
    private static string GpuModel(string name)
    {
        return Regex.Replace(name, "^(NVIDIA|Intel\\(R\\)|Intel|AMD)\\s+", string.Empty,
                RegexOptions.IgnoreCase)
            .Replace("(R)", string.Empty)
            .Replace("(TM)", string.Empty)
            .Trim();
    }

    /// <summary>
    /// Returns the first decimal number in the text, or null when there is none. Callers use it for
    /// any number, not only gigabytes. The sign is ignored, so "-5" gives 5.
    /// </summary>
    private static double? ParseGigabytes(string? text)
    {
        Match match = DecimalRegex().Match(text ?? string.Empty);
        return match.Success && double.TryParse(match.Value, NumberStyles.Number,
            CultureInfo.InvariantCulture, out double value)
            ? value
            : null;
    }

    /// <summary>
    /// Prefers a "(n GB)" or "(n TB)" part when the text has one. Anything with TB uses 2^40 bytes
    /// per unit and anything else uses 2^30, so "1.5 TB" gives 1649267441664. A product larger than
    /// long throws OverflowException because of the checked cast.
    /// </summary>
    private static long? ParseBytes(string? text)
    {
        if (string.IsNullOrWhiteSpace(text))
        {
            return null;
        }

        Match parenthetical = ParentheticalSizeRegex().Match(text);
        string value = parenthetical.Success ? parenthetical.Groups[1].Value : text;
        double? amount = ParseGigabytes(value);
        if (amount is null)
        {
            return null;
        }

        double bytesPerUnit = value.Contains("TB", StringComparison.OrdinalIgnoreCase)
            ? 1024d * 1024d * 1024d * 1024d
            : BytesPerGigabyte;
        return checked((long)Math.Round(amount.Value * bytesPerUnit));
    }

    /// <summary>
    /// Text containing "GB" anywhere is multiplied by 1024. Any other number is taken as megabytes.
    /// A result beyond int range throws OverflowException.
    /// </summary>
    private static int? ParseMegabytes(string? text)
    {
        double? value = ParseGigabytes(text);
        if (value is null)
        {
            return null;
        }

        return text?.Contains("GB", StringComparison.OrdinalIgnoreCase) == true
            ? checked((int)Math.Round(value.Value * 1024d))
            : checked((int)Math.Round(value.Value));
    }

    /// <summary>
    /// Section keys are compared with ordinal, case-sensitive equality, unlike value labels. The
    /// first matching section wins.
    /// </summary>
    private static InventorySection? Section(InventorySnapshot snapshot, string key)
        => snapshot.Sections.FirstOrDefault(section => section.Key == key);

    private static string Value(InventorySnapshot snapshot, string section, string label)
    {
        InventorySection? owner = Section(snapshot, section);
        return owner is null ? string.Empty : Value(owner, label);
    }

    /// <summary>
    /// Label matching is case-insensitive and the first match wins. A missing row or a null value
    /// gives an empty string, so callers never receive null.
    /// </summary>
    private static string Value(InventorySection section, string label)
        => Clean(section.Values.FirstOrDefault(
            value => value.Label.Equals(label, StringComparison.OrdinalIgnoreCase))?.Value);

    /// <summary>
    /// Returns an empty string when every label is missing, so callers can test the result with
    /// Missing.
    /// </summary>
    private static string FirstValue(InventorySection section, params string[] labels)
        => labels.Select(label => Value(section, label)).FirstOrDefault(value => !Missing(value))
           ?? string.Empty;

    private static Dictionary<string, object?> Observation(object? value)
        => new() { ["state"] = "known", ["value"] = value };

    private static Dictionary<string, object?> Unknown()
        => new() { ["state"] = "unknown" };

    private static void Known(Dictionary<string, object?> fields, string key, string? value)
    {
        if (!Missing(value))
        {
            fields[key] = Observation(value);
        }
    }

    private static void Put(Dictionary<string, object?> target, string key, string? value)
    {
        if (!Missing(value))
        {
            target[key] = Clean(value);
        }
    }

    /// <summary>
    /// Besides null and whitespace, the literal placeholder texts "Not reported" and "Cannot
    /// calculate" count as missing, in any case.
    /// </summary>
    private static bool Missing(string? value)
        => string.IsNullOrWhiteSpace(value)
           || value.Equals("Not reported", StringComparison.OrdinalIgnoreCase)
           || value.Equals("Cannot calculate", StringComparison.OrdinalIgnoreCase);

    private static string Clean(string? value) => value?.Trim() ?? string.Empty;

    /// <summary>
    /// Any text mentioning embedded, integrated or soldered gives "integrated_soldered". Missing
    /// text gives "unknown". Any other non-missing text gives the caller's removable value.
    /// </summary>
    private static string InstallType(string installation, string removableValue)
    {
        if (installation.Contains("Embedded", StringComparison.OrdinalIgnoreCase)
            || installation.Contains("Integrated", StringComparison.OrdinalIgnoreCase)
            || installation.Contains("Soldered", StringComparison.OrdinalIgnoreCase))
        {
            return "integrated_soldered";
        }

        return Missing(installation)
            ? "unknown"
            : removableValue;
    }

    /// <summary>
    /// Only the text before the first '|' is compared, and only against the four exact labels. Any
    /// other label, including a missing one, gives "unknown".
    /// </summary>
    private static string DriveInstallType(string? installation)
    {
        string labelOnly = (installation ?? string.Empty).Split('|', 2)[0].Trim();
        if (labelOnly.Equals("Embedded / soldered", StringComparison.OrdinalIgnoreCase)
            || labelOnly.Equals("Likely embedded", StringComparison.OrdinalIgnoreCase))
        {
            return "integrated_soldered";
        }

        return labelOnly.Equals("Likely replaceable", StringComparison.OrdinalIgnoreCase)
            || labelOnly.Equals("Replaceable", StringComparison.OrdinalIgnoreCase)
            ? "removable_device"
            : "unknown";
    }

    /// <summary>
    /// Checked in order: eMMC in the interface or as a whole word in the model, then the SSD brand
    /// pattern in the model, then NVMe, then SATA. An empty string means none matched, and the
    /// caller then omits storage_type.
    /// </summary>
    private static string StorageCatalogType(string? connection, string? model)
    {
        string currentConnection = connection ?? string.Empty;
        string currentModel = model ?? string.Empty;
        if (currentConnection.Contains("eMMC", StringComparison.OrdinalIgnoreCase)
            || Regex.IsMatch(currentModel, "\\beMMC\\b", RegexOptions.IgnoreCase))
        {
            return "eMMC";
        }

        if (Regex.IsMatch(currentModel, "\\bApple\\s+SSD\\b", RegexOptions.IgnoreCase))
        {
            return "Apple SSD";
        }

        if (currentConnection.Contains("NVMe", StringComparison.OrdinalIgnoreCase))
        {
            return "NVMe";
        }

        if (currentConnection.Contains("SATA", StringComparison.OrdinalIgnoreCase))
        {
            return "SATA";
        }

        return string.Empty;
    }

    [GeneratedRegex("\\(([0-9]+(?:\\.[0-9]+)?)\\s*GHz\\)", RegexOptions.IgnoreCase)]
    private static partial Regex SpeedRegex();

    [GeneratedRegex("@\\s*([0-9]+(?:\\.[0-9]+)?)\\s*GHz\\b", RegexOptions.IgnoreCase)]
    private static partial Regex RatedSpeedRegex();

    [GeneratedRegex("[0-9]+(?:\\.[0-9]+)?")]
    private static partial Regex DecimalRegex();

    [GeneratedRegex("[0-9]+")]
    private static partial Regex IntegerRegex();

    /// <summary>
    /// Matches whole labels such as "Disk 0" and nothing longer, so companion rows like "Disk 0
    /// serial" are not taken as drives.
    /// </summary>
    [GeneratedRegex("^Disk \\d+$", RegexOptions.IgnoreCase)]
    private static partial Regex DiskLabelRegex();

    [GeneratedRegex("\\(([0-9]+(?:\\.[0-9]+)?\\s*(?:GB|TB))\\)", RegexOptions.IgnoreCase)]
    private static partial Regex ParentheticalSizeRegex();

    /// <summary>
    /// Captures the version number that follows "TPM". When the text has no such number, the
    /// captured group is empty.
    /// </summary>
    [GeneratedRegex("TPM\\s*([0-9]+(?:\\.[0-9]+)?)", RegexOptions.IgnoreCase)]
    private static partial Regex TpmVersionRegex();
}
