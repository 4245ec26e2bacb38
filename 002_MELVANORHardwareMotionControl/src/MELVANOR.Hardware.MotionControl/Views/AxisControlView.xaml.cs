/*
 * Forwards user activity in an axis control view to an AxisControlViewModel, which is taken from
 * DataContext each time it is needed. The constructor watches two VirtualJoystick controls and
 * pushes each change of their output and active mouse button into the view model. Each axis input
 * box reports focus gain as SetEditing(true) and focus loss as CancelEditing. Its keys go to
 * HandleAxisKeyDown, which confirms on Enter and cancels on Escape, with the axis named by a view
 * model property name string. On Loaded, a set SZDZLock causes the linkage state to be written to
 * the PLC.
 */
using System.Windows.Controls;
using System.Windows.Input;
using Telerik.Windows.Controls;
using MELVANOR.Hardware.MotionControl.Abstractions;
using MELVANOR.Hardware.MotionControl.ViewModels;
using MELVANOR.Common.Controls;

namespace MELVANOR.Hardware.MotionControl.Views
{
    /// <summary>
    /// 轴控制视图 - 提供独立轴控制、虚拟摇杆和安全高度设置功能
    /// Axis Control View - Provides independent axis control, virtual joystick, and safety height settings
    /// </summary>
    public partial class AxisControlView : UserControl
    {
        /// <summary>
        /// 获取视图模型实例
        /// Gets the view model instance
        /// </summary>
        private AxisControlViewModel? ViewModel => DataContext as AxisControlViewModel;

        public AxisControlView()
        {
            InitializeComponent();
            // DataContext is usually not set yet while the constructor runs, so the PLC sync waits
            // for Loaded, and every handler below reads ViewModel only when its event fires.
            this.Loaded += AxisControlView_Loaded;

            // 将 VirtualJoystick 控件的输出绑定到 ViewModel
            // Bind VirtualJoystick control outputs to ViewModel
            System.ComponentModel.DependencyPropertyDescriptor? dualXDescriptor = 
                System.ComponentModel.DependencyPropertyDescriptor.FromProperty(
                    VirtualJoystick.OutputXProperty, typeof(VirtualJoystick));
            // A property descriptor is looked up per joystick property so that AddValueChanged can
            // report changes of a dependency property that has no CLR change event of its own.
            System.ComponentModel.DependencyPropertyDescriptor? dualYDescriptor = 
                System.ComponentModel.DependencyPropertyDescriptor.FromProperty(
                    VirtualJoystick.OutputYProperty, typeof(VirtualJoystick));
            System.ComponentModel.DependencyPropertyDescriptor? dualButtonDescriptor = 
                System.ComponentModel.DependencyPropertyDescriptor.FromProperty(
                    VirtualJoystick.ActiveMouseButtonProperty, typeof(VirtualJoystick));

            // Each lambda reads ViewModel again when the value changes, so a replaced DataContext
            // gets later updates. If DataContext is not an AxisControlViewModel, the change is
            // dropped, not queued.
            dualXDescriptor?.AddValueChanged(DualJoystick, 
                (s, e) => { if (ViewModel != null) ViewModel.DualJoystickOutputX = DualJoystick.OutputX; });
            dualYDescriptor?.AddValueChanged(DualJoystick, 
                (s, e) => { if (ViewModel != null) ViewModel.DualJoystickOutputY = DualJoystick.OutputY; });
            dualButtonDescriptor?.AddValueChanged(DualJoystick, 
                (s, e) => { if (ViewModel != null) ViewModel.DualJoystickActiveButton = DualJoystick.ActiveMouseButton; });

            // The single joystick forwards only its Y output and its active button. Its X output
            // is never passed to the view model.
            System.ComponentModel.DependencyPropertyDescriptor? singleDescriptor = 
                System.ComponentModel.DependencyPropertyDescriptor.FromProperty(
                    VirtualJoystick.OutputYProperty, typeof(VirtualJoystick));
            System.ComponentModel.DependencyPropertyDescriptor? singleButtonDescriptor = 
                System.ComponentModel.DependencyPropertyDescriptor.FromProperty(
                    VirtualJoystick.ActiveMouseButtonProperty, typeof(VirtualJoystick));

            singleDescriptor?.AddValueChanged(SingleJoystick, 
                (s, e) => { if (ViewModel != null) ViewModel.SingleJoystickOutputY = SingleJoystick.OutputY; });
            singleButtonDescriptor?.AddValueChanged(SingleJoystick, 
                (s, e) => { if (ViewModel != null) ViewModel.SingleJoystickActiveButton = SingleJoystick.ActiveMouseButton; });
        }

