/*
 * Checks what the sheet upload sends: UploadPayloadBuilder's contract payload and the per-sheet
 * rows from PreparedSheetRowsBuilder. Both are built from the sample scan, the sample checks and
 * one operator form. Tests vary the form with `with` and a check's state by index, then read the
 * serialized JSON or the row dictionaries by sheet and column name. Column names must match
 * exactly, including the line break in the current RAM column.
 */
using System.Text.Json;
using System.Text.Json.Nodes;
using LordeLio.Core.Diagnostics;
using LordeLio.GoogleSheets;

namespace LordeLio.Tests;

public class SheetsPayloadTests
{
    /// <summary>
    /// One operator form shared by every test; tests derive changes with `with`, which leaves this
    /// instance untouched.
    /// </summary>
    private static readonly UploadOperatorInput Input = new("emp42", "Project North", "append", "A-100", "Ana Tech", Comments: "Clean unit.");

    [Fact]
    public void UploadPayloadCarriesThePreparedRowsAndTheSession()
    {
        // "emp42" comes back upper-cased, the report id gets its prefix, and a secure boot value
        // of "Enabled" becomes true.
        var payload = JsonSerializer.SerializeToNode(UploadPayloadBuilder.Build(Samples.Laptop(), Samples.Checks(), Input))!;

        Assert.Equal("lordelio.vc.sheet-row.v1", (string?)payload["contractVersion"]);
        Assert.Equal("EMP42", (string?)payload["empId"]);
        Assert.StartsWith("ttvc-", (string?)payload["reportId"]);
        Assert.Equal("Project North", (string?)payload["session"]!["projectId"]);
        Assert.True((bool)payload["session"]!["writeExecution"]!);
        Assert.Equal("ABC1234", (string?)payload["device"]!["serialNumber"]);
        Assert.Equal("Latitude 5490", (string?)payload["device"]!["modelOnly"]);
        Assert.True((bool)payload["firmware"]!["secureBoot"]!);
        Assert.Equal("Yes", (string?)payload["upload"]!["row"]!["intake"]!["checksCompleted"]);
        Assert.Equal("Ana Tech", (string?)payload["preparedRows"]!["standard"]!["Tech Name"]);
    }

    [Fact]
    public void UploadPayloadMarksADriverWarningAsNotPassing()
    {
        var checks = Samples.Checks();
        // Index 1 is the device-manager check, and a warning there makes the unit not pass even
        // though the form says PASS.
        checks[1] = checks[1] with { State = DiagnosticState.Warning };
        var payload = JsonSerializer.SerializeToNode(UploadPayloadBuilder.Build(
            Samples.Laptop(), checks, Input with { UnitPasses = "PASS", EmpId = "AMZN" }))!;

        Assert.Equal("No", (string?)payload["upload"]!["row"]!["identity"]!["unitPasses"]);
        Assert.Equal("No", (string?)payload["upload"]!["row"]!["intake"]!["status"]);
        Assert.Equal("Incoming Amazon Returns", (string?)payload["session"]!["projectId"]);
    }

    [Fact]
    public void UploadPayloadReadsWifiAndSoundFromTheirOwnChecks()
    {
        var checks = Samples.Checks();
        // Index 5 is antivirus, set back to Ready; the sound check also stays Ready, yet sound is
        // still reported present, and the wireless-hardware check supplies the Wi-Fi answer.
        checks[5] = checks[5] with { State = DiagnosticState.Ready };
        checks.Add(new("sound", "Speakers", DiagnosticState.Ready, "Audio output detected.", ["Realtek High Definition Audio"]));
        checks.Add(new("wireless-hardware", "Wireless Hardware", DiagnosticState.Pass, "An internal Wi-Fi controller is installed.", ["Intel(R) Wi-Fi 6 AX201"]));
        var laptop = Samples.Laptop(Samples.Section("firmware", ("BIOS version", "1.20.0"), ("Secure Boot", "Disabled")));
        var intake = JsonSerializer.SerializeToNode(UploadPayloadBuilder.Build(laptop, checks, Input))!["upload"]!["row"]!["intake"]!;

        Assert.Equal("Yes", (string?)intake["soundCardPresent"]);
        Assert.Equal("Yes", (string?)intake["wifiNetworkAdaptersDetected"]);
    }

