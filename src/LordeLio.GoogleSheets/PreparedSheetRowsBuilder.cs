/*
 * Turns a local inventory scan, the diagnostic results and operator-entered values into four
 * header-to-value rows, keyed "standard", "els", "project" and "amazonReturns". Build first
 * validates the required operator and serial-number fields, then reads each inventory section by
 * key and each value by label. It normalises those values through small string helpers for make,
 * model, CPU, capacity, battery, graphics and WAN, and derives pass/fail verdicts from the
 * diagnostics. The helpers return an empty string for missing or unusable input, so absent data
 * gives a blank cell rather than an exception.
 */
using System.Globalization;
using System.Text.RegularExpressions;
using LordeLio.Core.Diagnostics;
using LordeLio.Core.Inventory;

namespace LordeLio.GoogleSheets;

public static partial class PreparedSheetRowsBuilder
{
    public const string Schema = "lordelio.vc.sheet-row.v1";

    /// <summary>
    ///     Build one ready-to-append row per configured destination sheet.
    /// </summary>
    /// <param name="inventory">Local inventory scan.</param>
    /// <param name="diagnostics">Local diagnostic scan.</param>
    /// <param name="input">Operator-entered values.</param>
    /// <returns>Sheet key to header-to-value dictionaries.</returns>
    public static IReadOnlyDictionary<string, IReadOnlyDictionary<string, object>> Build(
        InventorySnapshot inventory,
        IReadOnlyList<DiagnosticItem> diagnostics,
        UploadOperatorInput input)
    {
        // Validation runs before anything is read, so a missing EMP ID, project or serial stops
        // the upload before any row exists.
        Validate(inventory, input);
        // A section that is absent from the scan comes back empty, so every Value call on it
        // yields an empty string instead of failing.
        InventorySection identity = Section(inventory, "identity");
        InventorySection firmware = Section(inventory, "firmware");
        InventorySection processor = Section(inventory, "processor");
        InventorySection memory = Section(inventory, "memory");
        InventorySection drives = Section(inventory, "drives");
        InventorySection graphics = Section(inventory, "graphics");
        InventorySection battery = Section(inventory, "battery");
        InventorySection network = Section(inventory, "network");
        InventorySection touch = Section(inventory, "touch");
        InventorySection windows = Section(inventory, "windows");

        // The one serial value fills both the unit and the BIOS serial columns below.
        string serial = Value(identity, "Serial number");
        string make = SheetMake(Value(identity, "Manufacturer"));
        string model = SheetModel(make, Value(identity, "Family"), Value(identity, "Model"));
        string cpu = ProcessorSummary(Value(processor, "Model"));
        string ram = CapacitySummary(Value(memory, "Installed"), true);
        string storage = InternalDriveSummary(drives);
        string battery100 = BatteryDecimal(Value(battery, "Overall health"));
        string secureBoot = YesNo(Value(firmware, "Secure Boot"));
        string deviceType = DeviceType(Value(identity, "Type"));
        string windowsName = WindowsName(Value(windows, "Edition"));
        string build = Value(windows, "Build");
        string biosVersion = Value(firmware, "BIOS version");
        // Any entry at all in the touch section counts as a touch screen; the entries' text is not
        // inspected.
        bool hasTouch = touch.Values.Count > 0;
        // Each lookup takes the first diagnostic with that exact key, or null if there is none. A
        // null antivirus or device-manager item later gives "Review".
        DiagnosticItem? webcam = diagnostics.FirstOrDefault(item => item.Key == "camera");
        DiagnosticItem? deviceManager = diagnostics.FirstOrDefault(item => item.Key == "device-manager");
        DiagnosticItem? antivirus = diagnostics.FirstOrDefault(item => item.Key == "antivirus");
        // A missing camera item makes the lifted comparison null > 0, which is false, so the
        // column reads "No".
        bool physicalWebcam = webcam?.Devices.Count > 0;
        // NotApplicable checks are left out of every verdict below, though the comments text
        // still lists them.
        DiagnosticItem[] considered = diagnostics
            .Where(item => item.State is not DiagnosticState.NotApplicable)
            .ToArray();
        // Both verdicts require at least one considered check, so an empty or all-NotApplicable
        // list never counts as completed or passing.
        bool allTestsCompleted = considered.Length > 0 && considered.All(item =>
            item.State is not (DiagnosticState.Ready or DiagnosticState.Running));
        bool noFailures = considered.Length > 0 && considered.All(item => item.State is DiagnosticState.Pass);
        bool hasFail = considered.Any(item => item.State is DiagnosticState.Fail);
        // Worked cases: Pass, Pass, NotApplicable gives "Yes" here and "Yes" for the diagnostic
        // check. Pass plus Running gives an empty Unit Passes and "No". Any Fail gives "No" for
        // both.
        string unitPasses = hasFail ? "No" : noFailures ? "Yes" : string.Empty;
        // "Review" is reached only when nothing failed, not everything passed and nothing is Ready
        // or Running, i.e. some other finished state is present.
        string diagnosticCheck = hasFail ? "No" : noFailures ? "Yes" : allTestsCompleted ? "Review" : "No";
        // Only an explicit Fail or Pass decides; any other state, or no antivirus item, is
        // "Review". The device-manager check follows the same rule.
        string virusCheck = antivirus?.State is DiagnosticState.Fail ? "No" :
            antivirus?.State is DiagnosticState.Pass ? "Yes" : "Review";
        string deviceManagerCheck = deviceManager?.State is DiagnosticState.Fail ? "No" :
            deviceManager?.State is DiagnosticState.Pass ? "Yes" : "Review";
        // Blank parts are dropped, so with no graphics and no WAN adapters the remarks cell is
        // empty.
        string remarks = JoinRemarks(
            GraphicsSummary(graphics),
            WanSummary(network));
        // The operator's own comments come first, then one "Title: State" entry for every
        // diagnostic, NotApplicable ones included.
        string comments = JoinRemarks(
            input.Comments,
            $"LordeLio vC upload. Checks: {string.Join(", ", diagnostics.Select(item => $"{item.Title}: {item.State}"))}");
        // Invariant culture keeps "/" as a literal slash, e.g. 03/07/2024, whatever the machine's
        // regional settings are.
        string date = inventory.CollectedAt.ToString("MM/dd/yyyy", CultureInfo.InvariantCulture);

        // Headers embed "\n" as part of the key, and one value can sit under several spellings,
        // such as "Hard Drive" and "Hard Drive\n(Current)". Blank strings fill columns the
        // technician completes by hand.
        Dictionary<string, object> standard = Row(
            ("Asset Tag", input.AssetTag),
            ("Unit Serial Number", serial),
            ("BIOS Serial Number", serial),
            ("Date", date),
            ("Tech Name", input.TechName),
            ("Type", deviceType),
            ("Make", make),
            ("Model", model),
            ("CPU", cpu),
            ("RAM\n(Previous)", string.Empty),
            ("RAM\n(Current)", ram),
            ("Hard Drive\n(Previous)", string.Empty),
            ("Hard Drive\n(Current)", storage),
            ("Hard Drive", storage),
            ("Absolute Status", Value(firmware, "Absolute / Computrace")),
            ("Secure Boot Re-Enabled", secureBoot),
            ("Secure Boot", secureBoot),
            ("Physical Webcam", physicalWebcam ? "Yes" : "No"),
            ("Touch Screen", hasTouch ? "Yes" : "No"),
            ("Keyboard Language", "US English"),
            ("Windows Version", windowsName),
            ("Storage Wiped", string.Empty),
            ("Diagnostic Check", diagnosticCheck),
            ("Virus Check", virusCheck),
            ("Device Manager Check", deviceManagerCheck),
            ("All Testing Completed", allTestsCompleted ? "Yes" : "No"),
            ("OS Build Version", build),
            ("BIOS Version", biosVersion),
            ("Battery Health Percentage", battery100),
            ("LCD Scratches or Scuffs", string.Empty),
            ("Paint Peeling", string.Empty),
            ("Dents /\nCracks", string.Empty),
            ("Scratches /\nScuffing", string.Empty),
            ("Skinned By Tech", string.Empty),
            ("Grade", string.Empty),
            ("Unit Passes", unitPasses),
            ("Hardware Remarks", remarks),
            ("Cosmetic Remarks", string.Empty),
            ("General Tech Comments", comments),
            ("DATE ARRAY", string.Empty));

        // Unlike the standard row, its hardware remarks hold only the WAN summary, with no
        // graphics.
        Dictionary<string, object> els = Row(
            ("Date", date),
            ("Tech Name", input.TechName),
            ("BIOS Serial Number", serial),
            ("Make", make),
            ("Model", model),
            ("CPU", cpu),
            ("RAM", ram),
            ("RAM\n(Current)", ram),
            ("Hard Drive", storage),
            ("Hard Drive\n(Current)", storage),
            ("Touch Screen", hasTouch ? "Yes" : "No"),
            ("Battery Health", battery100),
            ("Battery Health Percentage", battery100),
            ("Hardware Remarks", WanSummary(network)),
            ("Unit Passes", unitPasses));

        Dictionary<string, object> project = Row(
            ("Date", date),
            ("Tech Name", input.TechName),
            ("BIOS Serial Number", serial),
            ("Make", make),
            ("Model", model),
            ("CPU", cpu),
            ("RAM", ram),
            ("RAM\n(Current)", ram),
            ("Hard Drive", storage),
            ("Hard Drive\n(Current)", storage),
            ("Absolute Status", Value(firmware, "Absolute / Computrace")),
            ("Secure Boot", secureBoot),
            ("Secure Boot Re-Enabled", secureBoot),
            ("Webcam", physicalWebcam ? "Yes" : "No"),
            ("Physical Webcam", physicalWebcam ? "Yes" : "No"),
            ("Touch Screen", hasTouch ? "Yes" : "No"),
            ("Windows Version", windowsName),
            ("Diagnostic Status", diagnosticCheck),
            ("Diagnostic Check", diagnosticCheck),
            ("Virus Check", virusCheck),
            ("Device Manager Check", deviceManagerCheck),
            ("OS Build", build),
            ("OS Build Version", build),
            ("BIOS Version", biosVersion),
            ("Battery Health", battery100),
            ("Battery Health Percentage", battery100),
            ("Unit Passes", unitPasses));

        // Uses the make and model already normalised above, so brand matching in
        // AmazonModelSummary sees "Dell", "HP" or "Lenovo".
        string amazonModel = AmazonModelSummary(make, model, cpu, ram, storage, windowsName);
        // Without operator text, the description joins only the non-empty parts. For example, an
        // unknown CPU gives "Dell / 7420 / 16GB / 256GB / Windows 11 Pro".
        string description = string.IsNullOrWhiteSpace(input.Description) ?
            string.Join(" / ", new[] { make, model, cpu, ram, storage, windowsName }
                .Where(value => value.Length > 0)) :
            input.Description.Trim();
        // Most cells here are copied straight from operator input, not from the scan.
        Dictionary<string, object> amazon = Row(
            ("Date", date),
            ("Tech", input.TechName),
            ("Tech Name", input.TechName),
            ("Asset Tag", input.AssetTag),
            ("Sent", input.Sent),
            ("Tracking No", input.TrackingNumber),
            ("Location", input.Location),
            ("Model", amazonModel),
            ("Pallet No", input.PalletNumber),
            ("FSN Code", input.FsnCode),
            ("Serial No", serial),
            ("ASIN Code", input.AsinCode),
            ("Description", description),
            ("Issue", input.Issue),
            ("Working on it", input.WorkingOnIt),
            ("Comments", input.Comments),
            ("Unit Passes", hasFail ? "No" : input.UnitPasses));

        // Sheet keys are compared case-insensitively, so "AmazonReturns" finds the same row as
        // "amazonReturns".
        return new Dictionary<string, IReadOnlyDictionary<string, object>>(StringComparer.OrdinalIgnoreCase)
        {
            ["standard"] = standard,
            ["els"] = els,
            ["project"] = project,
            ["amazonReturns"] = amazon
        };
    }

