using System.Reflection;
using System.Runtime.CompilerServices;
using NAudio.Wave;
using StemCellResearch.Audio;
using StemCellResearch.Models;

namespace StemCellResearch.Tests;

/// <summary>Audio the tests make themselves, and what they measure in it.</summary>
static class TestAudio
{
    public static string Folder { get; } = Directory.CreateTempSubdirectory("scr-tests-").FullName;

    /// <summary>Before any test runs, the program's data folder becomes a temporary one, whatever
    /// starts the tests and on any system, so no test touches the user's settings or stems.</summary>
    [ModuleInitializer]
    internal static void OwnDataFolder() => AppPaths.Root = Directory.CreateTempSubdirectory("scr-data-").FullName;

    /// <summary>
    /// A random prefix keeps files asked for under the same name apart.
    /// </summary>
    public static string PathFor(string name) => Path.Combine(Folder, Guid.NewGuid().ToString("N")[..8] + "-" + name);

    /// <summary>A stereo WAV with the same signal (a function of time in seconds) on both channels.</summary>
    public static string Wav(string name, double seconds, Func<double, double> signal, WaveFormat? format = null)
    {
        var path = PathFor(name);
        format ??= AudioDecoder.Format;
        using var writer = new WaveFileWriter(path, format);
        var frames = (int)(seconds * format.SampleRate);
        for (var i = 0; i < frames; i++)
            for (var c = 0; c < format.Channels; c++)
                writer.WriteSample((float)signal(i / (double)format.SampleRate));
        return path;
    }

    private const BindingFlags Field = BindingFlags.NonPublic | BindingFlags.Instance;

    /// <summary>The transport a song or a mixer plays through.</summary>
    public static Transport TransportOf(object model) => (Transport)model.GetType().GetField("_transport", Field)!.GetValue(model)!;

    /// <summary>Fails the device a song or a mixer is playing on.</summary>
    public static void Unplug(object model) =>
        ((WasapiOut)typeof(Transport).GetField("_output", Field)!.GetValue(TransportOf(model))!).Fail(new IOException("The device was removed."));

    public static double Sine(double t, double hz, double level = .5) => level * Math.Sin(2 * Math.PI * hz * t);

    /// <summary>A click every beat over a quiet tone.</summary>
    public static double ClickTrack(double t, double bpm)
    {
        // At 120 bpm a beat is 0.5 s; the first 20 ms of each carries a 1 kHz click fading
        // linearly to silence.
        var sinceBeat = t % (60 / bpm);
        return .15 * Math.Sin(2 * Math.PI * 220 * t)
            + (sinceBeat < .02 ? .7 * Math.Sin(2 * Math.PI * 1000 * t) * (1 - sinceBeat / .02) : 0);
    }

    public static readonly int[][] CMajor = [[48, 60, 64, 67], [53, 65, 69, 72], [55, 67, 71, 74], [48, 60, 64, 67]];

    /// <summary>Triads with their bass note (MIDI numbers), a chord a second, tuned off A440 by the cents given.</summary>
    public static double Chords(double t, int[][] chords, double cents)
    {
        double sum = 0;
        // Whole seconds pick the chord, wrapping around the list.
        foreach (var midi in chords[(int)t % chords.Length])
        {
            // MIDI 69 is A at 440 Hz; cents shift by hundredths of a semitone, so MIDI 60 with 0
            // cents is about 261.6 Hz.
            var hz = 440 * Math.Pow(2, (midi - 69 + cents / 100) / 12.0);
            // The first three harmonics at 1/8, 1/16 and 1/24 amplitude.
            for (var h = 1; h <= 3; h++) sum += Math.Sin(2 * Math.PI * hz * h * t) / (h * 8.0);
        }
        return sum;
    }

    /// <summary>The first channel of a WAV of any sample format.</summary>
    public static float[] Left(string wav, out int rate)
    {
        using var reader = new WaveFileReader(wav);
        rate = reader.WaveFormat.SampleRate;
        var provider = reader.ToSampleProvider();
        var all = new List<float>();
        var buffer = new float[8192];
        int n;
        while ((n = provider.Read(buffer, 0, buffer.Length)) > 0)
            for (var i = 0; i < n; i += reader.WaveFormat.Channels) all.Add(buffer[i]);
        return all.ToArray();
    }

    /// <summary>The frequency of a steady tone, from its rising zero crossings.</summary>
    public static double Frequency(float[] samples, int rate)
    {
        var crossings = new List<int>();
        for (var i = 1; i < samples.Length; i++)
            if (samples[i - 1] < 0 && samples[i] >= 0) crossings.Add(i);
        // Rising crossings bound whole cycles: 441 crossings 44100 samples apart at 44100 Hz give
        // 440 Hz. Fewer than two crossings leave no cycle to measure.
        return (crossings.Count - 1) * rate / (double)(crossings[^1] - crossings[0]);
    }
}
