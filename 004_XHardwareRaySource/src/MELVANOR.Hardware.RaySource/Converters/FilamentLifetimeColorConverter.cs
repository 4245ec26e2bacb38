/*
 * Maps a filament-lifetime percentage to one of three shared, frozen brushes for a WPF binding:
 * green below 80, yellow from 80 to below 90, and red at 90 and above.
 */
using System;
using System.Globalization;
using System.Windows.Data;
using System.Windows.Media;

namespace MELVANOR.Hardware.RaySource.Converters
{
    /// <summary>
    /// 灯丝寿命进度条颜色转换器
    /// Filament Lifetime Progress Bar Color Converter
    /// 0-80% = 绿色, 80-90% = 黄色, >90% = 红色
    /// </summary>
    public class FilamentLifetimeColorConverter : IValueConverter
    {
        private static readonly SolidColorBrush GreenBrush = new SolidColorBrush(Color.FromArgb(255, 76, 175, 80));   // #4CAF50
        private static readonly SolidColorBrush YellowBrush = new SolidColorBrush(Color.FromArgb(255, 255, 193, 7));  // #FFC107
        private static readonly SolidColorBrush RedBrush = new SolidColorBrush(Color.FromArgb(255, 229, 57, 53));     // #E53935

        /// <summary>
        /// Freezing makes the static brushes read-only, so every binding and any thread can reuse
        /// the same instances.
        /// </summary>
        static FilamentLifetimeColorConverter()
        {
            GreenBrush.Freeze();
            YellowBrush.Freeze();
            RedBrush.Freeze();
        }

        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            // Only a boxed double is tested: an int 95, a float or null all fall through to green.
            if (!(value is double percentage))
                return GreenBrush;

            // Both bounds are inclusive: 90.0 gives red, while 89.9 and 80.0 give yellow.
            if (percentage >= 90.0)
                return RedBrush;
            if (percentage >= 80.0)
                return YellowBrush;
            
            return GreenBrush;
        }

        /// <summary>
        /// One-way only: ConvertBack throws.
        /// </summary>
        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            throw new NotImplementedException();
        }
    }
}
