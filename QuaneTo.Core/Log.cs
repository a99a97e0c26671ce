using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Threading;

namespace QuaneTo.Core
{
    /// <summary>Ring-buffered logger with an optional append-only file. Safe to call from any thread.</summary>
    public sealed class Log
    {
        public LogLevel MinLevel { get; set; } = LogLevel.Info;
        public int Capacity { get; set; } = 500;
        public string FilePath { get; set; }
        public bool WriteToConsole { get; set; } = true;
        public event Action<LogLevel, string> Line;

        readonly ConcurrentQueue<string> _recent = new ConcurrentQueue<string>();
        int _recentCount;

        /// <summary>Snapshot of the most recent lines, oldest first.</summary>
        public IReadOnlyCollection<string> Recent => _recent.ToArray();

        public void Write(LogLevel level, string area, string message)
        {
            if (level < MinLevel) return;
            var ln = $"{DateTime.Now:HH:mm:ss.fff} {level.ToString().ToUpperInvariant(),-5} [{area}] {message}";
            _recent.Enqueue(ln);
            // Only one oldest line is trimmed per write, so the buffer can briefly hold Capacity +
            // 1 lines. Lowering Capacity shrinks it by just one line per later write. With a
            // Capacity of 500, the 501st line pushes out the first.
            if (Interlocked.Increment(ref _recentCount) > Capacity && _recent.TryDequeue(out _)) Interlocked.Decrement(ref _recentCount);
            Interlocked.Increment(ref _version);
            if (WriteToConsole || FilePath != null)
            {
                // The increment reserves a slot and the decrement gives it back on overflow, so
                // concurrent writers can't push the queue past MaxQueued.
                if (Interlocked.Increment(ref _outCount) > MaxQueued) { Interlocked.Decrement(ref _outCount); Interlocked.Increment(ref _dropped); }
                else { _out.Enqueue(ln); EnsureWriter(); _signal.Set(); }
            }
            // Runs on the writing thread, so an exception from a handler reaches the caller of
            // Write.
            Line?.Invoke(level, ln);
        }

        // File + console output is written on a background thread so the render loop and
        // the controller loop never block on disk or console.
        readonly ConcurrentQueue<string> _out = new ConcurrentQueue<string>();
        readonly AutoResetEvent _signal = new AutoResetEvent(false);
        readonly object _startLock = new object();
        Thread _writer;
        long _dropped;

        // Bounded so a thread burst (a broadcast fan-out logging per client) can't grow
        // memory without bound while the writer thread catches up. Only the file/console
        // copy is dropped – the ring buffer and the Line event still see every line.
        const int MaxQueued = 5000;

        /// <summary>Lines dropped because the log file/console writer couldn't keep up.</summary>
        public long Dropped => Interlocked.Read(ref _dropped);

        void EnsureWriter()
        {
            if (_writer != null) return;
            lock (_startLock)
            {
                if (_writer != null) return;
                // As a background thread it doesn't keep the process alive, so pending lines are
                // lost at exit unless Flush runs first.
                _writer = new Thread(WriterLoop) { IsBackground = true, Name = "QuaneTo log", Priority = ThreadPriority.BelowNormal };
                _writer.Start();
            }
        }

        void WriterLoop()
        {
            StreamWriter file = null;
            string openPath = null;
            while (true)
            {
                // The timeout covers a missed Set. Several Sets before one wait collapse into a
                // single wake-up, and the drain loop below absorbs them.
                _signal.WaitOne(500);
                if (_out.IsEmpty) continue;
                try
                {
                    var path = FilePath;
                    if (path != openPath)
                    {
                        file?.Dispose(); file = null; openPath = path;
                        if (path != null) file = new StreamWriter(new FileStream(path, FileMode.Append, FileAccess.Write, FileShare.ReadWrite)) { AutoFlush = false };
                    }
                }
                catch { file = null; openPath = null; }   // log file unwritable: drop the line, don't die
                while (_out.TryDequeue(out var ln))
                {
                    Interlocked.Decrement(ref _outCount);
                    if (WriteToConsole) { try { Console.WriteLine(ln); } catch { } }
                    try { file?.WriteLine(ln); } catch { }   // disk full etc. — drop
                }
                try { file?.Flush(); } catch { }
            }
        }

        int _outCount; int _version;
        public int Version => Volatile.Read(ref _version);
        /// <summary>Flush pending output to file/console. Used by tests and shutdown.</summary>
        public void Flush(int timeoutMs = 1000)
        {
            var due = PortableShims.TickCount64 + timeoutMs;
            _signal.Set();
            while (Volatile.Read(ref _outCount) > 0 && PortableShims.TickCount64 < due) Thread.Sleep(5);
            // _outCount reaches zero when the last line is dequeued, before that line is written
            // and flushed.
            Thread.Sleep(10);   // let the writer finish the batch it was holding
        }

        public void Debug(string area, string m) => Write(LogLevel.Debug, area, m);
        public void Info(string area, string m) => Write(LogLevel.Info, area, m);
        public void Warn(string area, string m) => Write(LogLevel.Warn, area, m);
        public void Error(string area, string m) => Write(LogLevel.Error, area, m);
    }
}
