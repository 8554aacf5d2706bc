// Stand-in for the phone's UI thread and MAUI's dispatcher on it: one thread with a
// SynchronizationContext, on which commands, async continuations and timers run.
using System.Collections.Concurrent;
using Microsoft.Maui.Dispatching;

namespace PhoneHost;

/// <summary>
/// Runs posted callbacks in order on one background thread that is its own SynchronizationContext,
/// logging each exception and going on. Invoke runs inline on that thread; elsewhere it blocks for
/// the result or rethrows the exception. After Stop, further posts are dropped.
/// </summary>
public sealed class UiThread : SynchronizationContext, IDispatcher, IDispatcherProvider
{
    readonly BlockingCollection<(SendOrPostCallback, object)> queue = new();
    readonly Thread thread;

    public UiThread()
    {
        thread = new Thread(Loop) { IsBackground = true, Name = "UI" };
        thread.Start();
    }

    void Loop()
    {
        SetSynchronizationContext(this);
        foreach (var (callback, state) in queue.GetConsumingEnumerable())
        {
            try { callback(state); }
            catch (Exception e) { Console.Error.WriteLine("UI thread: " + e); }
        }
    }

    public override void Post(SendOrPostCallback d, object state)
    {
        if (!queue.IsAddingCompleted) queue.Add((d, state));
    }

    public override void Send(SendOrPostCallback d, object state)
    {
        if (Thread.CurrentThread == thread) { d(state); return; }
        Invoke(() => d(state));
    }

    /// <summary>Runs f on the UI thread and waits for its result.</summary>
    public T Invoke<T>(Func<T> f)
    {
        if (Thread.CurrentThread == thread) return f();
        var done = new TaskCompletionSource<T>(TaskCreationOptions.RunContinuationsAsynchronously);
        Post(_ => { try { done.SetResult(f()); } catch (Exception e) { done.SetException(e); } }, null);
        return done.Task.GetAwaiter().GetResult();
    }

    public void Invoke(Action a) => Invoke(() => { a(); return 0; });

    public void Stop() => queue.CompleteAdding();

    public override SynchronizationContext CreateCopy() => this;

    // IDispatcher
    public bool IsDispatchRequired => Thread.CurrentThread != thread;

    public bool Dispatch(Action action) { Post(_ => action(), null); return true; }

    public bool DispatchDelayed(TimeSpan delay, Action action)
    {
        Task.Delay(delay).ContinueWith(_ => Dispatch(action));
        return true;
    }

    public IDispatcherTimer CreateTimer() => new Timer(this);

    // IDispatcherProvider
    public IDispatcher GetForCurrentThread() => this;

    sealed class Timer : IDispatcherTimer
    {
        readonly UiThread ui;
        System.Threading.Timer timer;

        public Timer(UiThread ui) => this.ui = ui;

        public TimeSpan Interval { get; set; }
        public bool IsRepeating { get; set; } = true;
        public bool IsRunning => timer != null;
        public event EventHandler Tick;

        public void Start()
        {
            Stop();
            timer = new System.Threading.Timer(_ => ui.Post(__ =>
            {
                if (timer == null) return;
                if (!IsRepeating) Stop();
                Tick?.Invoke(this, EventArgs.Empty);
            }, null), null, Interval, IsRepeating ? Interval : Timeout.InfiniteTimeSpan);
        }

        public void Stop()
        {
            timer?.Dispose();
            timer = null;
        }
    }
}
