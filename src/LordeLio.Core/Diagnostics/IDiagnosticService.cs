/*
 * Contract for running diagnostic checks, a Defender quick scan and a speaker test, and for
 * opening related system settings and tools.
 */
namespace LordeLio.Core.Diagnostics;

public interface IDiagnosticService
{
    /// <summary>
    /// Returns every check in one snapshot, along with whether the machine is a laptop.
    /// </summary>
    Task<DiagnosticSnapshot> CheckAsync(CancellationToken cancellationToken = default);
    Task<DiagnosticItem> CheckActivationAsync(CancellationToken cancellationToken = default);
    Task<DiagnosticItem> RunDefenderQuickScanAsync(CancellationToken cancellationToken = default);
    void OpenActivationSettings();
    void OpenCamera();
    void OpenSoundSettings();
    void OpenWindowsSecurity();
    void OpenDeviceManager();
    Task PlaySpeakerTestAsync(CancellationToken cancellationToken = default);
}
