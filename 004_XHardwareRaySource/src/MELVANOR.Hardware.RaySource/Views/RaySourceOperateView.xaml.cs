/*
 * Turns user edits of voltage and current into calls to the view model's apply commands, with
 * CanApply as the single gate for every path. Sliders apply only when a drag completes. Numeric
 * boxes apply at once on ValueChanged unless a typed edit is open. An edit opens on keyboard focus
 * and is committed by Enter or by losing focus. The Loaded event enables applying and starts the
 * view model's auto-initialization, and the Unloaded event disposes the view model.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Telerik.Windows.Controls;
using MELVANOR.Hardware.RaySource.ViewModels;

namespace MELVANOR.Hardware.RaySource.Views
{
    public partial class RaySourceOperateView : UserControl, System.Windows.Markup.IComponentConnector
    {
        /// <summary>
        /// Becomes true on Loaded. Until then CanApply rejects every apply, so value changes raised
        /// while the control is built and bound send nothing.
        /// </summary>
        private bool _isLoaded = false;
        /// <summary>
        /// True from when the voltage box gets keyboard focus until Enter or focus loss commits the
        /// edit. While it is true, ValueChanged does not apply, so typed changes are held until the
        /// commit.
        /// </summary>
        private bool _isVoltageEditing = false;
        /// <summary>
        /// Same role as _isVoltageEditing, for the current box.
        /// </summary>
        private bool _isCurrentEditing = false;

        public RaySourceOperateView()
        {
            InitializeComponent();

            VoltageSlider.DragCompleted += VoltageSlider_DragCompleted;
            CurrentSlider.DragCompleted += CurrentSlider_DragCompleted;

            VoltageNumeric.GotKeyboardFocus += (s, e) => _isVoltageEditing = true;
            VoltageNumeric.LostFocus += VoltageNumeric_LostFocus;
            VoltageNumeric.KeyDown += VoltageNumeric_KeyDown;
            VoltageNumeric.ValueChanged += VoltageNumeric_ValueChanged;

            CurrentNumeric.GotKeyboardFocus += (s, e) => _isCurrentEditing = true;
            CurrentNumeric.LostFocus += CurrentNumeric_LostFocus;
            CurrentNumeric.KeyDown += CurrentNumeric_KeyDown;
            CurrentNumeric.ValueChanged += CurrentNumeric_ValueChanged;

            this.Loaded += OnViewLoaded;
            this.Unloaded += OnViewUnloaded;
        }

        /// <summary>
        /// _isLoaded is set before the await, so CanApply stops rejecting on that ground while
        /// auto-initialization is still running.
        /// </summary>
        private async void OnViewLoaded(object sender, RoutedEventArgs e)
        {
            _isLoaded = true;

            if (this.DataContext is RaySourceOperateViewModel vm)
            {
                await vm.AutoInitializeAsync();
            }
        }

        private void OnViewUnloaded(object sender, RoutedEventArgs e)
        {
            if (this.DataContext is RaySourceOperateViewModel vm)
            {
                vm.Dispose();
            }
        }

        /// <summary>
        /// Returns false with vm null before Loaded, when DataContext is not a
        /// RaySourceOperateViewModel, or while IsUpdatingFromDevice is true, so value changes
        /// raised during that update are not applied.
        /// </summary>
        private bool CanApply(out RaySourceOperateViewModel? vm)
        {
            vm = null;

            if (!_isLoaded)
                return false;

            if (this.DataContext is not RaySourceOperateViewModel viewModel)
                return false;

            if (viewModel.IsUpdatingFromDevice)
                return false;

            vm = viewModel;
            return true;
        }

        /// <summary>
        /// The slider has no ValueChanged handler, so intermediate values during a drag send
        /// nothing.
        /// </summary>
        private void VoltageSlider_DragCompleted(object sender, RadDragCompletedEventArgs e)
        {
            if (CanApply(out var vm))
                vm?.ApplyVoltageCommand.Execute();
        }

        private void CurrentSlider_DragCompleted(object sender, RadDragCompletedEventArgs e)
        {
            if (CanApply(out var vm))
                vm?.ApplyCurrentCommand.Execute();
        }

        /// <summary>
        /// Applies at once when no typed edit is open, that is, before the box gains keyboard focus
        /// or after Enter ended the edit. Otherwise the change waits for Enter or LostFocus.
        /// </summary>
        private void VoltageNumeric_ValueChanged(object sender, RadRangeBaseValueChangedEventArgs e)
        {
            if (!_isVoltageEditing && CanApply(out var vm))
                vm?.ApplyVoltageCommand.Execute();
        }

        /// <summary>
        /// If CanApply fails, the flag stays set and nothing is sent. After a successful Enter,
        /// further changes while the box is still focused apply immediately.
        /// </summary>
        private void VoltageNumeric_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Enter && CanApply(out var vm))
            {
                _isVoltageEditing = false;
                vm?.ApplyVoltageCommand.Execute();
            }
        }

        /// <summary>
        /// If Enter already committed the edit, the flag is false, so leaving the box does not send
        /// the value a second time.
        /// </summary>
        private void VoltageNumeric_LostFocus(object sender, RoutedEventArgs e)
        {
            if (_isVoltageEditing && CanApply(out var vm))
            {
                _isVoltageEditing = false;
                vm?.ApplyVoltageCommand.Execute();
            }
        }

        /// <summary>
        /// Mirrors the voltage handlers, using _isCurrentEditing and ApplyCurrentCommand.
        /// </summary>
        private void CurrentNumeric_ValueChanged(object sender, RadRangeBaseValueChangedEventArgs e)
        {
            if (!_isCurrentEditing && CanApply(out var vm))
                vm?.ApplyCurrentCommand.Execute();
        }

        private void CurrentNumeric_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Enter && CanApply(out var vm))
            {
                _isCurrentEditing = false;
                vm?.ApplyCurrentCommand.Execute();
            }
        }

        private void CurrentNumeric_LostFocus(object sender, RoutedEventArgs e)
        {
            if (_isCurrentEditing && CanApply(out var vm))
            {
                _isCurrentEditing = false;
                vm?.ApplyCurrentCommand.Execute();
            }
        }
    }
}
