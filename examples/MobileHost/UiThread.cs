using System.Collections.Concurrent;

namespace MobileHost;

/// <summary>
/// The phone's main thread: one thread that runs posted work in order, and the dispatcher MAUI
/// uses to reach it.
/// </summary>
public sealed class UiThread : SynchronizationContext, IDispatcher, IDispatcherProvider
{
    private readonly BlockingCollection<Action> queue = new();
    private readonly Thread thread;
    private DateTime lastWork = DateTime.Now;
    private int busy;

    public UiThread()
    {
        thread = new Thread(Loop) { IsBackground = true, Name = "phone main thread" };
        thread.Start();
    }

    private void Loop()
    {
        SetSynchronizationContext(this);
        foreach (var work in queue.GetConsumingEnumerable())
        {
            Interlocked.Increment(ref busy);
            try
            {
                work();
            }
            catch (Exception ex)
            {
                // An app that throws here would stop on a phone; the host reports it and goes on.
                Console.WriteLine($"! unhandled: {ex.GetType().Name}: {ex.Message}");
            }
            lastWork = DateTime.Now;
            Interlocked.Decrement(ref busy);
        }
    }

    public override void Post(SendOrPostCallback d, object? state) => queue.Add(() => d(state));

    public override void Send(SendOrPostCallback d, object? state) => Invoke(() => d(state));

    /// <summary>
    /// Runs the work on this thread and waits for it.
    /// </summary>
    public T Invoke<T>(Func<T> work)
    {
        if (Thread.CurrentThread == thread) return work();
        var done = new TaskCompletionSource<T>(TaskCreationOptions.RunContinuationsAsynchronously);
        queue.Add(() =>
        {
            try { done.SetResult(work()); }
            catch (Exception ex) { done.SetException(ex); }
        });
        return done.Task.GetAwaiter().GetResult();
    }

    public void Invoke(Action work) => Invoke(() => { work(); return true; });

    /// <summary>
    /// Waits until the thread has had nothing to do for quietMs (network replies and short delays
    /// come back as posted work), at most maxMs.
    /// </summary>
    public void Settle(int quietMs = 800, int maxMs = 15000)
    {
        var end = DateTime.Now.AddMilliseconds(maxMs);
        while (DateTime.Now < end &&
            (queue.Count > 0 || busy > 0 || (DateTime.Now - lastWork).TotalMilliseconds < quietMs))
        {
            Thread.Sleep(20);
        }
    }

    public bool IsDispatchRequired => Thread.CurrentThread != thread;

    public bool Dispatch(Action action)
    {
        queue.Add(action);
        return true;
    }

    public bool DispatchDelayed(TimeSpan delay, Action action)
    {
        Task.Delay(delay).ContinueWith(_ => queue.Add(action));
        return true;
    }

    public IDispatcherTimer CreateTimer() => new Timer(this);

    public IDispatcher? GetForCurrentThread() => this;

    private sealed class Timer(UiThread ui) : IDispatcherTimer
    {
        private System.Threading.Timer? timer;

        public TimeSpan Interval { get; set; }
        public bool IsRepeating { get; set; } = true;
        public bool IsRunning => timer != null;
        public event EventHandler? Tick;

        public void Start()
        {
            timer ??= new System.Threading.Timer(_ => ui.Dispatch(() =>
            {
                if (!IsRepeating) Stop();
                Tick?.Invoke(this, EventArgs.Empty);
            }), null, Interval, IsRepeating ? Interval : Timeout.InfiniteTimeSpan);
        }

        public void Stop()
        {
            timer?.Dispose();
            timer = null;
        }
    }
}