    private static void Validate(InventorySnapshot inventory, UploadOperatorInput input)
    {
        // EmpId is tested for null first, so the later Equals calls on it cannot hit a null
        // reference.
        if (string.IsNullOrWhiteSpace(input.EmpId))
        {
            throw new InvalidOperationException("EMP ID is required.");
        }
        // "AMZN" (any case) is the only EMP ID allowed without a project, and the last two checks
        // apply only to it.
        if (string.IsNullOrWhiteSpace(input.ProjectId) && !input.EmpId.Equals("AMZN", StringComparison.OrdinalIgnoreCase))
        {
            throw new InvalidOperationException("A project is required.");
        }
        // Uses the same lookup as Build, so a serial of "Not reported" counts as missing here too.
        if (string.IsNullOrWhiteSpace(Value(Section(inventory, "identity"), "Serial number")))
        {
            throw new InvalidOperationException("A serial number is required before upload.");
        }
        if (input.EmpId.Equals("AMZN", StringComparison.OrdinalIgnoreCase) && string.IsNullOrWhiteSpace(input.TechName))
        {
            throw new InvalidOperationException("Technician name is required for Amazon Returns.");
        }
        if (input.EmpId.Equals("AMZN", StringComparison.OrdinalIgnoreCase) && string.IsNullOrWhiteSpace(input.AssetTag))
        {
            throw new InvalidOperationException("AZ number is required for Amazon Returns.");
        }
    }

