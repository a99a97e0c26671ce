using System;
using System.Diagnostics;
using System.Threading;
using QuaneTo.Core.Model;

namespace QuaneTo.Core.Engine
{
    // Determines tempo. In DAW-sync mode it interprets MIDI realtime clock
    // (24 messages/quarter-note) into ticks; in Room mode it follows
    // the plan stored on the server. Ticks are raised as a monotonically
    // increasing counter, 24 per quarter note.
    //
    // MIDI jitter smoothing is a moving average over the last 24 intervals,
    // using `Stopwatch` timestamps supplied by the OS input thread; internal
    // time conversions rely on `Stopwatch.Frequency`.
    public sealed class TempoClock : IDisposable
    {
        /// <summary>
        /// Ticks per quarter note, matching MIDI clock, so one external clock byte advances the
        /// tick counter by exactly one.
        /// </summary>
        public const int Ppqn = 24;

        readonly Log _log;
        readonly object _lock = new();
        /// <summary>
        /// Ring buffer of the last Ppqn clock intervals in milliseconds, guarded by _lock.
        /// </summary>
        readonly double[] _intervals = new double[Ppqn];
        int _intervalCount, _intervalIdx;
        long _lastClockTs;

        Thread? _internal;
        /// <summary>
        /// Each started loop captures the current value and exits once it changes, so incrementing
        /// this stops any running loop.
        /// </summary>
        volatile int _generation;

        long _liveBpmBits;   // live tempo for the internal clock (Double bits)
        Timer? _watchdog;
        long _lastExternalSeen;  // Stopwatch ts of any clock/realtime byte (even when Idle mode)

        public ClockMode Mode { get; set; }
        public ClockSourceState Source { get; private set; }
        public bool IsRunning => Source != ClockSourceState.Stopped;
        public double Bpm { get; private set; }
        public long TickCount => Interlocked.Read(ref _tick);
        public TimeSpan? SinceExternalClock
        {
            get
            {
                long a = Interlocked.Read(ref _lastExternalSeen);
                return a != 0
                    ? TimeSpan.FromSeconds((Stopwatch.GetTimestamp() - a) / (double)Stopwatch.Frequency)
                    : null;
            }
        }
        public bool DuplicateClockSuspected { get; private set; }  // interval pattern looks doubled

        /// <summary>
        /// TickCount is -1 before the first tick, so it is clamped to zero here.
        /// </summary>
        public int BeatTick => (int)(Math.Max(0L, TickCount) % Ppqn);
        public long Beat => Math.Max(0L, TickCount) / Ppqn;

        public event Action<long>? Tick;
        public event Action? StateChanged;

        /// <summary>
        /// Starts at -1 so that the first Increment yields tick 0.
        /// </summary>
        long _tick = -1;

        public TempoClock(Log log)
        {
            _log = log;
            _watchdog = new Timer(_ => Watchdog(), null, 250, 250);
        }

        /// <summary>
        /// Called for MIDI realtime bytes (clock, start, continue, stop).
        /// </summary>
        public void OnMidiRealtime(byte status, long timestamp)
        {
            // Realtime bytes (clock, start, continue, stop) can come even when
            // the Idle mode is armed — watch them regardless so we can defer.
            if (status == 0xF8 || status == 0xFA || status == 0xFB || status == 0xFC)
                Interlocked.Exchange(ref _lastExternalSeen, Stopwatch.GetTimestamp());
            // In Internal mode realtime bytes are only timestamped above and never drive the
            // clock.
            if (Mode == ClockMode.Internal) return;
            switch (status)
            {
                case 0xF8:          ExternalClock(timestamp); break;
                case 0xFA:          // Start — restart the phase at 0
                    StopInternal(log: false);
                    // Reset to -1 so that the next 0xF8 produces tick 0, the downbeat.
                    Interlocked.Exchange(ref _tick, -1);
                    SetSource(ClockSourceState.External);
                    _log.Info("clock", "MIDI Start");
                    break;
                case 0xFB:          // Continue
                    SetSource(ClockSourceState.External);
                    _log.Info("clock", "MIDI Continue");
                    break;
                case 0xFC:          // Stop
                    SetSource(ClockSourceState.Stopped);
                    _log.Info("clock", "MIDI Stop");
                    break;
            }
        }

        /// <summary>Song position in sixteenth notes (MIDI beats), from systems that send 0xF2.</summary>
        public void OnSongPosition(int sixteenths)
            => Interlocked.Exchange(ref _tick, sixteenths * (Ppqn / 4L) - 1);

