using System;
using System.Collections.Generic;

using System.Diagnostics;

using System.Threading;

namespace QuaneTo.Core.Engine;

/// <summary>Runs send requests at their exact intended time.</summary>
/// <remarks>
/// One high-priority background thread holds a queue ordered by due time; actions with equal times run in the order they were queued.
/// </remarks>
public sealed class MidiScheduler : IDisposable
{
    /// <summary>Stopwatch.Frequency divided by 1000 for ticks per millisecond</summary>
    private static readonly double TicksPerMs = Stopwatch.Frequency / 1000.0;

    /// <summary>Runs continuously in its own thread to work through the priority queue</summary>
    private readonly Thread _thread;

    /// <summary>Pending actions ordered by due time, then by sequence number</summary>
    private readonly PriorityQueue<Action, (long Due, long Seq)> _queue = new();

    /// <summary>Locker for queue</summary>
    private readonly object _lock = new();

    /// <summary>Helps with equal times time-stamps, guarantees executing by the order that the messages are provided</summary>
    private long _seq;

    /// <summary>Set to stop the worker thread</summary>
    private volatile bool _stop;

    /// <summary>Starts the scheduler thread</summary>
    public MidiScheduler()
    {
        // Background so it never keeps the process alive; highest priority to keep send timing
        // tight.
        _thread = new Thread(Run)
        {
            IsBackground = true,
            Name = "QuaneTo MIDI scheduler",
            Priority = ThreadPriority.Highest
        };
        _thread.Start();
    }

    /// <summary>Current time</summary>
    /// <returns>high-precision process timer</returns>
    public static long Now => Stopwatch.GetTimestamp();

    /// <summary>Converts time in milliseconds to ticks</summary>
    public static long FromMs(double ms) => (long)(ms * TicksPerMs);

    /// <summary>Converts and gets time in millliseconds from ticks</summary>
    public static double ToMs(long ticks) => ticks / TicksPerMs;

    /// <summary>Queues an action to run a specified amount of time in milliseconds from now.</summary>
    public void After(double ms, Action action) => At(Now + FromMs(ms), action);

    /// <summary>Queues an action at a specific time synced off Stopwatch.GetTimestamp</summary>
    public void At(long due, Action action)
    {
        lock (_lock)
        {
            // The sequence number breaks ties so equal due times run in queue order.
            _queue.Enqueue(action, (due, _seq++));
            // Wakes the worker so a new earlier action is not held behind a longer wait.
            Monitor.Pulse(_lock);
        }
    }

    /// <summary>Drops everything queued but not yet fired.</summary>
    public void Clear()
    {
        // An action already taken off the queue still runs.
        lock (_lock) _queue.Clear();
    }

    /// <summary>Checks enqueued message time to execute the message.</summary>
    private void Run()
    {
        while (!_stop)
        {
            Action action = null;
            lock (_lock)
            {
                if (_queue.Count == 0)
                {
                    // The 100 ms timeout lets the loop notice a stop even without a pulse.
                    Monitor.Wait(_lock, 100);
                    continue;
                }

                _queue.TryPeek(out Action due, out (long Due, long) peeked);
                double ms = ToMs(peeked.Due - Now);

                // More than 2 ms away: sleep until about 1.5 ms before due, capped at 100 ms, then
                // spin the rest for precision.
                if (ms > 2.0)
                {
                    Monitor.Wait(_lock, TimeSpan.FromMilliseconds(Math.Min(ms - 1.5, 100.0)));
                    continue;
                }

                // Between 0 and 2 ms nothing is dequeued, so the loop spins until the due time
                // arrives.
                if (ms <= 0.0) action = _queue.Dequeue();
            }

            if (action == null) Thread.SpinWait(50);
            else
            {
                // Runs outside the lock so a slow action does not block callers queuing more.
                try { action(); } catch
                {
                    // Actions must not throw. Dropping one beats silencing the whole transport.
                }
            }
        }
    }

    /// <summary>Stops message monitoring thread and releases any resources used.</summary>
    public void Dispose()
    {
        _stop = true;
        // Wakes a waiting worker so it sees the stop flag at once instead of after its timeout.
        lock (_lock) Monitor.PulseAll(_lock);
    }
}
