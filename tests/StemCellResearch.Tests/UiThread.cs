using System.Collections.Concurrent;

namespace StemCellResearch.Tests;

/// <summary>One thread with a message queue, as a window's thread has: the models are made and
/// used on it, and their continuations come back to it.</summary>
sealed class UiThread : SynchronizationContext
{
    private readonly BlockingCollection<(SendOrPostCallback Callback, object? State)> _queue = [];

    private UiThread()
    {
        new Thread(() =>
        {
            // Awaits inside the callbacks then resume by posting back to this queue.
            SetSynchronizationContext(this);
            // The queue is never completed, so this loop never ends; as a background thread it
            // does not hold the process open.
            foreach (var (callback, state) in _queue.GetConsumingEnumerable()) callback(state);
        }) { IsBackground = true }.Start();
    }

    public override void Post(SendOrPostCallback d, object? state) => _queue.Add((d, state));

    /// <summary>Runs the test's body on a new UI thread and waits for it.</summary>
    public static Task Run(Func<Task> body)
    {
        var ui = new UiThread();
        var done = new TaskCompletionSource();
        ui.Post(async _ =>
        {
            try { await body(); done.SetResult(); }
            catch (Exception e) { done.SetException(e); }
        }, null);
        return done.Task;
    }

    /// <summary>Waits, letting the queue run, until the condition holds.</summary>
    public static async Task Until(Func<bool> condition, double seconds = 60)
    {
        // The timeout counts nominal 20 ms delays, not clock time.
        for (var waited = 0.0; !condition(); waited += .02)
        {
            if (waited > seconds) throw new TimeoutException("The condition did not come true in time.");
            await Task.Delay(20);
        }
    }
}
