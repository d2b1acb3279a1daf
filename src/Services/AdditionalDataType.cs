/*
 * Kinds of additional address data distinguished by the translated-header converter.
 */
namespace RenriNex.Services
{
    public enum AdditionalDataType
    {
        LocalAddress = 1,
        DentalShareAddress = 2,
        Unknown = 999,
    }
}
