/*
 * Summarizes what a conversation entry changed, with one translated line per kind of change:
 * status (using the last status keyword), files, and notes. A null or non-entry value gives null,
 * and an entry with no changes gives an empty string.
 */
using RenriNex.Model;
using DentalConfig;
using System;
using System.Linq;
using System.Windows.Data;
using System.Text;

namespace RenriNex.Converters
{
    public class ConversationEntryToTextConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            var entry = value as ConversationEntry;
            if (entry == null)
            {
                return null;
            }
            return this.GetInfo(entry);
        }

        private string GetInfo(ConversationEntry cEntry)
        {
            StringBuilder result = new StringBuilder();
            if (cEntry.Stati.Any() == true)
            {
                // Only the most recent status in the entry is reported, even when several were
                // recorded.
                result.AppendLine(ConfigBase.Translation.StringFormat("Dentalshare.StatusUpdate", cEntry.Stati.Last().ValueKeyword));
            }

            if (cEntry.Files.Any() == true)
            {
                result.AppendLine(ConfigBase.Translation["Dentalshare.FileUpdate"]);
            }

            if (!string.IsNullOrEmpty(cEntry.Notes))
            {
                result.AppendLine(ConfigBase.Translation["Dentalshare.MessageUpdate"]);
            }

            // AppendLine leaves a trailing line break, so it is trimmed here to keep the bound
            // text free of a trailing empty line.
            return result.ToString().TrimEnd(new char[] { '\n', '\r' });
        }

        public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            throw new NotSupportedException();
        }
    }
}
