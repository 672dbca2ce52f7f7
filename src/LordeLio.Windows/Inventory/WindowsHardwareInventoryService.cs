/*
 * Collects a machine's hardware inventory by running a fixed table of section readers in order,
 * each asking WMI or the registry and turning the answers into labelled InventoryValue rows.
 * ScanAsync runs one reader at a time on the thread pool under a per-section limit, wraps its
 * rows, a timeout or an error in an InventorySection, and reports progress after each one. The
 * readers share no state; they lean on the helpers at the end, where First, UInt64 and Registry
 * turn absent or unparsable data into an empty row, zero or null, and Value turns blank text into
 * a Missing "Not reported" row.
 */
using System.Diagnostics;
using System.Globalization;
using System.Text.RegularExpressions;
using LordeLio.Core.Inventory;
using static LordeLio.Windows.Diagnostics.WindowsDiagnosticService;

namespace LordeLio.Windows.Inventory;

/// <summary>
/// Reads the hardware inventory from WMI one section at a time, with the labels the export
/// window and the payload builders look up. Every section is present, even one that failed or
/// timed out; its Message says why it is empty.
/// </summary>
public sealed class WindowsHardwareInventoryService : IHardwareInventoryService
{
    /// <summary>
    /// A section makes several queries of up to 5 s each, so it gets 15 s before it is marked
    /// TimedOut and the scan moves on.
    /// </summary>
    private static readonly TimeSpan SectionTimeout = TimeSpan.FromSeconds(15);

    /// <summary>
    /// The order here is the scan order and the order of the snapshot's sections. ScanAsync matches
    /// the literal key "battery", so renaming that key drops the "No battery detected" message.
    /// </summary>
    private static readonly (string Key, string Title, Func<List<InventoryValue>> Read)[] Sections =
    [
        ("identity", "System", ReadIdentity),
        ("firmware", "Firmware", ReadFirmware),
        ("processor", "Processor", ReadProcessor),
        ("memory", "Memory", ReadMemory),
        ("drives", "Drives", ReadDrives),
        ("graphics", "Graphics", ReadGraphics),
        ("battery", "Battery", ReadBattery),
        ("network", "Network", ReadNetwork),
        ("touch", "Touch", ReadTouch),
        ("windows", "Windows", ReadWindows),
        ("display", "Display", ReadDisplay)
    ];

    /// <summary>
    /// Sections run one after another, never in parallel. A cancelled token is not caught, so the
    /// OperationCanceledException leaves ScanAsync and no partial snapshot is returned.
    /// </summary>
    public async Task<InventorySnapshot> ScanAsync(
        IProgress<InventoryProgress>? progress = null,
        CancellationToken cancellationToken = default)
    {
        // The snapshot is stamped with local time at the start of the scan, and the stopwatch
        // measures the whole scan, timed-out sections included.
        var collectedAt = DateTimeOffset.Now;
        var clock = Stopwatch.StartNew();
        var sections = new List<InventorySection>();
        foreach (var (key, title, read) in Sections)
        {
            InventorySection section;
            try
            {
                // WaitAsync only stops waiting when the limit passes; the reader keeps running on
                // its pool thread while the scan moves to the next section.
                var values = await Task.Run(read, cancellationToken)
                    .WaitAsync(SectionTimeout, cancellationToken).ConfigureAwait(false);
                // Only the battery reports its absence; an empty touch section means no touch screen.
                section = new InventorySection(key, title, values,
                    key == "battery" && values.Count == 0 ? "No battery detected" : null);
            }
            catch (TimeoutException)
            {
                section = new InventorySection(key, title, [],
                    $"{title} did not answer within {SectionTimeout.TotalSeconds:0} seconds.", TimedOut: true);
            }
            catch (Exception error) when (error is not OperationCanceledException)
            {
                section = new InventorySection(key, title, [], $"{title} could not be read: {error.Message}");
            }

            sections.Add(section);
            // The count is sections finished so far against the table's length, so after the third
            // section it reports 3 of 11.
            progress?.Report(new InventoryProgress(sections.Count, Sections.Length, section));
        }

        return new InventorySnapshot(collectedAt, clock.Elapsed, sections);
    }