        #region 输入框焦点事件处理 | Input Box Focus Event Handling

        /// <summary>
        /// RadNumericUpDown获取焦点时，通知ViewModel进入编辑模式
        /// </summary>
        private void NumStageX_GotFocus(object sender, System.Windows.RoutedEventArgs e)
        {
            // nameof ties the key string to the view model property, so renaming the property
            // keeps this call matched to it.
            ViewModel?.SetEditing(nameof(ViewModels.AxisControlViewModel.StageXPosition), true);
        }

        /// <summary>
        /// RadNumericUpDown失去焦点时，通知ViewModel取消编辑并刷新显示
        /// </summary>
        private void NumStageX_LostFocus(object sender, System.Windows.RoutedEventArgs e)
        {
            // Leaving the box cancels the edit, so a typed value that was not confirmed with Enter
            // is not applied.
            ViewModel?.CancelEditing(nameof(ViewModels.AxisControlViewModel.StageXPosition));
        }
        
        #region Other Axis Input Handlers

        private void NumStageX_KeyDown(object sender, System.Windows.Input.KeyEventArgs e)
        {
            // Key handling for every axis goes through one helper. The property name is the only
            // thing that differs between axes.
            HandleAxisKeyDown(nameof(ViewModels.AxisControlViewModel.StageXPosition), e);
        }

        private void NumStageY_GotFocus(object sender, System.Windows.RoutedEventArgs e)
        {
            ViewModel?.SetEditing(nameof(ViewModels.AxisControlViewModel.StageYPosition), true);
        }

        private void NumStageY_LostFocus(object sender, System.Windows.RoutedEventArgs e)
        {
            ViewModel?.CancelEditing(nameof(ViewModels.AxisControlViewModel.StageYPosition));
        }

        private void NumStageY_KeyDown(object sender, System.Windows.Input.KeyEventArgs e)
        {
            HandleAxisKeyDown(nameof(ViewModels.AxisControlViewModel.StageYPosition), e);
        }

        private void NumSourceZ_GotFocus(object sender, System.Windows.RoutedEventArgs e)
        {
            ViewModel?.SetEditing(nameof(ViewModels.AxisControlViewModel.SourceZPosition), true);
        }

        private void NumSourceZ_LostFocus(object sender, System.Windows.RoutedEventArgs e)
        {
            ViewModel?.CancelEditing(nameof(ViewModels.AxisControlViewModel.SourceZPosition));
        }

        private void NumSourceZ_KeyDown(object sender, System.Windows.Input.KeyEventArgs e)
        {
            HandleAxisKeyDown(nameof(ViewModels.AxisControlViewModel.SourceZPosition), e);
        }

        private void NumDetectorZ_GotFocus(object sender, System.Windows.RoutedEventArgs e)
        {
            ViewModel?.SetEditing(nameof(ViewModels.AxisControlViewModel.DetectorZPosition), true);
        }

        private void NumDetectorZ_LostFocus(object sender, System.Windows.RoutedEventArgs e)
        {
            ViewModel?.CancelEditing(nameof(ViewModels.AxisControlViewModel.DetectorZPosition));
        }

        private void NumDetectorZ_KeyDown(object sender, System.Windows.Input.KeyEventArgs e)
        {
            HandleAxisKeyDown(nameof(ViewModels.AxisControlViewModel.DetectorZPosition), e);
        }

        /// <summary>
        /// Angle axes use the same string-keyed edit, confirm and cancel path as the linear axes.
        /// </summary>
        private void NumDetSwing_GotFocus(object sender, System.Windows.RoutedEventArgs e)
        {
            ViewModel?.SetEditing(nameof(ViewModels.AxisControlViewModel.DetectorSwingAngle), true);
        }

        private void NumDetSwing_LostFocus(object sender, System.Windows.RoutedEventArgs e)
        {
            ViewModel?.CancelEditing(nameof(ViewModels.AxisControlViewModel.DetectorSwingAngle));
        }

        private void NumDetSwing_KeyDown(object sender, System.Windows.Input.KeyEventArgs e)
        {
            HandleAxisKeyDown(nameof(ViewModels.AxisControlViewModel.DetectorSwingAngle), e);
        }

