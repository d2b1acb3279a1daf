/*
 * Picks the 15x15 icon that shows where a conversation came from, for WPF bindings.
 * Non-conversation values give null.
 */
using RenriNex.Model;
using DentalConfig;
using System;
using System.Windows.Data;

namespace RenriNex.Converters
{
    public class ConversationToConversationSourceImageConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            var conversation = value as Conversation;
            if (conversation == null)
            {
                return null;
            }
            // Legacy is checked first, so a legacy conversation always gets the unknown-direction
            // icon. Otherwise owners get the upload icon and everyone else the download icon.
            return ConfigBase.Icon[$"{(conversation.IsLegacy ? "Dentalshare.UnknownDirection" : conversation.IsOwner ? "UploadDarkIcon" : "DownloadDarkIcon")}_15x15"];
        }

        public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            return null;
        }
    }
}
