/*
 * Collects a Windows machine's hardware, licensing and security health into a DiagnosticSnapshot,
 * mostly through WMI rows read by the shared Query helper and converted with Text, UInt32 and
 * Boolean. CheckAsync starts every probe at once on the thread pool, each bounded by
 * RunBoundedAsync. Microphone detection waits on the chassis probe, and each result becomes a
 * DiagnosticItem whose state depends on what was found and on whether the chassis is portable.
 * Separate entry points run an elevated Defender scan through MpCmdRun and map its exit code, open
 * Windows tools by URI, and play a stereo test signal built as an in-memory WAV. No mutable state
 * is shared between calls.
 */
using System.Collections;
using System.ComponentModel;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using System.Management;
using System.Media;
using System.Security.Principal;
using System.Text;
using LordeLio.Core.Diagnostics;

namespace LordeLio.Windows.Diagnostics;

public sealed partial class WindowsDiagnosticService : IDiagnosticService
{
    /// <summary>
    /// Upper bound RunBoundedAsync puts on each probe. Query also sets its own five-second WMI
    /// enumeration timeout, so this limit mostly covers connecting plus enumerating.
    /// </summary>
    private static readonly TimeSpan QueryTimeout = TimeSpan.FromSeconds(6);

    /// <summary>
    /// SMBIOS chassis types of portable systems: portable, laptop, notebook, hand held, docking
    /// station, sub notebook, expansion chassis, convertible, detachable and tablet style.
    /// </summary>
    private static readonly int[] PortableChassisTypes = [8, 9, 10, 11, 12, 14, 18, 21, 30, 31, 32];

    /// <summary>
    /// Every probe task is created before the first await, so all of them run concurrently. The
    /// activation probe swallows its own errors. A timeout or exception in any other probe
    /// propagates through Task.WhenAll and ends CheckAsync with that exception, with no snapshot.
    /// </summary>
    public async Task<DiagnosticSnapshot> CheckAsync(
        CancellationToken cancellationToken = default)
    {
        // This one task is awaited twice: by DetectLaptopMicrophonesAsync and by CheckAsync
        // itself.
        Task<bool> laptopTask = RunBoundedAsync(IsLaptop, cancellationToken);
        Task<DiagnosticItem> activationTask = CheckActivationAsync(cancellationToken);
        // Matches devices in PnP class Camera or Image whose name contains one of the terms. For
        // example, "Integrated Webcam" in class Image is kept. A camera-class device named only
        // "IR Sensor" is dropped.
        Task<List<string>> cameraTask = RunBoundedAsync(() =>
            DetectDevices(
                "Camera",
                "Image",
                ["camera", "webcam", "usb video"]),
            cancellationToken);
        // The task itself is passed rather than its result, so microphone detection can start now
        // and wait for the chassis answer internally. On a non-portable system no microphone query
        // runs.
        Task<List<string>> microphoneTask = DetectLaptopMicrophonesAsync(
            laptopTask, cancellationToken);
        Task<List<string>> audioTask = RunBoundedAsync(
            DetectAudioOutputs, cancellationToken);
        // The empty secondary class turns off the second class match, so only the Biometric class
        // qualifies.
        Task<List<string>> fingerprintTask = RunBoundedAsync(() =>
            DetectDevices("Biometric", string.Empty, ["fingerprint", "biometric"]),
            cancellationToken);
        Task<WirelessHardwareEvidence> wirelessTask = RunBoundedAsync(
            DetectWirelessHardware, cancellationToken);
        Task<List<string>> pnpTask = RunBoundedAsync(
            DetectDeviceProblems, cancellationToken);
        Task<List<string>> antivirusTask = RunBoundedAsync(
            DetectAntivirus, cancellationToken);

        // After WhenAll succeeds, every task has completed. The awaits below only unwrap results
        // and never wait.
        await Task.WhenAll(
            laptopTask,
            activationTask,
            cameraTask,
            microphoneTask,
            audioTask,
            fingerprintTask,
            wirelessTask,
            pnpTask,
            antivirusTask).ConfigureAwait(false);

        bool isLaptop = await laptopTask.ConfigureAwait(false);
        List<string> cameras = await cameraTask.ConfigureAwait(false);
        List<string> microphones = await microphoneTask.ConfigureAwait(false);
        List<string> audioOutputs = await audioTask.ConfigureAwait(false);
        List<string> fingerprints = await fingerprintTask.ConfigureAwait(false);
        WirelessHardwareEvidence wirelessEvidence =
            await wirelessTask.ConfigureAwait(false);
        List<string> deviceProblems = await pnpTask.ConfigureAwait(false);
        List<string> antivirus = await antivirusTask.ConfigureAwait(false);
        // Only a Defender entry can be scanned from here. Any other registered product leaves the
        // check at Fail.
        bool defenderDetected = antivirus.Any(IsDefenderName);

        // Items are added in a fixed order, which is the order they have in the snapshot.
        var items = new List<DiagnosticItem>
        {
            await activationTask.ConfigureAwait(false)
        };

        // Pass only when no PnP entity reports a nonzero ConfigManagerErrorCode. The listed
        // problems are capped at 20 by DetectDeviceProblems.
        items.Add(new DiagnosticItem(
            "device-manager",
            "Device Manager",
            deviceProblems.Count == 0
                ? DiagnosticState.Pass
                : DiagnosticState.Fail,
            deviceProblems.Count == 0
                ? "No device problems reported."
                : "One or more devices require review.",
            deviceProblems));
        items.Add(KeyboardItem(isLaptop));
        // Found outputs give Ready rather than Pass, because the speaker check finishes only after
        // the interactive test in PlaySpeakerTestAsync. Every named Win32_SoundDevice counts,
        // whatever its Status.
        items.Add(InteractiveItem(
            "sound",
            "Speakers",
            audioOutputs.Count > 0
                ? DiagnosticState.Ready
                : DiagnosticState.Fail,
            audioOutputs.Count > 0
                ? "Audio output detected. Run the full-range stereo speaker test."
                : "No audio output was detected.",
            audioOutputs));
        // Passing isLaptop as expected means a missing webcam is Fail on a portable chassis and
        // NotApplicable otherwise.
        items.Add(DeviceItem(
            "camera",
            "Webcam",
            cameras,
            "Camera detected. Open it for a visual test.",
            "No webcam detected.",
            isLaptop));
        items.Add(MicrophoneItem(isLaptop, microphones));
        // A missing fingerprint reader is NotApplicable on every chassis type, unlike the webcam.
        items.Add(new DiagnosticItem(
            "fingerprint",
            "Fingerprint Reader",
            fingerprints.Count > 0
                ? DiagnosticState.Pass
                : DiagnosticState.NotApplicable,
            fingerprints.Count > 0
                ? "Fingerprint reader detected and reported healthy."
                : "No fingerprint reader detected.",
            fingerprints));
        items.Add(WirelessHardwareClassifier.Classify(
            wirelessEvidence, isLaptop));
        // Ready only when a Defender name is in the list. A list holding only other products picks
        // the middle message, and an empty list picks the last.
        items.Add(new DiagnosticItem(
            "antivirus",
            "Threat Protection",
            defenderDetected ? DiagnosticState.Ready : DiagnosticState.Fail,
            defenderDetected
                ? "Windows Defender detected. Run Quick Scan to complete this check."
                : antivirus.Count > 0
                    ? "A security product is registered, but LordeLio cannot run its scan."
                    : "No registered antivirus product was reported.",
            antivirus));

        // DateTimeOffset.Now stamps the snapshot with local time and its offset.
        return new DiagnosticSnapshot(DateTimeOffset.Now, isLaptop, items);
    }