    /// <summary>
    /// Keys are compared case-insensitively, so two headers that differ only by case make
    /// ToDictionary throw an ArgumentException.
    /// </summary>
    private static Dictionary<string, object> Row(params (string Key, object Value)[] values)
    {
        return values.ToDictionary(item => item.Key, item => item.Value, StringComparer.OrdinalIgnoreCase);
    }

    private static InventorySection Section(InventorySnapshot snapshot, string key)
    {
        // Section keys match exactly and case-sensitively, and the first match wins. The fallback
        // holds no values.
        return snapshot.Sections.FirstOrDefault(section => section.Key == key) ??
            new InventorySection(key, key, Array.Empty<InventoryValue>(), null, false);
    }

    private static string Value(InventorySection section, string label)
    {
        // Labels match case-insensitively, and the first match wins. A missing label or a null
        // value both become an empty string.
        string value = section.Values
            .FirstOrDefault(item => item.Label.Equals(label, StringComparison.OrdinalIgnoreCase))?.Value?.Trim() ?? string.Empty;
        // These placeholder texts from the scan are treated as no data, so they reach the sheet as
        // blank cells.
        return value.Equals("Not reported", StringComparison.OrdinalIgnoreCase) ||
            value.Equals("Cannot calculate", StringComparison.OrdinalIgnoreCase) ? string.Empty : value;
    }

