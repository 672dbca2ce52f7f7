/*
 * Checks the decision rules behind the Windows diagnostics and firmware inventory by calling their
 * static helpers with hand-built inputs, so no WMI data or devices are read. Wireless controller
 * evidence comes from one helper and goes to the classifier. Defender exit codes, firmware
 * password settings, Secure Boot eligibility, OEM names, laptop-only checks and the speaker clip's
 * WAV header are each held to fixed expectations.
 */
using LordeLio.Core.Diagnostics;
using LordeLio.Windows.Diagnostics;
using LordeLio.Windows.Inventory;

namespace LordeLio.Tests;

public class WindowsRulesTests
{
    /// <summary>
    /// The name's hash, as eight hex digits, makes each hardware ID differ by name. String hashes
    /// change between .NET processes, so no test may assert the ID itself.
    /// </summary>
    private static WirelessControllerEvidence Controller(string name, uint errorCode, bool isInternal = true)
        => new(name, $@"PCI\VEN_8086&DEV_{name.GetHashCode():X8}", errorCode, isInternal);

    [Fact]
    public void OneWorkingInternalControllerPassesWhateverElseFails()
    {
        // Two failing controllers and one with code 0 still pass, and only the working controller
        // is listed.
        var item = WirelessHardwareClassifier.Classify(
            new([Controller("Broken", 10), Controller("Disabled", 22), Controller("AX201", 0)], [], []), true);

        Assert.Equal(DiagnosticState.Pass, item.State);
        Assert.Equal(["AX201"], item.Devices);
    }

    [Fact]
    public void ProblemControllersAreRankedDisabledThenDriverMissing()
    {
        // Code 22 wins over code 28 even though it comes second, so the ranking follows the code
        // and not the list order.
        var disabled = WirelessHardwareClassifier.Classify(new([Controller("A", 28), Controller("B", 22)], [], []), true);
        Assert.Equal(["B (Device Manager code 22)"], disabled.Devices);

        // With codes 10 and 28, the detail names 28 and the verdict is only a warning.
        var driverMissing = WirelessHardwareClassifier.Classify(new([Controller("A", 10), Controller("B", 28)], [], []), true);
        Assert.Contains("code 28", driverMissing.Detail);
        Assert.Equal(DiagnosticState.Warning, driverMissing.State);
    }

    [Fact]
    public void WithoutAnInternalControllerHistoryOutranksSlotsAndExternalAdaptersAreListed()
    {
        var usb = Controller("USB Wi-Fi", 0, isInternal: false);
        // The lists are present controllers, previously seen controllers and reported slots. With
        // no internal controller present, history comes before the external adapter and the slot
        // is left out.
        var history = WirelessHardwareClassifier.Classify(new([usb], [Controller("AC 8265", 0)], ["M.2 Socket 1"]), true);
        Assert.Equal(["Previously detected: AC 8265", "External Wi-Fi adapter: USB Wi-Fi"], history.Devices);

        // A slot is listed when there is neither a present nor a previous controller.
        var slot = WirelessHardwareClassifier.Classify(new([], [], ["M.2 Socket 1"]), false);
        Assert.Equal(["Reported slot: M.2 Socket 1"], slot.Devices);

        // No evidence at all gives a warning with an empty device list rather than null.
        var nothing = WirelessHardwareClassifier.Classify(new([], [], []), true);
        Assert.Equal(DiagnosticState.Warning, nothing.State);
        Assert.Empty(nothing.Devices!);
    }

    [Theory]
    [InlineData(0, false, DiagnosticState.Pass, "No unresolved threat")]
    [InlineData(2, true, DiagnosticState.Warning, "unresolved threat")]
    [InlineData(2, false, DiagnosticState.Fail, "returned code 2")]
    [InlineData(1, false, DiagnosticState.Fail, "code 0x00000001")]
    public void DefenderExitCodesMapToAVerdict(int exitCode, bool unresolved, DiagnosticState state, string detail)
    {
        // Exit 0 passes. Exit 2 is a warning only when a threat is unresolved, and otherwise
        // fails. Any other code fails and shows the code as eight hex digits, so 1 becomes
        // 0x00000001.
        var item = WindowsDiagnosticService.DefenderScanResult(exitCode, unresolved, "12/1/2026 9:30 AM");

        Assert.Equal(state, item.State);
        Assert.Contains(detail, item.Detail);
    }