        void ExternalClock(long ts)
        {
            // Keep the most recent ~24 clock intervals to measure BPM and interval regularity.
            lock (_lock)
            {
                if (_lastClockTs != 0)
                {
                    // Stopwatch ticks converted to milliseconds.
                    double ms = (ts - _lastClockTs) * 1000.0 / Stopwatch.Frequency;
                    // Ignore non-positive intervals and gaps of 200 ms or more.
                    if (ms > 0 && ms < 200)
                    {
                        // A fresh measurement fills the ring from slot 0, the slots the average reads.
                        if (_intervalCount == 0) _intervalIdx = 0;
                        _intervals[_intervalIdx] = ms;
                        _intervalIdx = (_intervalIdx + 1) % Ppqn;
                        if (_intervalCount < Ppqn) _intervalCount++;

                        double avg = 0;
                        for (int i = 0; i < _intervalCount; i++) avg += _intervals[i];
                        avg /= _intervalCount;

                        // Duplicate-clock suspicion: many intervals way below average
                        int fast = 0;
                        for (int i = 0; i < _intervalCount; i++) if (_intervals[i] < avg * 0.25) fast++;
                        // Only judged on a full window: at least 8 of 24 intervals under a quarter
                        // of the average.
                        DuplicateClockSuspected = _intervalCount == Ppqn && fast >= Ppqn / 3;

                        // One beat is 24 intervals; an average of 20.833 ms gives 60000 / 500 =
                        // 120.0 BPM.
                        Bpm = Math.Round(60000d / (avg * Ppqn), 1);
                    }
                    else _intervalCount = 0; // a stop or a tempo jump — start measuring again
                }
                _lastClockTs = ts;
            }

            if (Source != ClockSourceState.External)
            {
                StopInternal(log: false);
                SetSource(ClockSourceState.External);
            }

            // Ticks are raised outside _lock so that handlers cannot hold it.
            RaiseTick(Interlocked.Increment(ref _tick));
        }

        void Watchdog()
        {
            if (Source != ClockSourceState.External) return;
            // Runs every 250 ms; more than 1000 ms without a clock byte while External counts as a
            // lost clock.
            if (_lastClockTs != 0 &&
                (Stopwatch.GetTimestamp() - _lastClockTs) * 1000.0 / Stopwatch.Frequency > 1000)
            {
                _log.Info("clock", "MIDI clock lost");
                _lastClockTs = 0;
                _intervalCount = 0;
                SetSource(ClockSourceState.Stopped);
            }
        }

        // ---- internal (free-running) clock ---------------------------------

        public void StartInternal(double bpm)
        {
            if (Mode == ClockMode.External)
            {
                _log.Warn("clock", "clock mode is External – internal clock not started");
                return;
            }
            // In Idle mode a live external clock takes priority over a manual start.
            if (Mode == ClockMode.Idle && Source == ClockSourceState.External)
            {
                _log.Info("clock", "external MIDI clock active – ignoring internal start");
                return;
            }
            StopInternal(log: false);
            // Zero or negative means 120; otherwise kept within 20..300, so 500 becomes 300.
            bpm = Math.Clamp(bpm <= 0 ? 120 : bpm, 20, 300);
            Bpm = bpm;
            Interlocked.Exchange(ref _liveBpmBits, BitConverter.DoubleToInt64Bits(bpm));
            // The first tick from the new loop is 0.
            Interlocked.Exchange(ref _tick, -1);
            int gen = Interlocked.Increment(ref _generation);
            _internal = new Thread(() => InternalLoop(bpm, gen))
            {
                IsBackground = true,
                Name = "QuaneTo internal clock",
                Priority = ThreadPriority.Highest,
            };
            _internal.Start();
            SetSource(ClockSourceState.Internal);
            _log.Info("clock", $"internal clock started at {bpm} BPM");
        }

        /// <summary>
        /// Room-planned clock: every tick lands on the server's beat grid
        /// wherever this client's clock happens to be, re-scheduled immediately
        /// when the timeline switches settings. Ticks fire ahead of the grid by
        /// the optional lead.
        /// </summary>
        public void StartFollowing(RoomTimeline timeline, ClockSync sync,
                                   Action<RoomTimeline.Settings>? changed = null,
                                   Func<double>? leadMs = null)
        {
            StopInternal(log: false);
            int gen = Interlocked.Increment(ref _generation);
            Interlocked.Exchange(ref _tick, -1);
            _internal = new Thread(() => FollowLoop(timeline, sync, changed, leadMs, gen))
            {
                IsBackground = true,
                Name = "QuaneTo room clock",
                Priority = ThreadPriority.Highest,
            };
            _internal.Start();
            SetSource(ClockSourceState.Internal);
            _log.Info("clock", "following the room's tempo");
        }