    private static string SheetMake(string value)
    {
        string upper = value.ToUpperInvariant();
        // Checks run in order and match substrings of the upper-cased text. HP needs "HEWLETT",
        // exactly "HP" or an "HP " prefix, so a name merely containing those letters elsewhere is
        // not taken as HP.
        return upper.Contains("DELL") ? "Dell" :
            upper.Contains("HEWLETT") || upper == "HP" || upper.StartsWith("HP ") ? "HP" :
            upper.Contains("LENOVO") ? "Lenovo" :
            upper.Contains("MICROSOFT") ? "Microsoft" :
            upper.Contains("ACER") ? "Acer" :
            upper.Contains("ASUSTEK") || upper.Contains("ASUS") ? "ASUS" :
            Regex.Replace(value, @"\s+(?:Inc\.?|Corporation)$", string.Empty, RegexOptions.IgnoreCase).Trim();
    }

    private static string SheetModel(string make, string family, string model)
    {
        string cleanedModel = CleanModel(model);
        string cleanedFamily = CleanModel(family);
        // The family is prefixed only when the model does not already contain it. So family
        // "Alpha" with model "100" gives "Alpha 100", while model "Alpha 100" stays as it is.
        if (cleanedFamily.Length > 0 && !cleanedModel.Contains(cleanedFamily, StringComparison.OrdinalIgnoreCase))
        {
            cleanedModel = (cleanedFamily + " " + cleanedModel).Trim();
        }
        return HardwareFormatting.NormalizeComputerModelOnly(make, cleanedModel);
    }

    private static string CleanModel(string value)
    {
        // Underscores become spaces and runs of whitespace collapse to one, before the suffix
        // match below.
        string result = Regex.Replace(value.Replace('_', ' ').Trim(), @"\s+", " ");
        // Removes one trailing form-factor word group, e.g. "Model 840 G5 Notebook PC" gives
        // "Model 840 G5" and "Model 7060 Small Form Factor" gives "Model 7060".
        return Regex.Replace(
            result,
            @"\s+(?:Notebook|Laptop)(?:\s+PC)?$|\s+Mobile\s+Workstation$|\s+(?:Desktop\s+Mini|Mini\s+Desktop|Mini\s+PC|Micro(?:\s+Form\s+Factor)?|Tiny|Small\s+Form\s+Factor|SFF)(?:\s+PC)?$",
            string.Empty,
            RegexOptions.IgnoreCase).Trim();
    }

