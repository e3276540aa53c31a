// Stands in for WPF's System.Windows.Threading.DispatcherTimer in the tests,
// which run without WPF. Only the members StemSeparation uses. Like WPF's, it
// raises Tick on the thread that started it, through that thread's
// SynchronizationContext. The program keeps WPF's.
namespace System.Windows.Threading;

public sealed class DispatcherTimer
{
    private Timer? _timer;

    public TimeSpan Interval { get; set; }

    public event EventHandler? Tick;

    public void Start()
    {
        var context = SynchronizationContext.Current;
        _timer?.Dispose();
        _timer = new Timer(_ =>
        {
            if (context is null) Tick?.Invoke(this, EventArgs.Empty);
            else context.Post(_ => { if (_timer is not null) Tick?.Invoke(this, EventArgs.Empty); }, null);
        }, null, Interval, Interval);
    }

    public void Stop()
    {
        _timer?.Dispose();
        _timer = null;
    }
}
