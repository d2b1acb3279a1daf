/*
 * Multi-binding converter that reports whether two bound conversations are equal, typically to
 * mark the selected one. It returns false unless exactly two values arrive. Values that are not
 * Conversation become null, so two such values compare as equal.
 */
using RenriNex.Model;
using System;
using System.Windows.Data;

namespace RenriNex.Converters
{
    public class ConversationComparerConverter: IMultiValueConverter
    {
        public object Convert(object[] values, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            if (values == null || values.Length != 2)
            {
                return false;
            }

            var left = values[0] as Conversation;
            var right = values[1] as Conversation;
            // The static object.Equals handles nulls first and then defers to the Conversation's
            // own Equals.
            if (Equals(left, right))
            {
                return true;
            }
            return false;
        }

        public object[] ConvertBack(object value, Type[] targetTypes, object parameter, System.Globalization.CultureInfo culture)
        {
            return null;
        }
    }
}