    private static string ProcessorSummary(string value)
    {
        // The clock is captured before the next steps strip every parenthesised part, including
        // that clock.
        Match clock = ParentheticalClockRegex().Match(value);
        string ghz = clock.Groups[1].Value;
        string summary = Regex.Replace(value, @"\(R\)|\(TM\)|®|™", string.Empty, RegexOptions.IgnoreCase);
        // Runs after the (R)/(TM) removal so nothing of those marks is left.
        summary = Regex.Replace(summary, @"\([^)]*\)", string.Empty);
        summary = Regex.Replace(summary, @"^\s*\d+(?:st|nd|rd|th)\s+Gen\s+", string.Empty, RegexOptions.IgnoreCase);
        summary = Regex.Replace(summary, @"\bCPU\b", string.Empty, RegexOptions.IgnoreCase);
        summary = Regex.Replace(summary, @"\s+with\s+(?:AMD\s+)?Radeon\s+Graphics", string.Empty, RegexOptions.IgnoreCase);
        summary = Regex.Replace(summary, @"(\d+(?:\.\d+)?)\s*GHz", "$1GHz", RegexOptions.IgnoreCase);
        summary = Regex.Replace(summary, @"\s+", " ").Trim();
        // Trace: "12th Gen Core(TM) i5-1235U (1.30 GHz)" loses "(TM)", then "(1.30 GHz)", then
        // "12th Gen ", giving "Core i5-1235U". It then gains " @ 1.30GHz". A name already carrying
        // "@ 1.70GHz" is left without a second clock.
        if (ghz.Length > 0 && !summary.Contains('@'))
        {
            summary += $" @ {double.Parse(ghz, CultureInfo.InvariantCulture).ToString("0.00", CultureInfo.InvariantCulture)}GHz";
        }
        return summary;
    }

    private static string CapacitySummary(string value, bool isMemory)
    {
        // The unit is optional, so any digit matches; a bare number is taken as GB.
        Match match = CapacityRegex().Match(value);
        if (!match.Success)
        {
            // Text without any number is returned trimmed, so an empty input gives an empty
            // result.
            return Regex.Replace(value, @"(\d)\s+(TB|GB|MB)\b", "$1$2", RegexOptions.IgnoreCase).Trim();
        }
        double number = double.Parse(match.Groups[1].Value, CultureInfo.InvariantCulture);
        string unit = match.Groups[2].Value.ToUpperInvariant();
        // Memory uses binary factors (1024) and storage decimal ones (1000) when converting to GB.
        double gb = unit switch
        {
            "TB" => number * (isMemory ? 1024 : 1000),
            "MB" => number / (isMemory ? 1024 : 1000),
            _ => number
        };
        double[] commonSizes = isMemory ?
            new double[] { 1, 2, 4, 8, 16, 24, 32, 48, 64, 96, 128, 192, 256, 384, 512, 768, 1024 } :
            new double[] { 32, 64, 128, 256, 512, 1000, 1024, 2000, 2048, 4000, 4096, 8000, 8192 };
        // The nearest common size by relative difference. Memory "15.7 GB" is 1.9% from 16 and
        // gives "16GB"; storage "476.9 GB" is 6.9% from 512 and gives "512GB".
        double nominal = commonSizes.MinBy(size => Math.Abs(gb - size) / size);
        // More than 15% from every common size falls back to plain rounding. Memory "12 GB" is 25%
        // from 16, so it gives "12GB". Zero gives "0GB".
        if (Math.Abs(gb - nominal) / nominal > 0.15)
        {
            nominal = Math.Round(gb);
        }
        if (!isMemory && nominal >= 1000)
        {
            // "931.5 GB" is nearer 1000 (6.9%) than 1024 (9.0%), so it gives "1TB". An exact 2048
            // divides by 1024 and also gives "2TB".
            double terabytes = nominal >= 1024 && nominal % 1024 == 0 ? nominal / 1024 : nominal / 1000;
            return $"{terabytes.ToString("0.#", CultureInfo.InvariantCulture)}TB";
        }
        return $"{nominal:0}GB";
    }

    private static string InternalDriveSummary(InventorySection drives)
    {
        // Only labels of the form "Disk N" count. The text before the first "|" is the capacity,
        // and the results join as "512GB / 1TB".
        return string.Join(" / ", drives.Values
            .Where(value => DiskLabelRegex().IsMatch(value.Label))
            .Select(value => CapacitySummary(value.Value.Split('|')[0], false))
            .Where(value => value.Length > 0));
    }

