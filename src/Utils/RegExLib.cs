/*
 * Holds a URL pattern: an optional http or https scheme, a dotted host ending in two or more
 * letters, and an optional path without whitespace.
 */
namespace RenriNex.Utils;

public sealed class RegexLib
{
    public const string URL =
        @"^(https?\:\/\/)?[a-zA-Z0-9\-\.]+\.[a-zA-Z]{2,}(\/\S*)?$";
}
