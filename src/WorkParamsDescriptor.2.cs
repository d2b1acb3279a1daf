using System;
using System.Linq;
using DentalShareServiceInterface;
using DentalDB.DentalObjects.Utils;

namespace RenriNex
{
    /// <summary>
    /// Wraps a partner user and exposes the hash and change date of the "WorkParamsDB" property.
    /// </summary>
    public class WorkParamsDescriptor
    {
        public const string PropertyKey = "WorkParamsDB";

        private TargetUser _user;

        public string Username
        {
            get
            {
                return _user.UserName;
            }
        }

        public string DisplayName
        {
            get
            {
                return _user.DisplayName;
            }
        }

        public string Description
        {
            get
            {
                return _user.Description;
            }
        }

        public string ImgURL
        {
            get
            {
                return _user.ImgURL;
            }
        }

        /// <summary>
        /// SHA256 hash of the latest workparam version in BASE64.
        /// </summary>
        public string Hash_SHA256
        {
            get
            {
                // Only the first property named "WorkParamsDB" counts; the hash is null when the
                // user has none.
                var wps = _user.PropertyInfo.FirstOrDefault(p => PropertyKey.Equals(p.PropertyName));
                if(wps == null)
                {
                    return null;
                }
                return wps.GetBase64Hash();
            }
        }

        /// <summary>
        /// SHA256 hash of the latest workparam version raw.
        /// </summary>
        public string Hash_SHA256Raw
        {
            get
            {
                var wps = _user.PropertyInfo.FirstOrDefault(p => PropertyKey.Equals(p.PropertyName));
                if(wps == null)
                {
                    return null;
                }
                // Same lookup as Hash_SHA256, but returns the hex string unconverted.
                return wps.Hash;
            }
        }

        /// <summary>
        /// Two hex digits per byte, e.g. "1f20" gives 0x1F, 0x20; odd lengths throw.
        /// </summary>
        public static byte[] StringToByteArray(String hex)
        {
            return Enumerable.Range(0, hex.Length)
                             .Where(x => x % 2 == 0)
                             .Select(x => Convert.ToByte(hex.Substring(x, 2), 16))
                             .ToArray();
        }

        public DateTime? LastModificationDate
        {
            get
            {
                var wps = _user.PropertyInfo.FirstOrDefault(p => PropertyKey.Equals(p.PropertyName));
                if(wps == null)
                {
                    return null;
                }
                return wps.LastChanged;
            }
        }

        public bool IsFavorite { get; set; }

        public string FavoriteIdentifier
        {
            get
            {
                // Without a username there is no key, so such a user can never be a favourite.
                if (string.IsNullOrEmpty(Username))
                {
                    return null;
                }
                return "DentalShareWorkParamDescriptor:" + Username;
            }
        }

        public WorkParamsDescriptor(TargetUser user)
        {
            _user = user;
            // The favourite flag is read once here from the stored list; later changes to that
            // list don't update it.
            IsFavorite = !string.IsNullOrEmpty(FavoriteIdentifier) && WorkParamFavorites.Instance.XMLFavorites.FavoriteWorkParams.Contains(FavoriteIdentifier);
        }
    }
}