    /// <summary>
    /// True when any ChassisTypes entry of Win32_SystemEnclosure is a portable type.
    /// </summary>
    internal static bool IsLaptop()
        => Query("SELECT ChassisTypes FROM Win32_SystemEnclosure")
            .Any(row => row.TryGetValue("ChassisTypes", out object? value) && value is Array types &&
                types.Cast<object?>().Any(type =>
                    PortableChassisTypes.Contains(Convert.ToInt32(type, CultureInfo.InvariantCulture))));

    /// <summary>
    /// Also callable on its own, outside CheckAsync.
    /// </summary>
    public async Task<DiagnosticItem> CheckActivationAsync(
        CancellationToken cancellationToken = default)
    {
        // Every error here, including a timeout or cancellation, becomes a Fail item, so
        // activation never faults CheckAsync.
        try
        {
            return await RunBoundedAsync(() =>
            {
                // A row counts as activated when its LicenseStatus reads 1 and its Name contains
                // "Windows", ignoring case. A missing or non-numeric status reads as 0 through
                // UInt32, so that row does not count. Rows without an installed partial key are
                // filtered out by the WHERE clause before they reach this code.
                bool activated = Query(
                        "SELECT Name, LicenseStatus, PartialProductKey FROM SoftwareLicensingProduct " +
                        "WHERE PartialProductKey IS NOT NULL")
                    .Any(row => UInt32(row, "LicenseStatus") == 1 &&
                        Text(row, "Name").Contains(
                            "Windows", StringComparison.OrdinalIgnoreCase));
                return new DiagnosticItem(
                    "activation",
                    "Windows Activation",
                    activated
                        ? DiagnosticState.Pass
                        : DiagnosticState.Fail,
                    activated
                        ? "Windows is activated."
                        : "Windows is not activated or its status could not be confirmed.");
            }, cancellationToken).ConfigureAwait(false);
        }
        catch
        {
            return new DiagnosticItem(
                "activation",
                "Windows Activation",
                DiagnosticState.Fail,
                "Activation status could not be read.");
        }
    }

    /// <summary>
    /// Finds MpCmdRun.exe, runs it elevated and waits for it to exit. The exit code and a WMI
    /// threat check then become a Threat Protection item through DefenderScanResult. Every failure
    /// path returns a Fail item instead of throwing.
    /// </summary>
    public async Task<DiagnosticItem> RunDefenderQuickScanAsync(
        CancellationToken cancellationToken = default)
    {
        string? defenderCommand = FindDefenderCommand();
        if (defenderCommand is null)
        {
            // DetectAntivirus runs synchronously here, on the caller's thread and without
            // QueryTimeout. The returned item still lists whatever products are registered.
            return new DiagnosticItem(
                "antivirus",
                "Threat Protection",
                DiagnosticState.Fail,
                "Microsoft Defender's scan command could not be found.",
                DetectAntivirus());
        }

        try
        {
            // Verb "runas" is honoured only when UseShellExecute is true. This is what raises the
            // elevation prompt.
            var startInfo = new ProcessStartInfo(defenderCommand, "-Scan -ScanType 1")
            {
                UseShellExecute = true,
                // An end user should not need to open a command prompt. The
                // elevation prompt and Defender status remain visible/auditable.
                Verb = "runas",
                WindowStyle = ProcessWindowStyle.Hidden
            };
            using Process process = Process.Start(startInfo)
                ?? throw new InvalidOperationException("Defender did not start.");
            // Cancelling stops this wait and leads to the OperationCanceledException handler. The
            // scan process itself is not stopped.
            await process.WaitForExitAsync(cancellationToken).ConfigureAwait(false);
            // The completion time is taken after the process exits and uses the current culture's
            // short date and time pattern.
            string completed = DateTime.Now.ToString(
                "g", CultureInfo.CurrentCulture);
            // The threat query runs only after the scan exits, so it can see detections made
            // during this run.
            return DefenderScanResult(
                process.ExitCode, HasUnresolvedDefenderThreats(), completed);
        }
        catch (Win32Exception error) when (error.NativeErrorCode == 1223)
        {
            // Native error 1223 is the case the message describes: the user declined the elevation
            // prompt before the scan started.
            return new DiagnosticItem(
                "antivirus",
                "Threat Protection",
                DiagnosticState.Fail,
                "Defender Quick Scan was cancelled at the Windows approval prompt.",
                ["Windows Defender"]);
        }
        catch (OperationCanceledException)
        {
            return new DiagnosticItem(
                "antivirus",
                "Threat Protection",
                DiagnosticState.Fail,
                "Defender Quick Scan was cancelled.",
                ["Windows Defender"]);
        }
        catch (Exception error)
        {
            // Also catches the InvalidOperationException thrown above when Process.Start returns
            // null.
            return new DiagnosticItem(
                "antivirus",
                "Threat Protection",
                DiagnosticState.Fail,
                $"Defender Quick Scan could not start: {error.Message}",
                ["Windows Defender"]);
        }
    }

