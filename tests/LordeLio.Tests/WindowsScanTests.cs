/*
 * Runs the full Windows inventory scan and the device checks against WMI data loaded from a JSON
 * fixture named by an environment variable. The scanned snapshot is then passed through the
 * sheet-row, upload-payload and canonical builders. Each test instance points the variable back at
 * the fixture, so tests that aim it at an edited copy do not carry over into later tests. Progress
 * reports are captured in order by a list that also serves as the progress sink.
 */
using System.Text.Json.Nodes;
using LordeLio.Core.Diagnostics;
using LordeLio.Core.Inventory;
using LordeLio.FennoVex;
using LordeLio.GoogleSheets;
using LordeLio.Windows.Diagnostics;
using LordeLio.Windows.Inventory;

namespace LordeLio.Tests;

/// <summary>
/// The scan and the diagnostics on one laptop's WMI data (wmi-laptop.json), read through the WMI
/// stand-in. Only this class sets LORDELIO_WMI_DATA, and its tests run one at a time.
/// </summary>
public class WindowsScanTests
{
    /// <summary>
    /// The fixture is looked up beside the test assembly, so it must be copied to the output
    /// directory.
    /// </summary>
    private static readonly string Fixture = Path.Combine(AppContext.BaseDirectory, "wmi-laptop.json");

    /// <summary>
    /// xUnit builds a new instance for each test, so this resets the variable before every test,
    /// including after tests that point it elsewhere.
    /// </summary>
    public WindowsScanTests() => Environment.SetEnvironmentVariable("LORDELIO_WMI_DATA", Fixture);

    /// <summary>
    /// Records each report at once on the reporting thread, unlike Progress&lt;T&gt;, so their
    /// order can be asserted as soon as the scan returns.
    /// </summary>
    private sealed class Reports : List<InventoryProgress>, IProgress<InventoryProgress>
    {
        public void Report(InventoryProgress value) => Add(value);
    }

    /// <summary>
    /// Single throws if the section is missing or repeated. First takes the first value with that
    /// label.
    /// </summary>
    private static string Value(InventorySnapshot snapshot, string section, string label)
        => snapshot.Sections.Single(item => item.Key == section).Values.First(value => value.Label == label).Value;

    [Fact]
    public async Task ScanReadsEverySectionAndFeedsTheBuilders()
    {
        var reports = new Reports();
        var snapshot = await new WindowsHardwareInventoryService().ScanAsync(reports);

        // Expects eleven sections in this fixed order, none carrying a message, and one report per
        // finished section counting 1 to 11 against a total of 11.
        Assert.Equal(["identity", "firmware", "processor", "memory", "drives", "graphics", "battery", "network", "touch", "windows", "display"],
            snapshot.Sections.Select(section => section.Key));
        Assert.All(snapshot.Sections, section => Assert.Null(section.Message));
        Assert.Equal(Enumerable.Range(1, 11), reports.Select(report => report.Completed));
        Assert.All(reports, report => Assert.Equal(11, report.Total));

        Assert.Equal("Laptop", Value(snapshot, "identity", "Type"));
        Assert.Equal("7XK2JH3", Value(snapshot, "identity", "Serial number"));
        Assert.Equal("Not reported", Value(snapshot, "firmware", "Secure Boot"));
        Assert.Equal("Dell BIOS Provider available", Value(snapshot, "firmware", "OEM firmware interface"));
        Assert.Equal("AbsoluteState: Disabled", Value(snapshot, "firmware", "Absolute / Computrace"));
        Assert.Equal("Not set", Value(snapshot, "firmware", "BIOS admin password"));
        Assert.Equal("Yes", Value(snapshot, "firmware", "AC power"));
        Assert.Equal("Disabled (Read only)", Value(snapshot, "firmware", "BIOS: AbsoluteState"));
        Assert.Equal("Enabled (Choices: Disabled, Enabled)", Value(snapshot, "firmware", "BIOS: SecureBoot"));
        Assert.Equal("11th Gen Intel Core i5-1145G7 @ 2.60GHz", Value(snapshot, "processor", "Model"));
        var memory = snapshot.Sections.Single(section => section.Key == "memory").Values;
        // The whole record is compared, so the raw byte count must match too: 17179869184 is 16 ×
        // 1024³.
        Assert.Equal(new InventoryValue("Installed", "16 GB", ByteValue: 17179869184), memory[0]);
        Assert.Equal("2", Value(snapshot, "memory", "Slots populated"));
        Assert.Equal("8 GB DDR4 3200 MHz", Value(snapshot, "memory", "DIMM A"));
        // The size is shown in decimal and binary units: 512110190592 bytes is about 512 GB by 10⁹
        // and 476.9 GB by 1024³.
        Assert.Equal("512 GB (476.9 GB) | NVMe | KXG60ZNV512G KIOXIA", Value(snapshot, "drives", "Disk 0"));
        Assert.Equal("SSD", Value(snapshot, "drives", "Disk 0 media type"));
        Assert.Equal("Intel(R) Iris(R) Xe Graphics", Value(snapshot, "graphics", "Primary"));
        Assert.Equal("1 GB", Value(snapshot, "graphics", "Primary video memory"));
        Assert.Equal("86.05%", Value(snapshot, "battery", "Overall health"));
        Assert.Equal("64%", Value(snapshot, "battery", "Current charge"));
        Assert.Equal(["Wi-Fi", "Ethernet", "WAN (cellular)"], snapshot.Sections.Single(s => s.Key == "network").Values.Select(v => v.Label));
        Assert.Equal("HID-compliant touch screen", Value(snapshot, "touch", "Touch screen 1"));
        Assert.Equal("22631", Value(snapshot, "windows", "Build"));
        Assert.Equal("13.9 in", Value(snapshot, "display", "Monitor 1 size"));
        Assert.Equal("1920 x 1080", Value(snapshot, "display", "Monitor 1 native resolution"));

        var checks = Samples.Checks();
        // The same snapshot, checks and operator input feed the row and payload builders.
        var rows = PreparedSheetRowsBuilder.Build(snapshot, checks, new UploadOperatorInput("EMP42", "Project North", "skip"));
        Assert.Equal("AbsoluteState: Disabled", rows["standard"]["Absolute Status"]);
        Assert.Equal("Latitude 5420", rows["project"]["Model"]);
        var payload = System.Text.Json.JsonSerializer.SerializeToNode(UploadPayloadBuilder.Build(snapshot, checks, new UploadOperatorInput("EMP42", "Project North", "skip")))!;
        // Drive sizes go into the payload as strings, not as JSON numbers.
        Assert.Equal("""[{"name":"KXG60ZNV512G KIOXIA","mediaType":"NVMe","sizeBytes":"512110190592"},{"name":"ST1000LM035-1RK172","mediaType":"SATA","sizeBytes":"1000204886016"}]""",
            payload["drives"]!.ToJsonString());
        Assert.Equal(["Intel(R) Iris(R) Xe Graphics", "NVIDIA GeForce MX450"], payload["gpus"]!.AsArray().Select(gpu => (string?)gpu!["name"]));
        var canonical = System.Text.Json.JsonSerializer.SerializeToNode(CanonicalInventoryBuilder.Build(snapshot, checks, false))!;
        // Video memory reaches the canonical form in megabytes, so the 1 GB primary adapter
        // becomes 1024.
        Assert.Equal(["1024", "2048"], canonical["graphics"]!["adapters"]!.AsArray().Select(adapter => adapter?["vram_mb"]?.ToJsonString()));
        Assert.Equal(16, (double)canonical["memory"]!["total_gb"]!);
        // Only the last three characters of the model are compared. A missing model gives null and
        // fails.
        Assert.Equal("LTE", ((string?)canonical["connectivity"]!["cellular"]!["model"])?[^3..]);
    }

