/*
 * Turns a RaySourceStatus into a solid border brush for WPF: grey when unavailable, green when
 * closed and red when opened.
 */
using System;
using System.Globalization;
using System.Windows.Data;
using System.Windows.Media;
using MELVANOR.Hardware.RaySource.Abstractions.Enums;

namespace MELVANOR.Hardware.RaySource.Converters
{
    /// <summary>
    /// 射线源状态到边框颜色转换器
    /// RaySource Status to Border Color Converter
    /// </summary>
    public class RaySourceStatusToBorderColorConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            // Null or any non-enum value gets a grey (153) slightly darker than the Unavailable
            // grey (158). The default arm uses the same 153 grey for integers cast to the enum
            // outside its three values, such as (RaySourceStatus)5.
            if (!(value is RaySourceStatus status))
                return new SolidColorBrush(Color.FromRgb(153, 153, 153));

            // 根据射线源状态返回边框颜色
            return status switch
            {
                // 不可用 - 灰色边框
                RaySourceStatus.Unavailable => new SolidColorBrush(Color.FromRgb(158, 158, 158)),
                
                // 关闭状态 - 绿色边框
                RaySourceStatus.Closed => new SolidColorBrush(Color.FromRgb(46, 125, 50)),
                
                // 开启状态 - 红色边框
                RaySourceStatus.Opened => new SolidColorBrush(Color.FromRgb(198, 40, 40)),
                
                // 未知状态 - 灰色边框
                _ => new SolidColorBrush(Color.FromRgb(153, 153, 153))
            };
        }

        /// <summary>
        /// One-way only; each Convert call allocates a new, unfrozen brush.
        /// </summary>
        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            throw new NotImplementedException();
        }
    }
}
