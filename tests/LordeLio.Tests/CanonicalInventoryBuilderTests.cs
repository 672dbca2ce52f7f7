/*
 * Exercises CanonicalInventoryBuilder against the hand-made laptop scan and checks in Samples.
 * Results are read through System.Text.Json nodes, so each assertion sees the same key names and
 * nulls a JSON consumer would. Build produces the canonical report, and BuildCommit wraps that
 * report with a commit context and a submission id. The tests cover field normalisation, derived
 * sizes, which checks reach the diagnostics block, and which keys a new unit sends compared with
 * an existing one.
 */
using System.Text.Json;
using System.Text.Json.Nodes;
using LordeLio.Core.Diagnostics;
using LordeLio.FennoVex;

namespace LordeLio.Tests;

public class CanonicalInventoryBuilderTests
{
    /// <summary>
    /// Once serialized to a JsonNode, an absent key and a null value both index to null, so the
    /// null assertions below hold either way.
    /// </summary>
    private static JsonNode Build(IReadOnlyList<DiagnosticItem> checks)
        => JsonSerializer.SerializeToNode(CanonicalInventoryBuilder.Build(Samples.Laptop(), checks, false))!;

    [Fact]
    public void CanonicalPayloadCarriesFieldsMemoryStorageAndDiagnostics()
    {
        var payload = Build(Samples.Checks());

        Assert.Equal("lordelio-unit-v1", (string?)payload["report_schema"]);
        var fields = payload["fields"]!;
        Assert.Equal("Dell Inc.", (string?)fields["manufacturer"]!["value"]);
        Assert.Equal("Latitude 5490", (string?)fields["unit_model"]!["value"]);
        // The processor model loses the trailing "CPU @ 1.70GHz" of the scanned string, while the
        // speed assertion below reads 1.7 from that same suffix.
        Assert.Equal("Intel Core i5-8350U", (string?)fields["processor_model"]!["value"]);
        Assert.Equal(1.7, (double)fields["processor_speed_ghz"]!["value"]!);
        Assert.Equal("23H2", (string?)fields["windows_display_version"]!["value"]);

        var memory = payload["memory"]!;
        // The total of 16 matches the Installed row's ByteValue of 17179869184 bytes, which is
        // exactly 16 × 1024³.
        Assert.Equal(16, (double)memory["total_gb"]!);
        Assert.Equal(2, (int)memory["slot_count"]!);
        Assert.Equal(2, memory["modules"]!.AsArray().Count);
        Assert.Equal(2400, (int)memory["modules"]![0]!["speed_mhz"]!);
        Assert.Equal("DDR4", (string?)memory["modules"]![0]!["ram_type"]);

        var disk = payload["storage"]!["devices"]![0]!;
        // The drive's ByteValue of 512110190592 bytes is about 476.9 GB in binary units, yet
        // size_gb reports the nominal 512; NVMe comes from the pipe-separated scan value.
        Assert.Equal(512, (double)disk["size_gb"]!);
        Assert.Equal("NVMe", (string?)disk["storage_type"]);
        Assert.Equal("SSD", (string?)disk["media_type"]);
        Assert.Equal("S4X0NX0M123456", (string?)disk["serial"]);

        Assert.Equal("Absolute Persistence: Disabled", (string?)payload["security"]!["absolute_status"]);
        Assert.Equal(14.0, (double)payload["display"]!["screen_size_inches"]!);
        Assert.True((bool)payload["camera_hardware"]!["present"]!);
        var diagnostics = payload["diagnostics"]!;
        Assert.Equal("pass", (string?)diagnostics["unit_result"]);
        // Only four of the six sample checks appear, in sample order; activation and the
        // not-applicable fingerprint check are left out of the item list.
        Assert.Equal(["device-manager", "keyboard", "camera", "antivirus"],
            diagnostics["items"]!.AsArray().Select(item => (string?)item!["key"]));
    }

    /// <summary>
    /// With every other check passing, a failing keyboard makes the unit fail, whereas a warning
    /// leaves unit_result out rather than choosing a result.
    /// </summary>
    [Theory]
    [InlineData(DiagnosticState.Fail, "fail")]
    [InlineData(DiagnosticState.Warning, null)]
    public void UnitResultIsLeftOutUnlessEveryCheckDecides(DiagnosticState keyboard, string? expected)
        => Assert.Equal(expected, (string?)Build(Samples.Checks(keyboard))["diagnostics"]!["unit_result"]);

    [Fact]
    public void UntestedCameraReportsNoPresence()
    {
        var checks = Samples.Checks();
        // Index 3 is the camera check, and setting it back to Ready means it was never run, so
        // camera_hardware is omitted instead of being reported as false.
        checks[3] = checks[3] with { State = DiagnosticState.Ready };

        Assert.Null(Build(checks)["camera_hardware"]);
    }

    [Fact]
    public void KeyboardBacklightReadsNotPresentAsAbsent()
    {
        // Replacing the firmware section with a single backlight row also drops the other firmware
        // values, which this test does not read.
        var laptop = Samples.Laptop(Samples.Section("firmware", ("Keyboard backlight", "Not present")));
        var backlight = JsonSerializer.SerializeToNode(CanonicalInventoryBuilder.Build(laptop, Samples.Checks(), false))!["power"]!["keyboard_backlight"]!;

        // "Not present" becomes the confirmed_absent state with no present flag, so a consumer
        // must read state, not present, to learn the backlight is absent.
        Assert.Null(backlight["present"]);
        Assert.Equal("confirmed_absent", (string?)backlight["state"]);
    }

    [Fact]
    public void CommitSendsTheCategoryForANewUnitAndTheUnitIdForAnExistingOne()
    {
        var submission = Guid.NewGuid();
        // The context's first argument is the unit id, and null marks a new unit, so category 7
        // and duplicate request 5 are sent while unit_id and the asset tag are not.
        var create = JsonSerializer.SerializeToNode(CanonicalInventoryBuilder.BuildCommit(Samples.Laptop(), Samples.Checks(), false,
            new SolderioCommitContext(null, 12, 7, "A-100", "ABC1234", "ABC1234", "UUID-1", false, "New unit", 5), submission))!;

        Assert.Equal(submission.ToString(), (string?)create["submission_id"]);
        Assert.Equal(12, (int)create["lot_id"]!);
        Assert.Equal(7, (int)create["unit_category_config_value_id"]!);
        Assert.Equal(5, (int)create["intentional_duplicate_request_id"]!);
        Assert.Null(create["unit_id"]);
        Assert.Null(create["asset_tag"]);

        // With unit id 42 the asset tag is sent trimmed, " A-100 " becoming "A-100", and the
        // category is dropped; this context leaves out its last argument, so no duplicate request
        // id is sent.
        var update = JsonSerializer.SerializeToNode(CanonicalInventoryBuilder.BuildCommit(Samples.Laptop(), Samples.Checks(), false,
            new SolderioCommitContext(42, 12, 7, " A-100 ", "ABC1234", "ABC1234", "UUID-1", false, "Existing unit"), submission))!;

        Assert.Equal(42, (int)update["unit_id"]!);
        Assert.Equal("A-100", (string?)update["asset_tag"]);
        Assert.Null(update["unit_category_config_value_id"]);
        Assert.Null(update["intentional_duplicate_request_id"]);
    }
}
