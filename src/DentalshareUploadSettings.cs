/*
 * Holds upload settings read from XML: a credentials flag, a domain and the copy rules, which are
 * serialized as FilterGroup elements.
 */
#region Using Directives

using System;
using System.Collections.Generic;

using DentalConfig.FileFilters;

#endregion


namespace RenriNex
{
    public class DentalshareUploadSettings
    {
        public bool UseFTPCredentialsForDentalShare { get; set; }

        public string Domain { get; set; }

        [System.Xml.Serialization.XmlElement("FilterGroup")]
        public List<FilterGroup> CopyRules { get; set; }

        /// <summary>
        /// Opens the file through AlphaFS and deserializes it. A missing file, an unreadable stream
        /// or malformed XML throws to the caller, because the catch only rethrows.
        /// </summary>
        public static DentalshareUploadSettings LoadFromFile(string fileName)
        {
            System.Xml.Serialization.XmlSerializer serializer = new System.Xml.Serialization.XmlSerializer(typeof(DentalshareUploadSettings));
            DentalshareUploadSettings dentalshareUploadSettings = null;
            try
            {
                using (var stream = Alphaleonis.Win32.Filesystem.File.OpenRead(fileName))
                {
                    dentalshareUploadSettings = (DentalshareUploadSettings)serializer.Deserialize(stream);
                }
            }
            catch (Exception)
            {
                throw;
            }

            return dentalshareUploadSettings;
        }
    }
}
