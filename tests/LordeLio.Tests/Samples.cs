/*
 * Builds the fixed inventory scan and diagnostic check list that every test feeds to the builders
 * and clients. Laptop returns the full set of sections and lets a test swap whole sections by key.
 * Checks returns six checks in a fixed order, where only the keyboard state varies. Tests index
 * the checks by position and assert values derived from these strings and byte counts, so changing
 * a value or the order here changes what those tests expect.
 */
using LordeLio.Core.Diagnostics;
using LordeLio.Core.Inventory;

namespace LordeLio.Tests;

/// <summary>One laptop's scan and checks, made by hand in the shape the scan produces.</summary>
internal static class Samples
{
    /// <summary>
    /// Each base section is replaced by the first argument with the same key, and the base order is
    /// kept. An argument whose key matches no base section is ignored, and a replaced section loses
    /// all of its base values.
    /// </summary>
    public static InventorySnapshot Laptop(params InventorySection[] replacing)
    {
        // Only the memory and drive rows carry ByteValue, so they are built directly rather than
        // through Section, which sets no byte count.
        InventorySection[] sections =
        [
            Section("identity", ("Manufacturer", "Dell Inc."), ("Model", "Latitude 5490"), ("Family", "Latitude"),
                ("System SKU", "0817"), ("Type", "Laptop"), ("Serial number", "ABC1234"), ("System UUID", "4C4C4544-0042-4310-8031-B4C04F323333")),
            Section("firmware", ("BIOS version", "1.20.0"), ("Secure Boot", "Enabled"),
                ("Absolute / Computrace", "Absolute Persistence: Disabled"), ("TPM", "TPM 2.0 - Enabled, activated")),
            Section("processor", ("Model", "Intel Core i5-8350U CPU @ 1.70GHz")),
            new InventorySection("memory", "Memory",
            [
                new("Installed", "16 GB", ByteValue: 17179869184),
                new("Slots populated", "2"),
                new("DIMM A", "8 GB DDR4 2400 MHz", ByteValue: 8589934592),
                new("DIMM A memory type", "DDR4"),
                new("DIMM B", "8 GB DDR4 2400 MHz", ByteValue: 8589934592),
                new("DIMM B memory type", "DDR4")
            ]),
            new InventorySection("drives", "Drives",
            [
                new("Disk 0", "512 GB (476.9 GB) | NVMe | Samsung PM981", ByteValue: 512110190592),
                new("Disk 0 serial", "S4X0NX0M123456"),
                new("Disk 0 status", "Healthy"),
                new("Disk 0 media type", "SSD")
            ]),
            Section("graphics", ("Primary", "Intel(R) UHD Graphics 620"), ("Primary video memory", "1 GB")),
            Section("battery", ("Overall health", "87.50%"), ("Current charge", "64%")),
            Section("network", ("Wi-Fi", "Intel(R) Dual Band Wireless-AC 8265"), ("WAN (cellular)", "Qualcomm Snapdragon X7 LTE")),
            Section("touch"),
            Section("windows", ("Edition", "Microsoft Windows 11 Pro"), ("Build", "22631"), ("Release", "23H2")),
            Section("display", ("Monitor 1 size", "14.0 in"), ("Monitor 1 native resolution", "1920 x 1080"), ("Monitor 1 refresh rate", "60 Hz"))
        ];
        // A fixed capture time and a four-second duration keep every built payload identical
        // between runs.
        return new InventorySnapshot(
            new DateTimeOffset(2026, 12, 1, 9, 30, 0, TimeSpan.Zero),
            TimeSpan.FromSeconds(4),
            sections.Select(section => replacing.FirstOrDefault(other => other.Key == section.Key) ?? section).ToArray());
    }

    /// <summary>
    /// The key doubles as the section title, and the values carry no byte counts.
    /// </summary>
    public static InventorySection Section(string key, params (string Label, string Value)[] values)
        => new(key, key, values.Select(value => new InventoryValue(value.Label, value.Value)).ToArray());

    /// <summary>
    /// Each call returns a new list, so tests can replace or add checks freely. Index 1 is
    /// device-manager, 3 camera and 5 antivirus; only the keyboard takes the state argument, and
    /// fingerprint stays not applicable.
    /// </summary>
    public static List<DiagnosticItem> Checks(DiagnosticState state = DiagnosticState.Pass) =>
    [
        new("activation", "Windows Activation", DiagnosticState.Pass, "Windows is activated."),
        new("device-manager", "Device Manager", DiagnosticState.Pass, "No device problems reported.", []),
        new("keyboard", "Keyboard", state, "Ready for a native key test."),
        new("camera", "Webcam", DiagnosticState.Pass, "Camera detected.", ["Integrated Webcam"]),
        new("fingerprint", "Fingerprint Reader", DiagnosticState.NotApplicable, "No fingerprint reader detected.", []),
        new("antivirus", "Threat Protection", DiagnosticState.Pass, "Quick Scan completed.", ["Windows Defender"])
    ];
}
