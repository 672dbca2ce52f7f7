/*
 * Decides from diagnostic results whether test results may be uploaded.
 */
namespace LordeLio.Core.Diagnostics;

public sealed record DiagnosticUploadGateState(
    bool TestsComplete,
    bool HasFailedTests,
    bool CanUpload);

public static class DiagnosticUploadGate
{
    public static DiagnosticUploadGateState Evaluate(
        IEnumerable<DiagnosticItem> diagnostics,
        bool routeReady)
    {
        // Not-applicable checks are dropped, so they neither block completion nor count as
        // failures.
        var applicable = diagnostics
            .Where(item => item.State != DiagnosticState.NotApplicable)
            .ToArray();
        // Needs at least one applicable check, and every applicable check must have a result. For
        // example, Pass, Warning and Running gives false, and an empty or all-NotApplicable list
        // also gives false.
        var testsComplete = applicable.Length > 0 && applicable.All(item =>
            item.State is DiagnosticState.Pass or DiagnosticState.Fail or DiagnosticState.Warning);
        var hasFailed = applicable.Any(item => item.State == DiagnosticState.Fail);

        // Failures are reported but do not block upload.
        return new DiagnosticUploadGateState(
            testsComplete,
            hasFailed,
            routeReady && testsComplete);
    }
}
