using System.Text.Json;

namespace LordeLio.FennoVex;

/// <summary>
/// Writes one line per LorroRex request and response to the file named by LORDELIO_FENNOVEX_TRACE;
/// without that setting nothing is written. Sign-in and sign-out exchanges carry passwords, PINs
/// and tokens, so they are never written.
/// </summary>
internal static class FennoVexTrace
{
    private static readonly object Gate = new();

    public static bool ShouldTrace(Uri? baseAddress, string path)
        => !string.IsNullOrWhiteSpace(Environment.GetEnvironmentVariable("LORDELIO_FENNOVEX_TRACE"))
           && !path.StartsWith("auth/login", StringComparison.OrdinalIgnoreCase)
           && !path.StartsWith("auth/logout", StringComparison.OrdinalIgnoreCase);

    public static void WriteRequest(string method, string path, object? body)
        => Write($"> {method} {path} {(body is null ? string.Empty : JsonSerializer.Serialize(body))}");

    public static void WriteResponse(int status, string path, string body)
        => Write($"< {status} {path} {body.ReplaceLineEndings(" ")}");

    private static void Write(string line)
    {
        lock (Gate)
        {
            File.AppendAllText(Environment.GetEnvironmentVariable("LORDELIO_FENNOVEX_TRACE")!,
                $"{DateTimeOffset.UtcNow:O} {line.TrimEnd()}{Environment.NewLine}");
        }
    }
}
