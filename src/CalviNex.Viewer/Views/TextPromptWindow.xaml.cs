/*
 * Modal one-line input dialog. Ask fills the prompt and text, focuses and selects the text once
 * the window has loaded, and returns the trimmed input, or null when the dialog is cancelled or
 * the input is blank.
 */
using System.Windows;
using DevExpress.Xpf.Core;

namespace CalviNex.Viewer.Views
{
    /// <summary>텍스트 한 줄 입력 대화</summary>
    public partial class TextPromptWindow : ThemedWindow
    {
        public TextPromptWindow() => InitializeComponent();

        /// <summary>확정이면 입력된 글, 취소나 공백이면 null</summary>
        internal static string? Ask(Window owner, string title, string prompt, string value)
        {
            var window = new TextPromptWindow { Owner = owner, Title = title };
            window.label.Text = prompt;
            window.input.Text = value;
            window.Loaded += (s, e) => { window.input.Focus(); window.input.SelectAll(); };
            if (window.ShowDialog() != true) return null;
            // Input that is only whitespace is treated like a cancel.
            var text = (window.input.Text ?? "").Trim();
            return text.Length == 0 ? null : text;
        }

        private void OnAccept(object sender, RoutedEventArgs e) => DialogResult = true;
    }
}
