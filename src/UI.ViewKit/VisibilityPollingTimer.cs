/*
 * Runs an async poll on a dispatcher timer only while the owner element is visible and its window
 * is not minimized, and stops the timer otherwise. Visibility, load, unload and window-state
 * events all go through Sync, which starts or stops the timer from IsShown and the optional
 * IsEnabled check. Coming into view or restoring the window also polls at once rather than after a
 * full interval. PollAsync drops a poll while the previous one is still running and hands
 * exceptions to Failed instead of throwing. An optional interval source is reread before each
 * start and on each tick.
 */
using System;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Threading;

namespace UI.ViewKit
{
    public sealed class VisibilityPollingTimer
    {
        private readonly FrameworkElement _owner;
        private readonly Func<Task> _poll;
        private readonly DispatcherTimer _timer;
        private readonly Func<TimeSpan> _intervalSource;
        /// <summary>
        /// Set while a poll is awaited, so overlapping ticks are dropped rather than run in
        /// parallel.
        /// </summary>
        private bool _busy;
        /// <summary>
        /// Window whose StateChanged is subscribed; AttachWindow swaps it when the owner moves to
        /// another window or unloads.
        /// </summary>
        private Window _window;

        public VisibilityPollingTimer(FrameworkElement owner, TimeSpan interval, Func<Task> poll)
            : this(owner, interval, null, poll)
        {
        }

        public VisibilityPollingTimer(FrameworkElement owner, Func<TimeSpan> intervalSource, Func<Task> poll)
            : this(owner, ReadSource(intervalSource), intervalSource, poll)
        {
            // This runs after the chained constructor, whose ReadSource call tolerates a null
            // source, so the null check still raises here.
            if (intervalSource == null)
            {
                throw new ArgumentNullException("intervalSource");
            }
        }

        private static TimeSpan ReadSource(Func<TimeSpan> source)
        {
            TimeSpan interval = source != null ? source() : TimeSpan.Zero;
            // Non-positive values fall back to one second, e.g. a source returning TimeSpan.Zero
            // starts the timer at 00:00:01.
            return interval > TimeSpan.Zero ? interval : TimeSpan.FromSeconds(1);
        }

        private VisibilityPollingTimer(
            FrameworkElement owner,
            TimeSpan interval,
            Func<TimeSpan> intervalSource,
            Func<Task> poll)
        {
            if (owner == null)
            {
                throw new ArgumentNullException("owner");
            }

            if (poll == null)
            {
                throw new ArgumentNullException("poll");
            }

            _owner = owner;
            _poll = poll;
            _intervalSource = intervalSource;
            _timer = new DispatcherTimer { Interval = interval };
            _timer.Tick += OnTick;

            owner.IsVisibleChanged += OnIsVisibleChanged;
            owner.Loaded += OnLoaded;
            owner.Unloaded += OnUnloaded;
        }

        public Func<bool> IsEnabled { get; set; }

        public TimeSpan Interval
        {
            get { return _timer.Interval; }
            set
            {
                if (_timer.Interval != value)
                {
                    _timer.Interval = value;
                }
            }
        }

        public Action Shown { get; set; }

        public Action<Exception> Failed { get; set; }

        public async Task PollAsync()
        {
            // A poll requested while the previous one is still awaited is dropped, not queued.
            if (_busy)
            {
                return;
            }

            _busy = true;

            try
            {
                await _poll();
            }
            catch (Exception e)
            {
                Action<Exception> failed = Failed;

                if (failed != null)
                {
                    failed(e);
                }
            }
            finally
            {
                _busy = false;
            }
        }

        public void Sync()
        {
            Func<bool> enabled = IsEnabled;

            // A null IsEnabled counts as enabled.
            if (IsShown && (enabled == null || enabled()))
            {
                FollowSource();
                _timer.Start();
            }
            else
            {
                _timer.Stop();
            }
        }

        private bool IsShown
        {
            get
            {
                // With no known window only the owner's visibility decides.
                return _owner.IsVisible
                    && (_window == null || _window.WindowState != WindowState.Minimized);
            }
        }

        private void AttachWindow()
        {
            // An owner that is not loaded yields null, which unsubscribes from any previous
            // window.
            Window window = _owner.IsLoaded ? Window.GetWindow(_owner) : null;

            if (window == _window)
            {
                return;
            }

            if (_window != null)
            {
                _window.StateChanged -= OnWindowStateChanged;
            }

            _window = window;

            if (_window != null)
            {
                _window.StateChanged += OnWindowStateChanged;
            }
        }

        private async void OnWindowStateChanged(object sender, EventArgs e)
        {
            bool wasRunning = _timer.IsEnabled;
            Sync();

            // Polls immediately only when this state change started the timer, e.g. on restoring
            // from minimized.
            if (!wasRunning && _timer.IsEnabled)
            {
                await PollAsync();
            }
        }

        private void FollowSource()
        {
            if (_intervalSource == null)
            {
                return;
            }

            TimeSpan now = _intervalSource();

            // Non-positive values from the source keep the current interval.
            if (now > TimeSpan.Zero)
            {
                Interval = now;
            }
        }

        private async void OnIsVisibleChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            if (!_owner.IsVisible)
            {
                _timer.Stop();
                return;
            }

            // Visibility can turn on before Loaded, so the window is looked up here as well.
            AttachWindow();
            Sync();

            if (!_timer.IsEnabled)
            {
                return;
            }

            // Shown runs only when polling actually starts, just before the immediate poll.
            Action shown = Shown;

            if (shown != null)
            {
                shown();
            }

            await PollAsync();
        }

        private void OnLoaded(object sender, RoutedEventArgs e)
        {
            AttachWindow();
            Sync();
        }

        private void OnUnloaded(object sender, RoutedEventArgs e)
        {
            _timer.Stop();

            // Unloaded may be followed by a reload (tab switch) or not (close).
            // Re-read the window once after Background-priority work and Sync
            // as if Loaded had fired late.
            _owner.Dispatcher.BeginInvoke(
                new Action(delegate
                {
                    AttachWindow();
                    Sync();
                }),
                DispatcherPriority.Background);
        }

        private async void OnTick(object sender, EventArgs e)
        {
            // Rereading the source on each tick lets a changed setting take effect while the timer
            // runs.
            FollowSource();
            await PollAsync();
        }
    }
}