    /// <summary>
    /// A pure mapping from exit code and threat flag to an item, with no WMI or process access.
    /// Code 0 gives Pass. Code 2 with an unresolved threat gives Warning. Code 2 alone gives Fail.
    /// Any other code gives Fail with the code in hexadecimal: for example, 1 prints as 0x00000001
    /// and -1 prints as 0xFFFFFFFF.
    /// </summary>
    internal static DiagnosticItem DefenderScanResult(
        int exitCode, bool unresolvedThreat, string completed)
    {
        if (exitCode == 0)
        {
            return new DiagnosticItem(
                "antivirus",
                "Threat Protection",
                DiagnosticState.Pass,
                $"Defender Quick Scan completed at {completed}. No unresolved threat requires action.",
                ["Windows Defender"]);
        }

        if (exitCode == 2 && unresolvedThreat)
        {
            return new DiagnosticItem(
                "antivirus",
                "Threat Protection",
                DiagnosticState.Warning,
                $"Defender reported an unresolved threat or required remediation at {completed}.",
                ["Windows Defender"]);
        }

        if (exitCode == 2)
        {
            // Microsoft Defender returns finding code 2 for a completed scan
            // that detected threats. Without an unresolved threat report, it
            // does not count as confirmation of a completed Quick Scan.
            return new DiagnosticItem(
                "antivirus",
                "Threat Protection",
                DiagnosticState.Fail,
                $"Defender did not confirm a completed Quick Scan at {completed}. " +
                "Its scan command returned code 2, but no unresolved threat was reported. " +
                "Retry the scan or review Windows Security.",
                ["Windows Defender"]);
        }

        return new DiagnosticItem(
            "antivirus",
            "Threat Protection",
            DiagnosticState.Fail,
            $"Defender Quick Scan could not be completed (code 0x{exitCode:X8}).",
            ["Windows Defender"]);
    }

    /// <summary>
    /// True only for a detection whose ActionSuccess is false and whose status is outside 2, 3 and
    /// 4. A row with no ThreatStatusID reads as 0, so it counts as unresolved.
    /// </summary>
    private static bool HasUnresolvedDefenderThreats()
    {
        // Reads Defender's detection records from the Defender WMI namespace rather than
        // root\CIMV2.
        try
        {
            // ThreatStatusID=2 means "Quarantined". Only an unsuccessful
            // remediation action should fail the check.
            return Query(
                "SELECT ThreatStatusID, ActionSuccess FROM MSFT_MpThreatDetection",
                @"root\Microsoft\Windows\Defender")
                .Any(row =>
                {
                    // A missing or null ActionSuccess reads as false here, so such a row goes on
                    // to the status check.
                    if (Boolean(row, "ActionSuccess"))
                    {
                        return false;
                    }

                    uint status = UInt32(row, "ThreatStatusID");
                    return status is not 2 and not 3 and not 4;
                });
        }
        catch
        {
            // If WMI cannot read Defender findings, preserve the existing
            // command-exit result rather than inventing a failure.
            return false;
        }
    }

    /// <summary>
    /// Each opener hands a URI to the shell. Nothing catches errors from Process.Start, so failures
    /// such as an unregistered URI scheme reach the caller.
    /// </summary>
    public void OpenActivationSettings() => OpenUri("ms-settings:activation");

    public void OpenCamera() => OpenUri("microsoft.windows.camera:");

    public void OpenSoundSettings() => OpenUri("ms-settings:sound");

    public void OpenWindowsSecurity() => OpenUri("windowsdefender:");

    /// <summary>
    /// The snap-in file is opened through its shell file association, which UseShellExecute
    /// enables.
    /// </summary>
    public void OpenDeviceManager()
        => Process.Start(new ProcessStartInfo("devmgmt.msc")
        {
            UseShellExecute = true
        });

