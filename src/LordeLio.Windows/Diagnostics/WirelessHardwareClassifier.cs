/*
 * Turns gathered Wi-Fi evidence into one "wireless-hardware" diagnostic item. Classify splits the
 * current controllers into internal and external, then checks in a fixed order: internal
 * controllers by error code, then historical registrations, then reported capability slots, then a
 * fallback whose wording depends on isLaptop. Only a responding internal controller yields Pass,
 * and every other outcome is a Warning. Describe formats controllers with their error codes, while
 * AddExternalEvidence appends external adapters to the evidence lines, so an external adapter
 * alone never produces Pass.
 */
using LordeLio.Core.Diagnostics;

namespace LordeLio.Windows.Diagnostics;

/// <summary>
/// ErrorCode 0 is what Classify treats as responding normally, and IsInternal alone decides which
/// partition a controller falls into.
/// </summary>
internal sealed record WirelessControllerEvidence(
    string Name,
    string InstanceId,
    uint ErrorCode,
    bool IsInternal);

/// <summary>
/// Classify consults Historical and CapabilitySlots only when Current holds no internal controller.
/// </summary>
internal sealed record WirelessHardwareEvidence(
    IReadOnlyList<WirelessControllerEvidence> Current,
    IReadOnlyList<WirelessControllerEvidence> Historical,
    IReadOnlyList<string> CapabilitySlots);

internal static class WirelessHardwareClassifier
{
    internal static DiagnosticItem Classify(
        WirelessHardwareEvidence evidence,
        bool isLaptop)
    {
        // The two filters are complements, so each current controller lands in exactly one of
        // these arrays.
        var internalDevices = evidence.Current
            .Where(device => device.IsInternal)
            .ToArray();
        var externalDevices = evidence.Current
            .Where(device => !device.IsInternal)
            .ToArray();

        if (internalDevices.Length > 0)
        {
            var disabled = internalDevices
                .Where(device => device.ErrorCode == 22)
                .ToArray();
            var driverMissing = internalDevices
                .Where(device => device.ErrorCode == 28)
                .ToArray();
            // This holds whatever remains once 0, 22 and 28 are excluded, for example code 10 or
            // 43.
            var otherProblems = internalDevices
                .Where(device =>
                    device.ErrorCode != 0 &&
                    device.ErrorCode is not 22 and not 28)
                .ToArray();
            var working = internalDevices
                .Where(device => device.ErrorCode == 0)
                .ToArray();

            // Priority is working, then code 22, then code 28, then anything else. One responding
            // internal controller yields Pass even when others on the same machine report errors.
            if (working.Length > 0)
            {
                return new DiagnosticItem(
                    "wireless-hardware",
                    "Wireless Hardware",
                    DiagnosticState.Pass,
                    "An internal Wi-Fi controller is installed and responding normally.",
                    Describe(working));
            }

            if (disabled.Length > 0)
            {
                return new DiagnosticItem(
                    "wireless-hardware",
                    "Wireless Hardware",
                    DiagnosticState.Warning,
                    "A Wi-Fi controller is installed but disabled. Enable it in Windows or firmware and retest.",
                    Describe(disabled));
            }

            if (driverMissing.Length > 0)
            {
                return new DiagnosticItem(
                    "wireless-hardware",
                    "Wireless Hardware",
                    DiagnosticState.Warning,
                    "Wireless hardware is present, but its driver is missing (Device Manager code 28).",
                    Describe(driverMissing));
            }

            // Reached only when no internal controller is working, disabled or missing its driver.
            return new DiagnosticItem(
                "wireless-hardware",
                "Wireless Hardware",
                DiagnosticState.Warning,
                "A wireless controller is present but reported a hardware or driver problem.",
                Describe(otherProblems.Length > 0 ? otherProblems : internalDevices));
        }

        // External adapters do not lift this or the later branches to Pass; they are only listed
        // alongside the warning.
        if (evidence.Historical.Count > 0)
        {
            return new DiagnosticItem(
                "wireless-hardware",
                "Wireless Hardware",
                DiagnosticState.Warning,
                "A Wi-Fi controller was previously registered but is not currently detected. The card may be missing, disconnected, or disabled in firmware.",
                AddExternalEvidence(
                    evidence.Historical.Select(device => $"Previously detected: {device.Name}"),
                    externalDevices));
        }

        // Slot names are reported as given, each prefixed with "Reported slot: ".
        if (evidence.CapabilitySlots.Count > 0)
        {
            return new DiagnosticItem(
                "wireless-hardware",
                "Wireless Hardware",
                DiagnosticState.Warning,
                "The system reports a wireless-capable internal slot, but no Wi-Fi controller is detected. The card appears absent or firmware-disabled.",
                AddExternalEvidence(
                    evidence.CapabilitySlots.Select(slot => $"Reported slot: {slot}"),
                    externalDevices));
        }

        // Only the message text depends on isLaptop; the state is Warning either way, and the
        // evidence lists external adapters only, possibly none.
        return new DiagnosticItem(
            "wireless-hardware",
            "Wireless Hardware",
            DiagnosticState.Warning,
            isLaptop
                ? "No Wi-Fi controller was detected. A laptop would normally include wireless capability, but the firmware did not expose enough slot information to prove whether the card is missing."
                : "No internal Wi-Fi controller or wireless-capable slot was reported. Software cannot determine whether this board supports an optional internal card.",
            AddExternalEvidence(Array.Empty<string>(), externalDevices));
    }

    /// <summary>
    /// A working device keeps its bare name, while a device named "Adapter" with code 28 becomes
    /// "Adapter (Device Manager code 28)".
    /// </summary>
    private static IReadOnlyList<string> Describe(
        IEnumerable<WirelessControllerEvidence> devices)
    {
        return devices
            .Select(device => device.ErrorCode == 0
                ? device.Name
                : $"{device.Name} (Device Manager code {device.ErrorCode})")
            .ToArray();
    }

    /// <summary>
    /// The given lines come first, followed by one "External Wi-Fi adapter: " line per external
    /// device in input order. With empty input for both, the result is an empty list.
    /// </summary>
    private static IReadOnlyList<string> AddExternalEvidence(
        IEnumerable<string> evidence,
        IEnumerable<WirelessControllerEvidence> external)
    {
        return evidence
            .Concat(external.Select(device => $"External Wi-Fi adapter: {device.Name}"))
            .ToArray();
    }
}
