// Stand-in for the phone: the one UI thread, its queue and MAUI's dispatcher on it.
using System.Collections.Concurrent;

namespace RensaZa.Device;

/// <summary>The phone's main thread: runs queued work in order; async continuations come back to it.</summary>
public sealed class UiThread : SynchronizationContext
{
    private readonly BlockingCollection<Action> _queue = new();
    private readonly Thread _thread;
    private int _busy;

    public UiThread()
    {
        _thread = new Thread(Run) { IsBackground = true, Name = "UI" };
        _thread.Start();
    }

    public bool IsCurrent => Thread.CurrentThread == _thread;

    /// <summary>True when nothing is queued or running.</summary>
    public bool IsIdle => _queue.Count == 0 && Volatile.Read(ref _busy) == 0;

    public override void Post(SendOrPostCallback d, object? state) => Enqueue(() => d(state));

    public override void Send(SendOrPostCallback d, object? state) => Invoke(() => d(state));

    public override SynchronizationContext CreateCopy() => this;

    public void Enqueue(Action action) => _queue.Add(action);

    /// <summary>Runs the function on the UI thread and waits for its result.</summary>
    public T Invoke<T>(Func<T> function)
    {
        if (IsCurrent) return function();
        var done = new TaskCompletionSource<T>(TaskCreationOptions.RunContinuationsAsynchronously);
        Enqueue(() =>
        {
            try { done.SetResult(function()); }
            catch (Exception e) { done.SetException(e); }
        });
        return done.Task.GetAwaiter().GetResult();
    }

    public void Invoke(Action action) => Invoke(() => { action(); return 0; });

    private void Run()
    {
        SetSynchronizationContext(this);
        foreach (var action in _queue.GetConsumingEnumerable())
        {
            Interlocked.Exchange(ref _busy, 1);
            try
            {
                action();
            }
            catch (Exception e)
            {
                Crashed?.Invoke(e);
            }
            finally
            {
                Interlocked.Exchange(ref _busy, 0);
            }
        }
    }

    /// <summary>An exception nobody caught on the UI thread: the app crashes.</summary>
    public event Action<Exception>? Crashed;
}

public sealed class UiDispatcher : IDispatcher, IDispatcherProvider
{
    private readonly UiThread _ui;

    public UiDispatcher(UiThread ui) => _ui = ui;

    public bool IsDispatchRequired => !_ui.IsCurrent;

    public bool Dispatch(Action action)
    {
        _ui.Enqueue(action);
        return true;
    }

    public bool DispatchDelayed(TimeSpan delay, Action action)
    {
        Task.Delay(delay).ContinueWith(_ => _ui.Enqueue(action));
        return true;
    }

    public IDispatcherTimer CreateTimer() => new Timer(this);

    /// <summary>
    /// Returns this dispatcher on every thread, pool threads included, whereas MAUI gives null on a
    /// thread that has no dispatcher.
    /// </summary>
    public IDispatcher GetForCurrentThread() => this;

    private sealed class Timer : IDispatcherTimer
    {
        private readonly UiDispatcher _dispatcher;
        private System.Threading.Timer? _timer;

        public Timer(UiDispatcher dispatcher) => _dispatcher = dispatcher;

        public TimeSpan Interval { get; set; }
        public bool IsRepeating { get; set; } = true;
        public bool IsRunning => _timer != null;
        public event EventHandler? Tick;

        public void Start()
        {
            Stop();
            _timer = new System.Threading.Timer(_ => _dispatcher.Dispatch(() =>
            {
                if (!IsRunning) return;
                if (!IsRepeating) Stop();
                Tick?.Invoke(this, EventArgs.Empty);
            }), null, Interval, IsRepeating ? Interval : Timeout.InfiniteTimeSpan);
        }

        public void Stop()
        {
            _timer?.Dispose();
            _timer = null;
        }
    }
}
