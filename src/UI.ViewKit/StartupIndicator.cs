/*
 * Shows a small splash window with a spinning arc and the application name. It runs on its own STA
 * thread with its own dispatcher, so it keeps animating while the main UI thread is busy starting
 * up. Show starts that thread and returns at once. Run builds the window and publishes its
 * dispatcher and window under _gate, unless a close was already requested. Close may be called
 * from any thread: it sets the request flag and posts the close to the indicator's dispatcher once
 * one is published. Closing the window shuts that dispatcher down, ending the thread.
 * CloseWhenRendered waits for the main window's first render before closing the indicator, then
 * activates the main window.
 */
using System;
using System.Globalization;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Shapes;
using System.Windows.Threading;

namespace UI.ViewKit
{
    // A small spinner window shown on its own UI thread while the main window starts.
    public sealed class StartupIndicator
    {
        /// <summary>
        /// Diameter of the ring and the arc in device-independent units; StrokeWidth is the
        /// thickness of both.
        /// </summary>
        private const double SpinnerSize = 56.0;
        private const double StrokeWidth = 5.0;

        /// <summary>
        /// Guards _closeRequested, _dispatcher and _window, which the indicator thread writes and
        /// the caller's thread reads.
        /// </summary>
        private readonly object _gate = new object();
        private Dispatcher _dispatcher;
        private Window _window;
        /// <summary>
        /// If Run sees this before publishing, the window is never shown, which covers a Close that
        /// arrives before the thread has built its window.
        /// </summary>
        private bool _closeRequested;

        private StartupIndicator() { }

        public static StartupIndicator Show(string appName, bool dark)
        {
            var indicator = new StartupIndicator();
            // A background thread does not keep the process alive if the application exits while
            // the spinner is still up.
            var thread = new Thread(() => indicator.Run(appName ?? string.Empty, dark))
            {
                Name = "StartupIndicator",
                IsBackground = true,
            };
            // WPF windows need an STA thread, and the state must be set before Start.
            thread.SetApartmentState(ApartmentState.STA);
            thread.Start();
            return indicator;
        }

        public void CloseWhenRendered(Window main)
        {
            if (main == null)
            {
                Close();
                return;
            }
            EventHandler handler = null;
            // The handler detaches itself on the first ContentRendered, so later renders do
            // nothing.
            handler = (s, e) =>
            {
                main.ContentRendered -= handler;
                Close();
                main.Activate();
            };
            main.ContentRendered += handler;
        }

        public void Close()
        {
            Dispatcher dispatcher;
            Window window;
            lock (_gate)
            {
                _closeRequested = true;
                dispatcher = _dispatcher;
                window = _window;
            }
            // No published dispatcher means Run has not reached publishing (or gave up); the flag
            // set above keeps it from showing the window later.
            if (dispatcher == null)
                return;
            // Window.Close must run on the thread that owns the window, so it is posted rather
            // than called here.
            dispatcher.BeginInvoke(new Action(() => window.Close()));
        }

        private void Run(string appName, bool dark)
        {
            try
            {
                var window = Build(appName, dark);
                // Shutting down the dispatcher on Closed ends Dispatcher.Run below and lets the
                // thread finish; Background priority lets work already queued run first.
                window.Closed += (s, e) =>
                    Dispatcher.CurrentDispatcher.BeginInvokeShutdown(DispatcherPriority.Background);
                lock (_gate)
                {
                    // Returning here skips Show and Dispatcher.Run, so the thread ends without a
                    // window.
                    if (_closeRequested)
                        return;
                    _dispatcher = Dispatcher.CurrentDispatcher;
                    _window = window;
                }
                window.Show();
                Dispatcher.Run();
            }
            catch (Exception) { /* the indicator is cosmetic */ }
        }

        private static Window Build(string appName, bool dark)
        {
            var background = Brush(dark ? "#2B2B2B" : "#F4F5F6");
            var border = Brush(dark ? "#454545" : "#D0D3D6");
            var foreground = Brush(dark ? "#E6E6E6" : "#3A3A3A");
            var track = Brush(dark ? "#4A3239" : "#EBD3D9");
            var accent = Brush(dark ? "#D83A55" : "#C11D3B");

            double center = SpinnerSize / 2;
            // With size 56 and stroke 5, center is 28 and radius 25.5, so the outer edge of the
            // stroke meets the 56-unit box.
            double radius = center - StrokeWidth / 2;

            var ring = new Ellipse
            {
                Width = SpinnerSize,
                Height = SpinnerSize,
                Stroke = track,
                StrokeThickness = StrokeWidth,
            };

            // Rotates about the center of the box, so the arc turns in place.
            var rotation = new RotateTransform(0, center, center);
            var arc = new Path
            {
                Width = SpinnerSize,
                Height = SpinnerSize,
                Stroke = accent,
                StrokeThickness = StrokeWidth,
                StrokeStartLineCap = PenLineCap.Round,
                StrokeEndLineCap = PenLineCap.Round,
                Data = Geometry.Parse(string.Format(CultureInfo.InvariantCulture,
                    "M {0},{1} A {2},{2} 0 1 1 {1},{0}", center, StrokeWidth / 2, radius)),
                RenderTransform = rotation,
            };

            // One full turn per second, repeated until the window closes.
            var spin = new DoubleAnimation(0, 360, TimeSpan.FromSeconds(1))
            {
                RepeatBehavior = RepeatBehavior.Forever,
            };
            rotation.BeginAnimation(RotateTransform.AngleProperty, spin);

            var spinner = new Grid { HorizontalAlignment = HorizontalAlignment.Center };
            spinner.Children.Add(ring);
            spinner.Children.Add(arc);

            var caption = new TextBlock
            {
                Text = appName,
                Foreground = foreground,
                FontSize = 16,
                FontWeight = FontWeights.SemiBold,
                HorizontalAlignment = HorizontalAlignment.Center,
                Margin = new Thickness(0, 16, 0, 0),
            };

            var stack = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
            stack.Children.Add(spinner);
            stack.Children.Add(caption);

            var card = new Border
            {
                Width = 160,
                Height = 140,
                Background = background,
                BorderBrush = border,
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(8),
                Child = stack,
            };

            // AllowsTransparency requires WindowStyle.None, and the transparent background lets
            // the card's rounded corners show without a frame.
            return new Window
            {
                Title = appName,
                Content = card,
                SizeToContent = SizeToContent.WidthAndHeight,
                WindowStyle = WindowStyle.None,
                ResizeMode = ResizeMode.NoResize,
                AllowsTransparency = true,
                Background = Brushes.Transparent,
                WindowStartupLocation = WindowStartupLocation.CenterScreen,
                ShowInTaskbar = false,
                ShowActivated = false,
                FontFamily = new FontFamily("Segoe UI, Malgun Gothic"),
                UseLayoutRounding = true,
                SnapsToDevicePixels = true,
            };
        }

        private static SolidColorBrush Brush(string hex)
        {
            var brush = new SolidColorBrush((Color)ColorConverter.ConvertFromString(hex));
            // Freezing makes the brush immutable, so WPF skips change tracking for it.
            brush.Freeze();
            return brush;
        }
    }
}
