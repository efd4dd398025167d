// Stand-in for the phone's UI thread: one thread that runs posted work in order, with the
// dispatcher, timers and synchronization context that MAUI and the app's awaits use.
using System.Collections.Concurrent;
using Microsoft.Maui.Dispatching;

namespace DeviceStandIn;

public sealed class UiThread : SynchronizationContext
{
    readonly BlockingCollection<Action> queue = new();
    readonly Thread thread;
    int busy;

    public static UiThread Current { get; } = new UiThread();

    UiThread()
    {
        thread = new Thread(Loop) { IsBackground = true, Name = "UI" };
        thread.Start();
        Dispatcher = new UiDispatcher(this);
    }

    public UiDispatcher Dispatcher { get; }

    public bool IsCurrent => Thread.CurrentThread == thread;

    void Loop()
    {
        SetSynchronizationContext(this);
        foreach (var action in queue.GetConsumingEnumerable())
        {
            Interlocked.Increment(ref busy);
            // On a device an unhandled exception on the UI thread ends the app. Here it only
            // becomes a crash line on the screen, and the loop goes on with the next posted
            // action.
            try { action(); }
            catch (Exception ex) { Screen.Show("crash", ex.GetType().Name + ": " + ex.Message); }
            finally { Interlocked.Decrement(ref busy); }
        }
    }

    public override void Post(SendOrPostCallback d, object state) => queue.Add(() => d(state));

    public override void Send(SendOrPostCallback d, object state)
    {
        if (IsCurrent) d(state); else Invoke(() => d(state));
    }

    public override SynchronizationContext CreateCopy() => this;

    public void Post(Action action) => queue.Add(action);

    /// <summary>Runs the action on the UI thread and waits for it.</summary>
    public void Invoke(Action action) => Invoke<object>(() => { action(); return null; });

    public T Invoke<T>(Func<T> func)
    {
        if (IsCurrent) return func();
        var done = new TaskCompletionSource<T>(TaskCreationOptions.RunContinuationsAsynchronously);
        queue.Add(() => { try { done.SetResult(func()); } catch (Exception ex) { done.SetException(ex); } });
        return done.Task.GetAwaiter().GetResult();
    }

    /// <summary>Waits until the UI thread has run everything posted so far.</summary>
    public void Drain()
    {
        for (int i = 0; i < 3; i++) Invoke(() => { });
    }
}

public sealed class UiDispatcher : IDispatcher
{
    readonly UiThread ui;
    readonly List<UiTimer> timers = new();

    internal UiDispatcher(UiThread ui) { this.ui = ui; }

    public bool IsDispatchRequired => !ui.IsCurrent;

    public bool Dispatch(Action action) { ui.Post(action); return true; }

    public bool DispatchDelayed(TimeSpan delay, Action action)
    {
        _ = Task.Delay(delay).ContinueWith(_ => ui.Post(action));
        return true;
    }

    public IDispatcherTimer CreateTimer()
    {
        var timer = new UiTimer(ui);
        lock (timers) timers.Add(timer);
        return timer;
    }

    /// <summary>Stops every timer made so far (a new app start begins with none running).</summary>
    public void StopAllTimers()
    {
        lock (timers) { foreach (var t in timers) t.Stop(); timers.Clear(); }
    }
}

public sealed class UiDispatcherProvider : IDispatcherProvider
{
    public IDispatcher GetForCurrentThread() => UiThread.Current.Dispatcher;
}

public sealed class UiTimer : IDispatcherTimer
{
    readonly UiThread ui;
    Timer timer;

    internal UiTimer(UiThread ui) { this.ui = ui; }

    public TimeSpan Interval { get; set; }
    public bool IsRepeating { get; set; } = true;
    public bool IsRunning => timer != null;
    public event EventHandler Tick;

    public void Start()
    {
        Stop();
        var period = Interval <= TimeSpan.Zero ? TimeSpan.FromMilliseconds(1) : Interval;
        timer = new Timer(_ => ui.Post(() =>
        {
            if (timer == null) return;
            if (!IsRepeating) Stop();
            Tick?.Invoke(this, EventArgs.Empty);
        }), null, period, IsRepeating ? period : Timeout.InfiniteTimeSpan);
    }

    public void Stop()
    {
        timer?.Dispose();
        timer = null;
    }
}
