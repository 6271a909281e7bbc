using System;
using System.Threading;

namespace LordeVik
{
    /// <summary>
    /// Background heartbeat started by QP.StartHeartbeat. Every IntervalMs (1000 ms when it is not
    /// above zero) it runs the local expiry check and, when the config's Start is on, sends a
    /// heartbeat. The first failed beat ends the loop and reports the session as offline.
    /// </summary>
    public sealed class QPHeartbeatRunner
    {
        private readonly QPHeartbeatConfig _cfg;
        private readonly Action _onOffline;
        private readonly ManualResetEvent _stop = new ManualResetEvent(false);
        private volatile bool _running;
        private int _ticks;

        internal QPHeartbeatRunner(QPHeartbeatConfig cfg, Action onOffline)
        {
            _cfg = cfg;
            _onOffline = onOffline;
        }

        public bool IsRunning => _running;
        /// <summary>Number of successful beats so far.</summary>
        public int Ticks => Volatile.Read(ref _ticks);

        public void Start()
        {
            if (_running) return;
            _running = true;
            _stop.Reset();
            new Thread(Loop) { IsBackground = true, Name = "QPHeartbeat" }.Start();
        }

        public void Stop()
        {
            _running = false;
            _stop.Set();
        }

        private void Loop()
        {
            while (!_stop.WaitOne(_cfg.IntervalMs > 0 ? _cfg.IntervalMs : 1000))
            {
                bool ok;
                try
                {
                    QP.LocalExpVerify();
                    ok = !_cfg.Start || QP.SendHeartBeat();
                }
                catch { ok = false; }
                if (!_running) return;
                if (ok) { Interlocked.Increment(ref _ticks); continue; }

                _running = false;
                if (_onOffline != null) _onOffline();
                else if (_cfg.AutoExit) Environment.Exit(0);
                return;
            }
        }
    }
}
