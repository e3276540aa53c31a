// Stands in for NAudio.Wasapi's WasapiOut in the tests, where no audio device
// exists. Only the members Transport uses, and Fail for the tests. Like a
// device, it pulls the audio from its provider in real time on its own thread,
// reports how much it has played, and raises PlaybackStopped when the source
// runs dry, or with the error when a test fails it, as an unplugged device does.
using System.Diagnostics;

namespace NAudio.CoreAudioApi
{
    public enum AudioClientShareMode { Shared, Exclusive }
}

namespace NAudio.Wave
{
    public sealed class WasapiOut : IDisposable
    {
        private readonly int _latencyMs;
        private IWaveProvider? _source;
        private Thread? _thread;
        private volatile bool _running;
        private long _played;

        public WasapiOut(NAudio.CoreAudioApi.AudioClientShareMode mode, bool useEventSync, int latency) => _latencyMs = latency;

        public event EventHandler<StoppedEventArgs>? PlaybackStopped;

        public WaveFormat OutputWaveFormat => _source?.WaveFormat ?? throw new InvalidOperationException("Not initialised.");

        public void Init(IWaveProvider source) => _source = source;

        public long GetPosition() => Interlocked.Read(ref _played);

        public void Play()
        {
            if (_source is null) throw new InvalidOperationException("Not initialised.");
            _running = true;
            _thread = new Thread(Pump) { IsBackground = true };
            _thread.Start();
        }

        // Keeps the buffer filled to the latency ahead of the clock.
        private void Pump()
        {
            var format = _source!.WaveFormat;
            var buffer = new byte[format.AverageBytesPerSecond * _latencyMs / 1000 / format.BlockAlign * format.BlockAlign];
            var clock = Stopwatch.StartNew();
            long read = 0;
            while (_running)
            {
                var due = (long)(clock.Elapsed.TotalSeconds * format.AverageBytesPerSecond) + buffer.Length;
                if (read < due)
                {
                    var n = _source.Read(buffer, 0, buffer.Length);
                    if (n <= 0)
                    {
                        _running = false;
                        PlaybackStopped?.Invoke(this, new StoppedEventArgs());
                        return;
                    }
                    read += n;
                }
                Interlocked.Exchange(ref _played, Math.Min(read, (long)(clock.Elapsed.TotalSeconds * format.AverageBytesPerSecond)));
                Thread.Sleep(5);
            }
        }

        /// <summary>
        /// Raises no PlaybackStopped here, unlike NAudio's WasapiOut, which raises it whenever its
        /// playback thread ends.
        /// </summary>
        public void Stop()
        {
            _running = false;
            if (_thread is { } thread && thread != Thread.CurrentThread) thread.Join();
        }

        /// <summary>Stops as a device that is unplugged does: it reports why.</summary>
        public void Fail(Exception error)
        {
            Stop();
            PlaybackStopped?.Invoke(this, new StoppedEventArgs(error));
        }

        public void Dispose() => Stop();
    }
}
