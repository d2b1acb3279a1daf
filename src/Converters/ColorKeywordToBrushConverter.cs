/*
 * Maps a status keyword to the brush used to paint that status, for WPF bindings. The first match
 * wins, in this order: a Brush application resource named Dentalshare.Status.{keyword}, then a
 * configured color under that same key, then the configured default status color, then the
 * built-in fallback color.
 */
using DentalConfig;
using System;
using System.Windows;
using System.Windows.Data;
using System.Windows.Media;

namespace RenriNex.Converters
{
    public class ColorKeywordToBrushConverter : IValueConverter
    {
        private static Color DefaultColor = Color.FromRgb(251, 250, 255);

        public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            var keyword = value as string;
            var color = DefaultColor;
            // The color is passed by ref, so this lookup can replace the built-in default before
            // any keyword-specific lookup runs.
            ConfigBase.ColorParams.TryGetColorFromXamlOrConfig("Dentalshare.Status.DefaultColor", ref color);
            Brush brush = null;

            if (string.IsNullOrEmpty(keyword) == false)
            {
                var lookUpKw = $"Dentalshare.Status.{keyword}";
                if (TryGetBrush(lookUpKw, out brush))
                {
                    return brush;
                }
                ConfigBase.ColorParams.TryGetColorFromXamlOrConfig(lookUpKw, ref color);
            }
            return new SolidColorBrush(color);
        }

        private static bool TryGetBrush(string keyword, out Brush brush)
        {
            // This needs a running WPF Application, because Application.Current supplies the
            // resources that are searched.
            brush = Application.Current.TryFindResource(keyword) as Brush;
            return
                brush != null;
        }

        public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            return null;
        }
    }
}
