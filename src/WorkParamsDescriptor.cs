/*
 * Wraps a target user and exposes its name fields, plus hash and change date read from the user
 * property whose name equals PropertyKey. Each of these three getters repeats that lookup. It also
 * records whether the user's identifier is in the stored favorites list.
 */
using DentalConfig;
using DentalDB.DentalObjects.Utils;
using DentalShareServiceInterface;
using System;
using System.Diagnostics.CodeAnalysis;
using System.Linq;

namespace RenriNex
{
    /// <summary>
    /// Wrapper for the targetuser object coming from the service.
    /// </summary>
    [SuppressMessage("Style", "IDE0079:Unnötige Unterdrückung entfernen",
        Justification = "Stops complaining about static field after StringToByteArray")]
    public class WorkParamsDescriptor
    {
        public const string PropertyKey = "WorkParamsDB";

        /// <summary>
        /// Every getter reads through this field, and the constructor already reads Username via
        /// FavoriteIdentifier, so a null user throws at construction.
        /// </summary>
        private TargetUser _user;
        public string Username { get => _user.UserName; }
        public string DisplayName { get => _user.DisplayName; }
        public string Description { get => _user.Description; }
        public string ImgURL { get => _user.ImgURL; }
        /// <summary>
        /// Returns the hex hash re-encoded as Base64, or null when the user has no such property.
        /// </summary>
        public string Hash_SHA256
        {
            get
            {
                // Takes the first property whose name matches exactly, with case-sensitive ordinal
                // comparison.
                var wpProp = _user.PropertyInfo.FirstOrDefault((p) => PropertyKey.Equals(p.PropertyName));
                if (wpProp == null)
                    return null;
                return wpProp.GetBase64Hash();
            }
        }
        /// <summary>
        /// Same lookup, but returns the stored hex hash string unchanged.
        /// </summary>
        public string Hash_SHA256Raw
        {
            get
            {
                var wpProp = _user.PropertyInfo.FirstOrDefault((p) => PropertyKey.Equals(p.PropertyName));
                if (wpProp == null)
                    return null;
                return wpProp.Hash;
            }
        }

        /// <summary>
        /// Decodes each two-digit hex pair into one byte; an odd length or a non-hex digit makes it
        /// throw.
        /// </summary>
        public static byte[] StringToByteArray(string hex)
        {
            return Enumerable.Range(0, hex.Length)
                             .Where(x => x % 2 == 0)
                             .Select(x => Convert.ToByte(hex.Substring(x, 2), 16))
                             .ToArray();
        }

        /// <summary>
        /// Null when the property is missing; otherwise that property's LastChanged value.
        /// </summary>
        public DateTime? LastModificationDate
        {
            get
            {
                var wpProp = _user.PropertyInfo.FirstOrDefault((p) => PropertyKey.Equals(p.PropertyName));
                if (wpProp == null)
                    return null;
                return wpProp.LastChanged;
            }
        }

        /// <summary>
        /// Set once from the stored favorites in the constructor; assigning it later changes only
        /// this flag.
        /// </summary>
        public bool IsFavorite { get; set; }

        /// <summary>
        /// For username "x" yields "DentalShareWorkParamDescriptor:x"; a null or empty username
        /// gives null.
        /// </summary>
        public string FavoriteIdentifier
        {
            get
            {
                if (string.IsNullOrEmpty(Username))
                    return null;
                return "DentalShareWorkParamDescriptor:" + Username;
            }
        }

        public WorkParamsDescriptor(TargetUser user)
        {
            _user = user;
            // Without an identifier the favorites list is not consulted and the flag stays false.
            IsFavorite = !string.IsNullOrEmpty(FavoriteIdentifier) && WorkParamFavorites.Instance.XMLFavorites.FavoriteWorkParams.Contains(FavoriteIdentifier);
        }

    }
}
