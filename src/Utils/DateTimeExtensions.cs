/*
 * Formats a DateTime as 17 digits from year down to millisecond. Ordinal string order then matches
 * time order. The legacy format is the same without milliseconds.
 */
using System;
using System.Globalization;

namespace RenriNex.Utils {
    public static class DateTimeExtensions {
        public const string CreationDateFormat = "yyyyMMddHHmmssfff";
        public const string CreationDateFormatLegacy = "yyyyMMddHHmmss";

        public static string GetDateAsSortableString(this DateTime dt) {
            return dt.ToString(CreationDateFormat, CultureInfo.InvariantCulture);
        }
    }
}
