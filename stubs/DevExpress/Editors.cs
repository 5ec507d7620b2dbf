// Stands in for DevExpress WPF (DevExpress.Xpf.Editors and .Editors.Settings): editors with EditValue/EditValueChanged, and grid editor settings.
using System;
using System.Collections;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Markup;

namespace DevExpress.Xpf.Editors
{
    public delegate void EditValueChangedEventHandler(object sender, EditValueChangedEventArgs e);

    public class EditValueChangedEventArgs : RoutedEventArgs
    {
        public EditValueChangedEventArgs(object oldValue, object newValue) { OldValue = oldValue; NewValue = newValue; }

        public object OldValue { get; }

        public object NewValue { get; }
    }

    public enum MaskType { None, Numeric, RegEx, DateTime, Simple, Regular }

    public enum ContentDisplayMode { None, Value, Content }

    /// <summary>A text box whose EditValue follows the text; EditValueChanged fires for typing and for code.</summary>
    public class TextEdit : TextBox
    {
        private object _value;
        private bool _syncing;

        public event EditValueChangedEventHandler EditValueChanged;

        /// <summary>
        /// Mask and MaskType are only stored in this stub and never shape or restrict the text,
        /// unlike DevExpress, where the mask governs what can be typed and how the value is shown.
        /// </summary>
        public string Mask { get; set; }

        public MaskType MaskType { get; set; }

        public bool ShowBorder
        {
            get => BorderThickness != new Thickness(0);
            set => BorderThickness = new Thickness(value ? 1 : 0);
        }

        public object EditValue
        {
            get => _value;
            set
            {
                _syncing = true;
                try { Text = Format(value); }
                finally { _syncing = false; }
                Store(value);
            }
        }

        protected virtual object Parse(string text) => text;

        protected virtual string Format(object value) => Convert.ToString(value, CultureInfo.CurrentCulture) ?? string.Empty;

        protected override void OnTextChanged(TextChangedEventArgs e)
        {
            base.OnTextChanged(e);
            if (!_syncing) Store(Parse(Text));
        }

        private void Store(object value)
        {
            if (Equals(_value, value)) return;
            var old = _value;
            _value = value;
            EditValueChanged?.Invoke(this, new EditValueChangedEventArgs(old, value));
        }
    }

    /// <summary>A number box: EditValue is a number clamped to MinValue/MaxValue (an int unless IsFloatValue); arrow keys step by one.</summary>
    public class SpinEdit : TextEdit
    {
        public bool IsFloatValue { get; set; } = true;

        public decimal? MinValue { get; set; }

        public decimal? MaxValue { get; set; }

        protected override object Parse(string text)
        {
            if (!decimal.TryParse(text, NumberStyles.Number, CultureInfo.CurrentCulture, out var number)) return EditValue;
            if (MinValue.HasValue && number < MinValue.Value) number = MinValue.Value;
            if (MaxValue.HasValue && number > MaxValue.Value) number = MaxValue.Value;
            return IsFloatValue ? (object)(double)number : (int)Math.Round(number);
        }

        protected override void OnPreviewKeyDown(KeyEventArgs e)
        {
            base.OnPreviewKeyDown(e);
            if (e.Key != Key.Up && e.Key != Key.Down) return;
            decimal now = EditValue == null ? 0 : Convert.ToDecimal(EditValue, CultureInfo.InvariantCulture);
            EditValue = Parse((now + (e.Key == Key.Up ? 1 : -1)).ToString(CultureInfo.CurrentCulture));
            e.Handled = true;
        }

        protected override void OnLostKeyboardFocus(KeyboardFocusChangedEventArgs e)
        {
            base.OnLostKeyboardFocus(e);
            EditValue = EditValue;   // show the clamped value
        }
    }

    /// <summary>A combo box: EditValue is the selected item, or its ValueMember when one is set.</summary>
    public class ComboBoxEdit : ComboBox
    {
        private object _last;

        public event EditValueChangedEventHandler EditValueChanged;