    private static List<InventoryValue> ReadIdentity()
    {
        // When the query returns no row, First gives an empty dictionary, so each lookup below
        // meets an empty row and Value turns the result into "Not reported".
        var system = First("SELECT Manufacturer, Model, SystemFamily, SystemSKUNumber FROM Win32_ComputerSystem");
        return
        [
            Value("Manufacturer", Text(system, "Manufacturer")),
            Value("Model", Text(system, "Model")),
            Value("Family", Text(system, "SystemFamily")),
            Value("System SKU", Text(system, "SystemSKUNumber")),
            Value("Type", IsLaptop() ? "Laptop" : "Desktop"),
            Value("Serial number", Text(First("SELECT SerialNumber FROM Win32_BIOS"), "SerialNumber")),
            Value("System UUID", Text(First("SELECT UUID FROM Win32_ComputerSystemProduct"), "UUID"))
        ];
    }

    private static List<InventoryValue> ReadFirmware()
    {
        // The manufacturer is read on its own because the OEM collector needs it. That collector's
        // values are spread after the BIOS and Secure Boot rows.
        var manufacturer = Text(First("SELECT Manufacturer FROM Win32_ComputerSystem"), "Manufacturer");
        return
        [
            Value("BIOS version", Text(First("SELECT SMBIOSBIOSVersion FROM Win32_BIOS"), "SMBIOSBIOSVersion")),
            Value("Secure Boot", Registry(@"SYSTEM\CurrentControlSet\Control\SecureBoot\State", "UEFISecureBootEnabled") switch
            {
                "1" => "Enabled",
                "0" => "Disabled",
                _ => null
            }),
            .. OemFirmwareInventory.Collect(manufacturer).Values
        ];
    }

    private static List<InventoryValue> ReadProcessor()
        => [Value("Model", HardwareFormatting.CleanProcessorName(Text(First("SELECT Name FROM Win32_Processor"), "Name")))];

    /// <summary>
    /// Installed and each module carry their bytes; a module reads like "16 GB DDR4 3200 MHz",
    /// at its configured speed when Windows reports one.
    /// </summary>
    private static List<InventoryValue> ReadMemory()
    {
        // A Capacity that does not parse counts as 0 through UInt64, so that module adds nothing
        // to the total. Two modules of 8589934592 bytes give 17179869184, and a total of 0 leaves
        // ByteValue null.
        var modules = Query("SELECT DeviceLocator, Capacity, Speed, ConfiguredClockSpeed, SMBIOSMemoryType FROM Win32_PhysicalMemory");
        var total = modules.Aggregate(0UL, (sum, row) => sum + UInt64(row, "Capacity"));
        List<InventoryValue> values =
        [
            new("Installed", HardwareFormatting.FormatMemoryCapacity(total), ByteValue: total > 0 ? (long)total : null),
            new("Slots populated", modules.Count.ToString(CultureInfo.InvariantCulture))
        ];
        foreach (var (row, index) in modules.Select((row, index) => (row, index)))
        {
            // A module without a DeviceLocator takes a 1-based name, so the second such module is
            // "Module 2".
            var slot = Text(row, "DeviceLocator") is { Length: > 0 } locator ? locator : $"Module {index + 1}";
            var capacity = UInt64(row, "Capacity");
            var type = MemoryType(UInt32(row, "SMBIOSMemoryType"));
            // The configured speed wins when it is above zero, so a module with Speed 3200 and
            // ConfiguredClockSpeed 2933 reads "2933 MHz". Otherwise the rated Speed is used.
            var speed = UInt32(row, "ConfiguredClockSpeed") is > 0 and var configured ? configured : UInt32(row, "Speed");
            // Empty parts are dropped before joining, so a module with an unlisted type and no
            // speed reads as its capacity alone.
            var parts = new[] { HardwareFormatting.FormatMemoryCapacity(capacity), type ?? "", speed > 0 ? $"{speed} MHz" : "" };
            values.Add(new(slot, string.Join(" ", parts.Where(part => part.Length > 0)), ByteValue: capacity > 0 ? (long)capacity : null));
            // The type also gets its own row, which reads "Not reported" when MemoryType does not
            // list the code.
            values.Add(Value($"{slot} memory type", type));
        }

        return values;
    }

