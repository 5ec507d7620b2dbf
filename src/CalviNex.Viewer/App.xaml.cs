/*
 * Starts the viewer and keeps it running after unexpected errors. It first routes unhandled
 * exceptions from the UI dispatcher and from the whole AppDomain to an error message box. It then
 * loads the shared UI options, applies language and theme, and shows a startup indicator while the
 * chart backend is configured and the main window is created. If any of that throws, the indicator
 * is closed and the exception is rethrown. A null exception object is never reported.
 */
using System;
using System.Windows;
using UI.ViewKit;

namespace CalviNex.Viewer
{
    /// <summary>
    /// Application entry for the viewer.
    /// </summary>
    public partial class App : System.Windows.Application
    {
        protected override void OnStartup(StartupEventArgs e)
        {
            // Show a dialog instead of letting an unhandled exception tear the
            // process down without a trace.
            DispatcherUnhandledException += OnDispatcherUnhandledException;
            // The AppDomain event also catches exceptions raised on non-UI threads, which the
            // dispatcher event never sees.
            AppDomain.CurrentDomain.UnhandledException += OnDomainUnhandledException;

            base.OnStartup(e);

            // Must come first: the three calls below read SharedUiOptions.Current.
            SharedUiOptions.Load();
            LocalizationService.Apply(SharedUiOptions.Current.Language);
            ThemeService.Apply(SharedUiOptions.Current.ThemeFamily, SharedUiOptions.Current.DarkTheme);
            StartupIndicator startup = StartupIndicator.Show(
                "ZALTEVEX Viewer",
                SharedUiOptions.Current.DarkTheme);

            try
            {
                // Done before MainWindow is constructed, so the renderer and anti-aliasing choice
                // is in place before the window builds any chart.
                Chart.SciChartBackend.SciChartCharts.Configure(
                    Chart.SciChartBackend.ChartRenderOptions.Parse(
                        SharedUiOptions.Current.ChartRenderer,
                        SharedUiOptions.Current.ChartAntiAliasing));

                var main = new MainWindow();
                // The indicator receives the window and closes itself from there on success; the
                // code here closes it only on failure.
                startup.CloseWhenRendered(main);
                MainWindow = main;
                main.Show();
            }
            catch
            {
                // Without this the indicator would stay on screen. The bare throw then keeps the
                // original exception and stack.
                startup.Close();
                throw;
            }
        }

        private void OnDispatcherUnhandledException(object sender, System.Windows.Threading.DispatcherUnhandledExceptionEventArgs e)
        {
            Report(e.Exception);
            // Marking it handled keeps the application alive after the dialog is dismissed.
            e.Handled = true;
        }

        private void OnDomainUnhandledException(object sender, UnhandledExceptionEventArgs e)
        {
            // ExceptionObject need not be an Exception; the cast then yields null and Report shows
            // nothing.
            Dispatcher.Invoke(() => Report(e.ExceptionObject as Exception));   // the message box needs the UI thread
        }

        private static void Report(Exception? exception)
        {
            if (exception == null)
            {
                return;
            }
            DevExpress.Xpf.Core.DXMessageBox.Show(exception.Message, Loc.Str("UnexpectedErrorTitle"),
                MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }
}
