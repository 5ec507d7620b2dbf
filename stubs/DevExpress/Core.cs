// Stands in for DevExpress WPF (DevExpress.Xpf.Core): themed window, buttons, tabs, message box, theme name, image markup extension.
using System;
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Markup;
using System.Windows.Media;

[assembly: XmlnsDefinition("http://schemas.devexpress.com/winfx/2008/xaml/core", "DevExpress.Xpf.Core")]
[assembly: XmlnsDefinition("http://schemas.devexpress.com/winfx/2008/xaml/editors", "DevExpress.Xpf.Editors")]
[assembly: XmlnsDefinition("http://schemas.devexpress.com/winfx/2008/xaml/editors", "DevExpress.Xpf.Editors.Settings")]
[assembly: XmlnsDefinition("http://schemas.devexpress.com/winfx/2008/xaml/grid", "DevExpress.Xpf.Grid")]
[assembly: XmlnsDefinition("http://schemas.devexpress.com/winfx/2008/xaml/charts", "DevExpress.Xpf.Charts")]
[assembly: XmlnsDefinition("http://schemas.devexpress.com/winfx/2008/xaml/bars", "DevExpress.Xpf.Bars")]
[assembly: XmlnsDefinition("http://schemas.devexpress.com/winfx/2008/xaml/ribbon", "DevExpress.Xpf.Ribbon")]
[assembly: XmlnsDefinition("http://schemas.devexpress.com/winfx/2008/xaml/docking", "DevExpress.Xpf.Docking")]
[assembly: XmlnsDefinition("http://schemas.devexpress.com/winfx/2008/xaml/accordion", "DevExpress.Xpf.Accordion")]

namespace DevExpress.Xpf.Core
{
    /// <summary>
    /// This is a plain WPF Window: no DevExpress theme or themed title bar is applied, unlike the
    /// real ThemedWindow.
    /// </summary>
    public class ThemedWindow : Window { }

    public enum ButtonKind { Simple, Repeat, Toggle }

    public enum EditorShowMode { Default, MouseDown, MouseUp, MouseUpFocused }

    /// <summary>A button; with ButtonKind Toggle a click flips IsChecked before Click is raised.</summary>
    public class SimpleButton : Button
    {
        private bool? _isChecked = false;
        private ImageSource _glyph;

        public ButtonKind ButtonKind { get; set; }

        public bool? IsChecked
        {
            get => _isChecked;
            set
            {
                _isChecked = value;
                if (value == true) Background = SystemColors.HighlightBrush;
                else ClearValue(BackgroundProperty);
            }
        }

        public ImageSource Glyph
        {
            get => _glyph;
            set { _glyph = value; Content ??= new Image { Source = value, Width = 16, Height = 16 }; }
        }

        protected override void OnClick()
        {
            if (ButtonKind == ButtonKind.Toggle) IsChecked = IsChecked != true;
            base.OnClick();
        }
    }

    public class DXTabControl : TabControl { }

    public class DXTabItem : TabItem { }

    public static class DXMessageBox
    {
        public static MessageBoxResult Show(string messageBoxText, string caption, MessageBoxButton button, MessageBoxImage icon)
            => MessageBox.Show(messageBoxText, caption, button, icon);

        public static MessageBoxResult Show(Window owner, string messageBoxText, string caption, MessageBoxButton button, MessageBoxImage icon)
            => Show(owner, messageBoxText, caption, button, icon, MessageBoxResult.None);

        public static MessageBoxResult Show(Window owner, string messageBoxText, string caption, MessageBoxButton button,
            MessageBoxImage icon, MessageBoxResult defaultResult)
            => owner == null
                ? MessageBox.Show(messageBoxText, caption, button, icon, defaultResult)
                : MessageBox.Show(owner, messageBoxText, caption, button, icon, defaultResult);
    }

    /// <summary>Keeps the theme name the code sets.</summary>
    public static class ApplicationThemeHelper
    {
        /// <summary>
        /// Setting the name only stores it and nothing is restyled, whereas DevExpress applies the
        /// named theme to the application's windows and controls.
        /// </summary>
        public static string ApplicationThemeName { get; set; } = "Win11Light";
    }

    /// <summary>{dx:DXImage Image=Add_16x16.png}: a small drawn glyph named after the image.</summary>
    public class DXImageExtension : MarkupExtension
    {
        public string Image { get; set; }

        public override object ProvideValue(IServiceProvider serviceProvider)
        {
            // DevExpress loads the named icon from its image library; here only the name's prefix
            // picks one of four drawn symbols.
            string text = Image == null ? "?" : Image.StartsWith("Add", StringComparison.Ordinal) ? "+"
                : Image.StartsWith("Delete", StringComparison.Ordinal) ? "✕" : Image.StartsWith("Zoom", StringComparison.Ordinal) ? "⤢" : "•";
            var formatted = new FormattedText(text, CultureInfo.InvariantCulture, FlowDirection.LeftToRight,
                new Typeface("Segoe UI Symbol"), 14, Brushes.Black, 1.0);
            return new DrawingImage(new GeometryDrawing(Brushes.Black, null, formatted.BuildGeometry(new Point())));
        }
    }
}