    /// <summary>"Disk N" reads "size | connection | model", with serial, health and media type beside it.</summary>
    private static List<InventoryValue> ReadDrives()
    {
        List<InventoryValue> values = [];
        // This class lives in the Storage namespace, not the default one. Sorting by DeviceId
        // keeps Disk 0 first whatever order WMI returns.
        foreach (var disk in Query(
                "SELECT DeviceId, FriendlyName, SerialNumber, Size, BusType, MediaType, HealthStatus FROM MSFT_PhysicalDisk",
                @"root\Microsoft\Windows\Storage")
            .OrderBy(row => UInt32(row, "DeviceId")))
        {
            var label = $"Disk {UInt32(disk, "DeviceId")}";
            var size = UInt64(disk, "Size");
            // Any bus code not listed here is shown as "Other" rather than left out.
            var connection = UInt32(disk, "BusType") switch
            {
                1 => "SCSI", 3 => "ATA", 7 => "USB", 8 => "RAID", 10 => "SAS", 11 => "SATA", 12 => "SD", 13 => "eMMC", 17 => "NVMe",
                _ => "Other"
            };
            values.Add(new(label, $"{HardwareFormatting.FormatDriveCapacity(size)} | {connection} | {Text(disk, "FriendlyName")}",
                ByteValue: size > 0 ? (long)size : null));
            values.Add(Value($"{label} serial", Text(disk, "SerialNumber")));
            // Health and media codes outside these switches give null, so those rows read "Not
            // reported".
            values.Add(Value($"{label} status", UInt32(disk, "HealthStatus") switch { 0 => "Healthy", 1 => "Warning", 2 => "Unhealthy", _ => null }));
            values.Add(Value($"{label} media type", UInt32(disk, "MediaType") switch { 3 => "HDD", 4 => "SSD", 5 => "SCM", _ => null }));
        }

        return values;
    }

    private static List<InventoryValue> ReadGraphics()
    {
        List<InventoryValue> values = [];
        // Adapters with blank names are dropped before labelling, so the labels that follow have
        // no gaps.
        var adapters = Query("SELECT Name, AdapterRAM FROM Win32_VideoController").Where(row => Text(row, "Name").Length > 0).ToList();
        for (var index = 0; index < adapters.Count; index++)
        {
            // Index 0 is "Primary", 1 is "Secondary", and later ones are numbered by index, so the
            // fourth adapter is "Secondary 3".
            var label = index switch { 0 => "Primary", 1 => "Secondary", _ => $"Secondary {index}" };
            var memory = UInt64(adapters[index], "AdapterRAM");
            values.Add(Value(label, Text(adapters[index], "Name")));
            // AdapterRAM that is 0 or does not parse gives "Not reported" rather than "0".
            values.Add(Value($"{label} video memory", memory > 0 ? HardwareFormatting.FormatBytes(memory) : null));
        }

        return values;
    }

