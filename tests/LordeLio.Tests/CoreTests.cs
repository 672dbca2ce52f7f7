/*
 * Covers pure rules in LordeLio.Core. These are the gate that decides whether diagnostics may be
 * uploaded, HardwareFormatting's rounding of byte counts to nominal sizes, and its clean-up of
 * make, model and processor strings.
 */
using LordeLio.Core.Diagnostics;
using LordeLio.Core.Inventory;

namespace LordeLio.Tests;

public class CoreTests
{
    [Fact]
    public void UploadGateWaitsForEveryApplicableTestAndARoute()
    {
        // The gate's three flags begin with TestsComplete and end with CanUpload, and a keyboard
        // still Ready leaves all three false.
        var incomplete = DiagnosticUploadGate.Evaluate(Samples.Checks(DiagnosticState.Ready), true);
        Assert.Equal(new DiagnosticUploadGateState(false, false, false), incomplete);

        // A failed keyboard still counts as a finished test, so a failing unit may be uploaded.
        var failed = DiagnosticUploadGate.Evaluate(Samples.Checks(DiagnosticState.Fail), true);
        Assert.Equal(new DiagnosticUploadGateState(true, true, true), failed);

        // Without a route the tests are complete, but nothing may be uploaded.
        var noRoute = DiagnosticUploadGate.Evaluate(Samples.Checks(), false);
        Assert.Equal(new DiagnosticUploadGateState(true, false, false), noRoute);

        // A list holding only not-applicable checks is not treated as complete, so having no
        // applicable tests does not open the gate.
        var nothingApplies = DiagnosticUploadGate.Evaluate(
            [new DiagnosticItem("keyboard", "Keyboard", DiagnosticState.NotApplicable, "")], true);
        Assert.False(nothingApplies.TestsComplete);
        Assert.False(nothingApplies.CanUpload);
    }

    [Theory]
    [InlineData(17179869184UL, "16 GB")]
    [InlineData(16963000000UL, "16 GB (15.8 GB)")]
    [InlineData(0UL, "Not reported")]
    public void MemoryCapacityRoundsToTheNominalSize(ulong bytes, string expected)
        => Assert.Equal(expected, HardwareFormatting.FormatMemoryCapacity(bytes));

    [Theory]
    [InlineData(500107862016UL, "512 GB (465.8 GB)")]
    [InlineData(1099511627776UL, "1 TB")]
    public void DriveCapacityRoundsToTheNominalSize(ulong bytes, string expected)
        => Assert.Equal(expected, HardwareFormatting.FormatDriveCapacity(bytes));

    [Theory]
    [InlineData("HP", "HP EliteBook 840 G8 Notebook PC", "HP EliteBook 840 G8")]
    [InlineData("Hewlett-Packard", "HP ProDesk 400 G7 Microtower PC", "HP ProDesk 400 G7")]
    [InlineData("Dell Inc.", "OptiPlex 7070 Micro", "Dell OptiPlex 7070 Micro")]
    [InlineData("LENOVO", "20L5CTO1WW ThinkPad T480", "Lenovo ThinkPad T480")]
    [InlineData("Framework Inc", "Laptop 13 Framework", "Framework 13")]
    public void ComputerModelIsNormalisedPerMake(string make, string model, string expected)
        => Assert.Equal(expected, HardwareFormatting.NormalizeComputerModel(make, model));

    [Fact]
    public void ProcessorNameLosesTrademarksAndModelOnlyLosesTheMake()
    {
        // Besides trimming the ends, trademark marks are removed and the inner double space is
        // collapsed.
        Assert.Equal("Intel Core i7-1185G7", HardwareFormatting.CleanProcessorName(" Intel(R) Core(TM)  i7-1185G7 "));
        Assert.Equal("ThinkPad T480", HardwareFormatting.NormalizeComputerModelOnly("LENOVO", "Lenovo ThinkPad T480"));
    }
}
