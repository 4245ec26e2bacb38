/*
 * Produces a radial-gradient fill for a status indicator light, lighter at the center and darker
 * toward the rim. It is grey for Unavailable and for anything that is not a RaySourceStatus, green
 * for Closed and red for Opened. Each call builds a fresh brush through CreateRadialGradient.
 */
using System;
using System.Globalization;
using System.Windows.Data;
using System.Windows.Media;
using MELVANOR.Hardware.RaySource.Abstractions.Enums;

namespace MELVANOR.Hardware.RaySource.Converters
{
    /// <summary>
    /// 射线源状态到状态指示灯颜色转换器
    /// RaySource Status to Status LED Color Converter
    /// </summary>
    public class RaySourceStatusToColorConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            // Non-enum input, including null, uses the same grey pair as Unavailable and as the
            // default arm that catches out-of-range enum values.
            if (!(value is RaySourceStatus status))
                return CreateRadialGradient(
                    Color.FromRgb(224, 224, 224),  // 灰色
                    Color.FromRgb(189, 189, 189));

            // 根据射线源状态返回径向渐变色
            return status switch
            {
                // 不可用 - 灰色
                RaySourceStatus.Unavailable => CreateRadialGradient(
                    Color.FromRgb(224, 224, 224),  // 中心浅灰
                    Color.FromRgb(189, 189, 189)),  // 边缘深灰
                
                // 关闭状态 - 绿色
                RaySourceStatus.Closed => CreateRadialGradient(
                    Color.FromRgb(139, 195, 74),   // 中心浅绿
                    Color.FromRgb(76, 175, 80)),    // 边缘深绿
                
                // 开启状态 - 红色
                RaySourceStatus.Opened => CreateRadialGradient(
                    Color.FromRgb(255, 138, 128),  // 中心浅红
                    Color.FromRgb(244, 67, 54)),    // 边缘深红
                
                // 未知状态 - 灰色
                _ => CreateRadialGradient(
                    Color.FromRgb(224, 224, 224),
                    Color.FromRgb(189, 189, 189))
            };
        }

        /// <summary>
        /// 创建径向渐变画刷
        /// Create Radial Gradient Brush
        /// </summary>
        private RadialGradientBrush CreateRadialGradient(Color centerColor, Color edgeColor)
        {
            // With the default relative-to-bounding-box mapping, the origin and center both sit at
            // (0.5, 0.5) and the 0.8 radius reaches past the element: its edge lies 0.5 from the
            // center, at gradient offset 0.5 / 0.8 = 0.625, so the darker stop is never fully
            // shown at the rim.
            var brush = new RadialGradientBrush
            {
                GradientOrigin = new System.Windows.Point(0.5, 0.5),
                Center = new System.Windows.Point(0.5, 0.5),
                RadiusX = 0.8,
                RadiusY = 0.8
            };

            // There are only two stops, at offset 0 in the center and 1.0 at the full radius, with
            // the colors interpolated in between.
            brush.GradientStops.Add(new GradientStop(centerColor, 0.0));
            brush.GradientStops.Add(new GradientStop(edgeColor, 1.0));

            return brush;
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            throw new NotImplementedException();
        }
    }
}