    [Fact]
    public void PreparedRowsFillTheKeyCellsOfEverySheet()
    {
        var rows = PreparedSheetRowsBuilder.Build(Samples.Laptop(), Samples.Checks(), Input);

        // Four sheets are prepared, in this key order.
        Assert.Equal(["standard", "els", "project", "amazonReturns"], rows.Keys);
        var standard = rows["standard"];
        // The make loses its company suffix, memory and drive sizes lose their space, and battery
        // health keeps two decimals without the percent sign.
        Assert.Equal("Dell", standard["Make"]);
        Assert.Equal("Latitude 5490", standard["Model"]);
        Assert.Equal("Intel Core i5-8350U @ 1.70GHz", standard["CPU"]);
        Assert.Equal("16GB", standard["RAM\n(Current)"]);
        Assert.Equal("512GB", standard["Hard Drive"]);
        Assert.Equal("Laptop", standard["Type"]);
        Assert.Equal("Absolute Persistence: Disabled", standard["Absolute Status"]);
        Assert.Equal("87.50", standard["Battery Health Percentage"]);
        // The ELS remarks name the cellular modem from the network section.
        Assert.Equal("WAN: Qualcomm Snapdragon X7 LTE", rows["els"]["Hardware Remarks"]);
        Assert.Equal("Yes", standard["Unit Passes"]);
        Assert.Equal("Yes", rows["project"]["Diagnostic Check"]);
        // The returns model packs make, model number, processor family with generation, memory
        // with storage, and Windows edition; the default 8350U gives the 8th generation.
        Assert.Equal("DELL 5490|i5-8th|16GB 512GB|WIN11 PRO", rows["amazonReturns"]["Model"]);
    }

    [Fact]
    public void AmazonModelReadsTheTwelfthGenerationFromAFourDigitModelNumber()
    {
        // The leading 12 of the model number 1235U gives the 12th generation, where 8350U gave the
        // 8th.
        var laptop = Samples.Laptop(Samples.Section("processor", ("Model", "12th Gen Intel(R) Core(TM) i5-1235U")));

        Assert.Equal("DELL 5490|i5-12th|16GB 512GB|WIN11 PRO", PreparedSheetRowsBuilder.Build(laptop, Samples.Checks(), Input)["amazonReturns"]["Model"]);
    }

    /// <summary>
    /// The worst non-passing check decides. A fail gives No in both columns, a warning leaves Unit
    /// Passes blank and asks for review, a check still Ready leaves it blank with No, and not
    /// applicable counts as passing.
    /// </summary>
    [Theory]
    [InlineData(DiagnosticState.Fail, "No", "No")]
    [InlineData(DiagnosticState.Warning, "", "Review")]
    [InlineData(DiagnosticState.Ready, "", "No")]
    [InlineData(DiagnosticState.NotApplicable, "Yes", "Yes")]
    public void UnitPassesAndDiagnosticCheckFollowTheWorstState(DiagnosticState keyboard, string unitPasses, string diagnosticCheck)
    {
        var standard = PreparedSheetRowsBuilder.Build(Samples.Laptop(), Samples.Checks(keyboard), Input)["standard"];

        Assert.Equal(unitPasses, standard["Unit Passes"]);
        Assert.Equal(diagnosticCheck, standard["Diagnostic Check"]);
    }

    [Theory]
    [InlineData(" ", "Ana Tech", "EMP ID is required.")]
    [InlineData("AMZN", "", "Technician name is required for Amazon Returns.")]
    public void ValidateRefusesAnIncompleteForm(string empId, string techName, string message)
    {
        // Validation runs inside Build, so an incomplete form throws instead of yielding rows; the
        // technician name is only required with the AMZN id.
        var error = Assert.Throws<InvalidOperationException>(() =>
            PreparedSheetRowsBuilder.Build(Samples.Laptop(), Samples.Checks(), Input with { EmpId = empId, TechName = techName }));
        Assert.Equal(message, error.Message);
    }
}