        void FollowLoop(RoomTimeline timeline, ClockSync sync,
                        Action<RoomTimeline.Settings>? changed, Func<double>? leadMs, int gen)
        {
            double LocalMs() => Stopwatch.GetTimestamp() * 1000.0 / Stopwatch.Frequency;
            RoomTimeline.Settings? cur = null;

            while (_generation == gen)
            {
                // Lead is kept within 0..1000 ms; with no lead function it is 0.
                double lead = Math.Clamp(leadMs?.Invoke() ?? 0, 0, 1000);
                // schedule against the *lead*, so the fire moment is server-now + lead
                double target = sync.ToServer(LocalMs()) + lead;
                var s = timeline.At(target);
                // No settings cover this moment yet; poll again shortly.
                if (s == null) { Thread.Sleep(20); continue; }

                double sixteenth = s.BeatMs / Ppqn;
                // The +1 picks the first grid point strictly after target: epoch 0, step 20.833
                // and target 1010 give n = 49, due about 1020.8.
                long n = (long)Math.Floor((target - s.Epoch) / sixteenth) + 1;
                double due = s.Epoch + n * sixteenth;

                // the settings window may switch before this tick is due
                var next = timeline.At(due);
                // A new window starting between now and the due time wins, and its first tick
                // fires at its own From as tick 0.
                if (next != null && next != s && next.From > target && next.From <= due)
                {
                    s = next; n = 0; due = next.From;
                }

                while (_generation == gen)
                {
                    double wait = sync.ToLocal(due) - lead - LocalMs();
                    if (wait <= 0) break;
                    // Sleeps are capped at 50 ms so a generation change or a clock-sync update is
                    // noticed quickly.
                    if (wait > 2) Thread.Sleep((int)Math.Min(wait - 1.5, 50));
                    else Thread.SpinWait(20);
                }
                if (_generation != gen) break;
                // Grid points before the epoch are waited out but not emitted.
                if (n < 0) continue;

                // The change callback and the BPM update run once per settings object, not once
                // per tick.
                if (!ReferenceEquals(s, cur))
                {
                    cur = s;
                    Bpm = s.Bpm;
                    Interlocked.Exchange(ref _liveBpmBits, BitConverter.DoubleToInt64Bits(s.Bpm));
                    try { changed?.Invoke(s); }
                    catch (Exception ex) { _log.Error("clock", "room change: " + ex.Message); }
                }
                // The counter is set to the grid index, not incremented, so it stays aligned with
                // the room grid after a late wake-up or a window switch.
                Interlocked.Exchange(ref _tick, n);
                RaiseTick(n);
            }
        }

        public void StopInternal(bool log = true)
        {
            if (_internal == null) return;
            // The loop thread is not joined; it exits on its next generation check.
            Interlocked.Increment(ref _generation);
            _internal = null;
            if (Source == ClockSourceState.Internal) SetSource(ClockSourceState.Stopped);
            if (log) _log.Info("clock", "internal clock stopped");
        }

        public void SetInternalBpm(double bpm)
        {
            bpm = Math.Clamp(bpm <= 0 ? 120 : bpm, 20, 300);
            // While External, Bpm reports the measured MIDI tempo, so only the internal clock's
            // live tempo changes.
            Bpm = Source == ClockSourceState.External ? Bpm : bpm;
            Interlocked.Exchange(ref _liveBpmBits, BitConverter.DoubleToInt64Bits(bpm));
        }

        // Drift-free scheduling: each tick is due at start + n*interval; the tempo
        // is picked up live so the song can ramp; the loop sleeps conservatively
        // (Windows timer ticks ≈15.6ms) and spins only the last ~1.5 ms.
        void InternalLoop(double startBpm, int gen)
        {
            double lastBpm = startBpm;
            // Tick interval in Stopwatch ticks; at 120 BPM this is Frequency / 48, about 20.8 ms.
            double interval = Stopwatch.Frequency * 60.0 / (lastBpm * Ppqn);
            double due = Stopwatch.GetTimestamp();

            while (_generation == gen)
            {
                double bpm = BitConverter.Int64BitsToDouble(Interlocked.Read(ref _liveBpmBits));
                // The loop reads the new tempo here, so ramps take effect on the next tick without
                // a restart.
                if (bpm > 0 && Math.Abs(bpm - lastBpm) > 1e-6)
                {
                    lastBpm = bpm;
                    interval = Stopwatch.Frequency * 60.0 / (bpm * Ppqn);
                }

                // wait until the tick is due (or something changed the generation)
                while (true)
                {
                    long now = Stopwatch.GetTimestamp();
                    double remMs = (due - now) * 1000.0 / Stopwatch.Frequency;
                    if (remMs <= 0) break;
                    // Sleeps until about 1.5 ms before the due time, then spins for precision.
                    if (remMs > 2d) Thread.Sleep((int)(remMs - 1.5));
                    else Thread.SpinWait(20);
                }
                if (_generation != gen) break;

                RaiseTick(Interlocked.Increment(ref _tick));
                // Advancing from the previous due time rather than from now keeps lateness from
                // accumulating into drift.
                due += interval;
            }
        }

        void RaiseTick(long t)
        {
            // A throwing handler is logged so that it cannot kill the clock thread or the MIDI
            // input thread.
            try { Tick?.Invoke(t); }
            catch (Exception ex) { _log.Error("clock", "tick handler: " + ex.Message); }
        }

        void SetSource(ClockSourceState s)
        {
            if (Source == s) return;
            Source = s;
            if (s == ClockSourceState.Stopped)
            { lock (_lock) _intervalCount = 0; DuplicateClockSuspected = false; }
            StateChanged?.Invoke();
        }

        public void Dispose()
        {
            // Ends any running clock loop as well as the watchdog.
            Interlocked.Increment(ref _generation);
            _watchdog?.Dispose();
            _watchdog = null;
        }
    }
}