    [Fact]
    public async Task ChecksReadEachDeviceFromWmi()
    {
        var snapshot = await new WindowsDiagnosticService().CheckAsync();
        // ToDictionary throws on a repeated key, so this also proves every check key is unique.
        var items = snapshot.Items.ToDictionary(item => item.Key);

        Assert.True(snapshot.IsLaptop);
        Assert.Equal(DiagnosticState.Pass, items["activation"].State);
        Assert.Equal(DiagnosticState.Fail, items["device-manager"].State);
        Assert.Equal(["PCI Simple Communications Controller (Code 28)"], items["device-manager"].Devices);
        Assert.Equal(DiagnosticState.Ready, items["keyboard"].State);
        Assert.Equal(["Realtek(R) Audio"], items["sound"].Devices);
        Assert.Equal(["Integrated Webcam"], items["camera"].Devices);
        Assert.Equal(DiagnosticState.Ready, items["microphone"].State);
        Assert.Equal(DiagnosticState.Pass, items["fingerprint"].State);
        Assert.Equal(DiagnosticState.Pass, items["wireless-hardware"].State);
        Assert.Equal(DiagnosticState.Ready, items["antivirus"].State);
        Assert.Equal(["Windows Defender"], items["antivirus"].Devices);
    }

    [Fact]
    public async Task ActivationFailsWhenTheLicensingClassIsMissing()
    {
        var data = JsonNode.Parse(File.ReadAllText(Fixture))!;
        // Removing the licensing class from the root\CIMV2 namespace of a copy makes activation
        // unreadable. That must produce a failure with a fixed message rather than an exception.
        data["root\\CIMV2"]!.AsObject().Remove("SoftwareLicensingProduct");
        var file = Path.GetTempFileName();
        File.WriteAllText(file, data.ToJsonString());
        Environment.SetEnvironmentVariable("LORDELIO_WMI_DATA", file);

        var item = await new WindowsDiagnosticService().CheckActivationAsync();

        Assert.Equal(DiagnosticState.Fail, item.State);
        Assert.Equal("Activation status could not be read.", item.Detail);
        File.Delete(file);
    }

    [Fact]
    public async Task DefenderScanWithoutItsCommandFailsAndListsTheProduct()
    {
        // With the fixture, the Defender scan command cannot be found, so the result fails but
        // still lists the antivirus product read from WMI.
        var item = await new WindowsDiagnosticService().RunDefenderQuickScanAsync();

        Assert.Equal(DiagnosticState.Fail, item.State);
        Assert.Equal("Microsoft Defender's scan command could not be found.", item.Detail);
        Assert.Equal(["Windows Defender"], item.Devices);
    }

    [Fact]
    public async Task SpeakerTestPlaysTheClip()
    {
        var output = Path.GetTempFileName();
        // This variable sends playback to a file, so the bytes played can be compared.
        Environment.SetEnvironmentVariable("LORDELIO_SPEAKER_OUT", output);

        await new WindowsDiagnosticService().PlaySpeakerTestAsync();

        // Comparing against a freshly built clip also requires the clip to come out identical on
        // every build.
        Assert.Equal(WindowsDiagnosticService.CreateSpeakerDiagnosticAudio().ToArray(), File.ReadAllBytes(output));
        File.Delete(output);
    }
}
