using System.Windows;

namespace CalviNex.Viewer.Views
{
    // What to add to the layout. A separate dialog rather than the screen command bar: the type
    // is part of adding, and a button that opens a two-option window is an odd shape.
    public partial class AddAnalysisWindow
    {
        public AddAnalysisWindow()
        {
            InitializeComponent();
        }

        // Null when cancelled.
        internal static AnalysisType? Ask(Window owner)
        {
            var window = new AddAnalysisWindow { Owner = owner };
            // A closed window gives false or null; only an accept counts.
            if (window.ShowDialog() != true)
            {
                return null;
            }

            if (window.xy.IsChecked == true)
            {
                return AnalysisType.XY;
            }

            if (window.fft.IsChecked == true)
            {
                return AnalysisType.FFT;
            }

            // Waveform is the fallback when neither xy nor fft is checked, including when nothing
            // is selected.
            return AnalysisType.Waveform;
        }

        private void OnAccept(object sender, RoutedEventArgs e)
        {
            // In WPF, setting DialogResult closes the dialog, and ShowDialog returns this value.
            DialogResult = true;
        }
    }
}