    [Theory]
    [InlineData("Admin Password|Not set", "Not set")]
    [InlineData("Setup Password|Enabled", "Set")]
    [InlineData("BIOS Password State|2", "Set")]
    [InlineData("Supervisor Password|Pending", "Pending")]
    [InlineData("Secure Boot|Enable", "Unknown / not exposed")]
    public void PasswordStateReadsTheFirmwareSettings(string setting, string expected)
    {
        // Each case packs a setting name and its value into one string. Enabled or 2 reads as Set,
        // Not set and Pending pass through, and a setting that is not a password gives the unknown
        // text.
        var parts = setting.Split('|');
        Assert.Equal(expected, OemFirmwareInventory.PasswordState([new FirmwareSetting(parts[0], parts[1], "test")]));
    }

    /// <summary>
    /// Only HP with no password and AC power is allowed, plus Dell through Command Configure on a
    /// desktop AC reading even with an unknown password. An unknown AC state, the Dell BIOS
    /// Provider and Surface all refuse.
    /// </summary>
    [Theory]
    [InlineData("HP", "HP BIOS WMI available", "Not set", "Yes", true)]
    [InlineData("HP", "HP BIOS WMI available", "Set", "Yes", false)]
    [InlineData("Lenovo", "Lenovo BIOS WMI available", "Not set", "Unknown", false)]
    [InlineData("Dell", "Dell BIOS Provider available", "Not set", "Yes", false)]
    [InlineData("Dell", "Dell Command Configure available", "Unknown / not exposed", "Yes (desktop / no battery)", true)]
    [InlineData("Microsoft Surface", "Surface UEFI; SEMM/DFCI required for managed changes", "Not set", "Yes", false)]
    public void SecureBootActionNeedsAProviderPowerAndNoPassword(string oem, string provider, string password, string ac, bool expected)
        => Assert.Equal(expected, OemFirmwareInventory.CanDisableSecureBoot(oem, provider, password, ac));

    /// <summary>
    /// Names are trimmed and mapped to a short OEM name. HPE stays apart from HP, and an empty name
    /// falls back to Generic.
    /// </summary>
    [Theory]
    [InlineData("Dell Inc.", "Dell")]
    [InlineData("Hewlett-Packard", "HP")]
    [InlineData("HPE", "HPE")]
    [InlineData("Microsoft Corporation", "Microsoft Surface")]
    [InlineData(" Acer ", "Acer")]
    [InlineData("", "Generic")]
    public void OemNamesAreNormalised(string manufacturer, string expected)
        => Assert.Equal(expected, OemFirmwareInventory.NormalizeOem(manufacturer));

    /// <summary>
    /// A laptop with no recording device fails the microphone check; non-laptops skip both checks.
    /// </summary>
    [Fact]
    public void KeyboardAndMicrophoneAreTestedOnLaptopsOnly()
    {
        Assert.Equal(DiagnosticState.Ready, WindowsDiagnosticService.KeyboardItem(true).State);
        Assert.Equal(DiagnosticState.NotApplicable, WindowsDiagnosticService.KeyboardItem(false).State);
        Assert.Equal(DiagnosticState.Ready, WindowsDiagnosticService.MicrophoneItem(true, ["Microphone Array"]).State);
        Assert.Equal(DiagnosticState.Fail, WindowsDiagnosticService.MicrophoneItem(true, []).State);
        Assert.Equal(DiagnosticState.NotApplicable, WindowsDiagnosticService.MicrophoneItem(false, []).State);
    }

    [Fact]
    public void SpeakerClipIsAStereoPcmWaveOfAboutEightSeconds()
    {
        // The stream must come back rewound to 0 so a player reads it from the header.
        using var clip = WindowsDiagnosticService.CreateSpeakerDiagnosticAudio();
        var bytes = clip.ToArray();

        Assert.Equal(0, clip.Position);
        Assert.Equal("RIFF", System.Text.Encoding.ASCII.GetString(bytes, 0, 4));
        // The RIFF size counts everything after its own first eight bytes.
        Assert.Equal(bytes.Length - 8, BitConverter.ToInt32(bytes, 4));
        Assert.Equal("WAVEfmt ", System.Text.Encoding.ASCII.GetString(bytes, 8, 8));
        Assert.Equal(2, BitConverter.ToInt16(bytes, 22));
        // Offset 28 holds the byte rate, so data length divided by it gives seconds: 1,411,200 to
        // 1,446,480 bytes fits 8.0 to 8.2 seconds.
        Assert.Equal(176_400, BitConverter.ToInt32(bytes, 28));
        Assert.Equal("data", System.Text.Encoding.ASCII.GetString(bytes, 36, 4));
        var dataLength = BitConverter.ToInt32(bytes, 40);
        // The data chunk at offset 36, sized to the rest of the file, means a 44-byte header with
        // nothing after the samples.
        Assert.Equal(bytes.Length - 44, dataLength);
        Assert.InRange(dataLength / 176_400.0, 8.0, 8.2);
    }
}
