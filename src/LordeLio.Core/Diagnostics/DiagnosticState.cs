/*
 * Possible states of a diagnostic check, before, during and after it runs.
 */
namespace LordeLio.Core.Diagnostics;

public enum DiagnosticState
{
    Ready,
    Running,
    Pass,
    Fail,
    Warning,
    NotApplicable
}
