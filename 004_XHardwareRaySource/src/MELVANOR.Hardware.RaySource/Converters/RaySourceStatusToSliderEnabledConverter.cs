/*
 * Maps a RaySourceStatus to a bool for binding a control's enabled state.
 */
using System;
using System.Globalization;
using System.Windows.Data;
using MELVANOR.Hardware.RaySource.Abstractions.Enums;

namespace MELVANOR.Hardware.RaySource.Converters
{
    /// <summary>
    /// 射线源状态到滑动条启用状态转换器
    /// RaySource Status to Slider Enabled State Converter
    /// </summary>
    public class RaySourceStatusToSliderEnabledConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            // Returns true only for Opened; Closed, Unavailable, null and non-enum values all give
            // false.
            if (!(value is RaySourceStatus status))
                return false;

            // 只有在开启状态时，滑动条才可修改
            return status == RaySourceStatus.Opened;
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            throw new NotImplementedException();
        }
    }
}
