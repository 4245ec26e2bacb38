/*
 * WPF joystick control: pressing a mouse button inside it captures the mouse, moves a thumb
 * ellipse toward the pointer, and publishes OutputX/OutputY and the pressed button through two-way
 * dependency properties. MoveThumb converts the pointer position to a centred offset and hands
 * clamping and scaling to JoystickCalculator. Reset returns the thumb and outputs to zero and the
 * button to None. ActiveMouseButton doubles as the drag-in-progress state that every mouse handler
 * checks, so only one press is tracked at a time.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;

namespace MELVANOR.Common.Controls
{
    /// <summary>
    /// 虚拟摇杆控件：按住鼠标左键/右键拖动手柄，输出 [-1,1] 的 OutputX/OutputY（数学计算见 JoystickCalculator）
    /// </summary>
    public class VirtualJoystick : Grid
    {
        /// <summary>
        /// Outputs and the active button bind two-way by default, so a bound view model receives
        /// them without setting Mode=TwoWay.
        /// </summary>
        public static readonly DependencyProperty OutputXProperty = DependencyProperty.Register(nameof(OutputX), typeof(double),
            typeof(VirtualJoystick), new FrameworkPropertyMetadata(0.0, FrameworkPropertyMetadataOptions.BindsTwoWayByDefault));
        public static readonly DependencyProperty OutputYProperty = DependencyProperty.Register(nameof(OutputY), typeof(double),
            typeof(VirtualJoystick), new FrameworkPropertyMetadata(0.0, FrameworkPropertyMetadataOptions.BindsTwoWayByDefault));
        public static readonly DependencyProperty ActiveMouseButtonProperty = DependencyProperty.Register(nameof(ActiveMouseButton), typeof(MouseButtonType),
            typeof(VirtualJoystick), new FrameworkPropertyMetadata(MouseButtonType.None, FrameworkPropertyMetadataOptions.BindsTwoWayByDefault));
        public static readonly DependencyProperty JoystickModeProperty = DependencyProperty.Register(nameof(JoystickMode), typeof(JoystickMode),
            typeof(VirtualJoystick), new PropertyMetadata(JoystickMode.DualAxis));
        public static readonly DependencyProperty SwapMouseButtonsProperty = DependencyProperty.Register(nameof(SwapMouseButtons), typeof(bool),
            typeof(VirtualJoystick), new PropertyMetadata(false));

        public double OutputX { get => (double)GetValue(OutputXProperty); set => SetValue(OutputXProperty, value); }
        public double OutputY { get => (double)GetValue(OutputYProperty); set => SetValue(OutputYProperty, value); }
        public MouseButtonType ActiveMouseButton { get => (MouseButtonType)GetValue(ActiveMouseButtonProperty); set => SetValue(ActiveMouseButtonProperty, value); }
        public JoystickMode JoystickMode { get => (JoystickMode)GetValue(JoystickModeProperty); set => SetValue(JoystickModeProperty, value); }
        /// <summary>左右键互换：报告的按键左右对调 | Swap: the reported button exchanges Left and Right</summary>
        public bool SwapMouseButtons { get => (bool)GetValue(SwapMouseButtonsProperty); set => SetValue(SwapMouseButtonsProperty, value); }

        private const double DeadZone = 0.05;

        private readonly Ellipse _thumb = new() { Width = 24, Height = 24, Fill = Brushes.SteelBlue };
        private readonly TranslateTransform _thumbOffset = new();

        public VirtualJoystick()
        {
            // Fixed 120x120 size; the Transparent background keeps the whole grid hit-testable,
            // which a null background would not.
            Width = Height = 120;
            Background = Brushes.Transparent;
            Children.Add(new Ellipse { Stroke = Brushes.Gray, StrokeThickness = 2, Fill = Brushes.WhiteSmoke });
            _thumb.RenderTransform = _thumbOffset;
            Children.Add(_thumb);
        }

        /// <summary>
        /// The travel radius is half the shorter side minus half the thumb, which keeps the thumb
        /// inside the ring: 120/2 − 24/2 = 48. Math.Max keeps it at least 1, for example before
        /// layout, when ActualWidth is 0 and the formula gives −12.
        /// </summary>
        private double Radius => Math.Max(1, Math.Min(ActualWidth, ActualHeight) / 2 - _thumb.Width / 2);

        protected override void OnMouseDown(MouseButtonEventArgs e)
        {
            base.OnMouseDown(e);
            // A second button pressed while one is already active is ignored.
            if (ActiveMouseButton != MouseButtonType.None) return;
            ActiveMouseButton = e.ChangedButton switch
            {
                MouseButton.Left => SwapMouseButtons ? MouseButtonType.Right : MouseButtonType.Left,
                MouseButton.Right => SwapMouseButtons ? MouseButtonType.Left : MouseButtonType.Right,
                _ => MouseButtonType.None
            };
            // Middle and extra buttons map to None and start nothing.
            if (ActiveMouseButton == MouseButtonType.None) return;
            // Capturing keeps move events arriving after the pointer leaves the control.
            CaptureMouse();
            MoveThumb(e.GetPosition(this));
            e.Handled = true;
        }

        protected override void OnMouseMove(MouseEventArgs e)
        {
            base.OnMouseMove(e);
            if (ActiveMouseButton != MouseButtonType.None && IsMouseCaptured)
                MoveThumb(e.GetPosition(this));
        }

        protected override void OnMouseUp(MouseButtonEventArgs e)
        {
            base.OnMouseUp(e);
            // Any mouse-up while active ends the drag. ReleaseMouseCapture raises
            // LostMouseCapture, which also resets, and running Reset twice is harmless.
            if (ActiveMouseButton == MouseButtonType.None) return;
            ReleaseMouseCapture();
            Reset();
            e.Handled = true;
        }

        protected override void OnLostMouseCapture(MouseEventArgs e)
        {
            base.OnLostMouseCapture(e);
            // Also covers capture being lost for other reasons, so the outputs don't stay
            // deflected.
            if (ActiveMouseButton != MouseButtonType.None) Reset();
        }

        private void MoveThumb(Point position)
        {
            // 屏幕Y向下为正，摇杆输出Y向上为正
            var dx = position.X - ActualWidth / 2;
            // For a 120x120 control with the pointer at (90, 30): dx = 90 − 60 = 30 and dy = 60 −
            // 30 = 30, so up and right are both positive.
            var dy = ActualHeight / 2 - position.Y;
            // Single-axis mode drops horizontal motion before clamping, so the thumb moves only
            // vertically and OutputX gets no horizontal input.
            if (JoystickMode == JoystickMode.SingleAxisY) dx = 0;
            (dx, dy) = JoystickCalculator.ClampToRadius(dx, dy, Radius);
            _thumbOffset.X = dx;
            // Negated back to screen coordinates, where Y grows downward.
            _thumbOffset.Y = -dy;
            var (outX, outY) = JoystickCalculator.CalculateOutput(dx, dy, Radius, DeadZone, JoystickMode);
            OutputX = outX;
            OutputY = outY;
        }

        private void Reset()
        {
            _thumbOffset.X = _thumbOffset.Y = 0;
            OutputX = OutputY = 0;
            // Once this is None, the handlers treat the control as idle.
            ActiveMouseButton = MouseButtonType.None;
        }
    }
}
