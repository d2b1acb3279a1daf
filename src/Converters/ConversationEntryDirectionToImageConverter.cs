using System;
using System.Text.RegularExpressions;
using System.Windows.Data;
using RenriNex.Model;
using DentalConfig;

namespace RenriNex.Converters
{
    /// <summary>
    /// Converts a ConversationEntryDirection item to its image representation
    /// </summary>
    public class ConversationEntryDirectionToImageConverter : IValueConverter
    {
        /// <summary>
        /// Conversion from ConversationEntryDirection to visible image
        /// </summary>
        /// <param name="value">ConversationEntryDirection item</param>
        /// <param name="targetType"></param>
        /// <param name="parameter">optional size: “2.5x4.5”</param>
        /// <param name="culture"></param>
        public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            if (value != null && value is ConversationEntryDirection)
            {
                var result = "Dentalshare" + (value != null ? value.ToString() : null);

                var sizeString = parameter as string;
                // The pattern is unanchored, so "2.5x4.5" matches through "5x4" and is appended
                // whole: IncomingMessage with that size looks up
                // "DentalshareIncomingMessage_2.5x4.5".
                if (sizeString != null && Regex.IsMatch(sizeString, "[0-9]+x[0-9]") == true)
                {
                    result = result + "_" + (parameter != null ? parameter.ToString() : null);
                }
                return ConfigBase.Icon[result];
            }
            return null;
        }

        public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            throw new NotSupportedException();
        }
    }
}