        private void NumStageRot_GotFocus(object sender, System.Windows.RoutedEventArgs e)
        {
            ViewModel?.SetEditing(nameof(ViewModels.AxisControlViewModel.StageRotationAngle), true);
        }

        private void NumStageRot_LostFocus(object sender, System.Windows.RoutedEventArgs e)
        {
            ViewModel?.CancelEditing(nameof(ViewModels.AxisControlViewModel.StageRotationAngle));
        }

        private void NumStageRot_KeyDown(object sender, System.Windows.Input.KeyEventArgs e)
        {
            HandleAxisKeyDown(nameof(ViewModels.AxisControlViewModel.StageRotationAngle), e);
        }

        private void NumFixtureRot_GotFocus(object sender, System.Windows.RoutedEventArgs e)
        {
            ViewModel?.SetEditing(nameof(ViewModels.AxisControlViewModel.FixtureRotationAngle), true);
        }

        private void NumFixtureRot_LostFocus(object sender, System.Windows.RoutedEventArgs e)
        {
            ViewModel?.CancelEditing(nameof(ViewModels.AxisControlViewModel.FixtureRotationAngle));
        }

        private void NumFixtureRot_KeyDown(object sender, System.Windows.Input.KeyEventArgs e)
        {
            // Fixture rotation is the last axis wired up. Adding an axis needs all three handlers,
            // with the XAML events pointing at them.
            HandleAxisKeyDown(nameof(ViewModels.AxisControlViewModel.FixtureRotationAngle), e);
        }
        #endregion

        #region Configuration Setting Triggers (Only Enter Key)

        private void NumSafetyHeight_KeyDown(object sender, System.Windows.Input.KeyEventArgs e)
        {
            // These configuration boxes act only on Enter. Escape and focus changes are passed
            // over and no editing state is set, unlike the axis boxes.
            if (e.Key == Key.Enter)
            {
                ViewModel?.ConfirmSafetyHeight();
                // Marking the key as handled stops the Enter press from reaching handlers further
                // up the element tree.
                e.Handled = true;
            }
        }

        private void NumCalibration_KeyDown(object sender, System.Windows.Input.KeyEventArgs e)
        {
            if (e.Key == Key.Enter)
            {
                ViewModel?.ConfirmCalibrationValue();
                e.Handled = true;
            }
        }

        #endregion
        
        /// <summary>
        /// 核心辅助方法：统一处理各轴的 Enter 确认 和 Escape 取消
        /// </summary>
        private void HandleAxisKeyDown(string propertyName, System.Windows.Input.KeyEventArgs e)
        {
            // With no view model, the method returns without setting Handled, so the key keeps its
            // default processing in the control.
            if (ViewModel == null) return;

            if (e.Key == Key.Enter)
            {
                // Enter commits the value held for this property, and Escape goes through the same
                // CancelEditing call that focus loss uses. Any other key is left unhandled so
                // typing still reaches the control.
                ViewModel.ConfirmPosition(propertyName);
                e.Handled = true;
            }
            else if (e.Key == Key.Escape)
            {
                ViewModel.CancelEditing(propertyName);
                e.Handled = true;
            }
        }

        #endregion

        /// <summary>
        /// 视图加载完成时，将ViewModel的SZDZ颜色状态同步到PLC寄存器
        /// （用亮色覆盖PLC掉电后可能残留的锁定颜色）
        /// </summary>
        private void AxisControlView_Loaded(object sender, System.Windows.RoutedEventArgs e)
        {
            AxisControlViewModel? vm = ViewModel;
            // The view model is read into a local once, so both the null check and the calls use
            // the same instance. When SZDZLock is false, nothing is sent to the PLC. Loaded can
            // fire again whenever the view is put back into the visual tree, which repeats the
            // sync.
            if (vm != null && vm.SZDZLock)
            {
                // SZDZLock=true 时同步PLC确保颜色正确
                MotionResult result = vm.SetSZDZLinkageToPlc();
                // A failed write is only logged as a warning. Loading goes on and the view model
                // state is left as it is.
                if (!result.Success)
                {
                    vm.Logger.Warn("视图加载时同步联动状态失败：{Reason} | Failed to sync linkage state on view load: {Reason}", result.ErrorMessage);
                }
            }
        }
    }
}