        public string DisplayMember { get => DisplayMemberPath; set => DisplayMemberPath = value; }

        public string ValueMember { get => SelectedValuePath; set => SelectedValuePath = value; }

        public bool IsTextEditable { get => IsEditable; set => IsEditable = value; }

        /// <summary>
        /// AllowNullInput is only stored here and changes nothing, whereas in DevExpress it decides
        /// whether the user can clear the editor's value to null.
        /// </summary>
        public bool AllowNullInput { get; set; } = true;

        public object EditValue
        {
            get => string.IsNullOrEmpty(ValueMember) ? SelectedItem : SelectedValue;
            set
            {
                if (string.IsNullOrEmpty(ValueMember)) SelectedItem = value;
                else SelectedValue = value;
            }
        }

        protected override void OnSelectionChanged(SelectionChangedEventArgs e)
        {
            base.OnSelectionChanged(e);
            var now = EditValue;
            if (Equals(_last, now)) return;
            var old = _last;
            _last = now;
            EditValueChanged?.Invoke(this, new EditValueChangedEventArgs(old, now));
        }
    }

    public class ComboBoxEditItem : ComboBoxItem { }

    /// <summary>A check box: EditValue is IsChecked; EditValueChanged fires on every toggle.</summary>
    public class CheckEdit : CheckBox
    {
        private bool? _last = false;

        public event EditValueChangedEventHandler EditValueChanged;

        public object EditValue { get => IsChecked; set => IsChecked = value as bool?; }

        protected override void OnChecked(RoutedEventArgs e) { base.OnChecked(e); Raise(); }

        protected override void OnUnchecked(RoutedEventArgs e) { base.OnUnchecked(e); Raise(); }

        protected override void OnIndeterminate(RoutedEventArgs e) { base.OnIndeterminate(e); Raise(); }

        private void Raise()
        {
            var old = _last;
            _last = IsChecked;
            if (old != _last) EditValueChanged?.Invoke(this, new EditValueChangedEventArgs(old, _last));
        }
    }

    public class ToggleSwitchEdit : CheckEdit { }

    public class ProgressBarEdit : ProgressBar
    {
        /// <summary>
        /// ShowTitle and ContentDisplayMode are only stored in this stub, so no caption is drawn on
        /// the bar, unlike DevExpress, which shows the value or content on it when they ask for it.
        /// </summary>
        public bool ShowTitle { get; set; }

        public ContentDisplayMode ContentDisplayMode { get; set; }

        public bool IsPercent { get; set; }

        public double Step { get; set; } = 1;
    }

    /// <summary>{dxe:EnumItemsSource EnumType=T}: the members of T as items with Id (the value) and Name.</summary>
    public class EnumItemsSourceExtension : MarkupExtension
    {
        public Type EnumType { get; set; }

        public override object ProvideValue(IServiceProvider serviceProvider)
            => Enum.GetValues(EnumType).Cast<object>().Select(v => new { Id = v, Name = v.ToString() }).ToList();
    }
}

namespace DevExpress.Xpf.Editors.Settings
{
    /// <summary>Tells a grid column which in-place editor to use.</summary>
    public abstract class BaseEditSettings : DependencyObject
    {
        public HorizontalAlignment HorizontalContentAlignment { get; set; } = HorizontalAlignment.Left;
    }

    public class TextEditSettings : BaseEditSettings { }

    public class CheckEditSettings : BaseEditSettings
    {
        public bool IsThreeState { get; set; }
    }

    public class ComboBoxEditSettings : BaseEditSettings
    {
        public bool IsTextEditable { get; set; } = true;

        public string DisplayMember { get; set; }

        public string ValueMember { get; set; }

        public IEnumerable ItemsSource { get; set; }
    }

    public class SpinEditSettings : BaseEditSettings
    {
        public bool IsFloatValue { get; set; } = true;

        public decimal? MinValue { get; set; }

        public decimal? MaxValue { get; set; }
    }

    public class PopupColorEditSettings : BaseEditSettings { }
}
