/*
 * Stand-in for the Ableton Link binding (namespace VL.IO.AbletonLink), which no registry serves.
 * The Link network session is a host and is not rebuilt: this session has no peers, keeps its own
 * tempo and advances beat time from a clock, so that the caller's BPM code gets real values.
 */
using System;
using System.Diagnostics;

namespace VL.IO.AbletonLink
{
    public class AbletonLink : IDisposable
    {
        private static AbletonLink _instance;
        private readonly Stopwatch _clock = Stopwatch.StartNew();
        private double _beatAtOrigin;
        private double _originSeconds;
        private double _tempo = 120.0;

        public static AbletonLink Instance => _instance ??= new AbletonLink();

        private double Seconds => _clock.Elapsed.TotalSeconds;

        private double BeatAt(double seconds) => _beatAtOrigin + (seconds - _originSeconds) * _tempo / 60.0;

        /// <summary>Session tempo in BPM; a change keeps the current beat time continuous.</summary>
        public double Tempo
        {
            get => _tempo;
            set
            {
                double now = Seconds;
                _beatAtOrigin = BeatAt(now);
                _originSeconds = now;
                _tempo = value;
            }
        }

        public void Update(out double beatTime, out double phase, out double bpm, out double linkTime, out double quantum, out int peers)
        {
            linkTime = Seconds;
            beatTime = BeatAt(linkTime);
            quantum = 4.0;
            phase = ((beatTime % quantum) + quantum) % quantum;
            bpm = _tempo;
            peers = 0;
        }

        /// <summary>Makes the current moment fall on the given beat.</summary>
        public void ForceBeatAtTime(double beat)
        {
            _originSeconds = Seconds;
            _beatAtOrigin = beat;
        }

        public void Dispose()
        {
            if (_instance == this)
                _instance = null;
        }
    }
}
