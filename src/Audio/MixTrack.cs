using NAudio.Wave;

namespace StemCellResearch.Audio;

// One decoded stem, read as float frames on demand. The samples stay on
// disk rather than in memory.
public sealed class MixTrack : IDisposable {
    // Each track has its own reader, so reading one track never moves the
    // position of another.
    internal readonly WaveFileReader Reader;

    public MixTrack(string name, string decodedPath) {
        Name = name;
        DecodedPath = decodedPath;
        // The file stays open for the life of the track and is closed by Dispose.
        Reader = new WaveFileReader(decodedPath);
        // A file that is not what the decoder writes has no fast read
        // path. Refuse it where it is loaded rather than on the
        // playback thread.
        if (!AudioDecoder.IsPlayableFormat(Reader.WaveFormat)) {
            // A throwing constructor leaves nothing for the caller to dispose, so the file is
            // closed here.
            Reader.Dispose();
            throw new InvalidOperationException($"Unexpected decoded audio format for {name}.");
        }
        // Counted in frames, the unit the engine positions use.
        Length = Reader.SampleCount;
    }
    public string Name { get; }
    public string DecodedPath { get; }
    public long Length { get; }
    /// <summary>
    /// Assumes 44100 frames a second, so 441000 frames is 10 seconds.
    /// </summary>
    public double Seconds => Length / 44100d;
    internal float Gain = 1;

    // The gain for the blocks already mixed, so each new one moves
    // toward the wanted value rather than jumping.
    internal float AppliedGain = 1;

    public void Dispose() => Reader.Dispose();
}