    /// <summary>
    /// Cancellation is checked only before playback starts. Once PlaySync has begun, the token
    /// cannot stop the sound.
    /// </summary>
    public async Task PlaySpeakerTestAsync(CancellationToken cancellationToken = default)
    {
        cancellationToken.ThrowIfCancellationRequested();
        await Task.Run(() =>
        {
            using MemoryStream audio = CreateSpeakerDiagnosticAudio();
            // SoundPlayer plays straight from the memory stream. Both the stream and the player
            // are disposed only after PlaySync returns.
            using var player = new SoundPlayer(audio);
            player.PlaySync();
        }, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// The token passed to Task.Run only prevents a start that has not yet happened. WaitAsync
    /// stops waiting after QueryTimeout or on cancellation and throws TimeoutException or
    /// OperationCanceledException. The operation itself keeps running on the thread pool, and its
    /// result is discarded.
    /// </summary>
    private static async Task<T> RunBoundedAsync<T>(
        Func<T> operation, CancellationToken cancellationToken)
        => await Task.Run(operation, cancellationToken)
            .WaitAsync(QueryTimeout, cancellationToken)
            .ConfigureAwait(false);

    /// <summary>
    /// Reads every PnP entity and filters on the client side. A row is kept when its class matches,
    /// its name contains one of the terms, and its ConfigManagerErrorCode reads 0. Duplicate names,
    /// ignoring case, appear once, so two "USB Video Device" entries yield one name.
    /// </summary>
    private static List<string> DetectDevices(
        string primaryClass,
        string secondaryClass,
        string[] nameTerms)
        => Query("SELECT Name, PNPClass, Status, ConfigManagerErrorCode FROM Win32_PnPEntity")
            .Where(row =>
            {
                string pnpClass = Text(row, "PNPClass");
                string name = Text(row, "Name");
                // An empty secondaryClass short-circuits the second comparison, so only
                // primaryClass can match.
                return (pnpClass.Equals(primaryClass, StringComparison.OrdinalIgnoreCase) ||
                        (!string.IsNullOrEmpty(secondaryClass) &&
                         pnpClass.Equals(
                             secondaryClass, StringComparison.OrdinalIgnoreCase))) &&
                       nameTerms.Any(term =>
                           name.Contains(term, StringComparison.OrdinalIgnoreCase));
            })
            .Where(row => UInt32(row, "ConfigManagerErrorCode") == 0)
            .Select(row => Text(row, "Name"))
            .Where(name => !string.IsNullOrWhiteSpace(name))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToList();

    private static List<string> DetectAudioOutputs()
        => Query("SELECT Name, Status FROM Win32_SoundDevice")
            .Select(row => Text(row, "Name"))
            .Where(name => !string.IsNullOrWhiteSpace(name))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToList();

    /// <summary>
    /// The WHERE clause filters on the WMI side. Each hit is formatted as name plus code, so a
    /// device "PCI Device" with error code 28 becomes "PCI Device (Code 28)". Only the first 20 are
    /// kept.
    /// </summary>
    private static List<string> DetectDeviceProblems()
        => Query(
                "SELECT Name, ConfigManagerErrorCode FROM Win32_PnPEntity WHERE ConfigManagerErrorCode <> 0")
            .Select(row => $"{Text(row, "Name")} (Code {UInt32(row, "ConfigManagerErrorCode")})")
            .Where(name => !string.IsNullOrWhiteSpace(name))
            .Take(20)
            .ToList();

    /// <summary>
    /// Merges two sources into one list. SecurityCenter2 supplies non-Defender products whose
    /// registration passes IsUsableAntivirusRegistration, and Defender's own state supplies
    /// Defender. A Defender entry in SecurityCenter2 is therefore not enough: Defender appears only
    /// when IsDefenderActive returns true.
    /// </summary>
    private static List<string> DetectAntivirus()
    {
        var registered = new List<string>();
        try
        {
            List<Dictionary<string, object?>> rows = Query(
                "SELECT displayName, pathToSignedProductExe, pathToSignedReportingExe FROM AntiVirusProduct",
                @"root\SecurityCenter2");
            // Defender-named rows are removed here, so the list from this step holds only other
            // products.
            registered.AddRange(rows
                .Where(row => !IsDefenderName(Text(row, "displayName")))
                .Where(IsUsableAntivirusRegistration)
                .Select(row => Text(row, "displayName"))
                .Where(name => !string.IsNullOrWhiteSpace(name)));
        }
        catch
        {
            // Some editions of Windows do not expose the registration
            // provider. Defender detection through its WMI and service
            // state below remains available as a fallback.
        }

        if (IsDefenderActive())
        {
            // Windows reports its built-in Defender service under a
            // different registration name. Avoid adding a second Defender
            // entry when SecurityCenter2 already reported one.
            if (!registered.Any(IsDefenderName))
            {
                registered.Add("Windows Defender");
            }
        }

        // A product registered twice under names that differ only in case appears once.
        return registered
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToList();
    }

    /// <summary>
    /// Accepts a named registration when at least one of its reported executables exists. It also
    /// accepts one that reports no executable at all. A row whose reported executables are all
    /// missing is rejected.
    /// </summary>
    private static bool IsUsableAntivirusRegistration(
        IReadOnlyDictionary<string, object?> row)
    {
        if (string.IsNullOrWhiteSpace(Text(row, "displayName")))
        {
            return false;
        }

        // Some machines leave stale SecurityCenter2 registrations after
        // repeated installer transitions. Only accept a registration whose
        // reported executable still exists. When no executable is supplied,
        // fall back to Defender's independent service checks.
        string[] paths = new[]
        {
            Text(row, "pathToSignedProductExe"),
            Text(row, "pathToSignedReportingExe")
        }.Where(path => !string.IsNullOrWhiteSpace(path)).ToArray();
        return paths.Length == 0 || paths.Any(ReportedExecutableExists);
    }

    /// <summary>
    /// Tries the whole expanded string as a path first, with surrounding quotes removed. Otherwise
    /// it takes the leading path that ends in ".exe" and is followed by whitespace or the end of
    /// the string. For example, "\"C:\\A\\b.exe\" /x" and "C:\\Program Files\\A\\b.exe -x" both
    /// resolve to the executable path without the arguments.
    /// </summary>
    private static bool ReportedExecutableExists(string reportedPath)
    {
        // Trimming before expansion keeps leading spaces from becoming part of the path.
        // Environment variables such as %ProgramFiles% are expanded before any file check.
        string expanded = Environment.ExpandEnvironmentVariables(reportedPath.Trim());
        if (File.Exists(expanded.Trim('"')))
        {
            return true;
        }

        var match = System.Text.RegularExpressions.Regex.Match(
            expanded, "^\\\"?(?<path>.+?\\.exe)\\\"?(?:\\s|$)",
            System.Text.RegularExpressions.RegexOptions.IgnoreCase);
        return match.Success && File.Exists(match.Groups["path"].Value);
    }

    /// <summary>
    /// True when any MSFT_MpComputerStatus row has one of the three flags set. Otherwise it checks
    /// whether the WinDefend service is running. The service check also runs when WMI answered with
    /// every flag false, not only when WMI failed.
    /// </summary>
    private static bool IsDefenderActive()
    {
        try
        {
            if (Query(
                    "SELECT AMServiceEnabled, AntivirusEnabled, RealTimeProtectionEnabled FROM MSFT_MpComputerStatus",
                    @"root\Microsoft\Windows\Defender")
                .Any(row => Boolean(row, "AMServiceEnabled") ||
                    Boolean(row, "AntivirusEnabled") ||
                    Boolean(row, "RealTimeProtectionEnabled")))
            {
                return true;
            }
        }
        catch
        {
            // Defender WMI classes can be absent or denied on uncommon
            // configurations. A running WinDefend service is still enough
            // evidence that Defender is present and operating via service
            // management.
        }

        try
        {
            // The state comparison ignores case. A missing service gives no rows, and so false.
            return Query("SELECT State FROM Win32_Service WHERE Name='WinDefend'")
                .Any(row => Text(row, "State").Equals(
                    "Running", StringComparison.OrdinalIgnoreCase));
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// A substring test, so longer product names containing either phrase also count as Defender.
    /// </summary>
    private static bool IsDefenderName(string name)
        => name.Contains("Windows Defender", StringComparison.OrdinalIgnoreCase) ||
           name.Contains("Microsoft Defender", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Gathers three kinds of evidence for WirelessHardwareClassifier. Current devices come from
    /// live PnP entities, and historical devices from PCI registry entries not currently present.
    /// Slot descriptions that mention wireless sockets make up the third kind.
    /// </summary>
    private static WirelessHardwareEvidence DetectWirelessHardware()
    {
        // A device reported in several rows under the same instance ID, ignoring case, keeps only
        // its first row.
        WirelessControllerEvidence[] current = Query(
                "SELECT Name, PNPClass, ClassGuid, PNPDeviceID, HardwareID, " +
                "ConfigManagerErrorCode, Status FROM Win32_PnPEntity")
            .Where(IsWirelessController)
            .Select(row => new WirelessControllerEvidence(
                FriendlyDeviceName(row),
                Text(row, "PNPDeviceID"),
                UInt32(row, "ConfigManagerErrorCode"),
                IsInternalController(Text(row, "PNPDeviceID"))))
            .DistinctBy(device => device.InstanceId, StringComparer.OrdinalIgnoreCase)
            .ToArray();

        HashSet<string> currentIds = current
            .Select(device => device.InstanceId)
            .ToHashSet(StringComparer.OrdinalIgnoreCase);

        // Removing current IDs keeps a device that is present now from also showing as historical.
        WirelessControllerEvidence[] historical =
            ReadHistoricalWirelessControllers()
                .Where(device => !currentIds.Contains(device.InstanceId))
                .DistinctBy(device => device.InstanceId, StringComparer.OrdinalIgnoreCase)
                .ToArray();

        // Joins the non-empty slot fields with " | ". For example, a slot with only
        // SlotDesignation "M.2 Socket 1" yields exactly that text, which IsWirelessSlotDescription
        // accepts.
        string[] slots = Query(
                "SELECT Name, Description, SlotDesignation, CurrentUsage, Status " +
                "FROM Win32_SystemSlot")
            .Select(row => string.Join(" | ", new[]
            {
                Text(row, "SlotDesignation"),
                Text(row, "Name"),
                Text(row, "Description")
            }.Where(value => !string.IsNullOrWhiteSpace(value))))
            .Where(IsWirelessSlotDescription)
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToArray();

        return new WirelessHardwareEvidence(current, historical, slots);
    }

    /// <summary>
    /// Exclusions are checked first, so a name like "Wireless Bluetooth Adapter" is rejected even
    /// though it contains "wireless". Otherwise a wireless term anywhere in the name, device ID or
    /// hardware IDs qualifies the row. So does the exact name "Network Controller".
    /// </summary>
    private static bool IsWirelessController(
        IReadOnlyDictionary<string, object?> row)
    {
        string name = Text(row, "Name");
        string hardwareIds = ArrayText(row, "HardwareID");
        string haystack = $"{name} {Text(row, "PNPDeviceID")} {hardwareIds}";

        if (ContainsAny(haystack,
            "bluetooth", "wi-fi direct", "wifi direct", "virtual", "wan miniport"))
        {
            return false;
        }

        return ContainsAny(haystack,
                "wireless", "wi-fi", "wifi", "wlan", "802.11", "cc_0280") ||
            name.Equals("Network Controller", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Walks the two key levels under Enum\PCI and builds the instance ID as PCI\ followed by both
    /// key names. Its test differs from IsWirelessController: only "bluetooth" and "virtual"
    /// exclude a device, and the name "Network Controller" alone does not qualify. Every accepted
    /// entry gets error code 0 and is marked internal.
    /// </summary>
    private static IReadOnlyList<WirelessControllerEvidence>
        ReadHistoricalWirelessControllers()
    {
        var devices = new List<WirelessControllerEvidence>();
        try
        {
            // A missing PCI key gives an empty list. Any exception while walking the keys leaves
            // the entries collected so far and returns them from the catch path.
            using var pci = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(
                @"SYSTEM\CurrentControlSet\Enum\PCI");
            if (pci is null)
            {
                return devices;
            }

            foreach (string vendor in pci.GetSubKeyNames())
            {
                using var vendorKey = pci.OpenSubKey(vendor);
                if (vendorKey is null)
                {
                    continue;
                }

                foreach (string device in vendorKey.GetSubKeyNames())
                {
                    using var deviceKey = vendorKey.OpenSubKey(device);
                    if (deviceKey is null)
                    {
                        continue;
                    }

                    string instanceId = $@"PCI\{vendor}\{device}";
                    // A missing FriendlyName falls back to DeviceDesc, then to a generic name.
                    string friendlyName = deviceKey.GetValue("FriendlyName") as string
                        ?? deviceKey.GetValue("DeviceDesc") as string
                        ?? "Wireless network controller";
                    // HardwareID and CompatibleIDs are joined into one searchable string, whether
                    // each is stored as a single string or as a string array.
                    string hardwareText = string.Join(
                        " ", ReadRegistryStrings(deviceKey, "HardwareID")
                            .Concat(ReadRegistryStrings(deviceKey, "CompatibleIDs")));
                    string haystack = $"{friendlyName} {hardwareText}";

                    if (!ContainsAny(haystack,
                            "wireless", "wi-fi", "wifi", "wlan", "802.11", "cc_0280") ||
                        ContainsAny(haystack, "bluetooth", "virtual"))
                    {
                        continue;
                    }

                    devices.Add(new WirelessControllerEvidence(
                        CleanRegistryDeviceName(friendlyName),
                        instanceId,
                        0,
                        true));
                }
            }
        }
        catch
        {
            // Historical detection is advisory and need not prevent the live
            // Win32_PnPEntity result from classifying the current system.
        }

        return devices;
    }

    /// <summary>
    /// A single string becomes a one-item sequence and a string array passes through unchanged. A
    /// missing value, or one of any other type, yields an empty sequence.
    /// </summary>
    private static IEnumerable<string> ReadRegistryStrings(
        Microsoft.Win32.RegistryKey key, string name)
    {
        object? value = key.GetValue(name);
        return value switch
        {
            string text => [text],
            string[] values => values,
            _ => []
        };
    }

    /// <summary>
    /// Keeps only the text after the last semicolon: "a;b;Adapter" becomes "Adapter". A trailing
    /// semicolon, as in "Adapter;", leaves the value unchanged.
    /// </summary>
    private static string CleanRegistryDeviceName(string value)
    {
        int separator = value.LastIndexOf(';');
        return separator >= 0 && separator + 1 < value.Length
            ? value[(separator + 1)..]
            : value;
    }

    private static string FriendlyDeviceName(
        IReadOnlyDictionary<string, object?> row)
    {
        string name = Text(row, "Name");
        if (!string.IsNullOrWhiteSpace(name))
        {
            return name;
        }

        return "Wireless network controller";
    }

    /// <summary>
    /// HardwareID comes back from WMI as an array. Its items are joined with spaces so substring
    /// tests can search every ID. A non-array value falls back to Text.
    /// </summary>
    private static string ArrayText(
        IReadOnlyDictionary<string, object?> row, string name)
    {
        if (!row.TryGetValue(name, out object? value) || value is not Array array)
        {
            return Text(row, name);
        }

        return string.Join(" ", array.Cast<object?>()
            .Select(item => Convert.ToString(
                item, CultureInfo.InvariantCulture) ?? string.Empty));
    }

    private static bool IsWirelessSlotDescription(string value)
        => ContainsAny(value,
            "wireless", "wi-fi", "wifi", "wlan", "m.2 socket 1",
            "m2 socket 1", "key e", "cnvi");

    /// <summary>
    /// Only instance IDs on the PCI or ACPI bus count as internal. A USB adapter, for example, is
    /// reported as not internal.
    /// </summary>
    private static bool IsInternalController(string instanceId)
        => instanceId.StartsWith(@"PCI\", StringComparison.OrdinalIgnoreCase) ||
           instanceId.StartsWith(@"ACPI\", StringComparison.OrdinalIgnoreCase);

    private static bool ContainsAny(string value, params string[] terms)
        => terms.Any(term => value.Contains(
            term, StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// Platform folders are sorted by name as text in descending order, and the first one holding
    /// MpCmdRun.exe wins. If none does, the Program Files location is tried. When that file is
    /// absent too, null is returned.
    /// </summary>
    private static string? FindDefenderCommand()
    {
        string platformRoot = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
            "Microsoft", "Windows Defender", "Platform");
        if (Directory.Exists(platformRoot))
        {
            string? versioned = Directory
                .EnumerateDirectories(platformRoot)
                .OrderByDescending(path => Path.GetFileName(path),
                    StringComparer.OrdinalIgnoreCase)
                .Select(path => Path.Combine(path, "MpCmdRun.exe"))
                .FirstOrDefault(File.Exists);
            if (versioned is not null)
            {
                return versioned;
            }
        }

        string legacy = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles),
            "Windows Defender", "MpCmdRun.exe");
        return File.Exists(legacy) ? legacy : null;
    }

    /// <summary>
    /// Found devices always give Ready. With none found, expected selects Fail or NotApplicable.
    /// </summary>
    private static DiagnosticItem DeviceItem(
        string key,
        string title,
        IReadOnlyList<string> devices,
        string detectedText,
        string missingText,
        bool expected = true)
        => devices.Count > 0
            ? new DiagnosticItem(
                key, title, DiagnosticState.Ready, detectedText, devices)
            : new DiagnosticItem(
                key,
                title,
                expected ? DiagnosticState.Fail : DiagnosticState.NotApplicable,
                missingText,
                devices);

    /// <summary>
    /// Only a portable chassis gets an interactive keyboard item. All other systems get
    /// NotApplicable.
    /// </summary>
    internal static DiagnosticItem KeyboardItem(bool isLaptop)
        => isLaptop
            ? InteractiveItem(
                "keyboard",
                "Keyboard",
                DiagnosticState.Ready,
                "Ready for a native key test.")
            : new DiagnosticItem(
                "keyboard",
                "Keyboard",
                DiagnosticState.NotApplicable,
                "Keyboard testing is not required for Micro or desktop-class systems.");

    /// <summary>
    /// On a non-portable chassis the device list is ignored and the item is NotApplicable. On a
    /// portable one, a missing microphone is Fail.
    /// </summary>
    internal static DiagnosticItem MicrophoneItem(
        bool isLaptop, IReadOnlyList<string> devices)
        => isLaptop
            ? DeviceItem(
                "microphone",
                "Microphone",
                devices,
                "Microphone detected. Record and play a sample to test it.",
                "No microphone detected.")
            : new DiagnosticItem(
                "microphone",
                "Microphone",
                DiagnosticState.NotApplicable,
                "Microphone testing is not required for Micro or desktop-class systems.");

    /// <summary>
    /// If the chassis probe faulted or timed out, awaiting it here rethrows, so the microphone task
    /// faults too.
    /// </summary>
    private static async Task<List<string>> DetectLaptopMicrophonesAsync(
        Task<bool> laptopTask, CancellationToken cancellationToken)
    {
        if (!await laptopTask.ConfigureAwait(false))
        {
            return [];
        }

        // Searches the Media and AudioEndpoint classes for input-style names.
        return await RunBoundedAsync(() => DetectDevices(
                "Media",
                "AudioEndpoint",
                ["microphone", "mic array", "digital microphones", "audio input"]),
            cancellationToken).ConfigureAwait(false);
    }

    private static DiagnosticItem InteractiveItem(
        string key,
        string title,
        DiagnosticState state,
        string detail,
        IReadOnlyList<string>? devices = null)
        => new(key, title, state, detail, devices);

    /// <summary>
    /// Connects to the named namespace on the local machine for each call and copies every property
    /// of every result into a dictionary. Exceptions from connecting or enumerating reach the
    /// caller. The enumeration is forward-only and returns immediately, with its own five-second
    /// timeout.
    /// </summary>
    internal static List<Dictionary<string, object?>> Query(
        string query,
        string managementNamespace = @"root\CIMV2")
    {
        var options = new System.Management.EnumerationOptions
        {
            ReturnImmediately = true,
            Rewindable = false,
            Timeout = TimeSpan.FromSeconds(5)
        };

        var scope = new ManagementScope(@"\\.\" + managementNamespace);
        scope.Connect();
        using var searcher = new ManagementObjectSearcher(
            scope, new ObjectQuery(query), options);
        using var collection = searcher.Get();
        var rows = new List<Dictionary<string, object?>>();
        foreach (ManagementBaseObject obj in collection)
        {
            // The case-insensitive comparer lets callers look up properties such as "displayName"
            // whatever case WMI uses.
            var row = new Dictionary<string, object?>(StringComparer.OrdinalIgnoreCase);
            foreach (PropertyData property in obj.Properties)
            {
                row[property.Name] = property.Value;
            }
            rows.Add(row);
            // Each WMI object is disposed as soon as its properties are copied, so the rows hold
            // only plain values.
            obj.Dispose();
        }
        return rows;
    }

    /// <summary>
    /// A missing key or a null value gives an empty string. Other values are converted with the
    /// invariant culture and trimmed.
    /// </summary>
    internal static string Text(IReadOnlyDictionary<string, object?> row, string name)
        => row.TryGetValue(name, out object? value)
            ? Convert.ToString(value, CultureInfo.InvariantCulture)?.Trim()
              ?? string.Empty
            : string.Empty;

    /// <summary>
    /// Parses the text form. Missing, empty, negative, non-numeric or overflowing values all give
    /// 0: "28" gives 28, "" gives 0 and "-1" gives 0.
    /// </summary>
    internal static uint UInt32(IReadOnlyDictionary<string, object?> row, string name)
        => uint.TryParse(Text(row, name), NumberStyles.Integer,
            CultureInfo.InvariantCulture, out uint value)
            ? value
            : 0;

    /// <summary>
    /// A missing key or a null value gives false.
    /// </summary>
    private static bool Boolean(IReadOnlyDictionary<string, object?> row, string name)
        => row.TryGetValue(name, out object? value) &&
           value is not null &&
           Convert.ToBoolean(value, CultureInfo.InvariantCulture);

    private static void OpenUri(string uri)
        => Process.Start(new ProcessStartInfo(uri) { UseShellExecute = true });

    /// <summary>
    /// Builds a 16-bit stereo PCM WAV at 44,100 Hz in memory and returns it rewound. The caller
    /// owns the stream and must dispose it. The segments add up to about 8.08 seconds. That is
    /// slightly more than the initial 1,411,200-byte capacity, which holds exactly 8 seconds at
    /// 176,400 bytes per second, so the stream grows as needed.
    /// </summary>
    internal static MemoryStream CreateSpeakerDiagnosticAudio()
    {
        const int sampleRate = 44_100;
        const short channels = 2;
        const short bitsPerSample = 16;
        var stream = new MemoryStream(1_411_200);
        using (var writer = new BinaryWriter(stream, Encoding.ASCII, leaveOpen: true))
        {
            writer.Write(Encoding.ASCII.GetBytes("RIFF"));
            // Placeholder for the RIFF size. It is patched once the data length is known.
            writer.Write(0);
            writer.Write(Encoding.ASCII.GetBytes("WAVE"));
            writer.Write(Encoding.ASCII.GetBytes("fmt "));
            // The fmt chunk is 16 bytes long, and format tag 1 marks uncompressed PCM.
            writer.Write(16);
            writer.Write((short)1);
            writer.Write(channels);
            writer.Write(sampleRate);
            // The byte rate is 44,100 × 2 × 16 / 8 = 176,400, and each frame is 4 bytes.
            writer.Write(sampleRate * channels * bitsPerSample / 8);
            writer.Write((short)(channels * bitsPerSample / 8));
            writer.Write(bitsPerSample);
            writer.Write(Encoding.ASCII.GetBytes("data"));
            // Placeholder for the data chunk size, at byte offset 40.
            writer.Write(0);

            // Three rising tones on both channels open the signal.
            WriteTone(writer, sampleRate, 523.25, 0.16, 0.34, 1.0, 1.0);
            WriteTone(writer, sampleRate, 659.25, 0.16, 0.34, 1.0, 1.0);
            WriteTone(writer, sampleRate, 783.99, 0.24, 0.34, 1.0, 1.0);
            WriteSilence(writer, sampleRate, 0.16);
            // Two exponential sweeps: 100 to 360 Hz for the low range, then 280 to 6,000 Hz across
            // the upper range.
            WriteSweep(writer, sampleRate, 100, 360, 1.55, 0.46, 1.0, 1.0);
            WriteSilence(writer, sampleRate, 0.18);
            WriteSweep(writer, sampleRate, 280, 6_000, 1.85, 0.36, 1.0, 1.0);
            WriteSilence(writer, sampleRate, 0.22);
            // Left/right channel identification, then a chord that exercises
            // each speaker range.
            WriteTone(writer, sampleRate, 640, 0.62, 0.40, 1.0, 0.0);
            WriteSilence(writer, sampleRate, 0.20);
            // Same tone as the left-only one above, now with left gain 0, so only the right
            // channel plays.
            WriteTone(writer, sampleRate, 640, 0.62, 0.40, 0.0, 1.0);
            WriteSilence(writer, sampleRate, 0.22);
            // Three frequencies mixed equally for 1.2 seconds on both channels.
            WriteMultiTone(writer, sampleRate, [150, 720, 2_400], 1.20, 0.32);
            WriteSilence(writer, sampleRate, 0.16);
            WriteTone(writer, sampleRate, 523.25, 0.13, 0.30, 1.0, 1.0);
            WriteTone(writer, sampleRate, 659.25, 0.13, 0.30, 1.0, 1.0);
            WriteTone(writer, sampleRate, 783.99, 0.28, 0.32, 1.0, 1.0);

            // Audio bytes are everything after the 44-byte header. The checked cast throws instead
            // of wrapping if the stream were ever larger than int.MaxValue.
            int dataLength = checked((int)(stream.Length - 44));
            // The RIFF size at offset 4 is the file length minus 8, which is 36 header bytes plus
            // the data.
            stream.Position = 4;
            writer.Write(36 + dataLength);
            stream.Position = 40;
            writer.Write(dataLength);
        }
        // Rewound so SoundPlayer reads from the RIFF header.
        stream.Position = 0;
        return stream;
    }

    /// <summary>
    /// Sample count truncates: 0.16 s gives 7,056 frames. The gains route the tone: 1.0 and 0.0
    /// play it on the left only.
    /// </summary>
    private static void WriteTone(
        BinaryWriter writer,
        int sampleRate,
        double frequency,
        double duration,
        double volume,
        double leftGain,
        double rightGain)
    {
        int samples = (int)(sampleRate * duration);
        for (int i = 0; i < samples; i++)
        {
            double envelope = Envelope(i, samples, sampleRate);
            double sample = Math.Sin(2 * Math.PI * frequency * i / sampleRate)
                * volume * envelope;
            WriteStereoSample(writer, sample * leftGain, sample * rightGain);
        }
    }

    /// <summary>
    /// Frequency moves geometrically from start to end. For 100 to 360 Hz, the midpoint is 100 ×
    /// 3.6^0.5 ≈ 190 Hz. Phase is accumulated step by step, so the changing frequency produces no
    /// jumps in the waveform.
    /// </summary>
    private static void WriteSweep(
        BinaryWriter writer,
        int sampleRate,
        double startFrequency,
        double endFrequency,
        double duration,
        double volume,
        double leftGain,
        double rightGain)
    {
        int samples = (int)(sampleRate * duration);
        double phase = 0;
        for (int i = 0; i < samples; i++)
        {
            // The Math.Max guard avoids dividing by zero for a one-sample sweep. With more
            // samples, progress runs from 0 to exactly 1.
            double progress = (double)i / Math.Max(1, samples - 1);
            double frequency = startFrequency
                * Math.Pow(endFrequency / startFrequency, progress);
            phase += 2 * Math.PI * frequency / sampleRate;
            double envelope = Envelope(i, samples, sampleRate);
            double sample = Math.Sin(phase) * volume * envelope;
            WriteStereoSample(writer, sample * leftGain, sample * rightGain);
        }
    }

    /// <summary>
    /// Dividing the sum by the number of frequencies keeps the raw amplitude within ±1 before
    /// volume is applied. With three frequencies and volume 0.32, the output peak stays at or below
    /// 0.32.
    /// </summary>
    private static void WriteMultiTone(
        BinaryWriter writer,
        int sampleRate,
        double[] frequencies,
        double duration,
        double volume)
    {
        int samples = (int)(sampleRate * duration);
        for (int i = 0; i < samples; i++)
        {
            double time = (double)i / sampleRate;
            double amplitude = frequencies.Sum(frequency =>
                Math.Sin(2 * Math.PI * frequency * time)) / frequencies.Length;
            double sample = amplitude * volume * Envelope(i, samples, sampleRate);
            WriteStereoSample(writer, sample, sample);
        }
    }

    /// <summary>
    /// Each frame is two zero samples, left then right, matching the interleaved stereo layout.
    /// </summary>
    private static void WriteSilence(
        BinaryWriter writer, int sampleRate, double duration)
    {
        int samples = (int)(sampleRate * duration);
        for (int i = 0; i < samples; i++)
        {
            writer.Write((short)0);
            writer.Write((short)0);
        }
    }

    /// <summary>
    /// Linear fade-in over 661 samples (0.015 × 44,100, truncated) and fade-out over 1,984 samples
    /// (0.045 × 44,100, truncated), multiplied together. The first and last sample of every segment
    /// are 0, which avoids clicks between segments.
    /// </summary>
    private static double Envelope(int sample, int sampleCount, int sampleRate)
    {
        int attack = Math.Max(1, (int)(sampleRate * 0.015));
        int release = Math.Max(1, (int)(sampleRate * 0.045));
        double inEnvelope = Math.Min(1.0, (double)sample / attack);
        double outEnvelope = Math.Min(
            1.0, (double)(sampleCount - sample - 1) / release);
        return inEnvelope * outEnvelope;
    }

    /// <summary>
    /// Scales to the 16-bit range and clamps, so a value above 1.0 saturates at 32,767 instead of
    /// wrapping. The cast truncates toward zero, and left is written before right.
    /// </summary>
    private static void WriteStereoSample(
        BinaryWriter writer, double left, double right)
    {
        writer.Write((short)Math.Clamp(left * short.MaxValue, short.MinValue, short.MaxValue));
        writer.Write((short)Math.Clamp(right * short.MaxValue, short.MinValue, short.MaxValue));
    }
}