    /// <summary>
    /// Health is the full-charge capacity over the design capacity of every battery. No battery
    /// gives no rows.
    /// </summary>
    private static List<InventoryValue> ReadBattery()
    {
        // Only this query decides whether a battery exists. The charge shown below comes from the
        // first row alone.
        var batteries = Query("SELECT EstimatedChargeRemaining FROM Win32_Battery");
        if (batteries.Count == 0)
        {
            return [];
        }

        double? health = null;
        try
        {
            // Both sums cover every battery. Full charges of 45000 and 40000 over design
            // capacities of 50000 and 50000 give 85000 / 100000 * 100 = 85%.
            double full = Query("SELECT FullChargedCapacity FROM BatteryFullChargedCapacity", @"root\WMI")
                .Sum(row => (double)UInt32(row, "FullChargedCapacity"));
            double design = Query("SELECT DesignedCapacity FROM BatteryStaticData", @"root\WMI")
                .Sum(row => (double)UInt32(row, "DesignedCapacity"));
            // A zero sum on either side leaves the health null, which also keeps the division away
            // from zero.
            health = full > 0 && design > 0 ? full / design * 100 : null;
        }
        catch
        {
            // Some firmware exposes no capacity classes; the health is then not reported.
        }

        return
        [
            Value("Overall health", health is { } percent ? HardwareFormatting.FormatPercentage(percent) : null),
            Value("Current charge", Text(batteries[0], "EstimatedChargeRemaining") is { Length: > 0 } charge ? $"{charge}%" : null)
        ];
    }

    /// <summary>
    /// Physical adapters: cellular ones as "WAN (cellular)", wireless ones as "Wi-Fi", the rest
    /// under their Windows connection name.
    /// </summary>
    private static List<InventoryValue> ReadNetwork()
        => Query("SELECT Name, NetConnectionID FROM Win32_NetworkAdapter WHERE PhysicalAdapter = TRUE")
            .Select(adapter =>
            {
                var name = Text(adapter, "Name");
                // The cellular test runs first, so a name matching both patterns is labelled as
                // cellular. Only the cellular pattern needs whole words. Several Wi-Fi adapters
                // all share the label "Wi-Fi".
                var label = Regex.IsMatch(name, @"\b(?:wwan|mobile broadband|cellular|lte|5g)\b", RegexOptions.IgnoreCase) ? "WAN (cellular)"
                    : Regex.IsMatch(name, @"wireless|wi-?fi|wlan|802\.11", RegexOptions.IgnoreCase) ? "Wi-Fi"
                    : Text(adapter, "NetConnectionID") is { Length: > 0 } connection ? connection : "Adapter";
                return Value(label, name);
            })
            .ToList();

    /// <summary>
    /// Only HID devices whose name contains "touch screen" count. Repeated names, compared without
    /// case, are removed before numbering, so the labels run 1, 2 and so on with no gaps.
    /// </summary>
    private static List<InventoryValue> ReadTouch()
        => Query("SELECT Name FROM Win32_PnPEntity WHERE PNPClass = 'HIDClass'")
            .Select(row => Text(row, "Name"))
            .Where(name => name.Contains("touch screen", StringComparison.OrdinalIgnoreCase))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .Select((name, index) => new InventoryValue($"Touch screen {index + 1}", name))
            .ToList();

    private static List<InventoryValue> ReadWindows()
    {
        // The edition and build come from WMI, while the release name comes from the registry. Any
        // of them can be "Not reported" on its own.
        var system = First("SELECT Caption, BuildNumber FROM Win32_OperatingSystem");
        return
        [
            Value("Edition", Text(system, "Caption")),
            Value("Build", Text(system, "BuildNumber")),
            Value("Release", Registry(@"SOFTWARE\Microsoft\Windows NT\CurrentVersion", "DisplayVersion"))
        ];
    }