    private static string BatteryDecimal(string value)
    {
        Match number = NumberRegex().Match(value);
        if (!number.Success)
        {
            return string.Empty;
        }
        double percent = double.Parse(number.Value, CultureInfo.InvariantCulture);
        // Values of 1 or less are read as fractions, so "0.87" and "87%" both give "87.00", and
        // "1" gives "100.00".
        if (percent <= 1.0)
        {
            percent *= 100.0;
        }
        // Clamping keeps the result within 0 to 100. Only the first number in the text is used.
        return Math.Clamp(percent, 0, 100).ToString("0.00", CultureInfo.InvariantCulture);
    }

    private static string GraphicsSummary(InventorySection graphics)
    {
        // && binds tighter than ||, so a "Primary" label is always taken. The memory, resolution
        // and driver exclusions apply only to labels starting with "Secondary".
        IEnumerable<string> items = graphics.Values
            .Where(value => value.Label.Equals("Primary", StringComparison.OrdinalIgnoreCase) ||
                value.Label.StartsWith("Secondary", StringComparison.OrdinalIgnoreCase) &&
                !value.Label.Contains("memory", StringComparison.OrdinalIgnoreCase) &&
                !value.Label.Contains("resolution", StringComparison.OrdinalIgnoreCase) &&
                !value.Label.Contains("driver", StringComparison.OrdinalIgnoreCase))
            .Select(value => Regex.Replace(value.Value, @"\(R\)|\(TM\)|®|™|\s+Laptop\s+GPU\b", string.Empty, RegexOptions.IgnoreCase).Trim())
            .Where(value => value.Length > 0)
            .Distinct(StringComparer.OrdinalIgnoreCase);
        return string.Join(", ", items);
    }

    private static string WanSummary(InventorySection network)
    {
        // Speed, MAC and connection rows are skipped, so the adapter names themselves are what
        // match.
        string[] wanAdapters = network.Values
            .Where(value => !value.Label.Contains("connection", StringComparison.OrdinalIgnoreCase) &&
                !value.Label.Contains("MAC", StringComparison.OrdinalIgnoreCase) &&
                !value.Label.Contains("speed", StringComparison.OrdinalIgnoreCase))
            .Where(value => WanRegex().IsMatch(value.Label + " " + value.Value) &&
                !LanRegex().IsMatch(value.Label + " " + value.Value))
            .Select(value => value.Value.Trim())
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToArray();
        // Distinct adapter names, e.g. "WAN: <adapter>", or empty when none is found, which
        // JoinRemarks then drops.
        return wanAdapters.Length > 0 ? "WAN: " + string.Join(", ", wanAdapters) : string.Empty;
    }

    private static string AmazonModelSummary(string make, string model, string cpu, string ram, string storage, string windows)
    {
        // Compared in upper case against SheetMake's normalised names; other makes keep their
        // model text untouched.
        string upperMake = make.ToUpperInvariant();
        string compactModel = model;
        if (upperMake == "DELL")
        {
            compactModel = Regex.Replace(compactModel, @"\bLatitude\b|\bDell\b", string.Empty, RegexOptions.IgnoreCase);
        }
        if (upperMake == "LENOVO")
        {
            compactModel = Regex.Replace(compactModel, @"\bThinkPad\b|\bLenovo\b", string.Empty, RegexOptions.IgnoreCase);
        }
        if (upperMake == "HP")
        {
            compactModel = Regex.Replace(compactModel, @"\bHewlett-Packard\b|\bHP\b", string.Empty, RegexOptions.IgnoreCase);
        }
        compactModel = Regex.Replace(compactModel, @"\s+", " ").Trim();
        // "11" is tested before "10", and any edition text containing them maps to the PRO label.
        // Other names are simply upper-cased.
        string os = windows.Contains("11", StringComparison.OrdinalIgnoreCase) ? "WIN11 PRO" :
            windows.Contains("10", StringComparison.OrdinalIgnoreCase) ? "WIN10 PRO" : windows.ToUpperInvariant();
        // Example: "Dell", "7420", "Core i5-10310U @ 1.70GHz", "16GB", "256GB", "Windows 11 Pro"
        // gives "DELL 7420|i5-10th|16GB 256GB|WIN11 PRO".
        return $"{upperMake} {compactModel}|{ShortCpuGeneration(cpu)}|{ram} {storage}|{os}";
    }

