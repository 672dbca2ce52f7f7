// Stand-in for System.Media.SoundPlayer, which only Windows has: the speakers. PlaySync checks
// that the stream holds a RIFF/WAVE clip and writes it to the file named by LORDELIO_SPEAKER_OUT;
// without that setting there is no audio output, and it throws.
using System.Text;

namespace System.Media;

public class SoundPlayer(Stream stream) : IDisposable
{
    public void PlaySync()
    {
        var output = Environment.GetEnvironmentVariable("LORDELIO_SPEAKER_OUT");
        if (string.IsNullOrWhiteSpace(output)) throw new InvalidOperationException("No audio output device is available (LORDELIO_SPEAKER_OUT).");
        using var clip = new MemoryStream();
        stream.CopyTo(clip);
        var bytes = clip.ToArray();
        if (bytes.Length < 44 || Encoding.ASCII.GetString(bytes, 0, 4) != "RIFF" || Encoding.ASCII.GetString(bytes, 8, 4) != "WAVE")
            throw new InvalidOperationException("The wave header is corrupt.");
        File.WriteAllBytes(output, bytes);
    }

    public void Dispose()
    {
    }
}