    /// <summary>
    /// Each active monitor's diagonal from its image size in centimetres; its resolution and
    /// refresh rate are the mode the matching video adapter drives, which Windows sets to the
    /// panel's native mode unless the technician changed it.
    /// </summary>
    private static List<InventoryValue> ReadDisplay()
    {
        // Controllers without a current resolution are filtered out here, so the list holds only
        // adapters that are driving a mode.
        var modes = Query("SELECT CurrentHorizontalResolution, CurrentVerticalResolution, CurrentRefreshRate " +
            "FROM Win32_VideoController WHERE CurrentHorizontalResolution IS NOT NULL");
        List<InventoryValue> values = [];
        var monitors = Query("SELECT MaxHorizontalImageSize, MaxVerticalImageSize FROM WmiMonitorBasicDisplayParams WHERE Active = TRUE", @"root\WMI");
        for (var index = 0; index < monitors.Count; index++)
        {
            var label = $"Monitor {index + 1}";
            var width = UInt32(monitors[index], "MaxHorizontalImageSize");
            var height = UInt32(monitors[index], "MaxVerticalImageSize");
            // Monitors and modes are paired by position: the first active monitor takes the first
            // mode. A monitor with no mode at its index gets null, and its resolution and refresh
            // rows read "Not reported".
            var mode = modes.ElementAtOrDefault(index);
            // The sizes are in centimetres, so the diagonal is divided by 2.54. A 34 x 19 panel
            // gives sqrt(1156 + 361) ≈ 38.95 cm, shown as "15.3 in". A zero side means no size is
            // reported.
            values.Add(Value($"{label} size", width > 0 && height > 0
                ? string.Create(CultureInfo.InvariantCulture, $"{Math.Sqrt(width * width + height * height) / 2.54:0.0} in")
                : null));
            values.Add(Value($"{label} native resolution", mode is null ? null
                : $"{Text(mode, "CurrentHorizontalResolution")} x {Text(mode, "CurrentVerticalResolution")}"));
            // A refresh rate of 0 counts as not reported.
            values.Add(Value($"{label} refresh rate", mode is not null && UInt32(mode, "CurrentRefreshRate") is > 0 and var rate ? $"{rate} Hz" : null));
        }

        return values;
    }

    /// <summary>
    /// Only the first row is used, and a query with no rows gives an empty dictionary, never null.
    /// </summary>
    private static Dictionary<string, object?> First(string query)
        => Query(query).FirstOrDefault() ?? [];

    /// <summary>
    /// Blank, negative or fractional text parses as 0, so callers treat 0 as "unknown".
    /// </summary>
    private static ulong UInt64(IReadOnlyDictionary<string, object?> row, string name)
        => ulong.TryParse(Text(row, name), NumberStyles.Integer, CultureInfo.InvariantCulture, out var value) ? value : 0;

    /// <summary>SMBIOS memory type codes; an unlisted code is not reported.</summary>
    private static string? MemoryType(uint code) => code switch
    {
        20 => "DDR", 21 => "DDR2", 24 => "DDR3", 26 => "DDR4", 27 => "LPDDR", 28 => "LPDDR2", 29 => "LPDDR3",
        30 => "LPDDR4", 34 => "DDR5", 35 => "LPDDR5",
        _ => null
    };

    /// <summary>
    /// A value under HKEY_LOCAL_MACHINE as text. Off Windows, or when the key is missing, it is
    /// null and the row reads "Not reported".
    /// </summary>
    private static string? Registry(string path, string name)
    {
        // Any failure here, including an unreadable key, returns null, so a single registry row
        // never fails its whole section.
        try
        {
            using var key = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(path);
            // A missing key or value converts to empty text, not null. Value treats that the same
            // as null. A DWORD of 1 converts to "1", which is what the Secure Boot switch matches.
            return Convert.ToString(key?.GetValue(name), CultureInfo.InvariantCulture);
        }
        catch
        {
            return null;
        }
    }

    /// <summary>A blank value reads "Not reported" and is marked Missing.</summary>
    private static InventoryValue Value(string label, string? value)
        => string.IsNullOrWhiteSpace(value)
            ? new(label, "Not reported", InventoryValueState.Missing)
            : new(label, value.Trim());
}
