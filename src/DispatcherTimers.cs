using System;
using System.Windows;
using System.Windows.Threading;

namespace ObbeZa
{
    /// <summary>
    /// Runs at most one action per interval, the latest one given: the first call starts the timer,
    /// each tick runs what came last, and a tick with nothing new stops it. So the last update is
    /// never lost. Throttle may be called from any thread; the action runs on the UI dispatcher.
    /// </summary>
    public class ThrottleDispatcher
    {
        private readonly object _lock = new object();
        private readonly DispatcherTimer timer;
        private Action pending;

        public ThrottleDispatcher(TimeSpan interval)
        {
            Dispatcher dispatcher = Application.Current != null ? Application.Current.Dispatcher : Dispatcher.CurrentDispatcher;
            timer = new DispatcherTimer(DispatcherPriority.Normal, dispatcher);
            timer.Interval = interval;
            timer.Tick += OnTick;
        }

        public void Throttle(Action action)
        {
            lock (_lock)
            {
                pending = action;
                if (!timer.IsEnabled)
                {
                    timer.Start();
                }
            }
        }

        private void OnTick(object sender, EventArgs e)
        {
            Action action;
            lock (_lock)
            {
                action = pending;
                pending = null;
                if (action == null)
                {
                    timer.Stop();
                    return;
                }
            }
            try
            {
                action();
            }
            catch (Exception ex)
            {
                RPCFTLog.WriteLogFile("E @ ThrottleDispatcher : " + ex.ToString());
            }
        }
    }

    /// <summary>
    /// Runs an action once the calls stop: each call restarts the wait, so only the last call's
    /// action runs, interval milliseconds after it, on the caller's dispatcher.
    /// </summary>
    public class DebounceDispatcher
    {
        private DispatcherTimer timer;

        public void Debounce(int interval, Action<object> action)
        {
            timer?.Stop();
            timer = new DispatcherTimer(TimeSpan.FromMilliseconds(interval), DispatcherPriority.ApplicationIdle, (sender, e) =>
            {
                ((DispatcherTimer)sender).Stop();
                action(null);
            }, Dispatcher.CurrentDispatcher);
        }
    }
}