    private static string ShortCpuGeneration(string cpu)
    {
        // The i-family needs a hyphen or space after it, as in "i5-", and is empty for other
        // processor names.
        string family = Regex.Match(cpu, @"\b(i[3579])[-\s]", RegexOptions.IgnoreCase).Groups[1].Value.ToLowerInvariant();
        // The trailing \b rejects numbers followed directly by more letters and digits, so
        // "i5-1145G7" yields no generation and the family alone is returned.
        string rawGeneration = Regex.Match(cpu, @"\b(?:i[3579]-)?(\d{4,5})[A-Z]*\b", RegexOptions.IgnoreCase).Groups[1].Value;
        if (rawGeneration.Length == 0)
        {
            return family;
        }
        // A five-digit model number, or an i3/i5/i7/i9 four-digit one that starts with 1, carries a
        // two-digit generation, and any other four-digit one a single digit. So i5-10310U gives
        // "i5-10th", i5-1235U gives "i5-12th" and i5-8350U gives "i5-8th".
        int generation = int.Parse(
            rawGeneration.Length >= 5 || family.Length > 0 && rawGeneration[0] == '1' ? rawGeneration[..2] : rawGeneration[..1],
            CultureInfo.InvariantCulture);
        // 11, 12 and 13 take "th", and otherwise the last digit picks the suffix: 1 gives "1st", 2
        // gives "2nd", 3 gives "3rd".
        string suffix = generation % 100 is 11 or 12 or 13 ? "th" : (generation % 10) switch
        {
            1 => "st",
            2 => "nd",
            3 => "rd",
            _ => "th"
        };
        // Without an i-family a four-digit number uses its first digit, so "5600U" gives "5th".
        return family.Length == 0 ? $"{generation}{suffix}" : $"{family}-{generation}{suffix}";
    }

    private static string YesNo(string value)
    {
        // Only these four words, in any case, are recognised; anything else, including empty,
        // leaves the cell blank.
        return value.Equals("Enabled", StringComparison.OrdinalIgnoreCase) ||
            value.Equals("Yes", StringComparison.OrdinalIgnoreCase) ? "Yes" :
            value.Equals("Disabled", StringComparison.OrdinalIgnoreCase) ||
            value.Equals("No", StringComparison.OrdinalIgnoreCase) ? "No" : string.Empty;
    }

    private static string DeviceType(string value)
    {
        // Any of these words anywhere in the chassis type gives "Laptop"; everything else,
        // including an empty type, is "Micro".
        return Regex.IsMatch(value, "laptop|portable|notebook|tablet|mobile|handheld|convertible|detachable", RegexOptions.IgnoreCase) ?
            "Laptop" : "Micro";
    }

    private static string WindowsName(string value)
    {
        return Regex.Replace(value, @"^Microsoft\s+", string.Empty, RegexOptions.IgnoreCase).Trim();
    }

    private static string JoinRemarks(params string[] values)
    {
        // Null and whitespace-only parts are skipped, so the result never has empty segments
        // between the "; " separators.
        return string.Join("; ", values.Where(value => !string.IsNullOrWhiteSpace(value)).Select(value => value.Trim()));
    }

    [GeneratedRegex(@"\((\d+(?:\.\d+)?)\s*GHz\)", RegexOptions.IgnoreCase)]
    private static partial Regex ParentheticalClockRegex();

    /// <summary>
    /// The unit group is optional, so a bare number also matches; CapacitySummary then treats it as
    /// GB.
    /// </summary>
    [GeneratedRegex(@"(\d+(?:\.\d+)?)\s*(TB|GB|MB)?", RegexOptions.IgnoreCase)]
    private static partial Regex CapacityRegex();

    [GeneratedRegex(@"^Disk\s+\d+$", RegexOptions.IgnoreCase)]
    private static partial Regex DiskLabelRegex();

    /// <summary>
    /// Unsigned, so a minus sign is ignored and only the first number in the text is read.
    /// </summary>
    [GeneratedRegex(@"\d+(?:\.\d+)?")]
    private static partial Regex NumberRegex();

    [GeneratedRegex(@"\b(?:wwan|wireless\s+wan|cellular|mobile\s+broadband|mbim|lte|5g|4g|3g)\b", RegexOptions.IgnoreCase)]
    private static partial Regex WanRegex();

    [GeneratedRegex(@"\b(?:ethernet|lan|wi-?fi|wlan|gigabit|gbe|802\.11|802\.3)\b", RegexOptions.IgnoreCase)]
    private static partial Regex LanRegex();
}
