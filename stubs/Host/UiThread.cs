// Host stand-in for the MAUI platform: the UI thread. One dedicated thread (one for the process) runs a
// queue of work items; it is the app's IDispatcher (with working timers), its SynchronizationContext (so `await` comes back
// to it) and MAUI's main thread (MainThread.IsMainThread / BeginInvokeOnMainThread).
using System.Collections.Concurrent;
using Microsoft.Maui.Dispatching;

namespace Host;

/// <summary>A thread with a queue, playing the platform's UI thread.</summary>
public sealed class UiThread
{
    [ThreadStatic] private static UiThread? s_current;

    private readonly BlockingCollection<Action> _queue = new();
    private readonly Thread _thread;
    private readonly Action<Exception> _onUnhandled;

    /// <summary>The UI thread the calling thread is, or null.</summary>
    public static UiThread? ForCurrentThread => s_current;

    public UiDispatcher Dispatcher { get; }
    public bool IsCurrent => Thread.CurrentThread == _thread;

    public UiThread(string name, Action<Exception> onUnhandled)
    {
        _onUnhandled = onUnhandled;
        Dispatcher = new UiDispatcher(this);
        _thread = new Thread(Run) { Name = name, IsBackground = true };
        _thread.Start();
    }

    private void Run()
    {
        s_current = this;
        SynchronizationContext.SetSynchronizationContext(new UiSynchronizationContext(this));
        foreach (var work in _queue.GetConsumingEnumerable())
        {
            try
            {
                work();
            }
            catch (Exception ex)
            {
                _onUnhandled(ex);
            }
        }
    }

    /// <summary>Queues work for the UI thread.</summary>
    public bool Post(Action action)
    {
        _queue.Add(action);
        return true;
    }

    /// <summary>Runs the function on the UI thread and completes with its result (or exception).</summary>
    public Task<T> InvokeAsync<T>(Func<T> func)
    {
        var tcs = new TaskCompletionSource<T>(TaskCreationOptions.RunContinuationsAsynchronously);
        if (IsCurrent)
        {
            try { tcs.SetResult(func()); } catch (Exception ex) { tcs.SetException(ex); }
            return tcs.Task;
        }
        Post(() =>
        {
            try { tcs.SetResult(func()); } catch (Exception ex) { tcs.SetException(ex); }
        });
        return tcs.Task;
    }

    private sealed class UiSynchronizationContext(UiThread ui) : SynchronizationContext
    {
        public override void Post(SendOrPostCallback d, object? state)
        {
            ui.Post(() => d(state));
        }

        public override void Send(SendOrPostCallback d, object? state)
        {
            if (ui.IsCurrent)
            {
                d(state);
                return;
            }
            ui.InvokeAsync(() => { d(state); return true; }).GetAwaiter().GetResult();
        }

        public override SynchronizationContext CreateCopy() => this;
    }
}

/// <summary>The UI thread as MAUI's IDispatcher.</summary>
public sealed class UiDispatcher(UiThread ui) : IDispatcher
{
    public UiThread Thread => ui;
    public bool IsDispatchRequired => !ui.IsCurrent;
    public bool Dispatch(Action action) => ui.Post(action);

    public bool DispatchDelayed(TimeSpan delay, Action action)
    {
        Timer? timer = null;
        timer = new Timer(_ =>
        {
            timer?.Dispose();
            ui.Post(action);
        });
        timer.Change(Clamp(delay), Timeout.InfiniteTimeSpan);
        return true;
    }

    public IDispatcherTimer CreateTimer() => new UiDispatcherTimer(ui);

    internal static TimeSpan Clamp(TimeSpan t) => t < TimeSpan.Zero ? TimeSpan.Zero : t;
}

/// <summary>A dispatcher timer whose Tick runs on the UI thread.</summary>
public sealed class UiDispatcherTimer(UiThread ui) : IDispatcherTimer
{
    private readonly object _gate = new();
    private Timer? _timer;
    private int _generation;

    public TimeSpan Interval { get; set; }
    public bool IsRepeating { get; set; } = true;
    public bool IsRunning { get; private set; }
    public event EventHandler? Tick;

    public void Start()
    {
        lock (_gate)
        {
            StopCore();
            IsRunning = true;
            var generation = ++_generation;
            var period = UiDispatcher.Clamp(Interval);
            _timer = new Timer(_ => ui.Post(() => OnTick(generation)), null, period,
                IsRepeating ? (period == TimeSpan.Zero ? TimeSpan.FromMilliseconds(1) : period) : Timeout.InfiniteTimeSpan);
        }
    }

    public void Stop()
    {
        lock (_gate) StopCore();
    }

    private void StopCore()
    {
        IsRunning = false;
        _generation++;
        _timer?.Dispose();
        _timer = null;
    }

    private void OnTick(int generation)
    {
        lock (_gate)
        {
            if (generation != _generation || !IsRunning) return; // stopped or restarted meanwhile
            if (!IsRepeating) StopCore();
        }
        Tick?.Invoke(this, EventArgs.Empty);
    }
}

/// <summary>MAUI's IDispatcherProvider: the UI thread's dispatcher on that thread, none elsewhere.</summary>
public sealed class UiDispatcherProvider : IDispatcherProvider
{
    public static readonly UiDispatcherProvider Instance = new();
    public IDispatcher? GetForCurrentThread() => UiThread.ForCurrentThread?.Dispatcher;
}
