/*
 * Turns an AdditionalDataIdentifier into the translated header text for its address type, for
 * display in WPF bindings. Because it is also a MarkupExtension, XAML can use it inline without
 * declaring a resource. Any value that is not an AdditionalDataIdentifier, including null, shows
 * as an empty string. Only one-way conversion is supported.
 */
using RenriNex.Services;
using DentalConfig;
using System;
using System.Globalization;
using System.Windows.Data;
using System.Windows.Markup;


namespace RenriNex.Converters
{
    [ValueConversion(typeof(AdditionalDataIdentifier), typeof(string))]
    public class AdditionalDataTypeToTranslatedTextConverter : MarkupExtension, IValueConverter
    {
        private static readonly AdditionalDataTypeToTranslatedTextConverter Instance = new AdditionalDataTypeToTranslatedTextConverter();

        /// <summary>
        /// Every XAML use receives the same static instance, which works because the converter
        /// holds no per-use state.
        /// </summary>
        public override object ProvideValue(System.IServiceProvider serviceProvider)
        {
            return Instance;
        }

        public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            var info = value as AdditionalDataIdentifier;
            if (info == null)
            {
                return string.Empty;
            }
            // LocalAddress maps to the sender-address header and DentalShareAddress to the
            // recipient header. Unknown shows a fixed text instead, and any other enum value
            // throws.
            switch (info.Type)
            {
                case AdditionalDataType.LocalAddress:
                    return ConfigBase.Translation["DentalShare.SenderAdress.Header"];

                case AdditionalDataType.DentalShareAddress:
                    return ConfigBase.Translation["Dentalshare.RecipientAddress.Header"];

                case AdditionalDataType.Unknown:
                    return "UNKNOWN ADDITIONAL DATA TYPE!";

                default:
                    throw new ArgumentOutOfRangeException();
            }
        }

        public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            throw new NotSupportedException();
        }
    }
}
