// Plain stand-in of Telerik UI for WPF (Telerik.Windows.Controls): RadSlider and RadNumericUpDown as plain WPF controls,
// under the XAML namespace the views use, with the events their code-behind handles.
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Markup;

[assembly: XmlnsDefinition("http://schemas.telerik.com/2008/xaml/presentation", "Telerik.Windows.Controls")]

namespace Telerik.Windows.Controls
{
    /// <summary>拖动结束事件参数 | drag completed event args</summary>
    public class RadDragCompletedEventArgs : RoutedEventArgs { }

    /// <summary>数值变化事件参数 | value changed event args</summary>
    public class RadRangeBaseValueChangedEventArgs : RoutedEventArgs { }

    /// <summary>滑块：拖动结束时引发 DragCompleted | slider raising DragCompleted when the thumb is released</summary>
    public class RadSlider : Slider
    {
        public event EventHandler<RadDragCompletedEventArgs>? DragCompleted;

        protected override void OnThumbDragCompleted(DragCompletedEventArgs e)
        {
            base.OnThumbDragCompleted(e);
            DragCompleted?.Invoke(this, new RadDragCompletedEventArgs());
        }
    }

    /// <summary>数值输入框：文本框 + Value/Minimum/Maximum | numeric box: a text box with Value/Minimum/Maximum</summary>
    public class RadNumericUpDown : TextBox
    {
        /// <summary>
        /// There are no spin buttons, arrow-key steps or value formats here, unlike Telerik's
        /// control, which offers them.
        /// </summary>
        public static readonly DependencyProperty ValueProperty = DependencyProperty.Register(
            nameof(Value), typeof(double?), typeof(RadNumericUpDown),
            new FrameworkPropertyMetadata(null, FrameworkPropertyMetadataOptions.BindsTwoWayByDefault, OnValueChanged, CoerceValue));

        /// <summary>
        /// Changing Minimum or Maximum does not re-clamp a Value already set here, whereas
        /// Telerik's range controls coerce Value again.
        /// </summary>
        public static readonly DependencyProperty MinimumProperty = DependencyProperty.Register(
            nameof(Minimum), typeof(double), typeof(RadNumericUpDown), new PropertyMetadata(double.MinValue));

        public static readonly DependencyProperty MaximumProperty = DependencyProperty.Register(
            nameof(Maximum), typeof(double), typeof(RadNumericUpDown), new PropertyMetadata(double.MaxValue));

        public double? Value { get => (double?)GetValue(ValueProperty); set => SetValue(ValueProperty, value); }
        public double Minimum { get => (double)GetValue(MinimumProperty); set => SetValue(MinimumProperty, value); }
        public double Maximum { get => (double)GetValue(MaximumProperty); set => SetValue(MaximumProperty, value); }

        public event EventHandler<RadRangeBaseValueChangedEventArgs>? ValueChanged;

        private static object? CoerceValue(DependencyObject d, object? value)
        {
            var box = (RadNumericUpDown)d;
            return value is double v ? Math.Min(Math.Max(v, box.Minimum), box.Maximum) : value;
        }

        private static void OnValueChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            var box = (RadNumericUpDown)d;
            var text = box.Value?.ToString(CultureInfo.CurrentCulture) ?? "";
            if (box.Text != text && !box.IsKeyboardFocusWithin) box.Text = text;
            // These args carry no old or new value, unlike Telerik's, so handlers must read Value
            // from the control.
            box.ValueChanged?.Invoke(box, new RadRangeBaseValueChangedEventArgs());
        }

        protected override void OnTextChanged(TextChangedEventArgs e)
        {
            base.OnTextChanged(e);
            if (double.TryParse(Text, NumberStyles.Float, CultureInfo.CurrentCulture, out var v)) Value = v;
        }

        protected override void OnLostKeyboardFocus(System.Windows.Input.KeyboardFocusChangedEventArgs e)
        {
            base.OnLostKeyboardFocus(e);
            Text = Value?.ToString(CultureInfo.CurrentCulture) ?? "";
        }
    }
}
